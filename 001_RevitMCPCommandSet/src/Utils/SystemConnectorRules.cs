/*
 * Decides, from facts gathered elsewhere, how air-duct systems are started, joined, renamed,
 * merged and checked, and never reads a document. Member and Base filter a device's connector
 * facts into usable connector indices, a networked verdict or a refusal sentence, and both use
 * DescribeAll for the refusal text. IsForeignSystem is shared by MergeActionOf, TargetChoice and
 * StepTargetOr. ConsolidationsOf groups recorded create_mep_system steps per IR system. The
 * readback runs as a chain: HoldingOnly filters the Revit systems found per IR system, Readback
 * checks that each IR system maps one-to-one to a Revit system, and RunReadback takes that result
 * and adds the run-wide count and name checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// MEP system targeting, decided as pure data. A system is built on a declared base and the
    /// rest of its members target own-classification connectors. Revit will not move a connector
    /// to another system ("Some connectors can't match system with domain, system type or
    /// direction"), so where a step asks to join a base's system, the member ruling must find an
    /// eligible member connector. Live elements hand over facts read elsewhere; this class never
    /// reads a document, leaving the ruling testable.
    /// </summary>
    public static class SystemConnectorRules
    {
        /// <summary>The connector domain of duct connectors.</summary>
        public const string HvacDomain = "DomainHvac";
        /// <summary>
        /// Used only by Base, to name connectors that match the classification but carry this
        /// direction when a base direction is expected.
        /// </summary>
        public const string Bidirectional = "Bidirectional";
        /// <summary>
        /// The values MergeActionOf can return. Each one names what a caller does with one system
        /// during a merge.
        /// </summary>
        public const string MergeTarget = "target";
        public const string MergeMembers = "move_members";
        public const string MergeDuctPiece = "move_duct_piece";
        public const string MergeDeleteEmpty = "delete_empty";
        public const string MergeKeep = "keep";
        public const string MergeSkipForeign = "skip_foreign";
        public const string ForeignSystemKind = "foreign_system";
        /// <summary>
        /// The two values TargetChoice returns, compared by StepTargetOr.
        /// </summary>
        public const string TargetUse = "use";
        public const string TargetSkip = "skip";
        /// <summary>Unclassified duct connector system types.</summary>
        public static readonly IReadOnlyList<string> Unclassified = new[] { "UndefinedSystemType", "Global", "Fitting" };

        /// <summary>The system existence facts a foreign-system test needs.</summary>
        public readonly struct ForeignFacts
        {
            /// <summary>
            /// SystemClassification is compared ordinally with the IR classification in
            /// IsForeignSystem, so a null classification makes the system foreign whenever the IR
            /// expects one.
            /// </summary>
            public ForeignFacts(bool existedBeforeRun, string systemClassification)
            {
                ExistedBeforeRun = existedBeforeRun;
                SystemClassification = systemClassification;
            }

            public bool ExistedBeforeRun { get; }
            public string SystemClassification { get; }
        }

        /// <summary>Maps a wire system type to the connector classification of a system ("supply_air" → "SupplyAir").</summary>
        public static string ClassificationOf(string wireSystemType)
        {
            // Null and surrounding blanks are tolerated, but the match is case-sensitive, so
            // "Supply_Air" maps to null, and Member and Base then refuse with a problem sentence.
            switch ((wireSystemType ?? "").Trim())
            {
                case "supply_air": return "SupplyAir";
                case "return_air": return "ReturnAir";
                case "exhaust_air": return "ExhaustAir";
                default: return null;
            }
        }

        /// <summary>
        /// Which of a device's duct connectors may be handed over when a step asks to join the base's
        /// system. The connector must be a duct connector classified for the system's own
        /// classification, or else an unclassified one; when merging, a device already joined through
        /// such a connector is reported as networked.
        /// </summary>
        public static SystemMemberPlan Member(string classification,
            IReadOnlyList<SystemConnectorFact> connectors, bool merging, string deviceName)
        {
            var plan = new SystemMemberPlan();
            // A null list and null entries are dropped, so an empty input ends in the no-eligible
            // refusal whose description reads "it has no duct connector".
            var all = (connectors ?? new List<SystemConnectorFact>()).Where(c => c != null).ToList();
            if (classification == null)
            {
                plan.Problem = deviceName + ": the system has no air classification to match its connectors against.";
                return plan;
            }
            var ducts = all.Where(c => c.Domain == HvacDomain).ToList();
            // Only HVAC-domain connectors whose classification matches exactly and ordinally are
            // eligible at first.
            var eligible = ducts.Where(c => string.Equals(c.Classification, classification, StringComparison.Ordinal)).ToList();
            if (eligible.Count == 0)
            {
                // Unclassified connectors are a fallback only when no exact match exists, and
                // GenericOnly records that. With connector 0 SupplyAir joined and connector 1
                // Global free, not merging, eligible stays [0], free is empty, and the device is
                // refused while connector 1 is ignored.
                var unclassified = ducts.Where(c => c.Classification != null && Unclassified.Contains(c.Classification)).ToList();
                if (unclassified.Count > 0)
                {
                    eligible = unclassified;
                    plan.GenericOnly = true;
                }
            }
            if (eligible.Count == 0)
            {
                plan.Problem = deviceName + " has no duct connector of classification " + classification
                               + " (or an unclassified one) to join a " + classification + " system; " + DescribeAll(all) + ". Revit refuses a connector of another system (\"Some connectors can't match system with domain, system type or direction\").";
                return plan;
            }
            // The networked check runs before joined connectors are filtered out. A merging device
            // with one joined and one free eligible connector is therefore reported as networked
            // with an empty Harvest.
            if (merging && eligible.Any(c => c.Connected))
            {
                plan.Networked = true;
                return plan;
            }
            var free = eligible.Where(c => !c.Connected).ToList();
            if (free.Count == 0)
            {
                plan.Problem = deviceName + ": every " + classification + " connector is already joined, so it has none to give a new system; " + DescribeAll(all) + ".";
                return plan;
            }
            // Harvest receives the indices of every free eligible connector, in input order.
            plan.Harvest.AddRange(free.Select(c => c.Index));
            return plan;
        }

        /// <summary>
        /// Which connectors may be the base of a system. The connector must be a duct connector
        /// classified for the system's own classification and assigned that classification's
        /// expected direction; when merging, a device already joined through such a connector is
        /// reported as networked. Bidirectional connectors are named as unusable for the base
        /// direction (R89).
        /// </summary>
        public static SystemBasePlan Base(string classification,
            IReadOnlyList<SystemConnectorFact> connectors, bool merging, string deviceName)
        {
            var plan = new SystemBasePlan();
            var all = (connectors ?? new List<SystemConnectorFact>()).Where(c => c != null).ToList();
            if (classification == null)
            {
                plan.Problem = deviceName + ": the system has no air classification to choose a base connector by.";
                return plan;
            }
            // When ExpectedDirection yields null, direction is not filtered. Unlike Member, there
            // is no fallback to unclassified connectors here, so only an exact classification can
            // be a base.
            string want = SystemBaseRules.ExpectedDirection(classification);
            var eligible = all.Where(c => c.Domain == HvacDomain
                && string.Equals(c.Classification, classification, StringComparison.Ordinal)
                && (want == null || string.Equals(c.Direction, want, StringComparison.Ordinal))).ToList();
            if (eligible.Count == 0)
            {
                // The Bidirectional list is built only when a direction is expected, and it is
                // used only to add the extra sentence naming those connectors.
                var unusable = want == null ? new List<SystemConnectorFact>() : all.Where(c => c.Domain == HvacDomain
                    && string.Equals(c.Classification, classification, StringComparison.Ordinal)
                    && string.Equals(c.Direction, Bidirectional, StringComparison.Ordinal)).ToList();
                plan.Problem = deviceName + " cannot be the base of a " + classification + " system: it has no duct connector of classification "
                               + classification + (want != null ? " with assigned direction " + want + " (the source direction that system needs)" : "")
                               + "; " + DescribeAll(all) + "." + (unusable.Count > 0
                                   ? " R89: " + string.Join(", ", unusable.Select(c => "connector " + c.Index)) + " is assigned Bidirectional, which is unusable for the base direction."
                                   : "");
                return plan;
            }
            // Same precedence as in Member: merging with any joined eligible connector returns
            // Networked without candidates, even if another eligible connector is free.
            if (merging && eligible.Any(c => c.Connected))
            {
                plan.Networked = true;
                return plan;
            }
            var free = eligible.Where(c => !c.Connected).ToList();
            if (free.Count == 0)
            {
                plan.Problem = deviceName + ": its " + classification + (want != null ? " " + want : "")
                               + " connector is already joined, so it has none to be a new system's base; " + DescribeAll(all) + ".";
                return plan;
            }
            // Candidates lists every free eligible connector index in input order, and the caller
            // chooses among them.
            plan.Candidates.AddRange(free.Select(c => c.Index));
            return plan;
        }

        /// <summary>
        /// A missing classification or direction is written as "unread", so a refusal message still
        /// shows every duct connector.
        /// </summary>
        private static string Describe(SystemConnectorFact c)
            => "connector " + c.Index + " (" + (c.Classification ?? "classification unread")
               + ", " + (c.Direction ?? "direction unread") + (c.Connected ? ", joined" : "") + ")";

        private static string DescribeAll(IEnumerable<SystemConnectorFact> all)
        {
            // Only HVAC-domain connectors appear in refusal messages; connectors of other domains
            // are left out.
            var ducts = all.Where(c => c.Domain == HvacDomain).ToList();
            return ducts.Count == 0 ? "it has no duct connector"
                : "its duct connectors: " + string.Join(", ", ducts.Select(Describe));
        }

        /// <summary>
        /// One sentence for the run log when a device joined to a duct by another step, in a step
        /// that merges no network, has exactly one qualifying connector. Null otherwise.
        /// </summary>
        public static string JoinedByStepNote(bool joinedByStep, bool merging, int qualifying, int placingStep, string deviceName, string classification)
        {
            // The note is produced only when all three conditions hold: the device is joined by
            // another step, this step does not merge, and exactly one connector qualifies.
            if (!joinedByStep || merging || qualifying != 1)
                return null;
            return deviceName + ": step " + placingStep + " joins it to a duct and this step merges no network, so if that join takes its one " + classification
                   + " connector, the run finds it already joined and refuses it. Merge the network (mergeNetworks) or name a device that is not joined.";
        }

        /// <summary>
        /// The lazy stem and optional blanks split off trailing digits: "Supply Air 12" gives stem
        /// "Supply Air", and "AHU-3" gives stem "AHU-", whose candidates read "AHU- 1" and so on.
        /// </summary>
        private static readonly Regex TrailingNumber = new Regex(@"^(?<stem>.*?)\s*(?<n>\d+)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The name a system holding the wanted System Name is renamed to, so the name is freed:
        /// one that is neither taken, reserved, wanted nor the holder's own. Null when the holder was
        /// not made by this run, nothing is wanted, or the holder's label already is the wanted name.
        /// </summary>
        public static string FreeingName(string wanted, bool madeByThisRun, string holderName, string holderLabel, IEnumerable<string> taken, IEnumerable<string> reserved)
            => FreeingName(wanted, madeByThisRun, holderName, holderLabel, taken, reserved, false);

        /// <summary>
        /// holderIsSameIrSystem (R78): the holder belongs to the same IR system, so a holder whose
        /// label equals the wanted name is renamed too instead of being left alone.
        /// </summary>
        public static string FreeingName(string wanted, bool madeByThisRun, string holderName, string holderLabel, IEnumerable<string> taken, IEnumerable<string> reserved, bool holderIsSameIrSystem)
        {
            // Both overloads end here. The shorter one passes false, so a holder already carrying
            // the wanted label is left alone.
            if (!madeByThisRun || string.IsNullOrWhiteSpace(wanted) || holderName == null)
                return null;
            // Label and wanted name are compared trimmed and ordinally. The same-IR-system flag
            // skips this test, so such a holder is renamed even when its label matches.
            if (!holderIsSameIrSystem && string.Equals((holderLabel ?? "").Trim(), wanted.Trim(), StringComparison.Ordinal))
                return null;
            // Null names are dropped from taken and reserved, and wanted and the holder's own name
            // are always avoided, both untrimmed. For holder "Supply Air 2" with taken {"Supply
            // Air 1"}, both candidates 1 and 2 are avoided, so the result is "Supply Air 3".
            var avoid = new HashSet<string>((taken ?? Array.Empty<string>()).Concat(reserved ?? Array.Empty<string>()).Where(n => n != null), StringComparer.Ordinal) { wanted, holderName };
            var parsed = TrailingNumber.Match(holderName.Trim());
            string stem = parsed.Success ? parsed.Groups["stem"].Value : holderName.Trim();
            // Numbering always restarts at 1, whatever the holder's own number. The search is
            // bounded, and null comes back if every candidate below one million is avoided.
            for (int n = 1; n < 1000000; n++)
            {
                string candidate = stem + " " + n.ToString(CultureInfo.InvariantCulture);
                if (!avoid.Contains(candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>R92-R96: a system is foreign when it existed before the run, when the IR expects
        /// no classification, or when its classification differs from the one the IR expects.</summary>
        public static bool IsForeignSystem(bool existedBeforeRun, string systemClassification, string irClassification)
            => existedBeforeRun || string.IsNullOrWhiteSpace(irClassification)
               || !string.Equals(systemClassification, irClassification, StringComparison.Ordinal);

        /// <summary>
        /// The order matters. The target is recognized first, so it is never skipped as foreign; a
        /// null systemId never counts as the target. For a non-target, non-foreign system with 0
        /// member connectors, 3 duct pieces and 0 free duct ends, the result is keep.
        /// </summary>
        private static string MergeActionOf(string systemId, string targetId, int memberConnectors, int ductPieceElements, int freeDuctEnds, bool existedBeforeRun, string systemClassification, string irClassification)
        {
            if (systemId != null && string.Equals(systemId, targetId, StringComparison.Ordinal))
                return MergeTarget;
            if (IsForeignSystem(existedBeforeRun, systemClassification, irClassification))
                return MergeSkipForeign;
            if (memberConnectors > 0)
                return MergeMembers;
            if (ductPieceElements <= 0)
                return MergeDeleteEmpty;
            if (freeDuctEnds <= 0)
                return MergeKeep;
            return MergeDuctPiece;
        }

        /// <summary>R92: the merge action for a system, given its foreign facts.</summary>
        public static string MergeActionOf(string systemId, string targetId, int memberConnectors, int ductPieceElements, int freeDuctEnds, ForeignFacts facts, string irClassification)
            => MergeActionOf(systemId, targetId, memberConnectors, ductPieceElements, freeDuctEnds, facts.ExistedBeforeRun, facts.SystemClassification, irClassification);

        /// <summary>
        /// R93-R94: whether a step's target system is used, or skipped because it is foreign.
        /// </summary>
        public static string TargetChoice(ForeignFacts stepTarget, string irClassification)
            => IsForeignSystem(stepTarget.ExistedBeforeRun, stepTarget.SystemClassification, irClassification) ? TargetSkip : TargetUse;

        /// <summary>R98: the step target when it has facts and is not foreign; otherwise the fallback,
        /// with skipped set when a target with facts was refused as foreign.</summary>
        public static T StepTargetOr<T>(T stepTarget, ForeignFacts? stepTargetFacts, string irClassification, T fallback, out bool skipped) where T : class
        {
            // Skipped stays false when the step target or its facts are missing, so a plain
            // fallback is told apart from a refusal.
            skipped = false;
            if (stepTarget != null && stepTargetFacts != null)
            {
                if (TargetChoice((ForeignFacts)stepTargetFacts, irClassification) == TargetUse)
                    return stepTarget;
                skipped = true;
            }
            return fallback;
        }

        /// <summary>
        /// R95-R96: one per IR system built by mechanical create_mep_system steps, in first-seen
        /// order: the network ids its steps named, the system id the first step's reply returned,
        /// the preferred name and the classification.
        /// </summary>
        public sealed class ConsolidationInput
        {
            public int Step { get; set; }
            public string IrSystem { get; set; }
            /// <summary>The first of the first step's reply elementIds, or null.</summary>
            public string TargetSystemId { get; set; }
            public List<string> NetworkIds { get; } = new List<string>();
            public string PreferredName { get; set; }
            public string Classification { get; set; }
        }

        /// <summary>
        /// Groups records into one input per IR system, in first-seen order. The domain must be
        /// "mechanical", trimmed and compared case-insensitively; all other records are ignored.
        /// </summary>
        public static List<ConsolidationInput> ConsolidationsOf(IEnumerable<StepRecord> records)
        {
            var systems = new List<ConsolidationInput>();
            var byIrSystem = new Dictionary<string, ConsolidationInput>(StringComparer.Ordinal);
            foreach (var r in records ?? Array.Empty<StepRecord>())
            {
                if (r == null || r.Tool != "create_mep_system" || r.Parameters == null
                    || !string.Equals((((string)r.Parameters["domain"]) ?? "").Trim(), "mechanical", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The group key is the first non-blank IR ref. Without one, the synthetic key
                // "steps[N]" gives the step its own group.
                string irSystem = (r.IrRefs ?? new List<string>()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "steps[" + r.Step + "]";
                ConsolidationInput system;
                if (!byIrSystem.TryGetValue(irSystem, out system))
                {
                    // The first record of a group fixes Step, the target id, the preferred name
                    // and the classification; later records of the same group only add network
                    // ids.
                    system = new ConsolidationInput { Step = r.Step, IrSystem = irSystem,
                        TargetSystemId = (r.Reply?["elementIds"] as Newtonsoft.Json.Linq.JArray)?.FirstOrDefault()?.ToString(),
                        PreferredName = (string)r.Parameters["systemNamePreferred"],
                        Classification = ClassificationOf((string)r.Parameters["systemType"]) };
                    byIrSystem[irSystem] = system;
                    systems.Add(system);
                }
                // Ids are collected from the mergeNetworks array, then the elementIds array, then
                // baseEquipmentId, and Keep removes repeats.
                foreach (var field in new[] { "mergeNetworks", "elementIds" })
                    if (r.Parameters[field] is Newtonsoft.Json.Linq.JArray ids)
                        foreach (var id in ids)
                            Keep(system, id);
                Keep(system, r.Parameters["baseEquipmentId"]);
            }
            return systems;
        }

        private static void Keep(ConsolidationInput c, Newtonsoft.Json.Linq.JToken t)
        {
            // Null tokens, blank ids, ids beginning with "$" and ids already kept are skipped, so
            // NetworkIds keeps first-seen order without duplicates.
            if (t == null || t.Type == Newtonsoft.Json.Linq.JTokenType.Null) return;
            string id = t.ToString().Trim();
            if (id.Length == 0 || id.StartsWith("$", StringComparison.Ordinal) || c.NetworkIds.Contains(id)) return;
            c.NetworkIds.Add(id);
        }

        public sealed class SystemsReadback
        {
            public int IrSystems { get; set; }
            public int RevitSystems { get; set; }
            public int OneSystem { get; set; }
            public Dictionary<string, List<string>> NotOne { get; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>
            /// Ok needs at least one IR system and a one-to-one mapping: every IR system owns
            /// exactly one Revit system, and no Revit system is counted outside those.
            /// </summary>
            public bool Ok => IrSystems > 0 && OneSystem == IrSystems && RevitSystems == IrSystems;
        }

        public static SystemsReadback Readback(IReadOnlyDictionary<string, IReadOnlyCollection<string>> revitSystemsByIrSystem)
        {
            var r = new SystemsReadback();
            // Null input returns all counts at zero, which leaves Ok false.
            if (revitSystemsByIrSystem == null) return r;
            // This inverts the map into Revit system id → the IR systems listing it. That
            // inversion is what lets the loop below spot a Revit system shared between IR systems.
            var perSystem = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var kv in revitSystemsByIrSystem)
                foreach (var sys in (kv.Value ?? new string[0]).Where(x => x != null).Distinct(StringComparer.Ordinal))
                {
                    HashSet<string> holders;
                    if (!perSystem.TryGetValue(sys, out holders)) perSystem[sys] = holders = new HashSet<string>(StringComparer.Ordinal);
                    holders.Add(kv.Key);
                }
            // IR systems whose lists are empty still count here, so they keep Ok false.
            r.IrSystems = revitSystemsByIrSystem.Count;
            r.RevitSystems = perSystem.Count;
            foreach (var kv in revitSystemsByIrSystem.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var systems = (kv.Value ?? new string[0]).Where(x => x != null).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
                // For A→{s1} and B→{s1,s2}, s1 is held by both, so neither counts as one system.
                // NotOne then gets A:[s1] and B:[s1,s2], RevitSystems is 2, and Ok is false.
                if (systems.Count == 1 && perSystem[systems[0]].Count == 1)
                    r.OneSystem++;
                else
                    r.NotOne[kv.Key] = systems;
            }
            return r;
        }

        /// <summary>R97: each IR system's Revit systems, keeping those not listed in holds and
        /// those listed with true.</summary>
        public static Dictionary<string, IReadOnlyCollection<string>> HoldingOnly(IReadOnlyDictionary<string, IReadOnlyCollection<string>> revitSystemsByIrSystem, IReadOnlyDictionary<string, bool> holds)
        {
            // Every IR key is kept even if its list ends up empty, and such an empty entry later
            // fails Readback.
            var clean = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
            foreach (var kv in revitSystemsByIrSystem ?? new Dictionary<string, IReadOnlyCollection<string>>())
                clean[kv.Key] = (kv.Value ?? new string[0]).Where(id =>
                {
                    bool r = false;
                    // Null ids are dropped. With holds null, every other id is kept; otherwise an
                    // id missing from holds is kept, and a listed id is kept only when its value
                    // is true.
                    return id != null && ((holds == null || !holds.TryGetValue(id, out r)) | r);
                }).ToList();
            return clean;
        }

        /// <summary>R102-R105: the run's system verdict: the per-IR-system readback, the count of
        /// systems of the run against the IR systems built, the duct-only pieces among the run's
        /// systems, and the systems whose Revit names differ from their wanted names.</summary>
        public sealed class RunSystemsReadback
        {
            public int IrSystemsBuilt { get; set; }
            public int RevitSystemsOfRun { get; set; }
            public int AllSystemsOfRun { get; set; }
            public List<string> DuctOnlyPieces { get; } = new List<string>();
            /// <summary>R102: a system none of whose Revit names equals its wanted name;
            /// key -> {wanted, " | "-joined actual names or null}.</summary>
            public Dictionary<string, string[]> NameMismatches { get; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
            public bool CountsEqual => IrSystemsBuilt > 0 && RevitSystemsOfRun == IrSystemsBuilt;
            public SystemsReadback PerIrSystem { get; set; }
            public bool Ok => PerIrSystem != null && PerIrSystem.Ok && CountsEqual && NameMismatches.Count == 0;
        }

        public static RunSystemsReadback RunReadback(
            SystemsReadback perIrSystem, IReadOnlyCollection<KeyValuePair<string, bool>> systemsOfRun,
            IReadOnlyDictionary<string, KeyValuePair<string, IReadOnlyCollection<string>>> names)
        {
            // Duplicate keys are reduced to their first entry. Entries marked true count as the
            // run's Revit systems, and entries marked false go to DuctOnlyPieces, sorted
            // ordinally.
            var all = (systemsOfRun ?? new KeyValuePair<string, bool>[0])
                .Where(kv => kv.Key != null).GroupBy(kv => kv.Key, StringComparer.Ordinal).Select(g => g.First()).ToList();
            var summary = RunReadback(perIrSystem, all.Count(kv => kv.Value), names);
            // AllSystemsOfRun counts both kinds of entry. It takes no part in Ok.
            summary.AllSystemsOfRun = all.Count;
            summary.DuctOnlyPieces.AddRange(all.Where(kv => !kv.Value).Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal));
            return summary;
        }

        public static RunSystemsReadback RunReadback(SystemsReadback perIrSystem, int revitSystemsOfRun,
            IReadOnlyDictionary<string, KeyValuePair<string, IReadOnlyCollection<string>>> names)
        {
            // A null perIrSystem gives IrSystemsBuilt 0, which makes CountsEqual and Ok false.
            var run = new RunSystemsReadback { PerIrSystem = perIrSystem, IrSystemsBuilt = perIrSystem?.IrSystems ?? 0, RevitSystemsOfRun = revitSystemsOfRun };
            foreach (var kv in (names ?? new Dictionary<string, KeyValuePair<string, IReadOnlyCollection<string>>>()).OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string wanted = kv.Value.Key;
                // A blank wanted name is never checked. Otherwise one actual name equal to the
                // trimmed wanted name is enough to pass; the actual names themselves are not
                // trimmed.
                if (string.IsNullOrWhiteSpace(wanted)) continue;
                var actual = (kv.Value.Value ?? Array.Empty<string>()).Where(n => n != null).ToList();
                if (!actual.Any(n => string.Equals(n, wanted.Trim(), StringComparison.Ordinal)))
                    run.NameMismatches[kv.Key] = new[] { wanted.Trim(), actual.Count == 0 ? null : string.Join(" | ", actual) };
            }
            return run;
        }
    }
}
