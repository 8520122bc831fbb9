/*
 * Runs a whole duct-network build as one external-event call: it resets per-run state, validates
 * the request and resolves types, level and symbols, and converts every requested point to project
 * feet before any model write. A dry run stops after the checks and returns a predicted plan.
 * Otherwise a ledger refusal stops it before any write, and a passing request builds ducts,
 * fittings, equipment, terminals, marks and systems in one transaction inside a named group. It
 * then reads the result back and keeps the group only if nothing was refused. Every path ends in
 * one result envelope, a copy written to disk and a signal to the waiting caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates a whole duct network in one transaction group: every duct, fitting, terminal and
    /// equipment element commits as a unit, or the whole network is refused and rolled back.
    /// Stages in order: (1) ducts, (2) fittings, (3) equipment joined to named ducts,
    /// (4) terminals, (5) marks and system assignment. A failing row aborts the build with the
    /// failing stage and index.
    /// </summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Entry point called on the application thread. It never lets an exception escape: every
        /// outcome, including validation errors, becomes an envelope in Result, and the finally
        /// block always signals the waiter.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Stored for the stage helpers called below, which run within this same call.
            _uiApp = uiapp;

            // Covers the whole call from validation to envelope, so Ms in every envelope includes
            // validation time, while the per-stage timings below cover only the transaction
            // stages.
            var stopwatch = Stopwatch.StartNew();
            // Envelope warnings.
            var warnings = new List<string>();
            // Constructed before validation, so validation failures are enveloped too.
            var ledger = new FidelityLedger(true);
            // The ledger, provenance writer, label writer and strict write set are rebuilt for
            // every run so refusals, labels and parameter writes from an earlier build cannot leak
            // into this envelope; they share one ledger.
            _ledger = ledger;
            _provenance = new ProvenanceWriter(_doc, ledger);
            _labels = new LabelWriter(_doc, ledger);
            // Parameter writes recorded here are checked by StrictParameterWrite.Verify inside the
            // transaction, before commit.
            _writes = new StrictWriteSet();
            _collector = null;
            _baseCollector = null;
            // Set by the system-base step only when it opens its own transaction; it decides below
            // whether equipment, connections and labels must be read back a second time.
            _baseTransactionRan = false;
            _fittings.Clear();
            _takeoffIds.Clear();
            _ductTypeNames = null;
            _derived.Clear();
            _assumed.Clear();
            _flows.Clear();
            _fallbackJoins.Clear();
            _revitComputed.Clear();
            _predictedRevitComputed.Clear();
            _predictedFallbacks.Clear();
            // An external event handler instance can be reused, so per-run accumulators
            // are reset here like the fitting and takeoff lists above.
            _fittedSegments.Clear();
            // Cleared before the request is read, so a run that fails on missing data does not
            // keep the previous run's fix mode.
            FixMode = false;

            // transactionRan becomes true once the group starts and feeds the Txn label, while
            // committed becomes true only after the group is assimilated; a build that committed
            // its transaction but was then refused still reports committed false.
            var transactionRan = false;
            var committed = false;
            var ductStageIds = new List<string>();
            var fittingStageIds = new List<string>();
            var terminalStageIds = new List<string>();
            var systemStageIds = new List<string>();
            var equipmentStageIds = new List<string>();
            var equipmentConnections = new List<EquipmentConnectionResult>();
            var equipmentReadback = new List<object>();
            var systemBase = new List<object>();
            // Passed by reference to the terminal stage, which adds to it; it is reset to zero if
            // the build rolls back.
            var autoConnectedCount = 0;
            var systemStageRan = false;
            // -1 marks a stage that never ran, for example when an earlier stage throws; stageMs
            // then shows which stages finished.
            var ductMs = -1L;
            var fittingMs = -1L;
            var equipmentMs = -1L;
            var terminalMs = -1L;
            var systemMs = -1L;
            try
            {
                // A missing request becomes an ArgumentNullException, caught by the general
                // handler below, so it is reported with failedStage null and failedIndex -1.
                var data = NetworkData
                           ?? throw new ArgumentNullException(nameof(NetworkData), "No duct network data provided");
                // These flags are copied onto the ledger and handler before validation, so
                // refusals raised during validation already follow the requested strictness and
                // fix mode.
                ledger.Strict = data.Strict;
                RequireTakeoffProvenance = data.RequireFittingProvenance;
                FixMode = data.JoinFailuresAreFixes;
                ledger.JoinFailuresAreFixes = FixMode;

                // ── VALIDATE (no Revit writes) ──────────────────────────────────
                var segments = ValidateSegments(data);
                // Validation runs in dependency order: fittings and terminals are checked against
                // the validated segments, and equipment against segments and terminals, so a later
                // check can rely on the earlier lists.
                var fittingSpecs = ValidateFittings(data, segments);
                var terminals = ValidateTerminals(data, segments);
                var equipment = ValidateEquipment(data, segments, terminals);
                // Engineering checks only add warnings here; they do not throw.
                CheckEngineeredInputs(segments, terminals, equipment, warnings);

                // Types resolve before any write: a missing system type only warns,
                // while the duct type and the level are required.
                var hasSystemRef =
                    !string.IsNullOrWhiteSpace(data.SystemTypeId) ||
                    !string.IsNullOrWhiteSpace(data.SystemTypeName);
                // Stays InvalidElementId when no system type is named, which the duct stage then
                // uses for an unclassified network and the plan reports as a null system id.
                var systemTypeId = ElementId.InvalidElementId;
                if (hasSystemRef)
                    systemTypeId = ResolveByIdOrName<MechanicalSystemType>(
                        data.SystemTypeId,
                        data.SystemTypeName,
                        "MechanicalSystemType");
                else
                    AddWarning(warnings,
                        "No systemTypeId/systemTypeName provided; every duct in this network will be " +
                        "created without a MEP system assignment (ElementId.InvalidElementId), exactly " +
                        "as create_duct behaves. The 'system' stage cannot assign one afterwards - " +
                        "re-run with systemTypeName (e.g. 'Supply Air') if you need the network classified.");

                // A missing shared-parameter binding is recorded on the ledger instead of thrown,
                // so validation continues; if the ledger counts it as a refusal, the refusal check
                // before the transaction stops the build with every refusal listed.
                var labelBindingProblem = SystemLabels.Wanted(data.SystemLabel) ? LabelBindingProblem() : null;
                if (labelBindingProblem != null)
                    ledger.Raise("PROVENANCE_NOT_BOUND",
                        $"system_label was given but {labelBindingProblem}, so the IR system name cannot be " +
                        "written to the system. Run bind_shared_parameters first.",
                        null, "systemLabel", SystemLabels.ParameterName, data.SystemLabel);

                // The duct type resolves before the transaction, so a missing type refuses at validation.
                var ductTypeId = ResolveByIdOrName<DuctType>(data.DuctTypeId, data.DuctTypeName, "DuctType");
                // A null duct type is refused with the list of candidate duct types in the
                // document, and no default is chosen.
                if (ductTypeId == null)
                    throw new ArgumentException(
                        "build_duct_network requires duct_type_id or duct_type_name - there is no default " +
                        "DuctType. " + CandidateList<DuctType>());
                var levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                _ductTypeId = ductTypeId;
                _systemTypeIdForBranches = systemTypeId;
                _levelIdForBranches = levelId;
                // The classification is derived only when a system type was named and resolves to
                // an MEPSystemType; otherwise it stays null.
                _networkClassification = hasSystemRef && _doc.GetElement(systemTypeId) is MEPSystemType st
                    ? EquipmentJoinRules.NetworkClassification(st.SystemClassification.ToString())
                    : null;

                if (levelId == null)
                    throw new ArgumentException(
                        "build_duct_network requires level_id or level_name - there is no default level. " +
                        CandidateList<Level>());
                // Guards the cast: a resolved id that is not a Level is an error rather than a
                // silent null used in every z conversion below.
                if (!(_doc.GetElement(levelId) is Level level))
                    throw new InvalidOperationException(
                        $"Resolved level_id '{levelId.GetValue()}' did not resolve back to a Level.");

                // Terminal and equipment symbols resolve here, before any write (in a dry run too),
                // so an unusable one aborts with its message and index.
                foreach (var term in terminals)
                {
                    // Each terminal symbol resolves before any write, so an unusable family
                    // refuses the request even in a dry run.
                    term.Symbol = ResolveTerminalSymbol(term, warnings);
                }

                foreach (var eq in equipment)
                {
                    // Resolution errors are rethrown with the equipment index and id. As plain
                    // ArgumentExceptions they reach the general handler, so failedStage stays null
                    // even though the message names the row.
                    try { eq.Symbol = EquipmentSymbolResolver.Resolve(_doc, eq.FamilyTypeId, eq.FamilyTypeName, null); }
                    catch (ArgumentException ex) { throw new ArgumentException($"network.equipment[{eq.Index}] (id '{eq.Id}'): {ex.Message}"); }
                    // A family whose hosting cannot be placed is refused rather than force-placed.
                    var equipmentHostingProblem = MepPlacement.Refusal(eq.Symbol);
                    if (equipmentHostingProblem != null)
                        throw new StageFailureException("equipment", eq.Index,
                            $"network.equipment[{eq.Index}] (id '{eq.Id}'): {equipmentHostingProblem}");
                }

                // Resolve geometric endpoints up front — fail fast before any Revit write.
                // Every geometric z in the request is an offset above the resolved level's
                // elevation in the internal frame.
                foreach (var seg in segments)
                {
                    // Each end's z is chosen per segment with the network ZOffsetMm as input, then
                    // offset from the level elevation into project feet; both ends convert
                    // separately, so a sloped segment keeps two heights.
                    seg.StartXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(seg.FromX, seg.FromY, SegmentZRules.StartZ(seg.ZStartMm, data.ZOffsetMm)), level);
                    seg.EndXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(seg.ToX, seg.ToY, SegmentZRules.EndZ(seg.ZEndMm, data.ZOffsetMm)), level);
                }

                // A fitting's node z comes from the segments meeting at it (only the first
                // segment for a take-off); a node the segments disagree on is refused.
                for (var i = 0; i < fittingSpecs.Count; i++)
                {
                    var fitting = fittingSpecs[i];
                    var pairZ = new List<ZEnds>();
                    // A take-off uses only its first segment for the node height, because the
                    // branch it feeds may sit at another height; an elbow, tee or cross uses every
                    // segment meeting at the node.
                    foreach (var seg in (fitting.Kind == "takeoff" ? fitting.Segments.Take(1) : fitting.Segments))
                        pairZ.Add(new ZEnds(
                            seg.FromX, seg.FromY,
                            SegmentZRules.StartZ(seg.ZStartMm, data.ZOffsetMm),
                            seg.ToX, seg.ToY,
                            SegmentZRules.EndZ(seg.ZEndMm, data.ZOffsetMm)));
                    // The segments' heights at the fitting's plan point must agree; a disagreement
                    // comes back in nodeProblem and refuses the fitting as stage "fittings" at its
                    // list index.
                    var nodeZ = SegmentZRules.NodeZ(pairZ, fitting.AtX, fitting.AtY, 1.0, out var nodeProblem);
                    if (nodeProblem != null)
                        throw new StageFailureException("fittings", i,
                            $"network.fittings[{i}] (kind '{fitting.Kind}'): {nodeProblem}");
                    // When no segment yields a height at the node, the fitting falls back to the
                    // network ZOffsetMm. For example, with ZOffsetMm 2700 and no match, the node
                    // sits 2700 mm above the level.
                    fitting.NodeZMm = nodeZ ?? data.ZOffsetMm;
                    fitting.NodeXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(fitting.AtX, fitting.AtY, fitting.NodeZMm), level);
                }

                // A terminal/equipment's own z: its z_offset_mm when given, else its
                // segment's own z at the attachment point.
                foreach (var terminal in terminals)
                {
                    // An explicit z_offset_mm wins; otherwise the terminal takes the height of the
                    // segment it joins at its own plan point, so a terminal on a sloped run
                    // follows that slope.
                    var z = terminal.ZOffsetMm ?? SegmentOwnZ(
                        terminal.ConnectSegment, terminal.AtX, terminal.AtY, data.ZOffsetMm);
                    terminal.AtMm = new JZPoint(terminal.AtX, terminal.AtY, z);
                    terminal.AtXYZ = LevelDatum.ToProjectFeet(terminal.AtMm, level);
                    if (terminal.OnDuctAtMm != null)
                        terminal.OnDuctAtXYZ = LevelDatum.ToProjectFeet(
                            new JZPoint(terminal.OnDuctAtMm[0], terminal.OnDuctAtMm[1], terminal.OnDuctAtMm[2]), level);
                    // A terminal joining a segment with no own height may host on that segment's end.
                    if (terminal.ConnectSegment != null && !terminal.ZOffsetMm.HasValue)
                    {
                        // The outward direction at the segment end nearest the terminal decides,
                        // together with the family placement type, whether the terminal is hosted
                        // on a plane through that run end; this is only considered when the
                        // terminal has no own height.
                        var outward = OutwardAtNearestEnd(terminal.ConnectSegment, terminal.AtXYZ);
                        terminal.HostsOnRunEnd = RunEndRules.HostsOnRunEnd(
                            terminal.Symbol.Family.FamilyPlacementType.ToString(), true,
                            false,
                            outward.X, outward.Y, outward.Z);
                    }
                    // Run-end hosting and hosting on a raised reference plane are exclusive: the
                    // raised-plane check and its refusal apply only when the terminal is not
                    // hosted on the run end.
                    if (terminal.HostsOnRunEnd)
                        AddWarning(warnings,
                            $"network.terminals[{terminal.Index}] ('{terminal.Symbol.Family.Name}: " +
                            $"{terminal.Symbol.Name}', WorkPlaneBased) joins the end of horizontal segment " +
                            $"'{terminal.ConnectSegment.Id}': it is hosted on a Gardetec plane through that end, " +
                            "normal to it, placed so its connector lies on the end, joined there and read back (R49).");
                    else if (MepPlacement.HostFor(terminal.Symbol, terminal.AtMm)
                             == "raised_reference_plane")
                    {
                        // A terminal above the level hosts on a reference plane at that height;
                        // one that cannot be moved there is refused, in a dry run too.
                        var movedProblem = MepPlacement.MovedRaisedPlaneRefusal(_doc, terminal.Symbol, level, terminal.AtMm);
                        if (movedProblem != null)
                            throw new StageFailureException("terminals", terminal.Index,
                                $"network.terminals[{terminal.Index}]: {movedProblem}");
                        AddWarning(warnings,
                            $"network.terminals[{terminal.Index}] ('{terminal.Symbol.Family.Name}: " +
                            $"{terminal.Symbol.Name}', WorkPlaneBased) is " +
                            $"{WriteFidelity.Invariant(terminal.AtMm.Z)} mm " +
                            $"above level '{level.Name}': it is hosted on a Gardetec reference plane at that " +
                            "height (R42(a)), facing up, and read back.");
                    }
                    // A terminal joining a horizontal segment end at the segment's own height may
                    // have a vertical neck that cannot face the duct end; warn once, up front.
                    if (!terminal.HostsOnRunEnd && terminal.ConnectSegment != null && !terminal.ZOffsetMm.HasValue)
                    {
                        // The run vector from start to end, in project feet, lets the facing rule
                        // see whether the joined segment is horizontal; it only produces a warning
                        // and never blocks the build.
                        var run = terminal.ConnectSegment.EndXYZ - terminal.ConnectSegment.StartXYZ;
                        var placement = terminal.Symbol.Family.FamilyPlacementType.ToString();
                        if (TerminalFacingRules.VerticalNeckRisk(placement, run.X, run.Y, run.Z))
                            AddWarning(warnings,
                                $"network.terminals[{terminal.Index}] ('{terminal.Symbol.Family.Name}: {terminal.Symbol.Name}', {placement}) " +
                                $"joins the end of horizontal segment '{terminal.ConnectSegment.Id}' with " +
                                "no z_offset_mm: it may be refused at commit, because a vertical neck cannot " +
                                "face a horizontal duct end. Give the terminal its own z_offset_mm below the " +
                                "segment so a takeoff is built (M17), or use a family whose connector is " +
                                "horizontal (a sidewall diffuser).");
                    }
                }

                foreach (var eq in equipment)
                {
                    // Equipment without its own height takes the height of its first connection's
                    // segment at the equipment point; with no connection, the null segment is
                    // passed on and the network offset decides.
                    var equipmentZ = eq.ZOffsetMm ?? SegmentOwnZ(
                        eq.Connections?.FirstOrDefault()?.Segment, eq.AtX, eq.AtY, data.ZOffsetMm);
                    eq.AtMm = new JZPoint(eq.AtX, eq.AtY, equipmentZ);
                    // Equipment above the level hosts on a reference plane at that height, as terminals do.
                    if (MepPlacement.HostFor(eq.Symbol, eq.AtMm) == "raised_reference_plane")
                    {
                        var equipmentMovedProblem = MepPlacement.MovedRaisedPlaneRefusal(
                            _doc, eq.Symbol, level, eq.AtMm);
                        if (equipmentMovedProblem != null)
                            throw new StageFailureException("equipment", eq.Index,
                                $"network.equipment[{eq.Index}] (id '{eq.Id}'): {equipmentMovedProblem}");
                        AddWarning(warnings,
                            $"network.equipment[{eq.Index}] (id '{eq.Id}', WorkPlaneBased) is " +
                            $"{WriteFidelity.Invariant(eq.AtMm.Z)} mm above level '{level.Name}': " +
                            "it is hosted on a Gardetec reference plane at that height (R42(a)), facing up, and read back.");
                    }

                }

                // ── DRY RUN ─────────────────────────────────────────────────────────
                // Checks that do not need a committed network run the same code as the
                // commit path; the rest are predicted; nothing is written.
                if (FixMode && !data.DryRun)
                    PredictedFittingsOnly(() => { CheckElbowBends(fittingSpecs); CheckJunctions(fittingSpecs); CheckRoutingParts(fittingSpecs, ductTypeId, warnings); }, warnings);
                else if (FixMode && data.DryRun)
                    PredictedChains(() => { CheckElbowBends(fittingSpecs); CheckJunctions(fittingSpecs); CheckRoutingParts(fittingSpecs, ductTypeId, warnings); }, fittingSpecs);
                else
                {
                    // With fix mode off, the three fitting checks run directly; with fix mode on,
                    // the same checks run through a prediction wrapper, one for a real build and
                    // another for a dry run.
                    CheckElbowBends(fittingSpecs);
                    CheckJunctions(fittingSpecs);
                    CheckRoutingParts(fittingSpecs, ductTypeId, warnings);
                }
                // The predictions below run only in a dry run; a real build finds joins, reach and
                // riser turns from the committed model instead.
                if (data.DryRun) PredictJoins(level, terminals, equipment, warnings);
                if (data.DryRun) PredictReach(segments, fittingSpecs, terminals, equipment);
                if (data.DryRun) PredictRiserTurns(segments, warnings);
                if (data.DryRun)
                {
                    // In strict mode no assumptions are raised, so a strict dry run reports only
                    // real refusals and warnings.
                    if (!ledger.Strict) RaiseDryRunAssumptions(segments, terminals);
                    // The first segment stands for the whole request in the plan, showing the
                    // resolved start, end and size parameters a real build would use.
                    var plan = segments[0];
                    stopwatch.Stop();
                    var dryEnvelope = new FidelityEnvelope(ledger)
                    {
                        DryRun = true, Txn = null, Ms = stopwatch.ElapsedMilliseconds,
                    };
                    dryEnvelope.AddWarnings(warnings);
                    // Fix locations are reported in both dry and real runs, so the same request
                    // can be compared across the two.
                    dryEnvelope.Extras["fixLocations"] = FixLocations(fittingSpecs, terminals, equipment);
                    dryEnvelope.Extras["predictedRevitComputed"] = _predictedRevitComputed.ToList();
                    if (FixMode) dryEnvelope.Extras["predictedFallbacks"] = _predictedFallbacks.ToList();
                    dryEnvelope.Extras["plan"] = new
                {
                    levelId = levelId.GetValue().ToString(),
                    ductTypeId = ductTypeId.GetValue().ToString(),
                    systemTypeId = hasSystemRef ? systemTypeId.GetValue().ToString() : null,
                    systemLabel = SystemLabels.Wanted(data.SystemLabel)
                        ? new { parameter = SystemLabels.ParameterName, value = data.SystemLabel }
                        : null,
                    zOffsetMm = new
                    {
                        rule = "z is an offset above the resolved level's elevation in the internal "
                               + "frame (Level.ProjectElevation, R45)",
                        level = level.Name,
                        levelElevationMm = ParameterUnitHelper.FeetToMillimeters(
                            LevelDatum.LevelFeet(level)),
                        zOffsetMm = data.ZOffsetMm,
                    },
                    ductSegmentCount = segments.Count,
                    fittingCount = fittingSpecs.Count,
                    terminalCount = terminals.Count,
                    equipmentCount = equipment.Count,
                    equipment = equipment.Select(eq => new
                    {
                        id = eq.Id,
                        symbolId = ((Element)eq.Symbol).Id.GetValue().ToString(),
                        hostingPlacement = eq.Symbol.Family.FamilyPlacementType.ToString(),
                    }).ToList(),
                    ductSegment = new
                    {
                        id = plan.Id,
                        start = new { x = plan.StartXYZ.X, y = plan.StartXYZ.Y, z = plan.StartXYZ.Z },
                        end = new { x = plan.EndXYZ.X, y = plan.EndXYZ.Y, z = plan.EndXYZ.Z },
                        sizeParams = BuildSizeParamsFeet(plan),
                    },
                };
                    // Returning here still runs the finally block, so a dry-run envelope is also
                    // written to disk and the waiter is released.
                    Result = dryEnvelope.Complete();
                    return;
                }

                // Strict refusals: a ledger refusal aborts BEFORE the transaction with the
                // complete enveloped list.
                if (ledger.HasRefusal)
                {
                    // Reached only by a real build: refusals collected during validation end the
                    // call before any transaction is opened, so the document is left untouched.
                    stopwatch.Stop();
                    var refusalEnvelope = new FidelityEnvelope(ledger)
                    {
                        Committed = false, Txn = null, Ms = stopwatch.ElapsedMilliseconds,
                    };
                    refusalEnvelope.AddWarnings(warnings);
                    // failedStage null with failedIndex -1 marks a failure not tied to one row,
                    // unlike a StageFailureException.
                    refusalEnvelope.Extras["failedStage"] = null;
                    refusalEnvelope.Extras["failedIndex"] = -1;
                    Result = refusalEnvelope.Complete();
                    return;
                }

                // ── COMMIT: one transaction for the whole set ──────────
                // The network transaction is nested in a TransactionGroup named for this call,
                // so the build assimilates into one named undo entry.
                using (var group = new TransactionGroup(_doc, GroupName))
                {
                group.Start();
                // Set right after the group starts, so a failure anywhere later still reports the
                // named transaction in its Txn label.
                transactionRan = true;
                try
                {
                // Holds the inner transaction's outcome after its using block ends; the
                // post-commit steps and the group decision both depend on it.
                bool transactionCommitted;
                using (var transaction = new Transaction(_doc, BuildTransactionName))
                {
                    // The failure collector is installed before Start so warnings and errors
                    // raised during the stages and at commit are captured and later absorbed into
                    // the envelope.
                    _collector = FidelityFailureCollector.Install(transaction);
                    transaction.Start();
                    try
                    {
                        var sw = Stopwatch.StartNew();

                        // Stage 1 — ducts on their resolved geometric points.
                        RunDuctStage(segments, systemTypeId, ductTypeId, levelId, ductStageIds, warnings);
                        ductMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        // Stage 2 — elbows/transitions/tees/crosses placed at named duct-end coordinates.
                        RunFittingStage(fittingSpecs, fittingStageIds, warnings);
                        fittingMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        // Stage 3 — equipment instances joined to named ducts.
                        RunEquipmentStage(equipment, level, equipmentStageIds, equipmentConnections, warnings);
                        equipmentMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        // Stage 4 — terminals.
                        RunTerminalStage(
                            terminals, level, terminalStageIds, warnings, ref autoConnectedCount);
                        terminalMs = sw.ElapsedMilliseconds;
                        sw.Restart();

                        ApplyMarks(segments, terminals, equipment);
                        systemStageRan = RunSystemStage(
                            data, segments, hasSystemRef, systemStageIds, warnings);
                        systemMs = sw.ElapsedMilliseconds;

                        // Verify parameter writes, segment ends, fittings and fallback joins
                        // inside the transaction, before it commits.
                        StrictParameterWrite.Verify(_doc, _writes, ledger);
                        // All verification runs while the transaction is still open, so any
                        // refusal it raises can still be rolled back by CommitOrRollBack instead
                        // of being committed.
                        VerifySegmentEnds(segments, data.ZOffsetMm, level);
                        VerifyFittings();
                        VerifyFallbackJoins();
                        // Commits only when the ledger allows and returns false after rolling
                        // back, so a refused network leaves no elements behind.
                        transactionCommitted = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                    }
                    catch (Exception)
                    {
                        // CommitOrRollBack may already have ended the transaction, so rollback is
                        // attempted only while it is still started; the exception is then rethrown
                        // to the group handler.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                }

                // Post-commit steps run only when the transaction committed; a refusal
                // means no read-back is attempted.
                if (transactionCommitted)
                {
                    // With more than one duct, the system stage ids are replaced by the
                    // systems the built ducts actually carry.
                    if (ductStageIds.Count > 1)
                    {
                        // Keyed by system id, so ducts that share a system count once; for three
                        // ducts all on system 123, the system ids become just "123".
                        var systemsPresent = new Dictionary<long, MEPSystem>();
                        foreach (var seg in segments)
                        {
                            var ductProp = ResolveDuct(seg)?.MEPSystem;
                            if (ductProp != null) systemsPresent[ductProp.Id.GetValue()] = ductProp;
                        }
                        // If no built duct carries a system, the ids from the system stage are
                        // kept as they were.
                        if (systemsPresent.Count >= 1)
                        {
                            // The ids the system stage reported are replaced, so the envelope
                            // names only systems the committed ducts really belong to.
                            systemStageIds.Clear();
                            foreach (var systemIdValue in systemsPresent.Keys)
                                systemStageIds.Add(systemIdValue.ToString());
                        }
                        // A single system present discharges the span disclosure.
                        if (systemsPresent.Count == 1)
                            warnings.RemoveAll(w => w.StartsWith(
                                "system stage: these ducts span", StringComparison.Ordinal));
                    }
                    // Read-back and connection checks run after commit because they inspect the
                    // model as Revit finished it, including joins and fittings Revit inserted;
                    // they can still raise refusals that undo the build.
                    equipmentReadback = ReadBackEquipment(equipment, level, equipmentConnections, warnings);
                    var committedHold = VerifyConnections(terminals, equipment, equipmentConnections);
                    StampRevitComputed(warnings);
                    ApplySystemLabel(
                        data, segments, hasSystemRef ? systemTypeId : null);
                    // Returns a report of the system-base step, which may open its own
                    // transaction; any refusal it raises is caught by the group decision below.
                    systemBase = EnsureSystemBase(segments, equipment, terminals,
                        equipmentConnections, systemStageIds, warnings);
                    // A second read-back is needed because the base transaction can change
                    // connectors, systems and inserted fittings after the first read.
                    if (_baseTransactionRan)
                    {
                        // The system base ran its own transaction: read the equipment back,
                        // recheck the connections and restamp against the new base.
                        equipmentReadback = ReadBackEquipment(equipment, level, equipmentConnections, warnings);
                        RecheckConnectionsAfterBase(terminals, equipment, equipmentConnections, committedHold);
                        StampRevitComputed(warnings);
                        RereadSystemLabelAfterBase(data, segments, hasSystemRef ? systemTypeId : null);
                    }
                    // This check runs after any restamp, so it sees the final set of fittings
                    // Revit inserted.
                    CheckRevitComputed(warnings);
                    ReadBackFlows();
                    VerifySystemNames(data, segments);
                }
                // A refusal raised after commit still rolls back the whole group, undoing the
                // committed transaction too; only a clean run assimilates into one undo entry.
                if (transactionCommitted && !ledger.HasRefusal)
                {
                    group.Assimilate();
                    committed = true;
                }
                else
                    group.RollBack();
                }
                catch (Exception)
                {
                    // Any exception inside the group rolls it back if it is still open, so no
                    // partial network survives, then it is rethrown to the envelope handlers.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    throw;
                }
                }

                // Drop the per-stage id lists of any build that rolled back.
                if (!committed)
                {
                    // A rolled-back build clears its id lists and counts, so the summary and
                    // byStage groups report zero rather than ids of elements that no longer exist.
                    ductStageIds.Clear();
                    fittingStageIds.Clear();
                    terminalStageIds.Clear();
                    systemStageIds.Clear();
                    equipmentStageIds.Clear();
                    equipmentConnections.Clear();
                    equipmentReadback.Clear();
                    systemBase.Clear();
                    _takeoffIds.Clear();
                    _revitComputed.Clear();
                    autoConnectedCount = 0;
                    systemStageRan = false;
                }

                stopwatch.Stop();
                // Ids are gathered in stage order: ducts, fittings, equipment, terminals,
                // take-offs, then systems.
                var allIds = ductStageIds.Concat(fittingStageIds).Concat(equipmentStageIds)
                    .Concat(terminalStageIds).Concat(_takeoffIds).Concat(systemStageIds).ToList();
                // Revit-inserted fittings are build artifacts: echo only the ones not
                // already carried in the stage lists.
                allIds.AddRange(_revitComputed.Select(r => r.Id.GetValue().ToString())
                    .Where(id => !allIds.Contains(id)).ToList());
                // The Txn label comes from the group name and whether the group ran and committed,
                // so a refused post-commit build can be told apart from one that never opened a
                // transaction.
                var netEnvelope = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, transactionRan, committed),
                    Ms = stopwatch.ElapsedMilliseconds,
                };
                // Element ids are listed only for a committed build; a rolled-back one reports
                // none, even though its warnings are still kept.
                if (committed) netEnvelope.ElementIds.AddRange(allIds);
                netEnvelope.AddWarnings(warnings);
                netEnvelope.AbsorbCaptured(AllCaptured(), 60);
                netEnvelope.Extras["failedStage"] = null;
                netEnvelope.Extras["failedIndex"] = -1;
                netEnvelope.Extras["summary"] = new
                {
                    ductSegmentCount = ductStageIds.Count,
                    fittingCount = fittingStageIds.Count,
                    terminalCount = terminalStageIds.Count,
                    autoConnectedCount = autoConnectedCount,
                    system = systemStageRan,
                    equipmentCount = equipmentStageIds.Count,
                    equipmentConnectedCount = equipmentConnections.Count(c => c.Connected),
                    equipmentNotConnectedCount = equipmentConnections.Count(c => !c.Connected),
                };
                // Each stage time is measured by the inner stopwatch restarted after each stage;
                // system covers marks and the system stage together.
                netEnvelope.Extras["stageMs"] = new { ducts = ductMs, fittings = fittingMs, equipment = equipmentMs, terminals = terminalMs, system = systemMs };
                // Per-stage element-id groups: revitComputed is the only place
                // Revit-inserted fittings are named.
                netEnvelope.Extras["byStage"] = new
                {
                    ducts = ductStageIds,
                    fittings = fittingStageIds,
                    equipment = equipmentStageIds,
                    terminals = terminalStageIds,
                    takeoffs = _takeoffIds.ToList(),
                    system = systemStageIds,
                    revitComputed = _revitComputed.Select(r => r.Id.GetValue().ToString()).ToList(),
                };
                netEnvelope.Extras["revitComputed"] = _revitComputed.Select(r => new
                {
                    id = r.Id.GetValue().ToString(),
                    reference = r.Reference, kind = r.Kind, typeName = r.TypeName,
                    terminalId = r.TerminalId, segmentId = r.SegmentId, ductId = r.DuctId,
                    authority = "REVIT_COMPUTED",
                    // A fitting Revit inserted on a connect, never a connection declared by this build.
                    note = "revit:auto-inserted-on-connect",
                    stamped = r.Stamped,
                }).ToList();
                netEnvelope.Extras["equipmentConnections"] = equipmentConnections.Select(c => new
                {
                    equipmentId = c.EquipmentId, segmentId = c.SegmentId,
                    connectorIndex = c.ConnectorIndex, connectorId = c.ConnectorId,
                    connected = c.Connected, gapMm = c.GapMm,
                }).ToList();
                netEnvelope.Extras["equipmentConnectors"] = equipmentReadback;
                netEnvelope.Extras["systemBase"] = systemBase;
                // The derived and assumed ledgers describe the build, so a rolled-back
                // build carries none.
                netEnvelope.Extras["derived"] = committed ? _derived.ToList() : new List<object>();
                // A rolled-back build reports empty derived and assumed lists because the values
                // they describe were undone.
                netEnvelope.Extras["assumed"] = committed ? _assumed.ToList() : new List<object>();
                // Fix locations are reported whether or not the build committed, so a refused
                // build still shows where fixes apply.
                netEnvelope.Extras["fixLocations"] = FixLocations(fittingSpecs, terminals, equipment);
                Result = netEnvelope.Complete();
            }
            catch (StageFailureException sfe)
            {
                // A StageFailureException carries the stage name and row index, which fill
                // failedStage and failedIndex; any group was already rolled back before it arrived
                // here.
                stopwatch.Stop();
                var failEnvelope = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, transactionRan, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = sfe.Message,
                };
                failEnvelope.AddWarnings(warnings);
                failEnvelope.AbsorbCaptured(AllCaptured(), 60);
                // For example, a take-off whose segments disagree on height at fitting 2 reports
                // failedStage "fittings" and failedIndex 2.
                failEnvelope.Extras["failedStage"] = sfe.Stage;
                failEnvelope.Extras["failedIndex"] = sfe.Index;
                Result = failEnvelope.Complete();
            }
            catch (Exception ex)
            {
                // Any other exception, such as a missing duct type or level, reports its message
                // with failedStage null and failedIndex -1, and still carries the warnings
                // collected so far.
                stopwatch.Stop();
                var excFailEnvelope = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, transactionRan, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                excFailEnvelope.AddWarnings(warnings);
                excFailEnvelope.AbsorbCaptured(AllCaptured(), 60);
                // These match the refusal envelope, so a consumer reads any failure not tied to
                // one row the same way.
                excFailEnvelope.Extras["failedStage"] = null;
                excFailEnvelope.Extras["failedIndex"] = -1;
                Result = excFailEnvelope.Complete();
            }
            finally
            {
                // A mirror of the envelope on disk: when the caller already moved on, this
                // file keeps the result, so committed elements can be found again.
                try
                {
                    // Result is set on every path above, so the check only skips writing when no
                    // envelope was produced.
                    if (Result != null)
                    {
                        // The copy goes to a fixed folder under local application data, which is
                        // created when missing.
                        var forensicDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardetec");
                        Directory.CreateDirectory(forensicDir);
                        // Each run overwrites the same file, so it holds only the most recent
                        // build's envelope, indented for reading.
                        File.WriteAllText(Path.Combine(forensicDir, "last_build_result.json"),
                            Newtonsoft.Json.JsonConvert.SerializeObject(Result, Newtonsoft.Json.Formatting.Indented));
                    }
                }
                catch { /* forensics never change the outcome */ }
                // Signalled last in finally, after Result and its disk copy are in place, so a
                // waiting caller never reads an incomplete result and is released even after a
                // failure.
                _resetEvent.Set();
            }
        }
    }
}
