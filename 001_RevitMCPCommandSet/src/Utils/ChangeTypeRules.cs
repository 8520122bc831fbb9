/*
 * Decides whether a requested element type may be applied to a set of elements, and audits
 * connector joins afterwards. Decide runs the refusal checks in a fixed order: empty set, mixed
 * categories (through CheckOneCategory), wrong category, then cross-family. If nothing is refused,
 * it splits the elements into already-of-type and to-change. MatchTypeKey and IsTypeKey resolve a
 * type from a "Family: Type" label. ConnectionsLost compares connector snapshots taken before and
 * after the change, and ConnectionsLostWarning turns the losses into one advisory line. Every
 * refusal message starts with its code constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One element reduced to the facts the rule needs: its id, the category key that
    /// decides what a type is for it, its family, and the type it carries now.
    /// </summary>
    public sealed class ChangeTypeSubject
    {
        /// <summary>
        /// All string comparisons on these fields are ordinal, and a null value is treated as an
        /// empty string.
        /// </summary>
        public string ElementId { get; set; }
        public string CategoryKey { get; set; }
        public string CategoryLabel { get; set; }
        public bool IsFamilyInstance { get; set; }
        public string FamilyName { get; set; }
        public string CurrentTypeId { get; set; }
    }

    /// <summary>The requested type, reduced to what the rule needs.</summary>
    public sealed class ChangeTypeTarget
    {
        public string TypeId { get; set; }
        public string CategoryKey { get; set; }
        public string CategoryLabel { get; set; }
        /// <summary>Revit's FamilyName; empty for the types of system families.</summary>
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string Label { get { return ChangeTypeRules.Label(FamilyName, TypeName); } }
    }

    public sealed class ChangeTypeDecision
    {
        /// <summary>
        /// When Ok is false, Code and Message explain the refusal and both lists stay empty. When
        /// Ok is true, Code and Message stay null.
        /// </summary>
        public bool Ok { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        /// <summary>Elements already carrying the requested type: left alone, reported unchanged.</summary>
        public List<string> AlreadyOfType { get; set; } = new List<string>();
        /// <summary>Elements whose type is replaced.</summary>
        public List<string> ToChange { get; set; } = new List<string>();
    }

    /// <summary>One connector's state: its id, whether it is connected, and to which elements.</summary>
    public sealed class ConnectorState
    {
        public int ConnectorId { get; set; }
        public bool IsConnected { get; set; }
        public List<string> ConnectedTo { get; set; } = new List<string>();
    }

    public sealed class ConnectionLoss
    {
        [JsonProperty("element_id")] public string ElementId { get; set; }
        [JsonProperty("connector_id")] public int ConnectorId { get; set; }
        /// <summary>
        /// The element's position in the before-list as ConnectionsLost orders it, not the Revit
        /// connector id.
        /// </summary>
        [JsonProperty("connector_index")] public int ConnectorIndex { get; set; }
        [JsonProperty("was_connected_to")] public List<string> WasConnectedTo { get; set; } = new List<string>();
    }

    public static class ChangeTypeRules
    {
        public const string CodeNoElements = "CHANGE_TYPE_NO_ELEMENTS";
        public const string CodeMixedCategory = "CHANGE_TYPE_MIXED_CATEGORY";
        public const string CodeCategoryMismatch = "CHANGE_TYPE_CATEGORY_MISMATCH";
        public const string CodeFamilyMismatch = "CHANGE_TYPE_FAMILY_MISMATCH";
        public const string CodeNotValid = "CHANGE_TYPE_NOT_VALID";
        public const string CodeTypeNotFound = "CHANGE_TYPE_TYPE_NOT_FOUND";
        public const string CodeTypeAmbiguous = "CHANGE_TYPE_TYPE_AMBIGUOUS";

        /// <summary>The refusal message for elements Revit refuses the type to.</summary>
        public static string NotValidMessage(string typeLabel, string typeId,
            IReadOnlyList<string> elementIds)
        {
            // Lists at most 15 ids. For example, 20 ids show the first 15 followed by ", ...",
            // while the count still says 20.
            return CodeNotValid + ": Revit says type '" + typeLabel + "' (id " + typeId + ") cannot be " +
                "assigned to " + elementIds.Count + " element(s) (" +
                string.Join(", ", elementIds.Take(15)) + (elementIds.Count > 15 ? ", ..." : "") +
                ") - Element.IsValidType is false. Nothing was changed.";
        }

        /// <summary>The human label of a type: "FamilyName: TypeName", or the bare type name when the category has no family.</summary>
        public static string Label(string family, string type)
        {
            // Example: family "F" and type "T" give "F: T"; an empty family with a null type gives
            // an empty string.
            return string.IsNullOrEmpty(family) ? (type ?? "") : (family + ": " + type);
        }

        /// <summary>
        /// Decides whether the resolved type can be applied to the resolved elements.
        /// The order is the teaching order: an empty set, then a mixed-category set, then a
        /// wrong-category type, then a cross-family set, then the element-by-element split.
        /// </summary>
        public static ChangeTypeDecision Decide(
            IReadOnlyList<ChangeTypeSubject> subjects, ChangeTypeTarget target, bool allowCrossFamily)
        {
            // The empty check comes before the null-target check, so an empty element list with a
            // null target is refused rather than throwing.
            if (subjects == null || subjects.Count == 0)
            {
                return Refuse(CodeNoElements, "change_type needs at least one element; nothing was changed.");
            }
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            ChangeTypeDecision oneCategory = CheckOneCategory(subjects);
            if (oneCategory != null)
            {
                return oneCategory;
            }

            // Once CheckOneCategory passes, every subject shares one category key, so the first
            // subject stands for all of them.
            ChangeTypeSubject first = subjects[0];
            if (!string.Equals(first.CategoryKey ?? "", target.CategoryKey ?? "", StringComparison.Ordinal))
            {
                return Refuse(CodeCategoryMismatch,
                    "Type '" + target.Label + "' (id " + target.TypeId + ") is a " +
                    CategoryText(target.CategoryKey, target.CategoryLabel) + " type; the elements are " +
                    CategoryText(first.CategoryKey, first.CategoryLabel) +
                    ". A type of another category cannot be applied. Nothing was changed.");
            }

            if (!allowCrossFamily)
            {
                // Only family instances are checked; system-family elements pass this step
                // whatever their FamilyName. A null and an empty family name count as the same
                // family.
                List<ChangeTypeSubject> elsewhere = subjects
                    .Where(s => s.IsFamilyInstance &&
                                !string.Equals(s.FamilyName ?? "", target.FamilyName ?? "", StringComparison.Ordinal))
                    .ToList();
                if (elsewhere.Count > 0)
                {
                    string families = string.Join(", ", elsewhere
                        .Select(s => s.FamilyName ?? "").Distinct(StringComparer.Ordinal)
                        .Select(f => "'" + f + "'"));
                    return Refuse(CodeFamilyMismatch,
                        elsewhere.Count + " element(s) (" +
                        string.Join(", ", elsewhere.Select(s => s.ElementId).Take(15)) +
                        (elsewhere.Count > 15 ? ", ..." : "") + ") are family " + families +
                        "; type '" + target.Label + "' is family '" + target.FamilyName +
                        "'. A change to another family needs allow_cross_family: true, asked of the person first. Nothing was changed.");
                }
            }

            // Ok is true even when every element already carries the type; ToChange is then empty.
            // Both lists keep the input order.
            ChangeTypeDecision decision = new ChangeTypeDecision { Ok = true };
            foreach (ChangeTypeSubject s in subjects)
            {
                if (string.Equals(s.CurrentTypeId ?? "", target.TypeId ?? "", StringComparison.Ordinal))
                {
                    decision.AlreadyOfType.Add(s.ElementId);
                }
                else
                {
                    decision.ToChange.Add(s.ElementId);
                }
            }
            return decision;
        }

        /// <summary>
        /// The mixed-category half of Decide, on its own: the distinct element categories of
        /// the resolved set, refused when there is more than one, null when there is one.
        /// </summary>
        public static ChangeTypeDecision CheckOneCategory(IReadOnlyList<ChangeTypeSubject> subjects)
        {
            if (subjects == null || subjects.Count == 0)
            {
                return Refuse(CodeNoElements, "change_type needs at least one element; nothing was changed.");
            }
            // A null and an empty category key count as one category. For example, three subjects
            // with key "a" and two with key "b" give two categories and refuse with groups such as
            // "A (a) x3, B (b) x2".
            List<string> categories = subjects
                .Select(s => s.CategoryKey ?? "")
                .Distinct(StringComparer.Ordinal).ToList();
            if (categories.Count <= 1)
            {
                return null;
            }
            string groups = string.Join(", ", subjects
                .GroupBy(s => s.CategoryKey ?? "", StringComparer.Ordinal)
                .Select(g => CategoryText(g.First().CategoryKey, g.First().CategoryLabel) + " x" + g.Count()));
            return Refuse(CodeMixedCategory,
                "element_ids spans " + categories.Count + " categories (" + groups + "). One change_type call " +
                "applies ONE type, which belongs to one category: call once per category. Nothing was changed.");
        }

        /// <summary>
        /// Looks a resolve_type result up as a change_type key. resolve_type hands back keys
        /// carrying the type's label ("HVAC_12x8_20_Supply: Default"), and a label can hold the
        /// separator itself, so the key is matched against whole labels rather than split.
        /// Answers the ids whose label equals the key in the order given, an exact match first,
        /// otherwise a case-insensitive one; empty when none matches, two or more when several
        /// types share the label.
        /// </summary>
        public static List<string> MatchTypeKey(
            string key, IEnumerable<KeyValuePair<string, string>> idAndLabel)
        {
            // Each pair is id then label. Only the key is trimmed; labels are compared as given.
            List<KeyValuePair<string, string>> pairs = (idAndLabel ??
                Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
            string want = (key ?? "").Trim();
            if (want.Length == 0)
            {
                return new List<string>();
            }
            // Example: labels "X: a" and "x: A" with key "X: a" return only the first id. With key
            // "X: A", nothing matches exactly, both match ignoring case, and two ids come back.
            List<string> exact = pairs
                .Where(p => string.Equals(p.Value, want, StringComparison.Ordinal))
                .Select(p => p.Key).ToList();
            if (exact.Count > 0)
            {
                return exact;
            }
            return pairs.Where(p => string.Equals(p.Value, want, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Key).ToList();
        }

        /// <summary>Whether a type query has the shape "{FamilyName}: {TypeName}", both sides non-empty.</summary>
        public static bool IsTypeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            // Uses the first ": " in the key. "A: B" is a key; ": B", "A: " and "A:B" are not.
            int at = key.IndexOf(": ", StringComparison.Ordinal);
            return at > 0 && key.Substring(at + 2).Trim().Length > 0 && key.Substring(0, at).Trim().Length > 0;
        }

        /// <summary>
        /// The audit of a type change, connector by connector: a connector that was connected
        /// and is no longer (missing or IsConnected false), or a connector still connected but
        /// no longer to an element it was joined to. Both sides are matched by connector id,
        /// not position. Empty when every connection came back.
        /// </summary>
        public static List<ConnectionLoss> ConnectionsLost(
            string elementId, IEnumerable<ConnectorState> before, IEnumerable<ConnectorState> after)
        {
            // The position of each connector in this list becomes ConnectorIndex in the report.
            List<ConnectorState> old = ConnectorOrdering.ById(before ??
                Enumerable.Empty<ConnectorState>(), c => c.ConnectorId);
            // When the after-state repeats a connector id, only its first entry is used.
            Dictionary<int, ConnectorState> now = (after ?? Enumerable.Empty<ConnectorState>())
                .GroupBy(c => c.ConnectorId).ToDictionary(g => g.Key, g => g.First());

            List<ConnectionLoss> lost = new List<ConnectionLoss>();
            for (int i = 0; i < old.Count; i++)
            {
                ConnectorState was = old[i];
                // A connector that was not connected before has nothing to lose.
                if (!was.IsConnected)
                {
                    continue;
                }
                now.TryGetValue(was.ConnectorId, out ConnectorState isNow);
                List<string> expected = (was.ConnectedTo ?? new List<string>())
                    .Distinct(StringComparer.Ordinal).ToList();
                // A connector that is gone or disconnected loses every former partner. Otherwise
                // only the partners no longer listed are lost. For example, partners 10 and 11
                // before and 11 and 12 after give missing [10]; the new partner 12 is not
                // reported.
                List<string> missing = isNow == null || !isNow.IsConnected
                    ? expected
                    : expected.Where(n => !(isNow.ConnectedTo ?? new List<string>())
                        .Contains(n, StringComparer.Ordinal)).ToList();
                // A connector that was connected with no listed partners and is now disconnected
                // is still reported, with an empty WasConnectedTo.
                if (isNow == null || !isNow.IsConnected || missing.Count > 0)
                {
                    lost.Add(new ConnectionLoss
                    {
                        ElementId = elementId,
                        ConnectorId = was.ConnectorId,
                        ConnectorIndex = i,
                        WasConnectedTo = missing
                    });
                }
            }
            return lost;
        }

        /// <summary>
        /// The advisory a lost connection is carried in: one line, every connection that did
        /// not survive the change. Null when none were lost.
        /// </summary>
        public static string ConnectionsLostWarning(IReadOnlyList<ConnectionLoss> lost)
        {
            if (lost == null || lost.Count == 0)
            {
                return null;
            }
            // The total counts every loss, but only the first ten elements are spelled out,
            // followed by "; ...".
            var byElement = lost.GroupBy(l => l.ElementId).ToList();
            return lost.Count + " connection(s) were lost by the type change on " + byElement.Count +
                " element(s): " + string.Join("; ", byElement.Take(10).Select(g =>
                    "element " + g.Key + " connector(s) " + string.Join(", ",
                        g.Select(l => l.ConnectorIndex + " (id " + l.ConnectorId + ")")))) +
                (byElement.Count > 10 ? "; ..." : "") +
                ". The new type's connectors do not meet the old joins: reconnect them " +
                "(create_duct / create_pipe with connect_to) or change the type back.";
        }

        private static ChangeTypeDecision Refuse(string code, string message)
        {
            // The code appears both in Code and at the start of Message, so the message stands on
            // its own.
            return new ChangeTypeDecision { Ok = false, Code = code, Message = code + ": " + message };
        }

        private static string CategoryText(string key, string label)
        {
            // Example: label "Ducts" with key "k" gives "Ducts (k)". A blank label gives just the
            // key, or "unknown category" when the key is null.
            return string.IsNullOrWhiteSpace(label) ? (key ?? "unknown category") : (label + " (" + key + ")");
        }
    }
}
