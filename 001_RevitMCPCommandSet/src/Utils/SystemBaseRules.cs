/*
 * Decides which joined equipment connector becomes a duct system's base, and checks after
 * conversion that Revit holds what the network asked for. Choose asks ExpectedDirection for the
 * direction the system type needs, keeps the candidates whose assigned direction matches, and
 * accepts exactly one; in every other case it returns only Problem text. Check takes the facts
 * read back for one system and writes ledger rows for the base equipment and the flow, then passes
 * to CheckTerminalCount, which in turn calls CheckHoldsTerminals. Each disagreement raises a
 * READBACK_MISMATCH beside its row. CheckTerminalMembership runs on its own, once per terminal.
 * The three classes at the end are plain data holders with no logic beyond their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The rule for hanging a duct system on the equipment the network's schematic
    /// connects it to, and for reading the establishment back CONTRACT C6.
    ///
    /// Everything here is pure — no Revit type appears in a signature — so the rule
    /// is settled by the offline tests rather than by a round trip that pays
    /// Revit's existence proof a second time (plan D2).
    ///
    /// The rule, which is also the shape of the fix (P9-3):
    ///
    ///Without a system base the solver walks the network from its air terminals.
    /// With the equipment as the base it starts at the developed flows, and the
    /// flow it reports for a system is the terminals' sum.  So a trunk figure that
    /// would otherwise be Revit's airflow division is exact (ValidationReport §5.7,
    /// sections 10.1–10.2).
    /// </summary>
    public static class SystemBaseRules
    {
        // ------------------------------------------------------------------
        // Ledger fields
        // ------------------------------------------------------------------
        public const string BaseField = "system.base_equipment";
        /// <summary>
        /// Every check below writes its row under one of these keys and passes the same key to the
        /// raised mismatch, so a failing row and its message share a field name.
        /// </summary>
        public const string FlowField = "system.flow";
        public const string TerminalCountField = "system.terminal_count";

        /// <summary>
        /// Per terminal: every system the network holds it in must be based on
        /// the equipment the terminal hangs on CONTRACT C1 step 5.
        /// </summary>
        public const string TerminalMembershipField = "system.terminal_membership";

        /// <summary>
        /// Per converted system: a system based on the equipment must actually
        /// contain that network's terminals (CONTRACT C6).
        /// </summary>
        public const string HoldsTerminalsField = "system.holds_terminals";

        /// <summary>
        /// Tolerance of the flow readback: a decimal ratio, a relative error
        /// (ValidationReport §5.6).
        /// </summary>
        public const double FlowRelativeTolerance = 0.01;

        /// <summary>
        /// Below this the flows are treated as zero and compared absolutely.
        /// Revit stores flow in cubic feet per second, so a network is never
        /// <em>known</em> to contain none — but a system whose every terminal
        /// gave no usable flow is 0 ± rounding in any unit.
        /// </summary>
        public const double ZeroFlowAbsoluteLps = 1e-6;

        /// <summary>A supply system's base carries the air the system moves away from it: its connector points Out (MEP links).</summary>
        public const string DirectionOut = "Out";

        /// <summary>A return/exhaust system's base receives the air: its connector points In.</summary>
        public const string DirectionIn = "In";

        // ------------------------------------------------------------------
        // The base-connector choice.
        // ------------------------------------------------------------------
        /// <summary>
        /// The flow direction a system type's base connector must point along; null
        /// when the type has no single expected direction (Other, UndefinedSystemType)
        /// and the detector let it through on its contract, which names no one
        /// converter for it.  Declared from MEP_API (support/mep-link-api.md
        /// §2.2 <c>DuctDomainProperty.FlowDirection</c>): a supply duct carries air
        /// away from the device, so the device's base connector points Out; a return
        /// or exhaust duct is fed by it.
        /// </summary>
        public static string ExpectedDirection(string systemType)
        {
            // The match is ordinal and case-sensitive, so "supplyair" or a null type falls to
            // default and yields null, which Choose turns into a refusal.
            switch (systemType)
            {
                case "SupplyAir":
                    return DirectionOut;
                case "ReturnAir":
                case "ExhaustAir":
                    return DirectionIn;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pick the one joined equipment connector a system's flow is to be developed
        /// from CONTRACT C6 / D42: the join whose assigned flow direction matches the
        /// system type.
        ///
        /// Every survivable choice the detector can hand here is unambiguous in practice —
        /// a standalone (non-MEPElement) base connector is rejected by the mapping and a
        /// base line-based component is rejected by the P9 detector — but D42 still names
        /// this test rather than taking the first joined connector, because a connector
        /// whose flow does not run the way the system does must not be the system's base,
        /// however it sorts.  When the direction does not settle it the system fails
        /// closed and says why: the converter does not guess which side of a device a
        /// system runs from.
        /// </summary>
        public static BaseChoice Choose(string systemType, IReadOnlyList<BaseCandidate> candidates)
        {
            // A null list is treated like an empty one, and this test runs before the direction
            // lookup, so an empty join reports a missing connector even for an undirected type.
            if (candidates == null || candidates.Count == 0)
            {
                return new BaseChoice
                {
                    Problem = "no equipment connector is joined to this system.",
                };
            }

            string want = ExpectedDirection(systemType);
            // An undirected type fails even when exactly one connector is joined, so a single
            // candidate never gets past the direction rule.
            if (want == null)
            {
                return new BaseChoice
                {
                    Problem = "system type '" + systemType + "' has no declared base-connector direction "
                        + "(a SupplyAir system needs an Out connector, ReturnAir and ExhaustAir an In connector); "
                        + "the converter does not guess one.",
                };
            }

            // The comparison is ordinal, so a candidate whose AssignedDirection is null or differs
            // in case never matches. Example: SupplyAir with candidates Out, In and null keeps
            // only the Out one.
            List<BaseCandidate> matching = candidates.Where(c =>
                string.Equals(c.AssignedDirection, want, StringComparison.Ordinal)).ToList();

            // Exactly one match is the only path that sets Chosen; every other path returns
            // Problem text alone.
            if (matching.Count == 1)
                return new BaseChoice { Chosen = matching[0] };

            // This listing covers every candidate, not just the matches, and shows a null
            // direction as "direction unreadable", so the no-match message shows what each join
            // actually carries.
            string all = string.Join(", ", candidates.Select(c =>
                "equipment " + c.EquipmentElementId + " connector " + c.ConnectorId
                + " (" + (c.AssignedDirection ?? "direction unreadable") + ")"));
            if (matching.Count == 0)
            {
                return new BaseChoice
                {
                    Problem = "none of the joined equipment connectors has assigned flow direction " + want
                        + " as a " + systemType + " source needs: " + all + ".",
                };
            }

            // Two or more matches remain here. The message names only the matching connectors,
            // since they are what makes the base ambiguous.
            return new BaseChoice
            {
                Problem = matching.Count + " joined equipment connectors qualify as the " + systemType
                    + " source, so the base is ambiguous ("
                    + string.Join(", ", matching.Select(c => "equipment " + c.EquipmentElementId + " connector " + c.ConnectorId))
                    + "); join one equipment connector per system.",
            };
        }

        // ------------------------------------------------------------------
        // The flow readback (CONTRACT C6, ValidationReport §5.6).
        // ------------------------------------------------------------------
        /// <summary>
        /// Whether Revit's computed system flow agrees with the network's printed
        /// flow.  With the source set this is known to hold exactly for the
        /// reference network (ValidationReport §5.7, section 10.1, 164.130 vs
        /// 164.130 L/s); the comparison stays a check because a Revit that solved
        /// differently has taken this tool somewhere else.
        /// </summary>
        public static bool FlowAgrees(double systemFlowLps, double terminalFlowSumLps)
        {
            // NaN fails every comparison. An infinite sum would give an infinite tolerance that
            // any finite system flow would pass. So any non-finite input is rejected before the
            // arithmetic.
            if (double.IsNaN(systemFlowLps) || double.IsInfinity(systemFlowLps)
                || double.IsNaN(terminalFlowSumLps) || double.IsInfinity(terminalFlowSumLps))
            {
                return false;
            }
            // The tolerance scales with the terminals' sum, not with Revit's figure. For a sum of
            // 164.130 L/s it is 1.6413, so a system flow from 162.4887 to 165.7713 agrees.
            double tol = FlowTolerance(terminalFlowSumLps);
            return Math.Abs(systemFlowLps - terminalFlowSumLps) <= tol;
        }

        /// <summary>
        /// The absolute tolerance compared flows are held to: a decimal ratio of
        /// the flow, with an absolute floor for a system that carries none.
        /// </summary>
        public static double FlowTolerance(double terminalFlowSumLps)
        {
            // Only an exact zero takes the absolute floor (negative zero included). A tiny nonzero
            // sum such as 1e-9 gets 1e-11 instead. Math.Abs keeps a negative sum from giving a
            // negative tolerance that no difference could meet.
            return terminalFlowSumLps == 0.0
                ? ZeroFlowAbsoluteLps
                : FlowRelativeTolerance * Math.Abs(terminalFlowSumLps);
        }

        /// <summary>
        /// Read the establishment back out of what Revit actually holds and say
        /// what the ledger must record about it.  Every call records one row per
        /// field it checked; anything that disagreed is a failure in the overall
        /// report with its cause.
        /// </summary>
        public static void Check(FidelityLedger ledger, SystemBaseFacts facts)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            if (facts == null) throw new ArgumentNullException("facts");

            // With a reference, every message here begins "reference: "; without one it begins
            // bare.
            string where = facts.Reference == null ? "" : facts.Reference + ": ";

            // ---- the base equipment ----
            bool baseOk = facts.ExpectedBaseEquipmentId != null
                && string.Equals(facts.ExpectedBaseEquipmentId, facts.ActualBaseEquipmentId, StringComparison.Ordinal);
            // The base passes only when an expected id exists and equals the actual id ordinally.
            // Two null ids therefore fail, so a network with no attached equipment records a
            // failed row rather than a vacuous pass.
            ledger.AddRow(facts.SystemId, BaseField, facts.ExpectedBaseEquipmentId, facts.ActualBaseEquipmentId, null, null, baseOk);
            if (!baseOk)
            {
                // The attempts log is appended only when it holds non-whitespace text, so an empty
                // log leaves the message unchanged.
                ledger.Raise("READBACK_MISMATCH",
                    where + "the system's base equipment is "
                        + (facts.ActualBaseEquipmentId == null ? "not set" : "element " + facts.ActualBaseEquipmentId)
                        + ", not the equipment attached to the network (element " + facts.ExpectedBaseEquipmentId
                        + "). With no source Revit solves the network from the terminals alone, so the trunk flow is "
                        + "not the terminals' sum." + (string.IsNullOrWhiteSpace(facts.Attempts) ? "" : " Tried: " + facts.Attempts),
                    facts.SystemId, facts.Reference, BaseField, facts.ExpectedBaseEquipmentId, facts.ActualBaseEquipmentId);
            }

            // ---- the system flow ----
            if (!facts.FlowReadable)
            {
                // With no readable flow the actual value is null and the row is a forced failure.
                // No tolerance is passed to the raise, because there is no number to compare.
                ledger.AddRow(facts.SystemId, FlowField, facts.TerminalFlowSumLps, null, "L/s", null, false);
                ledger.Raise("READBACK_MISMATCH",
                    where + "the system flow could not be read back from the committed model"
                        + (string.IsNullOrWhiteSpace(facts.FlowProblem) ? "." : " (" + facts.FlowProblem + ")."),
                    facts.SystemId, facts.Reference, FlowField, facts.TerminalFlowSumLps, null, "L/s");
            }
            else
            {
                // The row records the terminals' sum as expected, Revit's L/s figure as actual,
                // and also the raw internal reading, so a failing row can be traced back to the
                // value Revit returned.
                bool flowOk = FlowAgrees(facts.SystemFlowLps, facts.TerminalFlowSumLps);
                ledger.AddRow(
                    facts.SystemId, FlowField,
                    facts.TerminalFlowSumLps, facts.SystemFlowLps,
                    "L/s", facts.SystemFlowRawInternal, flowOk);
                if (!flowOk)
                {
                    // The text states the tolerance as a percentage (0.01 shows as 1 %). The last
                    // argument is the absolute tolerance from FlowTolerance, so the ledger gets
                    // the L/s band the comparison actually used.
                    ledger.Raise("READBACK_MISMATCH",
                        where + "the system flow Revit computed is " + WriteFidelity.Invariant(facts.SystemFlowLps)
                            + " L/s, not the " + WriteFidelity.Invariant(facts.TerminalFlowSumLps)
                            + " L/s the " + facts.TerminalCount + " terminal(s) of the network that Revit holds in it carry"
                            + (facts.TerminalsWithoutFlow > 0
                                ? " (" + facts.TerminalsWithoutFlow + " of them gave no flow_lps: their share is the family default, not a printed value)"
                                : "")
                            + " (tolerance " + WriteFidelity.Invariant(FlowRelativeTolerance * 100.0) + " % relative, CONTRACT C6).",
                        facts.SystemId, facts.Reference, FlowField, facts.TerminalFlowSumLps, facts.SystemFlowLps, "L/s",
                        FlowTolerance(facts.TerminalFlowSumLps));
                }
            }

            // ---- the membership count ----
            CheckTerminalCount(ledger, facts, where);
        }

        // ------------------------------------------------------------------
        // Membership of what the base holds (CONTRACT C6, P9-3 bug 3).
        // ------------------------------------------------------------------
        private static void CheckTerminalCount(FidelityLedger ledger, SystemBaseFacts facts, string where)
        {
            // A null listed count fails as well as a different one. Example: 4 connected terminals
            // with 3 listed fails, and so do 4 with an unreadable list; 4 against 4 passes.
            bool listedOk = facts.ListedTerminalCount.HasValue
                && facts.ListedTerminalCount.Value == facts.TerminalCount;
            ledger.AddRow(
                facts.SystemId, TerminalCountField,
                facts.TerminalCount, facts.ListedTerminalCount,
                null, null, listedOk);
            // The message separates a count that disagrees from a list that could not be read,
            // because each needs a different follow-up in the model.
            if (!listedOk)
            {
                ledger.Raise("READBACK_MISMATCH",
                    where + (facts.ListedTerminalCount.HasValue
                        ? "Revit lists " + facts.ListedTerminalCount.Value + " air terminal(s) in system " + facts.SystemId
                            + " but " + facts.TerminalCount + " of the network's terminal(s) are connected to it, "
                            + "so a terminal the schematic printed is not in the system's flow."
                        : "the air terminals Revit lists in system " + facts.SystemId
                            + " could not be read back, so the " + facts.TerminalCount
                            + " terminal(s) connected to it cannot be confirmed as part of its flow."),
                    facts.SystemId, facts.Reference, TerminalCountField, facts.TerminalCount, facts.ListedTerminalCount);
            }

            // The holds-terminals check always runs after the count check, whatever its result, so
            // one Check call reaches both.
            CheckHoldsTerminals(ledger, facts, where);
        }

        private static void CheckHoldsTerminals(FidelityLedger ledger, SystemBaseFacts facts, string where)
        {
            // When the network has no connected terminals, no row is written at all, so such a
            // system has no holds-terminals entry in the ledger, not even a passing one.
            if (facts.NetworkConnectedTerminals <= 0)
                return;

            // Any positive TerminalCount passes. How many of the network's
            // NetworkConnectedTerminals the system holds is not compared here.
            bool ok = facts.TerminalCount > 0;
            // Expected is always true, so the row reads true/true on success and true/false on
            // failure.
            ledger.AddRow(
                facts.SystemId, HoldsTerminalsField,
                true, ok,
                null, null, ok);
            if (ok)
                return;

            ledger.Raise("READBACK_MISMATCH",
                where + "system " + facts.SystemId
                    + " has the equipment as its base but holds none of the network's "
                    + facts.NetworkConnectedTerminals + " connected terminal(s): they are in other systems "
                    + "(segments that touch with no declared fitting form separate systems) or in none, "
                    + "so the equipment feeds none of their printed flow.",
                facts.SystemId, facts.Reference, HoldsTerminalsField, true, false);
        }

        /// <summary>
        /// Read each terminal's conversion back from Revit as CONTRACT C6 reads a
        /// system back: the result must be true of every system the network's
        /// equipment is the base of, because a terminal in the base the schematic
        /// connected its segment to and in none of them is not part of that network's
        /// flow.
        ///
        /// The terminal's own printed flow says how much of the equipment's flow it
        /// carries, so the message can say what the installed model gives that
        /// schematic's branch — but the failure is the membership, not the size:
        /// what the equipment supplies depends on what a MODIFIED OTHER schedule
        /// changes (CONTRACT C3-G), and a terminal the schematic routed through the
        /// equipment and that Revit holds in no system is not moved to another unit
        /// (CONTRACT D34).
        /// </summary>
        public static void CheckTerminalMembership(
            FidelityLedger ledger,
            IReadOnlyList<TerminalMembership> terminals,
            IReadOnlyList<string> baseSystemIds)
        {
            if (ledger == null) throw new ArgumentNullException("ledger");
            // A missing ledger is an error, but a null terminal list records nothing and returns
            // quietly.
            if (terminals == null) return;

            // The base-system list is built once and reused in every terminal's message. A null or
            // empty list reads "no system".
            string bases = baseSystemIds == null || baseSystemIds.Count == 0
                ? "no system"
                : "system " + string.Join(", ", baseSystemIds);

            foreach (TerminalMembership terminal in terminals)
            {
                // Duplicate ids count once, so a terminal listed twice under the same system still
                // passes. Example: {A, A} gives 1 and passes, {A, B} gives 2 and fails, and an
                // empty list gives 0 and fails.
                int inBase = terminal.BaseSystemIds.Distinct(StringComparer.Ordinal).Count();
                bool ok = inBase == 1;

                ledger.AddRow(
                    terminal.TerminalElementId, TerminalMembershipField,
                    1, inBase,
                    null, null, ok);
                if (ok)
                    continue;

                // The printed flow appears in the message only when the terminal supplied one, and
                // is formatted invariantly.
                string flow = terminal.RequestedLps.HasValue
                    ? " (" + WriteFidelity.Invariant(terminal.RequestedLps.Value) + " L/s printed)"
                    : "";
                // Zero systems and several systems read differently: with zero the message lists
                // every base system the terminal missed; with several it lists only the distinct
                // systems that hold it, whose flow would count it more than once.
                string held = inBase == 0
                    ? "Revit holds it in none of the systems the network's equipment is the base of ("
                        + bases + "), so the equipment feeds none of its flow" + flow + ": it is in another system or in none."
                    : "Revit holds it in " + inBase + " of the systems the network's equipment is the base of ("
                        + string.Join(", ", terminal.BaseSystemIds.Distinct(StringComparer.Ordinal)) + "), so its flow" + flow + " is counted in each.";

                // Unlike Check, rows and raises here are keyed by the terminal's element id, and
                // the message always leads with the terminal's Reference, with no null guard.
                ledger.Raise("READBACK_MISMATCH",
                    terminal.Reference + ": connect_to_segment_id '" + terminal.ConnectSegmentId + "' was asked for. " + held,
                    terminal.TerminalElementId, terminal.Reference,
                    TerminalMembershipField, 1, inBase);
            }
        }
    }

    // ----------------------------------------------------------------------
    // The pure form of the base-connector detector (RevitReferenceData §19.8).
    // ----------------------------------------------------------------------

    /// <summary>One base-connector fact read off the element — flow semantics from connector domains/classification/direction, NOT from <c>Connector.Shape</c> (CONTRACT E2) and NOT from element kind (D10). No Revit type appears here so the rule is settled by the offline tests (plan D2).</summary>
    public sealed class SystemConnectorFact
    {
        public int Index { get; set; }
        public string Domain { get; set; }
        public string Classification { get; set; }
        public string Direction { get; set; }
        /// <summary>
        /// Connected is kept apart from Direction, so a fact can record a direction whether or not
        /// the connector is joined.
        /// </summary>
        public bool Connected { get; set; }
    }

    /// <summary>A system's members cut by CONTRACT C6's one membership rule: <see cref="Harvest"/> is the maximal physically connected group of members that carry flow turned into the system primitive the network's own connectivity would produce; <see cref="GenericOnly"/> is a system the flow-carrier members of which are all generic MEP (CONTRACT C0 step 5) turned over generic-only with its printed direction written onto the curve; a system that is neither fails, unconverted, and is said so.</summary>
    public sealed class SystemMemberPlan
    {
        /// <summary>
        /// Harvest has a private setter and starts as an empty list, so callers fill it but can
        /// never replace it or find it null.
        /// </summary>
        public List<int> Harvest { get; private set; }
        public bool Networked { get; set; }
        public bool GenericOnly { get; set; }
        public string Problem { get; set; }
        public SystemMemberPlan() { Harvest = new List<int>(); }
    }

    /// <summary>
    /// This class has the same shape as SystemMemberPlan: a list that starts empty and cannot be
    /// replaced, a Networked flag and Problem text.
    /// </summary>
    public sealed class SystemBasePlan
    {
        /// <summary>
        /// Candidates is created in the constructor with a private setter, so it is never null,
        /// even for a plan that reports a Problem.
        /// </summary>
        public List<int> Candidates { get; private set; }
        /// <summary>False when the set must be given up without building: no single connector point of the element reaches the whole harvest (a plain multi-connector group, or a slab-out element holding the placeholder connector without the system across it).</summary>
        public bool Networked { get; set; }
        public string Problem { get; set; }
        public SystemBasePlan() { Candidates = new List<int>(); }
    }
}
