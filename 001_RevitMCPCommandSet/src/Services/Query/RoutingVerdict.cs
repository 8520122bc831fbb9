/*
 * Decides from elbow and junction rule counts whether a pipe or duct type can be built into a
 * network, and shapes the rows and selections that the routing query returns. Judge and NoManager
 * produce a Verdict whose Warning is set only when Buildable is false. RuleRow and FittingLabel
 * describe each rule's fitting. Scope and Select pick which families and types a request covers,
 * and Select throws when a named type is missing. Everything works on plain strings and counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Routing buildability, decided from one type's OWN routing preferences.
    ///
    /// Kept free of any Revit document so it can be unit-tested on its own.
    /// </summary>
    internal static class RoutingVerdict
    {
        internal sealed class Verdict
        {
            /// <summary>True only when an elbow AND a junction rule exist - without
            /// both, build_*_network cannot turn a corner or branch.</summary>
            public bool Buildable;
            /// <summary>
            /// Both Judge and NoManager always fill this in, whether or not the type is buildable.
            /// </summary>
            public string Reason;
            /// <summary>Set exactly when the type is not buildable.</summary>
            public string Warning;
        }

        /// <summary>The build tool a family's verdict warning should name.</summary>
        internal static string BuildTool(string family)
            => family == "pipe" ? "build_pipe_network" : "build_duct_network";

        /// <summary>
        /// Judge a type from its rule counts.
        /// </summary>
        internal static Verdict Judge(string family, string typeName, int elbowRules, int junctionRules)
        {
            // Counts of zero or below mean no rules. Example: 3 elbow and 0 junction rules give
            // Buildable false with the no-junction reason. 2 and 4 give true and a Reason naming
            // both counts, with Warning left null.
            var v = new Verdict
            {
                Buildable = elbowRules > 0 && junctionRules > 0,
            };
            v.Reason = v.Buildable
                ? $"{elbowRules} elbow rule(s) and {junctionRules} junction rule(s) configured"
                : elbowRules <= 0 && junctionRules <= 0 ? "NO elbow rules and NO junction rules — this type cannot turn or branch"
                : elbowRules <= 0                       ? "NO elbow rules — this type cannot turn a corner"
                :                                         "NO junction rules — this type cannot branch (no tee/tap)";
            if (!v.Buildable)
                v.Warning =
                    $"{family} type '{typeName}' is NOT buildable by {BuildTool(family)}: {v.Reason}. " +
                    "Configure routing preferences on this type in the project template (Manage > MEP Settings, " +
                    "or the type's Routing Preferences dialog).";
            return v;
        }

        /// <summary>The verdict for a type with NO RoutingPreferenceManager at
        /// all - it cannot route at all, so there is no elbow/junction question.</summary>
        internal static Verdict NoManager(string family, string typeName)
        {
            // Unlike Judge, this sets Warning unconditionally, since Buildable is always false
            // here. The warning names build_pipe_network only for family "pipe"; any other family
            // gets build_duct_network.
            var v = new Verdict
            {
                Buildable = false,
                Reason = $"no RoutingPreferenceManager on this {family} type",
            };
            v.Warning =
                $"{family} type '{typeName}' has NO RoutingPreferenceManager — {BuildTool(family)} cannot " +
                "insert fittings for this type and will fail past the fitting stage.";
            return v;
        }

        /// <summary>
        /// What a rule places, as "Family : Type". Only the half that exists
        /// when the other is blank; null when both are.
        /// </summary>
        internal static string FittingLabel(string familyName, string typeName)
        {
            // Example: ("Elbow", "Standard") gives "Elbow : Standard", ("", "Standard") gives
            // "Standard", and two blanks give null.
            bool fam = !string.IsNullOrWhiteSpace(familyName);
            bool typ = !string.IsNullOrWhiteSpace(typeName);
            if (fam && typ) return $"{familyName} : {typeName}";
            if (fam) return familyName;
            return typ ? typeName : null;
        }

        /// <summary>
        /// One result row for a routing rule, with the fitting it places made
        /// explicit and the part's id as the key that tells fittings apart.
        /// </summary>
        internal static Dictionary<string, object> RuleRow(
            int index, string description, string partId,
            string familyName, string typeName, string category, int criteriaCount)
            => new Dictionary<string, object>
            {
                // One id per distinct part.
                ["index"]         = index,
                ["description"]   = description,
                ["partId"]        = partId,
                ["familyName"]    = string.IsNullOrWhiteSpace(familyName) ? null : familyName,
                ["partName"]      = typeName,
                ["fitting"]       = FittingLabel(familyName, typeName),
                ["category"]      = category,
                ["criteriaCount"] = criteriaCount,
            };

        /// <summary>
        /// Which half of the response comes back: naming only a duct type
        /// returns ducts only, naming only a pipe type returns pipes only, and
        /// naming both or neither returns both.
        /// </summary>
        internal static void Scope(
            string ductTypeId, string ductTypeName, string pipeTypeId, string pipeTypeName,
            out bool ducts, out bool pipes)
        {
            // naming is true when either duct selector is non-blank, and naminp likewise for
            // pipes. Example: naming only a duct type gives ducts true and pipes false, while
            // naming both or neither gives both true.
            bool naming = !string.IsNullOrWhiteSpace(ductTypeId) || !string.IsNullOrWhiteSpace(ductTypeName);
            bool naminp = !string.IsNullOrWhiteSpace(pipeTypeId) || !string.IsNullOrWhiteSpace(pipeTypeName);
            ducts = naming || !naminp;
            pipes = naminp || !naming;
        }

        /// <summary>
        /// Select which types to include - by id when one is given, otherwise
        /// by name (case-insensitive), otherwise all - and a NAMED MISS is an
        /// error, so "no such type" is never reported as an empty success.
        /// </summary>
        internal static List<T> Select<T>(
            IList<T> all, Func<T, string> idOf, Func<T, string> nameOf,
            string wantedId, string wantedName, string noun)
        {
            // An id takes priority over a name. The wanted id is trimmed, then compared ordinally
            // with idOf exactly as returned.
            if (!string.IsNullOrWhiteSpace(wantedId))
            {
                var id = wantedId.Trim();
                var chosen = all.Where(t => idOf(t) == id).ToList();
                // On a miss, the error lists every available "id = name" pair so the caller can
                // retry.
                if (chosen.Count == 0)
                    throw new ArgumentException(
                        $"No {noun} with id '{wantedId}'. Available: " +
                        string.Join("; ", all.Select(t => $"{idOf(t)} = {nameOf(t)}")));
                return chosen;
            }
            if (!string.IsNullOrWhiteSpace(wantedName))
            {
                var name = wantedName.Trim();
                // Every case-insensitive match is kept, so two types sharing a name both come
                // back.
                var chosen = all.Where(t => string.Equals(nameOf(t), name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (chosen.Count == 0)
                    throw new ArgumentException(
                        $"No {noun} named '{name}'. Available {noun} names: " +
                        string.Join("; ", all.Select(nameOf)));
                return chosen;
            }
            // With neither selector the whole list is returned, and an empty list is returned
            // without error.
            return all.ToList();
        }
    }
}
