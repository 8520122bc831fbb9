/*
 * Decides and checks where a fitting's provenance comes from. PlanFor maps a fitting kind to a
 * rule group through GroupForKind, then composes a routing-preference ruleId with RuleFor, which
 * keeps only compositions that RulePattern accepts. Check tests a ProvenanceInfo against that same
 * pattern, raises one ledger flag on the first refusal and stops there. A second family of
 * type-fitting rules maps kind tokens to MEP-fitting type parameters through TypeFittingTokensFor,
 * TypeFittingParamName and TypeFittingRuleFor. Check does not accept those type-fitting ruleIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Provenance rules for fittings: a fitting the routing preferences add is DERIVED and names
    /// the rule it came from. PlanFor composes that rule from the duct type and the fitting kind;
    /// Check refuses any provenance that is not DERIVED with a routing-preference rule.
    /// </summary>
    public static class FittingProvenanceRules
    {
        /// <summary>
        /// "template:routing-pref:&lt;duct type&gt;:&lt;rule group&gt;". The duct type part is the
        /// type's name, or "Family: Type". A rule group is a path segment with no colon.
        /// </summary>
        public const string RulePrefix = "template:routing-pref:";

        /// <summary>
        /// The type part is one segment with no colon, optionally followed by ': ' and a second
        /// segment, so 'Family: Type' passes but 'A:B' does not. The group must not start with a
        /// space or a colon and holds no colon. Example: 'template:routing-pref:Round:
        /// Spiral:Elbows' splits as type 'Round: Spiral' and group 'Elbows'.
        /// </summary>
        public static readonly Regex RulePattern = new Regex(
            "^template:routing-pref:[^:]+(?:: [^:]+)?:[^: ][^:]*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// A null ruleId returns false before IsMatch is called, because Regex.IsMatch throws on
        /// null input.
        /// </summary>
        public static bool IsRoutingPrefRule(string ruleId) =>
            ruleId != null && RulePattern.IsMatch(ruleId);

        /// <summary>The rule GROUP a fitting kind came from, or null for a kind with none.</summary>
        public static string GroupForKind(string kind)
        {
            // Null becomes empty, and the kind is trimmed and lowercased, so ' Tee ' and 'TEE'
            // both give 'Junctions'. An unknown or empty kind falls to the default null, which
            // makes PlanFor return null.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "elbow": return "Elbows";
                // These three kinds share one group, so for a given type they all produce the same
                // ruleId.
                case "tee": case "tap": case "takeoff": return "Junctions";
                case "cross": return "Crosses";
                case "transition": return "Transitions";
                case "union": return "Unions";
                default: return null;
            }
        }

        /// <summary>The ruleId for a duct type and a rule group, or null when either is missing or the
        /// composition is not a routing-preference rule (IsRoutingPrefRule).</summary>
        public static string RuleFor(string ductTypeName, string group)
        {
            if (string.IsNullOrWhiteSpace(ductTypeName) || string.IsNullOrWhiteSpace(group)) return null;
            // a group IS a single path segment: one carrying ANY colon would name the wrong routing preference.
            if (group.Contains(":")) return null;
            // Example: type 'A' with group ' B:C' would compose 'template:routing-pref:A: B:C',
            // which RulePattern reads as type 'A: B' and group 'C'. The colon test on the group
            // refuses that before it is composed.
            var ruleId = RulePrefix + ductTypeName + ":" + group;
            // The type name is never tested on its own; a name with a bare colon, such as 'A:B',
            // makes the composed ruleId fail the pattern, so the method returns null.
            return IsRoutingPrefRule(ruleId) ? ruleId : null;
        }

        /// <summary>
        /// Returns a DERIVED ProvenanceInfo that Check accepts, or null when the kind has no group
        /// or the composition fails, so callers must handle null. Example: ('Round', 'elbow') gives
        /// group 'Elbows' and rule 'template:routing-pref:Round:Elbows'.
        /// </summary>
        public static ProvenanceInfo PlanFor(string ductTypeName, string kind)
        {
            var ruleId = RuleFor(ductTypeName, GroupForKind(kind));
            return ruleId == null
                ? null
                : new ProvenanceInfo { Provenance = "DERIVED", RuleId = ruleId };
        }

        /// <summary>The pipe fitting rule for a routing-pref group — the SAME
        /// template:routing-pref:&lt;type&gt;:&lt;group&gt; rule the duct path uses.</summary>
        public static string PipeRuleFor(string pipeTypeKey, string group) => RuleFor(pipeTypeKey, group);
        // ---- TYPE-FITTING rules ------------------------------------

        /// <summary>"template:type-fitting:&lt;family name&gt;:&lt;token&gt;".</summary>
        public const string TypeFittingPrefix = "template:type-fitting:";

        /// <summary>A type-fitting rule whose token is one of the known fitting tokens.</summary>
        public static readonly Regex TypeFittingPattern = new Regex(
            "^template:type-fitting:[^:]+(?:: [^:]+)?:"
            + "(?:elbow|bend|horizontal-bend|vertical-inside-bend|vertical-outside-bend"
            + "|tee|tee-up|tee-down|cross|transition|union)$",
            RegexOptions.CultureInvariant);

        /// <summary>A fitting KIND's tokens, MOST SPECIFIC FIRST.</summary>
        public static IReadOnlyList<string> TypeFittingTokensFor(string kind)
        {
            // The kind is normalised the same way as in GroupForKind, and each call returns a
            // fresh array. 'tap' and 'takeoff' have a rule group but no tokens here, so they get
            // an empty list.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                // Every token listed in this switch is a key of TypeFittingParams and an
                // alternative in TypeFittingPattern, so TypeFittingRuleFor can compose a rule for
                // each of them.
                case "elbow": return new[] { "horizontal-bend", "vertical-inside-bend", "vertical-outside-bend", "bend", "elbow" };
                case "tee": return new[] { "tee", "tee-up", "tee-down" };
                case "cross": return new[] { "cross" };
                case "union": return new[] { "union" };
                case "transition": return new[] { "transition" };
                default: return new string[0];      // a kind with no point-fitting family has no token
            }
        }

        /// <summary>Token → the catalog MEP-fitting type parameter that lives under it
        /// (read by <see cref="TypeFittingParamName"/>).</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> TypeFittingParams =
            new[]
            {
                new KeyValuePair<string, string>("elbow", "RBS_CURVETYPE_DEFAULT_ELBOW_PARAM"),
                new KeyValuePair<string, string>("bend", "RBS_CURVETYPE_DEFAULT_BEND_PARAM"),
                new KeyValuePair<string, string>("horizontal-bend", "RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM"),
                new KeyValuePair<string, string>("vertical-inside-bend", "RBS_CURVETYPE_DEFAULT_ELBOWUP_PARAM"),
                new KeyValuePair<string, string>("vertical-outside-bend", "RBS_CURVETYPE_DEFAULT_ELBOWDOWN_PARAM"),
                new KeyValuePair<string, string>("tee", "RBS_CURVETYPE_DEFAULT_TEE_PARAM"),
                new KeyValuePair<string, string>("tee-up", "RBS_CURVETYPE_DEFAULT_TEEUP_PARAM"),
                new KeyValuePair<string, string>("tee-down", "RBS_CURVETYPE_DEFAULT_TEEDOWN_PARAM"),
                new KeyValuePair<string, string>("cross", "RBS_CURVETYPE_DEFAULT_CROSS_PARAM"),
                new KeyValuePair<string, string>("transition", "RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM"),
                new KeyValuePair<string, string>("union", "RBS_CURVETYPE_DEFAULT_UNION_PARAM"),
            };

        /// <summary>The parameter name a token maps to, or null when the token is unknown.</summary>
        public static string TypeFittingParamName(string token)
        {
            // A linear scan of the eleven pairs using an ordinal, case-sensitive match. 'tee-up'
            // finds RBS_CURVETYPE_DEFAULT_TEEUP_PARAM, while 'Tee-Up' or a null token returns
            // null.
            foreach (var pair in TypeFittingParams)
            {
                if (string.Equals(pair.Key, token, StringComparison.Ordinal)) return pair.Value;
            }
            return null;
        }

        /// <summary>The ruleId that names a catalog family and a kind token, or null when either is empty or the
        /// token names no MEP-fitting parameter.</summary>
        public static string TypeFittingRuleFor(string typeKey, string token)
        {
            // Both guards run before anything is composed, so a null or blank token never reaches
            // the parameter lookup.
            if (string.IsNullOrWhiteSpace(typeKey) || string.IsNullOrWhiteSpace(token)) return null;
            // A token must map to a parameter name; the pattern's token list repeats that same
            // set.
            if (TypeFittingParamName(token) == null) return null;
            // Example: ('Spiral: Standard', 'tee') gives 'template:type-fitting:Spiral:
            // Standard:tee'. A key with a bare colon, such as 'A:B', fails the pattern and gives
            // null.
            var ruleId = TypeFittingPrefix + typeKey + ":" + token;
            return IsTypeFittingRule(ruleId) ? ruleId : null;
        }

        public static bool IsTypeFittingRule(string ruleId) =>
            ruleId != null && TypeFittingPattern.IsMatch(ruleId);

        /// <summary>Checks a fitting's provenance fields: only DERIVED with a routing-preference rule passes.
        /// A missing provenance passes only when it is not required. Each refusal raises a flag on the ledger.
        /// </summary>
        public static bool Check(FidelityLedger ledger, ProvenanceInfo info, string reference, bool required)
        {
            // A null ledger throws at once, even when info is null and provenance is not required.
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            if (info == null)
            {
                // Provenance that is absent and optional passes without touching the ledger.
                if (!required) return true;
                ledger.Raise("DERIVED_WITHOUT_RULE", reference
                    + ": a fitting carries no provenance. A fitting the routing preferences add is DERIVED with rule "
                    + "template:routing-pref:<duct type>:<rule group>; without it the fitting would read as an engineered "
                    + "value. Nothing was written.", reference: reference, profile: "Gardetec_RuleId");
                return false;
            }

            // The flag count is taken after the null case, so only flags raised by the checks
            // below count toward the final comparison.
            var before = ledger.Flags.Count;
            // The comparison is ordinal, so 'derived' or a null Provenance fails here. The rule is
            // not examined until the provenance is right, so each call raises at most one flag.
            if (!string.Equals(info.Provenance, "DERIVED", StringComparison.Ordinal))
            {
                ledger.Raise("PROVENANCE_INVALID", reference + ": a fitting is DERIVED (the duct type's routing "
                    + "preferences chose it), never " + (info.Provenance == null ? "unstated" : "'" + info.Provenance + "'") + ". "
                    + "Nothing was written for this fitting.", reference: reference,
                    profile: "Gardetec_Provenance", requestedValue: info.Provenance);
                return false;
            }
            // A whitespace-only ruleId counts as missing and gets DERIVED_WITHOUT_RULE rather than
            // PROVENANCE_INVALID.
            if (string.IsNullOrWhiteSpace(info.RuleId))
            {
                ledger.Raise("DERIVED_WITHOUT_RULE", reference + ": a DERIVED fitting must name its rule "
                    + "(template:routing-pref:<duct type>:<rule group>). "
                    + "Nothing was written for this fitting.", reference: reference, profile: "Gardetec_RuleId");
                return false;
            }
            // A well-formed type-fitting ruleId still fails here, because only RulePattern is
            // consulted.
            if (!IsRoutingPrefRule(info.RuleId))
            {
                ledger.Raise("PROVENANCE_INVALID", reference + ": ruleId '" + info.RuleId
                    + "' is not template:routing-pref:<duct type key>:<rule group> (a type name or 'Family: Type', then "
                    + "a group with no colon). Nothing was written for this fitting.",
                    reference: reference, profile: "Gardetec_RuleId", requestedValue: info.RuleId);
                return false;
            }

            // Reaching this line means every check passed; the result is true when the ledger
            // gained no flag since the snapshot.
            return ledger.Flags.Count == before;
        }
    }
}
