/*
 * Maps MEP system classifications and Revit category names to one of four discipline letters, M,
 * P, E or F, without touching Revit types. Of normalises each classification through Key, looks it
 * up in key-indexed copies of the public tables, and decides from the set of media found, then the
 * category, then electrical-only evidence. It returns a Verdict that also records conflicts,
 * unrecognised names and a suggested served discipline. AllowedFor separately answers which
 * disciplines an IR category id may take. The lookup dictionaries are built from the public tables
 * during static initialisation, so those tables must be declared before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Discipline classification from Revit authority - pure translation, no Revit types.
    ///
    /// Every table here mirrors a machine-readable `asset` block in the owning
    /// documentation/*/README.md; the generator (tools/tests/gen_discipline_rules.py)
    /// regenerates this file from those bodies and a test byte-compares it.
    /// Inputs are vocabulary KEYS (Revit's fixed enum member names) so the table needs
    /// no string normalisation at lookup time.
    /// </summary>
    public static class DisciplineRules
    {
        /// <summary>
        /// Values written to Verdict.Basis: "system" when classifications decided, "category" when
        /// the category table decided, and "none" when nothing did.
        /// </summary>
        public const string BasisSystem = "system";
        public const string BasisCategory = "category";
        public const string BasisNone = "none";

        /// <summary>
        /// The IR-category gate: the disciplines a category could be, or null when
        /// the id is not a spec category (explicit ids keep today's unchecked behaviour).
        /// </summary>
        public static IReadOnlyList<string> AllowedFor(string irCategory)
        {
            // The lookup is exact and case-sensitive: "pipe_run" gives P, F and M, while
            // "Pipe_Run", an unknown id or null give null, which callers read as no gate.
            return irCategory != null && IrCategories.TryGetValue(irCategory, out var allowed)
                ? allowed
                : null;
        }

        /// <summary>Case- and separator-tolerant key: only ASCII letters and digits, lowercased.</summary>
        public static string Key(string s)
        {
            // Null and empty input both give an empty key.
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Only ASCII letters and digits survive, so "Supply Air", "supply_air" and
                // "SupplyAir" all become supplyair; accented and other non-ASCII letters are
                // dropped.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The resolution rule.
        /// - A single classified medium decides, with the system as basis.
        /// - A singly-classified served flow (hydronic supply/return: transport is piping,
        ///   service is mechanical) yields the service as SUGGESTED, not enforced.
        /// - Conflicting media are recorded as a conflict, and the category then decides.
        /// - Electrical-only classifications with no known category resolve to E.
        /// </summary>
        public static Verdict Of(IEnumerable<string> classifications, string category)
        {
            // Media are kept in an ordinal sorted set, so a repeated classification counts once
            // and a conflict list comes out in a stable order, with M before P.
            var media = new SortedSet<string>(StringComparer.Ordinal);
            // Holds the served discipline of each medium-bearing classification, with null
            // standing for none.
            var served = new HashSet<string>();
            // Set by any E classification; it decides only when no other medium and no known
            // category are present.
            bool electrical = false;
            var v = new Verdict();
            foreach (var name in classifications ?? Enumerable.Empty<string>())
            {
                // A whitespace-only name is not an unfamiliar value (the C# binding
                // enumerates missing keys); ignored before the access decides.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var k = Key(name);
                // The lookup uses the normalised key, so spacing and case in the incoming name do
                // not matter; Unknown records the name as given, not its key.
                if (!ByKey.TryGetValue(k, out var d))
                {
                    // The undecided classifications are a RECOGNIZED class (no medium,
                    // decides nothing; already audited [keep]) - reporting them as unknown
                    // pushes systems to `manual` for running rules we never adopted.
                    if (!UndecidedKeys.Contains(k)) v.Unknown.Add(name);
                    continue;
                }
                // Electrical classifications never enter media, so PowerCircuit mixed with
                // SupplyAir resolves as M on the system basis.
                if (d == "E") { electrical = true; continue; }
                media.Add(d);
                // Adds null for classifications with no served discipline, and that null counts as
                // a distinct value below. So SupplyHydronic together with DomesticColdWater gives
                // served {M, null} and no suggestion.
                served.Add(ServedByKey.TryGetValue(k, out var sv) ? sv : null);
            }

            // Trace: [SupplyHydronic] gives media {P} and served {M}, so the result is Discipline
            // P, Basis system, Served M. The category argument is not consulted on this path.
            if (media.Count == 1)
            {
                v.Discipline = media.First();
                v.Basis = BasisSystem;
                var sv = served.Count == 1 ? served.First() : null;
                // Served is left null when it would only repeat the discipline.
                if (sv != null && sv != v.Discipline) v.Served = sv;
                return v;
            }
            // Reached only with zero or several media; several are recorded here, and resolution
            // then falls through to the category. For example, SupplyAir with Sanitary and
            // category OST_PipeCurves gives Conflict [M, P], Discipline P, Basis category.
            if (media.Count > 1) v.Conflict = media.ToList();

            // The category lookup is exact and ordinal, so the category must arrive as the OST_
            // name itself. It also outranks the electrical-only rule below.
            if (category != null && Categories.TryGetValue(category, out var disc))
            {
                v.Discipline = disc;
                v.Basis = BasisCategory;
                return v;
            }
            // Example: [PowerCircuit] with a null or unlisted category resolves to E on the system
            // basis.
            if (media.Count == 0 && electrical)
            {
                v.Discipline = "E";
                v.Basis = BasisSystem;
                return v;
            }
            // Nothing decided: either no media, no electrical and no known category, or a conflict
            // with no known category. Unknown and Conflict may still carry entries.
            v.Discipline = null;
            v.Basis = BasisNone;
            return v;
        }

        /// <summary>
        /// Holds the result. Conflict and Unknown start as empty lists, so callers can read them
        /// without null checks.
        /// </summary>
        public sealed class Verdict
        {
            public string Discipline { get; set; }
            public string Basis { get; set; }
            public string Served { get; set; }
            public IList<string> Conflict { get; set; } = new List<string>();
            public IList<string> Unknown { get; set; } = new List<string>();
        }

        public static readonly IReadOnlyList<string> Disciplines = new[] { "M", "P", "E", "F" };

        /// <summary>Revit classification enum member name -> discipline.</summary>
        public static readonly IReadOnlyDictionary<string, string> Classifications =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SupplyAir"] = "M",
            ["ReturnAir"] = "M",
            ["ExhaustAir"] = "M",
            ["OtherAir"] = "M",
            ["SupplyHydronic"] = "P",
            ["ReturnHydronic"] = "P",
            ["DomesticHotWater"] = "P",
            ["DomesticColdWater"] = "P",
            ["Sanitary"] = "P",
            ["Vent"] = "P",
            ["Storm"] = "P",
            ["OtherPipe"] = "P",
            ["FireProtectWet"] = "F",
            ["FireProtectDry"] = "F",
            ["FireProtectPreaction"] = "F",
            ["FireProtectOther"] = "F",
            ["PowerCircuit"] = "E",
            ["PowerBalanced"] = "E",
            ["PowerUnBalanced"] = "E",
            ["DataCircuit"] = "E",
            ["Data"] = "E",
            ["Telephone"] = "E",
            ["Security"] = "E",
            ["FireAlarm"] = "E",
            ["NurseCall"] = "E",
            ["Controls"] = "E",
            ["Communication"] = "E",
            ["SwitchTopology"] = "E",
            ["CableTrayConduit"] = "E"
        };

        /// <summary>
        /// Classifications whose SERVICE is another discipline. Transport stays typed by
        /// the transporting discipline (clash family, EVIDENCE.md); where a system resolves
        /// singly, the service is reported as a suggestion, never enforced.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ServedDiscipline =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SupplyHydronic"] = "M",
            ["ReturnHydronic"] = "M"
        };

        /// <summary>Pipe classifications carrying no medium (decide nothing), audited [keep].</summary>
        public static readonly IReadOnlyList<string> Undecided = new[]
        {
            "UndefinedSystemClassification",
            "UndefinedSystemType",
            "Fitting",
            "Global",
            "Recirculation",
            "CondensateDrain",
        };

        /// <summary>Category binning the two permissive services read.</summary>
        public static readonly IReadOnlyDictionary<string, string> Categories =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["OST_DuctCurves"] = "M",
            ["OST_DuctFitting"] = "M",
            ["OST_DuctAccessory"] = "M",
            ["OST_DuctTerminal"] = "M",
            ["OST_FlexDuctCurves"] = "M",
            ["OST_MechanicalEquipment"] = "M",
            ["OST_PipeCurves"] = "P",
            ["OST_PipeFitting"] = "P",
            ["OST_PipeAccessory"] = "P",
            ["OST_FlexPipeCurves"] = "P",
            ["OST_PlumbingFixtures"] = "P",
            ["OST_PlumbingEquipment"] = "P",
            ["OST_Sprinklers"] = "F",
            ["OST_ElectricalEquipment"] = "E",
            ["OST_ElectricalFixtures"] = "E",
            ["OST_LightingFixtures"] = "E",
            ["OST_LightingDevices"] = "E",
            ["OST_DataDevices"] = "E",
            ["OST_CommunicationDevices"] = "E",
            ["OST_FireAlarmDevices"] = "E",
            ["OST_SecurityDevices"] = "E",
            ["OST_NurseCallDevices"] = "E",
            ["OST_TelephoneDevices"] = "E",
            ["OST_Conduit"] = "E",
            ["OST_ConduitFitting"] = "E",
            ["OST_CableTray"] = "E",
            ["OST_CableTrayFitting"] = "E",
            ["OST_Wire"] = "E",
            ["OST_ElectricalCircuit"] = "E"
        };

        /// <summary>
        /// The IR-category gate: the disciplines each spec category can be BY
        /// CONSTRUCTION (the acceptance test is a Revit documentation proof, asset-backed).
        /// The G category binds only `discipline: any` partitions; explicit ids keep
        /// today's behaviour and are never checked.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> IrCategories =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["duct_run"] = new[] { "M" },
            ["duct_fitting"] = new[] { "M" },
            ["duct_accessory"] = new[] { "M" },
            ["air_terminal"] = new[] { "M" },
            ["mech_equipment"] = new[] { "M" },
            ["pipe_run"] = new[] { "P", "F", "M" },
            ["pipe_fitting"] = new[] { "P", "F" },
            ["pipe_accessory"] = new[] { "P", "F" },
            ["plumbing_fixture"] = new[] { "P" },
            ["plumbing_equipment"] = new[] { "P" },
            ["conduit_run"] = new[] { "E" },
            ["cable_tray_run"] = new[] { "E" },
            ["panel"] = new[] { "E" },
            ["circuit"] = new[] { "E" },
            ["electrical_device"] = new[] { "E" },
            ["lighting_fixture"] = new[] { "E" },
            ["electrical_equipment"] = new[] { "E" },
            ["analytical_node"] = new[] { "E" },
            ["wire"] = new[] { "E" },
            ["sprinkler"] = new[] { "F" },
            ["fire_equipment"] = new[] { "F" },
            ["fire_rated_element"] = new[] { "F" },
            ["mep_system"] = new[] { "M", "P", "E", "F" }
        };

        /// <summary>
        /// Key-normalised copies used by Of. Static fields initialise in textual order after the
        /// tables they read; if they were moved above those tables, ToDictionary would run on a
        /// still-null source. ToDictionary would also throw if two table keys normalised to the
        /// same key.
        /// </summary>
        private static readonly Dictionary<string, string> ByKey =
            Classifications.ToDictionary(kv => Key(kv.Key), kv => kv.Value);

        private static readonly Dictionary<string, string> ServedByKey =
            ServedDiscipline.ToDictionary(kv => Key(kv.Key), kv => kv.Value);

        /// <summary>
        /// A name in this set is skipped without being added to Unknown.
        /// </summary>
        private static readonly HashSet<string> UndecidedKeys =
            new HashSet<string>(Undecided.Select(Key));
    }
}
