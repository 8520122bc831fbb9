/*
 * Classifies the elements that appeared in the model during a placement run, and shapes the
 * results for the reply. Callers reduce each observed element to an AddedElement and gather the
 * ids steps reported with ReportedIds. Classify gives each unreported element a role and a reason.
 * The resulting entries feed the remaining helpers, which merge committed ids into the run's list,
 * label reference-map rows, drop ids no longer in the model, and build the per-role summary.
 * ForgetRolledBack separately trims a caller's map from id to step down to ids that still exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One observed element, reduced to the facts the attribution rules read. No
    /// Revit type is held here, so Classify is decidable by a pure test.
    /// </summary>
    public sealed class AddedElement
    {
        public string Id { get; set; }
        /// <summary>
        /// The step that was running when the element appeared, or 0 outside one.
        /// </summary>
        public int Step { get; set; }
        public string Category { get; set; }
        public string ClassName { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The fitting kind the step was emitting when the element appeared.
        /// </summary>
        public string FittingKind { get; set; }
        /// <summary>
        /// The display key of the duct type the fitting joins, or null when it
        /// could not be read.
        /// </summary>
        public string DuctTypeKey { get; set; }
        /// <summary>
        /// Whether the element carries Gardetec provenance.
        /// </summary>
        public bool HasGardetecProvenance { get; set; }
        /// <summary>
        /// The id of the element this one is a shared nested component of, or
        /// null when standalone.
        /// </summary>
        public string SuperComponentId { get; set; }
        /// <summary>
        /// Whether the element's category is model content.
        /// </summary>
        public bool IsModelCategory { get; set; }
    }

    /// <summary>
    /// One element generation created, with its role and reason. Whether it is
    /// committed is decided by the role name alone.
    /// </summary>
    public sealed class CreatedEntry
    {
        public string Id { get; set; }
        public int Step { get; set; }
        public string Category { get; set; }
        public string ClassName { get; set; }

        /// <summary>The role it was classified into.</summary>
        public string Role { get; set; }
        /// <summary>The inference rule, on revit_derived only.</summary>
        public string RuleId { get; set; }
        /// <summary>Why it got its role.</summary>
        public string Reason { get; set; }
        /// <summary>The parent element, on nested only.</summary>
        public string ParentId { get; set; }

        /// <summary>
        /// True when the role is one of the committed roles.
        /// </summary>
        public bool Committed => RevitCreatedRules.IsCommittedRole(Role);
    }

    /// <summary>
    /// The committed decision from the role name alone, and the pure rules
    /// the post-transaction reconciliation runs.
    /// </summary>
    public static class RevitCreatedRules
    {
        public const string RoleDerived = "revit_derived";
        public const string RoleUnattributed = "unattributed";
        public const string RoleUnreported = "unreported";
        public const string RoleNested = "nested";
        public const string RoleSystem = "system";
        public const string RoleSupport = "support";

        /// <summary>
        /// The name the inference stamp gives its transaction.
        /// </summary>
        public const string StampTransactionName = "MCP:build_from_mep_ir:revit_created";

        /// <summary>
        /// Whether a role is a committed creation, read off the name alone.
        /// </summary>
        public static bool IsCommittedRole(string role)
        {
            // system and support are the two roles that are not committed; every other role listed
            // here is.
            return role == RoleDerived || role == RoleNested
                || role == RoleUnattributed || role == RoleUnreported;
        }

        // The built-in categories of the MEP systems Revit forms from connected elements.
        private static readonly string[] SystemCategories = new[]
        {
            "OST_DuctSystem",
            "OST_PipingSystem",
            "OST_ElectricalCircuit",
        };

        /// <summary>
        /// The sided classification over an observed added-id list, skipping
        /// reported ids and repeats, in numeric id order.
        /// </summary>
        public static List<CreatedEntry> Classify(IEnumerable<AddedElement> added,
            ICollection<string> reported)
        {
            // This ordinal set ensures each id is classified only once, even when it was observed
            // more than once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<CreatedEntry>();
            // Example: ids "10", "9" and "x" sort as 9, 10, x, whereas text order would give 10,
            // 9, x. Ids with equal numeric keys, such as several non-integers, fall back to
            // ordinal text order.
            foreach (AddedElement a in (added ?? Enumerable.Empty<AddedElement>())
                .Where(x => x != null && !string.IsNullOrEmpty(x.Id))
                // NUMERIC order, never lexical: ids of differing length collate
                // wrongly as text. A non-integer id sorts last.
                .OrderBy(x => long.TryParse(x.Id, out long v) ? v : long.MaxValue)
                .ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                // Repeats are dropped after sorting, so the first occurrence is the one kept. Ids
                // a step reported are skipped because they are already attributed.
                if (!seen.Add(a.Id) || (reported != null && reported.Contains(a.Id))) continue;
                var e = new CreatedEntry { Id = a.Id, Step = a.Step, Category = a.Category,
                    ClassName = a.ClassName };
                // Decide fills in Role and Reason, and also RuleId or ParentId where they apply.
                Decide(a, e);
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// The ordered rule: the name rule first, every other test after it,
        /// in this exact order.
        /// </summary>
        private static void Decide(AddedElement a, CreatedEntry e)
        {
            // A reference plane without the work-plane name prefix is not treated as support here;
            // it falls through to the later tests.
            if (a.ClassName == "ReferencePlane")
            {
                if ((a.Name ?? "").StartsWith("Gardetec work plane ", StringComparison.Ordinal))
                {
                    e.Role = RoleSupport;
                    e.Reason = "a Gardetec work plane a work-plane family is hosted on (R42(a))";
                    return;
                }
            }
            if (a.ClassName == "SketchPlane")
            {
                e.Role = RoleSupport;
                e.Reason = "a sketch plane Revit made for a hosted placement";
                return;
            }
            // A nested component Revit inserted with its parent, before every
            // category test.
            if (!string.IsNullOrEmpty(a.SuperComponentId))
            {
                e.Role = RoleNested;
                e.ParentId = a.SuperComponentId;
                e.Reason = "a shared nested component Revit made with its parent "
                    + a.SuperComponentId + " (R34)";
                return;
            }
            // An MEP system Revit formed from connected elements, told by its
            // built-in category.
            if (SystemCategories.Contains(a.Category ?? ""))
            {
                e.Role = RoleSystem;
                e.Reason = "an MEP system Revit formed from connected elements";
                return;
            }
            // A category that is not model content at all.
            if (!a.IsModelCategory)
            {
                e.Role = RoleSupport;
                e.Reason = "an element of category '" + (a.Category ?? "none") + "' ("
                    + (a.ClassName ?? "?") + "), which is not model content";
                return;
            }
            // This is reached only by model-category elements that are neither nested nor systems.
            // Provenance shows a step stamped the element without reporting its id, so it stays
            // committed as unreported rather than unattributed.
            if (a.HasGardetecProvenance)
            {
                e.Role = RoleUnreported;
                e.Reason = "it carries Gardetec provenance, but no step reported its id";
                return;
            }
            // A duct fitting is derived when the routing preferences of its duct
            // type name a rule for its kind; otherwise it is unattributed.
            if (a.Category == "OST_DuctFitting")
            {
                // The fitting kind is mapped to a routing-preference group, and the rule is then
                // looked up for that group on the fitting's duct type. A non-null rule makes the
                // fitting derived and carries that rule id.
                string group = FittingProvenanceRules.GroupForKind(a.FittingKind);
                string ruleId = FittingProvenanceRules.RuleFor(a.DuctTypeKey, group);
                if (ruleId != null)
                {
                    e.Role = RoleDerived;
                    e.RuleId = ruleId;
                    e.Reason = "a " + a.FittingKind + " Revit inserted by the routing preferences of '"
                        + a.DuctTypeKey + "'";
                    return;
                }
                // The reason depends on the group. A null group means the kind has no
                // routing-preference group. Otherwise the fitting is described as one whose duct
                // type could not be read.
                e.Role = RoleUnattributed;
                e.Reason = group == null
                    ? "a duct fitting of kind '" + (a.FittingKind ?? "unknown")
                      + "', which has no routing-preference group"
                    : "a duct fitting whose duct type could not be read (it joins no duct, or ducts of two types)";
                return;
            }
            // Any other model element that carries no provenance and was not reported by a step
            // ends up here.
            e.Role = RoleUnattributed;
            e.Reason = "an element of category '" + (a.Category ?? "none") + "' ("
                + (a.ClassName ?? "?") + ") that no step made";
        }

        /// <summary>
        /// Every element id a step reply names: elementIds, the arrays under
        /// byStage, and accessoryId.
        /// </summary>
        public static List<string> ReportedIds(JObject reply)
        {
            var ids = new List<string>();
            if (reply == null) return ids;
            // elementIds and accessoryId may each be a single value or an array; Walk accepts
            // both.
            Walk(reply["elementIds"]);
            // Only stages that hold an array are read; a stage holding a scalar or an object is
            // ignored.
            if (reply["byStage"] is JObject byStage)
                foreach (JProperty seg in byStage.Properties())
                    if (seg.Value is JArray) Walk(seg.Value);
            Walk(reply["accessoryId"]);
            return ids;

            void Walk(JToken t)
            {
                if (t == null) return;
                // Nested arrays are flattened. Objects, nulls, booleans and floats add nothing. An
                // integer 42 and a string "42" both yield "42".
                if (t is JArray a) { foreach (JToken c in a) Walk(c); return; }
                if (t.Type == JTokenType.String || t.Type == JTokenType.Integer)
                    ids.Add(t.ToString());
            }
        }

        /// <summary>
        /// Removes the ids no longer in the model from <paramref name="appearedIn"/>
        /// and returns how many were removed.
        /// </summary>
        public static int ForgetRolledBack(IDictionary<long, int> appearedIn,
            Func<long, bool> stillInModel)
        {
            if (appearedIn == null || stillInModel == null) return 0;
            // The ids are copied to a list first because a dictionary cannot be changed while its
            // keys are being enumerated. Example: keys 5, 6 and 7 with 6 gone leave 5 and 7, and
            // the method returns 1.
            List<long> gone = appearedIn.Keys.Where(id => !stillInModel(id)).ToList();
            foreach (long id in gone)
                appearedIn.Remove(id);
            return gone.Count;
        }

        /// <summary>
        /// The run's ids, followed by the ids of committed entries not already
        /// among them.
        /// </summary>
        public static List<string> CommittedIds(IReadOnlyList<string> runIds,
            IEnumerable<CreatedEntry> entries)
        {
            // The run's ids keep their order and any repeats; only the committed entries are
            // checked against them. Example: run ids 5 and 7, with committed entries 7 and 9 plus
            // a support entry 11, give 5, 7, 9.
            var list = new List<string>(runIds ?? new List<string>());
            var have = new HashSet<string>(list, StringComparer.Ordinal);
            foreach (CreatedEntry e in entries ?? Enumerable.Empty<CreatedEntry>())
                if (e.Committed && have.Add(e.Id)) list.Add(e.Id);
            return list;
        }

        /// <summary>
        /// Put each committed entry's step, role and parent onto the reference
        /// map rows for its element that carry no ir_ref (absent or JSON null).
        /// </summary>
        public static void Annotate(JArray refMap, IEnumerable<CreatedEntry> entries)
        {
            if (refMap == null) return;
            // When one id has several committed entries, the first in the given order is used.
            var byId = (entries ?? Enumerable.Empty<CreatedEntry>())
                .Where(e => e.Committed)
                .GroupBy(e => e.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            foreach (var row in refMap.OfType<JObject>())
            {
                // A row without element_id gives null and is skipped.
                string id = ((object)row["element_id"])?.ToString();
                if (id == null || !byId.TryGetValue(id, out CreatedEntry e)) continue;
                // Rows that already carry an ir_ref are tied to the input and are left unchanged.
                if (row["ir_ref"] == null || row["ir_ref"].Type == JTokenType.Null)
                {
                    row["step"] = e.Step;
                    row["role"] = e.Role;
                    if (e.ParentId != null) row["parentId"] = e.ParentId;
                }
            }
        }

        /// <summary>
        /// Remove ids the caller observes gone from the committed ids, the
        /// reference map and the created entries. Returns the ids removed,
        /// each once.
        /// </summary>
        public static List<string> PruneGone(List<string> committedIds, JArray refMap,
            List<CreatedEntry> created, Func<string, bool> inModel)
        {
            var gone = new List<string>();
            if (inModel == null) return gone;
            // A union of three sources can carry one id twice.
            var candidates = new HashSet<string>(StringComparer.Ordinal);
            // Each distinct id is tested with inModel exactly once, in this order: committed ids,
            // then reference-map rows, then entries.
            foreach (string id in Enumerable.Concat(Enumerable.Concat(
                    committedIds ?? new List<string>(),
                    (refMap ?? new JArray()).OfType<JObject>()
                        .Select(r => ((object)r["element_id"])?.ToString())),
                    (created ?? new List<CreatedEntry>()).Where(e => e != null)
                        .Select(e => e.Id)))
            {
                if (id == null || !candidates.Add(id)) continue;
                if (!inModel(id)) gone.Add(id);
            }
            // When nothing is gone, all three collections are left untouched.
            if (gone.Count == 0) return gone;
            var goneSet = new HashSet<string>(gone, StringComparer.Ordinal);
            committedIds?.RemoveAll(goneSet.Contains);
            // Rows are removed from the end backwards, so each removal does not shift the indices
            // still to be visited.
            if (refMap != null)
                for (int i = refMap.Count - 1; i >= 0; i--)
                    if (refMap[i] is JObject r && goneSet.Contains(((object)r["element_id"])?.ToString() ?? ""))
                        refMap.RemoveAt(i);
            created?.RemoveAll(e => e != null && goneSet.Contains(e.Id ?? ""));
            return gone;
        }

        /// <summary>
        /// The placement-support ids among the created entries (support is not
        /// a committed role).
        /// </summary>
        public static List<string> SupportIds(IEnumerable<CreatedEntry> entries)
        {
            // Support entries are not committed, so they are listed here and in the report but
            // never by CommittedIds.
            return (entries ?? Enumerable.Empty<CreatedEntry>())
                .Where(e => e != null && e.Role == RoleSupport)
                .Select(e => e.Id).ToList();
        }

        /// <summary>
        /// The per-element report: every created element with its (step, category,
        /// className, role, ruleId, parentId, reason), plus the totals per role.
        /// An absent category, class, rule or parent is literal JSON null.
        /// </summary>
        public static JObject Report(IReadOnlyList<CreatedEntry> entries)
        {
            // Every entry is listed, committed or not, in the order given.
            var els = new JArray();
            foreach (CreatedEntry e in entries ?? new List<CreatedEntry>())
                els.Add(new JObject {
                    ["elementId"] = e.Id,
                    ["step"] = e.Step,
                    ["category"] = e.Category == null ? JValue.CreateNull() : (JToken)new JValue(e.Category),
                    ["className"] = e.ClassName == null ? JValue.CreateNull() : (JToken)new JValue(e.ClassName),
                    ["role"] = e.Role,
                    ["ruleId"] = e.RuleId == null ? JValue.CreateNull() : (JToken)new JValue(e.RuleId),
                    ["parentId"] = e.ParentId == null ? JValue.CreateNull() : (JToken)new JValue(e.ParentId),
                    ["reason"] = e.Reason,
                });
            // Totals are keyed by role in ordinal order, and only roles that occur get a key.
            var counts = new JObject();
            foreach (var g in (entries ?? new List<CreatedEntry>())
                .GroupBy(e => e.Role).OrderBy(g => g.Key, StringComparer.Ordinal))
                counts[g.Key] = g.Count();
            // The unattributed list also includes unreported entries, so both kinds of unexplained
            // committed creation appear together.
            return new JObject {
                ["elements"] = els,
                ["counts"] = counts,
                [RoleUnattributed] = new JArray(
                    (entries ?? new List<CreatedEntry>())
                        .Where(e => e.Role == RoleUnattributed || e.Role == RoleUnreported)
                        .Select(e => e.Id)),
                [RoleSupport] = new JArray(SupportIds(entries)),
            };
        }
    }
}
