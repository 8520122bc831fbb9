/*
 * Turns a validated list of pipe segments and fittings into Revit pipes and fittings, then reads
 * everything back into a fidelity ledger that becomes the call's result. Execute resolves the
 * system type, pipe type and level and converts each segment's millimetre endpoints to feet. It
 * then returns a plan on a dry run, returns early on a validation refusal, or runs one transaction
 * inside a transaction group. Inside that transaction RunPipeStage creates pipes, RunFittingStage
 * joins them at nodes, and VerifyBuilt reads ends, slopes and fitting sizes back. The group is
 * assimilated only when the commit succeeded and the ledger holds no refusal. Per-call state lives
 * in instance fields reset at the top of Execute, and the completion event is set in its finally
 * block so a waiting caller always wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitUIApplication = Autodesk.Revit.UI.UIApplication;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Builds pipework from a network of SEGMENTS (each with its own XY
    /// endpoints in millimetres, z offsets above the resolved level and an
    /// optional diameter) and FITTINGS (each joining exactly
    /// <c>RequiredSegmentCounts[kind]</c> segments at one plan node -
    /// elbow/transition/union: 2, tee: 3 listed main, main, branch, cross: 4).
    /// The pipe type and the level are never defaulted; a missing system type
    /// builds pipes without a system, as create_pipe does.
    ///
    /// Execution is ONE TransactionGroup wrapping one transaction: the pipes
    /// are created segment by segment, then the fittings are inserted at their
    /// nodes, then every written value is read back into the fidelity ledger.
    /// The group is assimilated only when nothing was refused. A fitting that
    /// cannot be inserted is reported and its pipes remain. Any malformed
    /// segment or fitting refuses the whole call before the model is touched.
    /// </summary>
    public class BuildPipeNetworkEventHandler : Autodesk.Revit.UI.IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Names the transaction group, the single transaction inside it and the Txn label in the
        /// envelope, so all three read the same in Revit and in the result.
        /// </summary>
        private const string GroupName = "MCP:build_pipe_network";

        /// <summary>Suffix naming the end-point reading taken right after
        /// Pipe.Create, before any fitting reshaped the pipe.</summary>
        private const string BeforeFittings = " (before fittings)";

        /// <summary>Suffix naming the elevation reading at a fitted node.</summary>
        private const string AtNode = " (at node)";

        /// <summary>Point-coincidence tolerance between the chosen connectors of
        /// the same fitting, in feet: any larger difference still attempts the
        /// fitting (Revit itself decides whether a fitting is legal), adding a
        /// warning that Revit may reject a non-coincident connection.</summary>
        private const double CoincidenceToleranceFeet = 0.000001;

        /// <summary>Cap for the list of known names echoed when a type, a level
        /// or a segment id cannot be resolved.</summary>
        private const int MaxCandidates = 20;

        /// <summary>Connector angle range Revit's elbow fitting accepts, in degrees.</summary>
        private const double ElbowMinAngleDeg = 2.0;
        /// <summary>
        /// Both elbow bounds are only quoted in the reason TryCreateElbowFitting returns after
        /// NewElbowFitting throws; no angle is compared against them before the call.
        /// </summary>
        private const double ElbowMaxAngleDeg = 95.0;

        /// <summary>
        /// Starts unsignalled and is set only in Execute's finally block; SetParameters and
        /// ResetCompletion clear it again, so WaitForCompletion blocks until the next run has
        /// finished.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>This handler's own fidelity ledger for the current call.</summary>
        private FidelityLedger _ledger = new FidelityLedger(strict: true);

        /// <summary>Parameter writes completed so far for the current call.</summary>
        private StrictWriteSet _writes = new StrictWriteSet();

        /// <summary>Every fitting this call created or adopted, read by the
        /// diameter verification.</summary>
        private List<FittingRecord> _fittings = new List<FittingRecord>();

        /// <summary>Pipe fittings that existed before this call, so a fitting
        /// Revit inserted on its own can be told apart from them.</summary>
        private HashSet<long> _preexistingFittingIds = new HashSet<long>();

        /// <summary>Fittings Revit inserted on its own during this call.</summary>
        private List<object> _insertedFittings = new List<object>();

        /// <summary>A node match is by the nearest free CONNECTOR to the
        /// requested XY; 1 mm rejects a connector that is plainly at a
        /// different node.</summary>
        private static readonly double NodeMatchToleranceFeet =
            ParameterUnitHelper.MillimetersToFeet(1.0);

        /// <summary>Exact segment count per fitting kind, enforced before
        /// touching the model. tee = main run through the node + the branch.</summary>
        private static readonly Dictionary<string, int> RequiredSegmentCounts =
            new Dictionary<string, int>
            {
                ["elbow"] = 2,
                ["transition"] = 2,
                ["union"] = 2,
                ["tee"] = 3,
                ["cross"] = 4
            };

        /// <summary>
        /// Case-insensitive map from the accepted systemClassification strings to Revit's enum, so
        /// "supplyhydronic" resolves to SupplyHydronic; ParseSystemClassification also echoes its
        /// keys as the list of valid values.
        /// </summary>
        private static readonly Dictionary<string, MEPSystemClassification> PipingClassifications =
            new Dictionary<string, MEPSystemClassification>(StringComparer.OrdinalIgnoreCase)
            {
                ["SupplyHydronic"] = MEPSystemClassification.SupplyHydronic,
                ["ReturnHydronic"] = MEPSystemClassification.ReturnHydronic,
                ["Sanitary"] = MEPSystemClassification.Sanitary,
                ["Vent"] = MEPSystemClassification.Vent,
                ["DomesticHotWater"] = MEPSystemClassification.DomesticHotWater,
                ["DomesticColdWater"] = MEPSystemClassification.DomesticColdWater,
                ["OtherPipe"] = MEPSystemClassification.OtherPipe,
                ["FireProtectWet"] = MEPSystemClassification.FireProtectWet,
                ["FireProtectDry"] = MEPSystemClassification.FireProtectDry,
                ["FireProtectPreaction"] = MEPSystemClassification.FireProtectPreaction,
                ["FireProtectOther"] = MEPSystemClassification.FireProtectOther
            };

        /// <summary>
        /// Clears the completion signal without touching NetworkData, so a caller can rearm the
        /// wait before raising the external event again.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// Input for the next Execute; it is set only through SetParameters, and Execute throws
        /// ArgumentNullException, turned into a failure envelope, while it is still null.
        /// </summary>
        public PipeNetworkCreationInfo NetworkData { get; private set; }
        /// <summary>
        /// Holds the completed envelope of the last run: a dry-run plan, a refusal, a build report
        /// or a failure. The same object is also written as indented JSON to a fixed file under
        /// local application data.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Captured at the start of every Execute; the two properties below read through it, so
        /// they only work while or after Execute runs.
        /// </summary>
        private RevitUIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>Collector for non-terminal Revit failures raised during the
        /// build transaction.</summary>
        private FidelityFailureCollector _collector = null;

        /// <summary>
        /// Stores the request and clears the completion event, so a later WaitForCompletion waits
        /// for the Execute that consumes this data rather than returning on the previous run's
        /// signal.
        /// </summary>
        public void SetParameters(PipeNetworkCreationInfo data)
        {
            NetworkData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Runs the whole call on Revit's API thread, and the order of steps matters. Validation
        /// and name resolution happen before any transaction, so a malformed request never touches
        /// the model. Dry runs and ledger refusals return before the group starts. Every exit path,
        /// including exceptions, leaves an envelope in Result and sets the completion event.
        /// </summary>
        public void Execute(RevitUIApplication uiapp)
        {
            _uiApp = uiapp;
            // The timing covers validation as well, so dry runs and refusals also report a real Ms
            // value.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Every per-call field is replaced here because the handler instance is reused across
            // calls; without this, fittings, writes or flags from a previous call would leak into
            // this call's verification.
            _ledger = new FidelityLedger(strict: true);
            _writes = new StrictWriteSet();
            _collector = null;
            _fittings = new List<FittingRecord>();
            _preexistingFittingIds = new HashSet<long>();
            _insertedFittings = new List<object>();
            // These track how far execution got: TxnLabel describes the group from groupStarted
            // and groupAssimilated, and a stage timing stays -1 when its stage never finished.
            bool groupStarted = false;
            bool groupAssimilated = false;
            long pipeStageMs = -1;
            long fittingStageMs = -1;
            var pipeIds = new List<string>();
            var fittingIds = new List<string>();
            var unfittedNodes = new List<object>();
            // Declared outside the try so the catch blocks can still scope flags to segments when
            // a later step threw. It stays null when ValidateSegments itself threw, which
            // ScopeToSegments tolerates.
            List<SegmentSpec> segments = null;

            try
            {
                var data = NetworkData ?? throw new ArgumentNullException("NetworkData", "No pipe network data provided");
                // The request's strict flag replaces the constructor default before validation, so
                // ValidateSegments and the system-type branch below see the caller's choice.
                _ledger.Strict = data.Strict;
                var provenanceWriter = new ProvenanceWriter(_doc, _ledger);
                // Segments are validated before fittings because ValidateFittings looks segment
                // ids up in the list built here. Both throw ArgumentException on the first
                // malformed entry, which lands in the generic catch with failedStage null.
                segments = ValidateSegments(data, _ledger, provenanceWriter);
                var fittings = ValidateFittings(data, segments);

                // A system type is used when either an id or a name is given; when both are given
                // the id branch runs and the name is never looked up.
                bool useSystemType = !string.IsNullOrWhiteSpace(data.SystemTypeId)
                                     || !string.IsNullOrWhiteSpace(data.SystemTypeName);
                ElementId systemTypeId = ElementId.InvalidElementId;
                bool createSystemType = false;
                MEPSystemClassification classification = MEPSystemClassification.UndefinedSystemClassification;

                if (useSystemType)
                {
                    if (!string.IsNullOrWhiteSpace(data.SystemTypeId))
                    {
                        // nameStr is null here, so ResolveByIdOrName can only resolve by id, and
                        // it throws when the id does not parse or names no PipingSystemType.
                        systemTypeId = ResolveByIdOrName<PipingSystemType>(data.SystemTypeId, null, "PipingSystemType");
                        if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                            AddWarning(warnings, "systemClassification ignored: systemTypeId was given and always wins.");
                    }
                    else
                    {
                        // The name lookup trims the requested name, compares case-insensitively
                        // and takes the first match; unlike ResolveByIdOrName it does not split a
                        // "Family: Type" form.
                        var existing = new FilteredElementCollector(_doc)
                            .OfClass(typeof(PipingSystemType))
                            .Cast<PipingSystemType>()
                            .FirstOrDefault(e => string.Equals(e.Name, data.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (existing != null)
                        {
                            systemTypeId = existing.Id;
                        }
                        else if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                        {
                            // Creating a system type is refused in strict mode before anything is
                            // written. In non-strict mode creation is only planned here; it
                            // actually happens inside the transaction, where SYSTEM_NAME_MISMATCH
                            // is raised with the new id.
                            if (_ledger.Strict)
                            {
                                throw new ArgumentException(
                                    $"No PipingSystemType named '{data.SystemTypeName}'. strict:true never creates a system type " +
                                    "(it is not on the schematic): name an existing one or pass systemTypeId. strict:false with " +
                                    "systemClassification creates it and flags SYSTEM_NAME_MISMATCH. " +
                                    CandidateList<PipingSystemType>());
                            }

                            // Throws for an unknown or reserved classification, so a bad value
                            // refuses the call before the group starts.
                            classification = ParseSystemClassification(data.SystemClassification);
                            createSystemType = true;
                        }
                        else
                        {
                            throw new ArgumentException(
                                $"No PipingSystemType named '{data.SystemTypeName}'. " + CandidateList<PipingSystemType>() +
                                " strict:false with systemClassification would create one (flagged SYSTEM_NAME_MISMATCH).");
                        }
                    }
                }
                else
                {
                    // systemTypeId stays InvalidElementId here, and that value is passed straight
                    // to Pipe.Create for every segment.
                    AddWarning(warnings, "No systemTypeId/systemTypeName provided; every pipe in this network will be created " +
                                         "without a MEP system assignment (ElementId.InvalidElementId), exactly as create_pipe behaves.");
                    if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                        AddWarning(warnings, "systemClassification given without systemTypeName/systemTypeId; ignored " +
                                             "(nothing to name the new type).");
                }

                // Pipe type and level are mandatory. ResolveByIdOrName returns null only when
                // neither an id nor a name was given, and throws itself when one was given but
                // does not resolve.
                var pipeTypeId = ResolveByIdOrName<PipeType>(data.PipeTypeId, data.PipeTypeName, "PipeType");
                if (pipeTypeId == null)
                    throw new ArgumentException(
                        "build_pipe_network requires pipeTypeId or pipeTypeName - there is no default PipeType. " +
                        CandidateList<PipeType>());

                var levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException(
                        "build_pipe_network requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());

                // Re-fetches the resolved id as a Level object, which LevelDatum needs for the
                // conversion below.
                var levelElement = _doc.GetElement(levelId) as Level;
                if (levelElement == null)
                    throw new InvalidOperationException(
                        $"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");

                // Segment endpoints become project-feet XYZ only now, once the level is known. The
                // z handed in is the network's zOffsetMm plus the segment's own z. For example,
                // zOffsetMm 100 with zStartMm 2500 and zEndMm 2450 gives 2600 and 2550, and that
                // difference is what gives the pipe its slope.
                foreach (var seg in segments)
                {
                    seg.StartXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(seg.FromX, seg.FromY, data.ZOffsetMm + seg.ZStartMm), levelElement);
                    seg.EndXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(seg.ToX, seg.ToY, data.ZOffsetMm + seg.ZEndMm), levelElement);
                }
                // Fitting nodes get z 0 because later code uses only their X and Y:
                // NearestEndpointXYZ and the plan distance that picks each segment's end at the
                // node.
                foreach (var fit in fittings)
                {
                    fit.NodeXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(fit.AtX, fit.AtY, 0.0), levelElement);
                }

                // A dry run returns here, after every validation and name resolution but before
                // any transaction. It therefore hits the same thrown errors a real call would up
                // to this point, and never changes the model.
                if (data.DryRun)
                {
                    // In non-strict mode a missing diameter is not a refusal, so the plan flags
                    // each such segment with ASSUMED_TYPE_DEFAULT to show the real call would take
                    // the pipe type's default size.
                    if (!_ledger.Strict)
                    {
                        for (int i = 0; i < segments.Count; i++)
                        {
                            if (!segments[i].DiameterMm.HasValue)
                                _ledger.Raise("ASSUMED_TYPE_DEFAULT",
                                    $"network.segments[{i}].diameterMm was not given: with strict:false the real call would use the type default.",
                                    null, $"network.segments[{i}].diameterMm",
                                    BuiltInParameter.RBS_PIPE_DIAMETER_PARAM.ToString(), null, null, null, null, null);
                        }
                    }

                    // Only the first segment's converted coordinates are echoed; segments holds at
                    // least one entry because ValidateSegments refuses an empty list.
                    var first = segments[0];
                    sw.Stop();
                    var dryRunEnvelope = new FidelityEnvelope(_ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    AddHandlerWarnings(dryRunEnvelope, warnings);
                    // systemTypeId is null both when no system type is used and when one would be
                    // created; in the second case createSystemType carries the name and
                    // classification instead. impliedSlopeMmPerM is null for a vertical segment,
                    // whose plan run is 0.
                    dryRunEnvelope.Extras["plan"] = new
                    {
                        levelId = levelId.GetValue().ToString(),
                        pipeTypeId = pipeTypeId.GetValue().ToString(),
                        systemTypeId = useSystemType && !createSystemType ? systemTypeId.GetValue().ToString() : null,
                        createSystemType = createSystemType
                            ? new { name = data.SystemTypeName, classification = classification.ToString() }
                            : null,
                        segmentCount = segments.Count,
                        fittingCount = fittings.Count,
                        firstSegment = new
                        {
                            id = first.Id,
                            startFt = new { x = first.StartXYZ.X, y = first.StartXYZ.Y, z = first.StartXYZ.Z },
                            endFt = new { x = first.EndXYZ.X, y = first.EndXYZ.Y, z = first.EndXYZ.Z },
                            diameterFt = first.DiameterMm.HasValue
                                ? (double?)ParameterUnitHelper.MillimetersToFeet(first.DiameterMm.Value)
                                : null,
                            impliedSlopeMmPerM = first.RunMm > 0.0 ? (double?)first.ImpliedSlopeMmPerM : null
                        }
                    };
                    Result = dryRunEnvelope.Complete();
                    return;
                }

                // ValidateSegments can record problems in the ledger without throwing, for example
                // ledger.Missing for an absent diameter. If any of them is a refusal, the call
                // stops here before any transaction, with failedIndex -1.
                if (_ledger.HasRefusal)
                {
                    sw.Stop();
                    var refusedEnvelope = new FidelityEnvelope(_ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    AddHandlerWarnings(refusedEnvelope, warnings);
                    refusedEnvelope.Extras["failedStage"] = null;
                    refusedEnvelope.Extras["failedIndex"] = -1;
                    ScopeToSegments(refusedEnvelope, segments);
                    Result = refusedEnvelope.Complete();
                    return;
                }

                // One group wraps one transaction. The transaction commits the pipes and fittings,
                // and the group decides afterwards, once the post-commit check has run, whether
                // that commit is kept (Assimilate) or undone (RollBack).
                using (var tg = new TransactionGroup(_doc, GroupName))
                {
                    tg.Start();
                    groupStarted = true;

                    try
                    {
                        bool pipeTxCommitted;
                        using (var pipeTx = new Transaction(_doc, GroupName))
                        {
                            // The collector is installed before Start. Whatever it captures is
                            // absorbed, at most 60 entries, into whichever envelope is built
                            // afterwards, the failure envelopes included.
                            _collector = FidelityFailureCollector.Install(pipeTx);
                            pipeTx.Start();

                            try
                            {
                                // The system type is created inside the transaction, so a later
                                // rollback of the transaction or the group also removes it.
                                if (createSystemType)
                                {
                                    var created = PipingSystemType.Create(_doc, classification, data.SystemTypeName);
                                    systemTypeId = created.Id;
                                    _ledger.Raise("SYSTEM_NAME_MISMATCH",
                                        $"No PipingSystemType named '{data.SystemTypeName}' existed; strict:false created one with " +
                                        $"classification {classification}. It is not on the schematic.",
                                        created.Id.GetValue().ToString(), "systemTypeName", "systemTypeName",
                                        data.SystemTypeName, null, null, null, null);
                                }

                                // Taken after any system type creation but before the first pipe,
                                // so every pipe fitting missing from this snapshot was created
                                // during this call; AdoptRevitInsertedFittings relies on that.
                                _preexistingFittingIds = SnapshotPipeFittingIds();
                                var stageSw = System.Diagnostics.Stopwatch.StartNew();
                                // Pipes come first, then fittings, then read-back, because
                                // fittings need the pipes' free connectors and VerifyBuilt needs
                                // the finished pipes and the fitting records. A pipe failure
                                // throws StageFailureException and aborts the whole call; a
                                // fitting failure only adds an unfitted node.
                                RunPipeStage(segments, systemTypeId, pipeTypeId, levelId, pipeIds, warnings);
                                pipeStageMs = stageSw.ElapsedMilliseconds;
                                stageSw.Restart();
                                RunFittingStage(fittings, fittingIds, unfittedNodes, warnings);
                                fittingStageMs = stageSw.ElapsedMilliseconds;
                                VerifyBuilt(segments, fittingIds);
                                // CommitOrRollBack uses the ledger to decide whether the
                                // transaction commits; a false result leads to the group rollback
                                // below.
                                pipeTxCommitted = StrictParameterWrite.CommitOrRollBack(pipeTx, _ledger);
                            }
                            catch (Exception)
                            {
                                // Rolls back only a transaction that is still open, then rethrows,
                                // so the outer catch rolls back the group and the outer handlers
                                // build the failure envelope.
                                if (pipeTx.GetStatus() == TransactionStatus.Started)
                                    pipeTx.RollBack();
                                throw;
                            }
                        }

                        // Runs after the commit but before the group decision, so a diameter that
                        // changed at commit time is already in the ledger when HasRefusal chooses
                        // between Assimilate and RollBack.
                        if (pipeTxCommitted) VerifyAfterCommit(segments);

                        if (pipeTxCommitted && !_ledger.HasRefusal)
                        {
                            // Assimilate merges the group into one undoable step; any status other
                            // than Committed is recorded as COMMIT_ROLLED_BACK, and
                            // groupAssimilated stays false.
                            var status = tg.Assimilate();
                            if (status == TransactionStatus.Committed)
                            {
                                groupAssimilated = true;
                            }
                            else
                            {
                                _ledger.Raise("COMMIT_ROLLED_BACK",
                                    $"Revit did not assimilate the transaction group (status {status}); nothing was written.",
                                    null, null, null, null, null, null, null, null);
                            }
                        }
                        else
                        {
                            // Reached when the transaction did not commit or the ledger holds a
                            // refusal: everything this call created, including a new system type,
                            // is undone.
                            tg.RollBack();
                        }
                    }
                    catch (Exception)
                    {
                        if (tg.GetStatus() == TransactionStatus.Started)
                            tg.RollBack();
                        throw;
                    }
                }

                // The report describes the model as it ends up. Element ids and created counts are
                // given only when the group was assimilated, while unfittedNodes and stage timings
                // are reported either way.
                sw.Stop();
                var envelope = new FidelityEnvelope(_ledger)
                {
                    Committed = groupAssimilated,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupStarted, groupAssimilated),
                    Ms = sw.ElapsedMilliseconds
                };
                if (groupAssimilated)
                {
                    envelope.ElementIds.AddRange(pipeIds);
                    envelope.ElementIds.AddRange(fittingIds);
                }
                AddHandlerWarnings(envelope, warnings);
                envelope.AbsorbCaptured(_collector?.All, 60);
                ScopeToSegments(envelope, segments);
                envelope.Extras["report"] = new
                {
                    pipesCreated = groupAssimilated ? pipeIds.Count : 0,
                    fittingsCreated = groupAssimilated ? fittingIds.Count : 0,
                    insertedFittings = groupAssimilated ? _insertedFittings : new List<object>(),
                    unfittedNodes,
                    pipeStageMs,
                    fittingStageMs
                };
                Result = envelope.Complete();
            }
            catch (StageFailureException sfEx)
            {
                // Only RunPipeStage throws StageFailureException, so failedStage is "pipes" and
                // failedIndex is the index of the segment whose Pipe.Create threw or returned
                // null. By this point both the transaction and the group have been rolled back.
                sw.Stop();
                var failed = new FidelityEnvelope(_ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = sfEx.Message
                };
                AddHandlerWarnings(failed, warnings);
                failed.AbsorbCaptured(_collector?.All, 60);
                ScopeToSegments(failed, segments);
                failed.Extras["failedStage"] = sfEx.Stage;
                failed.Extras["failedIndex"] = sfEx.Index;
                Result = failed.Complete();
            }
            catch (Exception ex)
            {
                // Any other exception, including every validation ArgumentException, produces a
                // failure envelope with failedStage null and failedIndex -1; Txn still records
                // whether the group had been started.
                sw.Stop();
                var failed = new FidelityEnvelope(_ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                AddHandlerWarnings(failed, warnings);
                failed.AbsorbCaptured(_collector?.All, 60);
                ScopeToSegments(failed, segments);
                failed.Extras["failedStage"] = null;
                failed.Extras["failedIndex"] = -1;
                Result = failed.Complete();
            }
            finally
            {
                // The diagnostic copy of Result is written inside its own try, so a file-system
                // error never replaces the result or stops the completion event from being set.
                try
                {
                    if (Result != null)
                    {
                        string folder = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardetec");
                        System.IO.Directory.CreateDirectory(folder);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(folder, "last_pipe_network_build_result.json"),
                            Newtonsoft.Json.JsonConvert.SerializeObject(Result, Newtonsoft.Json.Formatting.Indented));
                    }
                }
                catch
                {
                    // The diagnostic copy of the result never fails the call.
                }
                // Set last and unconditionally, so a waiting caller is released after every run,
                // including runs that threw.
                _resetEvent.Set();
            }
        }

        /// <summary>Re-points ledger flags raised against a pipe to the segment
        /// that produced it and lists each segment's pipe id.</summary>
        private void ScopeToSegments(FidelityEnvelope env, List<SegmentSpec> segments)
        {
            // A null list means ValidateSegments threw, so there is nothing to scope.
            if (segments == null) return;

            // Maps each created pipe's id string to its segment index, so flags raised against
            // that pipe id can be re-pointed. Segments whose Pipe.Create never ran have no PipeId
            // and are left out.
            var indexByPipeId = new Dictionary<string, int>();
            foreach (var seg in segments)
            {
                if (seg.PipeId != null && seg.PipeId != ElementId.InvalidElementId)
                    indexByPipeId[seg.PipeId.GetValue().ToString()] = seg.Index;
            }

            foreach (var flag in _ledger.Flags)
            {
                if (flag.ElementId != null && indexByPipeId.TryGetValue(flag.ElementId, out var index))
                {
                    // Only flags with no ref, or with the pipe-level refs slopeMmPerM and mark,
                    // are rewritten; more specific paths are kept. For example, a mark flag on
                    // segment 2's pipe becomes network.segments[2].mark, and a ref-less one
                    // becomes network.segments[2].
                    if (flag.Ref == null || flag.Ref == "slopeMmPerM" || flag.Ref == "mark")
                        flag.Ref = $"network.segments[{index}]" + (flag.Ref == null ? "" : "." + flag.Ref);
                }
            }

            // Lists every segment, with pipeId null for those whose pipe was never created, so a
            // caller can pair ids even after a failed pipe stage.
            env.Extras["segmentPipeIds"] = segments.Select(seg => new
            {
                index = seg.Index,
                id = seg.Id,
                pipeId = seg.PipeId != null && seg.PipeId != ElementId.InvalidElementId
                    ? seg.PipeId.GetValue().ToString()
                    : null
            }).ToList();
        }

        /// <summary>
        /// Caps the echoed warnings at 60 and records the rest as an omitted count; with 75
        /// warnings, 60 are shown and 15 are counted as omitted.
        /// </summary>
        private static void AddHandlerWarnings(FidelityEnvelope env, List<string> warnings)
        {
            int shown = Math.Min(warnings.Count, 60);
            env.AddWarnings(warnings.Take(shown));
            env.AddOmitted(warnings.Count - shown);
        }

        /// <summary>
        /// Runs inside the open transaction after both stages. It re-reads the strict parameter
        /// writes, then checks each pipe's ends, line and slope. It then hands the rows it expects
        /// to the ledger, and finally adopts Revit-inserted fittings before checking fitting
        /// diameters, because that last check walks the full fitting list.
        /// </summary>
        private void VerifyBuilt(List<SegmentSpec> segments, List<string> fittingIds)
        {
            StrictParameterWrite.Verify(_doc, _writes, _ledger);
            // Collects the (element id, field) rows this check expects to exist; the list is
            // handed to _ledger.RequireRows once every segment has been read.
            var expected = new List<(string, string)>();
            foreach (var seg in segments)
            {
                var pipe = ResolvePipe(seg);
                if (pipe == null)
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"network.segments[{seg.Index}] (id '{seg.Id}'): the pipe cannot be found after Regenerate, so its slope cannot be read back.",
                        null, $"network.segments[{seg.Index}]", "slope", null, null, null, null, null);
                    continue;
                }

                string id = StrictParameterWrite.IdOf(pipe);
                // The before-fittings end rows were written by VerifyCreatedEnds during the pipe
                // stage; they are only listed here as expected.
                foreach (var end in new[] { "start", "end" })
                {
                    foreach (var axis in new[] { "x", "y", "z" })
                        expected.Add((id, end + "." + axis + BeforeFittings));
                }

                VerifyFinishedEnds(pipe, seg, id, expected);
                VerifyOnLine(pipe, seg, id);
                expected.Add((id, "onLine.start"));
                expected.Add((id, "onLine.end"));
                // Slope is checked only when the segment has a plan run; a vertical segment (RunMm
                // 0) gets no slope row.
                if (seg.RunMm > 0.0)
                {
                    StrictParameterWrite.VerifySlope(_ledger, pipe, seg.ImpliedSlopeMmPerM, seg.StartXYZ, seg.EndXYZ);
                    expected.Add((id, "slope"));
                }
            }

            _ledger.RequireRows(expected);
            // Adoption must come before VerifyFittingDiameters, so that check also covers fittings
            // Revit inserted on its own.
            AdoptRevitInsertedFittings(segments, fittingIds);
            VerifyFittingDiameters(segments);
        }

        /// <summary>Reads the created pipe's end points back against the
        /// requested ones, before any fitting reshaped the pipe.</summary>
        private void VerifyCreatedEnds(Pipe pipe, SegmentSpec seg, string reference)
        {
            string id = StrictParameterWrite.IdOf(pipe);
            var curve = (pipe.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                string field = "location" + BeforeFittings;
                // The row is added as failed, so the field still appears in the ledger when there
                // is no curve to read from.
                _ledger.AddRow(id, field, "curve", null, null, null, false);
                _ledger.Raise("READBACK_MISMATCH", "The pipe has no location curve to read the end points from.",
                    id, reference, field, null, null, null, null, null);
                return;
            }

            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            // The curve's ends may come back in the opposite order, so they are paired with the
            // requested ends by the smaller total distance. For example, with requested start
            // (0,0,0) and end (10,0,0) ft and a curve with p0 (10,0,0) and p1 (0,0,0), the swapped
            // sum 0 beats the straight sum 20, so p1 is read as the start.
            bool reversed = p0.DistanceTo(seg.EndXYZ) + p1.DistanceTo(seg.StartXYZ)
                            < p0.DistanceTo(seg.StartXYZ) + p1.DistanceTo(seg.EndXYZ);
            EndPointRows(id, "start", seg.StartXYZ, reversed ? p1 : p0, BeforeFittings, reference);
            EndPointRows(id, "end", seg.EndXYZ, reversed ? p0 : p1, BeforeFittings, reference);
        }

        /// <summary>
        /// Writes one row per axis, with field names such as start.x followed by the suffix that
        /// says which reading this was.
        /// </summary>
        private void EndPointRows(string id, string which, XYZ requested, XYZ actual, string suffix, string reference)
        {
            CoordinateRow(id, which + ".x" + suffix, requested.X, actual.X, reference);
            CoordinateRow(id, which + ".y" + suffix, requested.Y, actual.Y, reference);
            CoordinateRow(id, which + ".z" + suffix, requested.Z, actual.Z, reference);
        }

        /// <summary>
        /// Rows are compared in millimetres while the raw feet value is kept alongside; the
        /// tolerance and the pass rule belong to CheckNumber.
        /// </summary>
        private void CoordinateRow(string id, string field, double requestedFt, double actualFt, string reference)
        {
            _ledger.CheckNumber(id, field,
                ParameterUnitHelper.FeetToMillimeters(requestedFt),
                ParameterUnitHelper.FeetToMillimeters(actualFt),
                actualFt, "mm", FidelityQuantity.Length, null, reference);
        }

        /// <summary>
        /// True when a recorded fitting took this end of this segment. Records adopted from Revit
        /// have no Ends, so an end joined only by a Revit-inserted fitting counts as unfitted.
        /// </summary>
        private bool IsFittedEnd(SegmentSpec seg, bool atStart)
        {
            return _fittings.Any(f => f.Ends.Any(e => ReferenceEquals(e.Segment, seg) && e.AtStart == atStart));
        }

        /// <summary>Reads the finished pipe's ends back: an unfitted end must sit
        /// where it was requested; at a fitted end only the elevation along the
        /// pipe at the node is checked.</summary>
        private void VerifyFinishedEnds(Pipe pipe, SegmentSpec seg, string id, List<(string, string)> expected)
        {
            string reference = $"network.segments[{seg.Index}]";
            var curve = (pipe.Location as LocationCurve)?.Curve;
            // A missing curve is reported by VerifyOnLine, which runs next for the same pipe, so
            // nothing is raised here.
            if (curve == null) return;

            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            bool reversed = p0.DistanceTo(seg.EndXYZ) + p1.DistanceTo(seg.StartXYZ)
                            < p0.DistanceTo(seg.StartXYZ) + p1.DistanceTo(seg.EndXYZ);
            var builtStart = reversed ? p1 : p0;
            var builtEnd = reversed ? p0 : p1;
            double dx = builtEnd.X - builtStart.X;
            double dy = builtEnd.Y - builtStart.Y;
            // Plan length of the finished pipe, used to project the node onto the pipe when an end
            // is fitted.
            double planRun = Math.Sqrt(dx * dx + dy * dy);

            foreach (bool atStart in new[] { true, false })
            {
                string which = atStart ? "start" : "end";
                var requested = atStart ? seg.StartXYZ : seg.EndXYZ;
                var built = atStart ? builtStart : builtEnd;

                // An unfitted end must still sit where it was requested, in all three axes.
                if (!IsFittedEnd(seg, atStart))
                {
                    EndPointRows(id, which, requested, built, string.Empty, reference);
                    foreach (var axis in new[] { "x", "y", "z" })
                        expected.Add((id, which + "." + axis));
                }
                else if (seg.RunMm > 0.0)
                {
                    // A fitting shortens the pipe, so a fitted end no longer sits on the node.
                    // Only the elevation the finished pipe would have at the node is checked, and
                    // only for segments with a plan run.
                    string field = which + ".z" + AtNode;
                    if (!(planRun > 0.0))
                    {
                        // A zero or NaN plan run lands here; the row is recorded as failed so the
                        // expected field is still accounted for.
                        _ledger.AddRow(id, field, ParameterUnitHelper.FeetToMillimeters(requested.Z), null, "mm", null, false);
                        _ledger.Raise("READBACK_MISMATCH",
                            reference + " (id '" + seg.Id + "'): the finished pipe has no plan run, so its elevation at the node cannot be read.",
                            id, reference, field, null, null, null, null, null);
                    }
                    else
                    {
                        // Projects the requested node onto the built pipe's plan direction and
                        // extends the built slope to it. For example, with built start (0,0,0),
                        // built end (10,0,1) ft and the node at x 12, along is 12 and zAtNode is 0
                        // + 12 × 1 / 10 = 1.2 ft, which is compared with the requested z.
                        double along = ((requested.X - builtStart.X) * dx + (requested.Y - builtStart.Y) * dy) / planRun;
                        double zAtNode = builtStart.Z + along * (builtEnd.Z - builtStart.Z) / planRun;
                        CoordinateRow(id, field, requested.Z, zAtNode, reference);
                        expected.Add((id, field));
                    }
                }
            }
        }

        /// <summary>Checks that both finished end points lie on the requested
        /// line, whatever a fitting did to the pipe's length.</summary>
        private void VerifyOnLine(Pipe pipe, SegmentSpec seg, string id)
        {
            string reference = $"network.segments[{seg.Index}]";
            var curve = (pipe.Location as LocationCurve)?.Curve;
            // The requested line is taken in 3D, so a vertical segment with no plan run still has
            // a length and can be checked.
            var line = seg.EndXYZ.Subtract(seg.StartXYZ);
            double length = line.GetLength();
            // A zero length would mean a zero-length segment, which ValidateSegments refuses, so
            // in practice this branch runs when the pipe has no curve.
            if (curve == null || !(length > 0.0))
            {
                foreach (var field in new[] { "onLine.start", "onLine.end" })
                    _ledger.AddRow(id, field, 0.0, null, "mm", null, false);
                _ledger.Raise("READBACK_MISMATCH",
                    reference + " (id '" + seg.Id + "'): the finished pipe has no location curve to read its end points from, " +
                    "so they are not verified against the requested line.",
                    id, reference, "onLine", null, null, null, null, null);
                return;
            }

            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            bool reversed = p0.DistanceTo(seg.EndXYZ) + p1.DistanceTo(seg.StartXYZ)
                            < p0.DistanceTo(seg.StartXYZ) + p1.DistanceTo(seg.EndXYZ);
            OnLine(id, "onLine.start", reversed ? p1 : p0, seg, line, length, reference);
            OnLine(id, "onLine.end", reversed ? p0 : p1, seg, line, length, reference);
        }

        private void OnLine(string id, string field, XYZ built, SegmentSpec seg, XYZ line, double length, string reference)
        {
            // Computes the distance from a point to the requested line as |(built − start) × line|
            // / |line|. For example, with start (0,0,0), line (10,0,0) and built (5,0.01,0), the
            // cross product has length 0.1, and dividing by 10 gives 0.01 ft, which is then
            // compared with 0 in millimetres.
            double offLineFt = built.Subtract(seg.StartXYZ).CrossProduct(line).GetLength() / length;
            _ledger.CheckNumber(id, field, 0.0, ParameterUnitHelper.FeetToMillimeters(offLineFt),
                null, "mm", FidelityQuantity.Length, null, reference);
        }

        /// <summary>
        /// Collects the ids of all pipe fitting instances in the document, stored as long values
        /// for the membership test in AdoptRevitInsertedFittings.
        /// </summary>
        private HashSet<long> SnapshotPipeFittingIds()
        {
            var ids = new HashSet<long>();
            foreach (var id in new FilteredElementCollector(_doc)
                         .OfCategory(BuiltInCategory.OST_PipeFitting)
                         .WhereElementIsNotElementType()
                         .ToElementIds())
            {
                ids.Add(id.GetValue());
            }
            return ids;
        }

        /// <summary>
        /// Compares against every recorded fitting, both created and adopted, so adding a record
        /// also stops the same fitting from being adopted twice.
        /// </summary>
        private bool IsKnownFitting(ElementId id)
        {
            return _fittings.Any(f => f.Id != null && f.Id == id);
        }

        /// <summary>Adopts pipe fittings Revit inserted on its own while joining
        /// this call's pipes and fittings, walking outwards from them.</summary>
        private void AdoptRevitInsertedFittings(List<SegmentSpec> segments, List<string> fittingIds)
        {
            // The walk starts from the connector managers of every resolved pipe and every
            // recorded fitting.
            var managers = new List<(ConnectorManager Manager, string Reference)>();
            foreach (var seg in segments)
            {
                var manager = ResolvePipe(seg)?.ConnectorManager;
                if (manager != null)
                    managers.Add((manager, $"network.segments[{seg.Index}]"));
            }
            foreach (var fitting in _fittings)
            {
                var element = fitting.Id != null ? _doc.GetElement(fitting.Id) : null;
                var manager = element != null && element.IsValidObject
                    ? (element as FamilyInstance)?.MEPModel?.ConnectorManager
                    : null;
                if (manager != null)
                    managers.Add((manager, fitting.Reference));
            }

            // An index loop is used instead of foreach because adopted fittings append their own
            // manager to this list while it is being walked. The loop therefore visits them too,
            // following a chain of Revit-inserted fittings outwards until no new one appears.
            for (int i = 0; i < managers.Count; i++)
            {
                foreach (var connector in managers[i].Manager.Connectors.Cast<Connector>())
                {
                    foreach (var other in connector.AllRefs.Cast<Connector>())
                    {
                        var owner = other?.Owner as FamilyInstance;
                        // Skips anything that is not a family instance in the pipe fitting
                        // category, a fitting already recorded, or a fitting that existed before
                        // the call.
                        if (owner == null
                            || IsKnownFitting(owner.Id)
                            || owner.Category == null
                            || owner.Category.Id.GetValue() != (long)BuiltInCategory.OST_PipeFitting
                            || _preexistingFittingIds.Contains(owner.Id.GetValue()))
                            continue;

                        // An adopted fitting inherits the reference of the pipe or fitting it was
                        // reached from, so its ledger rows point at that segment or fitting entry.
                        string reference = managers[i].Reference;
                        _fittings.Add(new FittingRecord { Id = owner.Id, Reference = reference, Kind = "inserted by Revit" });
                        fittingIds.Add(owner.Id.GetValue().ToString());
                        _insertedFittings.Add(new
                        {
                            elementId = owner.Id.GetValue().ToString(),
                            type = DescribeElementType(owner),
                            reference
                        });
                        var ownerManager = owner.MEPModel?.ConnectorManager;
                        if (ownerManager != null)
                            managers.Add((ownerManager, reference));
                    }
                }
            }
        }

        /// <summary>Reads each fitting's round End connectors back against the
        /// diameter of the pipe (or fitting) of this call joined to them.</summary>
        private void VerifyFittingDiameters(List<SegmentSpec> segments)
        {
            // Keyed by pipe id, so a fitting connector can find the segment whose pipe it is
            // joined to.
            var segmentByPipeId = new Dictionary<long, SegmentSpec>();
            foreach (var seg in segments)
            {
                if (seg.PipeId != null && seg.PipeId != ElementId.InvalidElementId)
                    segmentByPipeId[seg.PipeId.GetValue()] = seg;
            }

            foreach (var fitting in _fittings)
            {
                var element = fitting.Id != null ? _doc.GetElement(fitting.Id) : null;
                string id = fitting.Id != null ? fitting.Id.GetValue().ToString() : "?";
                // Also accepts an MEPCurve connector manager. A record whose element is gone or
                // invalid gets one failed connector.diameter row.
                ConnectorManager manager = element == null || !element.IsValidObject
                    ? null
                    : (element as FamilyInstance)?.MEPModel?.ConnectorManager ?? (element as MEPCurve)?.ConnectorManager;

                if (manager == null)
                {
                    _ledger.AddRow(id, "connector.diameter", null, null, "mm", null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        fitting.Reference + " (kind '" + fitting.Kind + "'): the fitting or its connectors cannot be read after Regenerate, so its size is not verified.",
                        id, fitting.Reference, "connector.diameter", null, null, null, null, null);
                    continue;
                }

                int verified = 0;
                int unverified = 0;
                int connectorCount = 0;
                foreach (var connector in manager.Connectors.Cast<Connector>())
                {
                    // The index counts every connector in enumeration order, including the
                    // non-round and non-End ones skipped next, so connector[n] means the same
                    // connector in every row.
                    int connectorIndex = connectorCount++;
                    if (connector.ConnectorType != ConnectorType.End || connector.Shape != ConnectorProfileType.Round)
                        continue;

                    SegmentSpec joinedSegment = null;
                    // The first joined pipe of this call wins; a connector joined only to other
                    // elements falls through to the fitting check below.
                    foreach (var other in connector.AllRefs.Cast<Connector>())
                    {
                        if (other?.Owner is Pipe joinedPipe
                            && segmentByPipeId.TryGetValue(joinedPipe.Id.GetValue(), out var match))
                        {
                            joinedSegment = match;
                            break;
                        }
                    }

                    // Radius is in feet, so the diameter read back is twice that value; a 0.05 ft
                    // radius reads as 0.1 ft, which is 30.48 mm.
                    double actualFt = connector.Radius * 2.0;
                    double actualMm = ParameterUnitHelper.FeetToMillimeters(actualFt);

                    if (joinedSegment == null)
                    {
                        Connector joinedFitting = null;
                        // With no pipe of this call attached, a round End connector of another
                        // recorded fitting becomes the reference, as when two fittings join
                        // directly, and its diameter is taken as the expected value.
                        foreach (var other in connector.AllRefs.Cast<Connector>())
                        {
                            if (other?.Owner is FamilyInstance otherFitting
                                && otherFitting.Id != element.Id
                                && IsKnownFitting(otherFitting.Id)
                                && other.ConnectorType == ConnectorType.End
                                && other.Shape == ConnectorProfileType.Round)
                            {
                                joinedFitting = other;
                                break;
                            }
                        }

                        if (joinedFitting == null)
                        {
                            _ledger.AddRow(id, $"connector[{connectorIndex}].diameter", null, actualMm, "mm", actualFt, false);
                            _ledger.Raise("READBACK_MISMATCH",
                                $"{fitting.Reference} (kind '{fitting.Kind}'): round connector [{connectorIndex}] ({WriteFidelity.Invariant(actualMm)} mm) is joined to no pipe " +
                                "of this call and no fitting of this call, so its size could not be verified.",
                                id, fitting.Reference, $"connector[{connectorIndex}].diameter", null, null, null, null, null);
                            unverified++;
                        }
                        else
                        {
                            double joinedFt = joinedFitting.Radius * 2.0;
                            _ledger.CheckNumber(id,
                                $"connector[{connectorIndex}].diameter (joined to fitting {StrictParameterWrite.IdOf(joinedFitting.Owner)})",
                                ParameterUnitHelper.FeetToMillimeters(joinedFt), actualMm, actualFt, "mm",
                                FidelityQuantity.Length, null, fitting.Reference);
                            verified++;
                        }
                    }
                    else
                    {
                        // The stated diameter is expected when one was given. Otherwise the joined
                        // pipe's actual diameter parameter is used, and if that cannot be read the
                        // connector is skipped without counting as verified or unverified.
                        double? expectedMm = joinedSegment.DiameterMm;
                        if (!expectedMm.HasValue)
                        {
                            var diameterParam = ResolvePipe(joinedSegment)?.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                            if (diameterParam == null || diameterParam.StorageType != StorageType.Double)
                                continue;
                            expectedMm = ParameterUnitHelper.FeetToMillimeters(diameterParam.AsDouble());
                        }

                        _ledger.CheckNumber(id, $"connector[{connectorIndex}].diameter", expectedMm.Value, actualMm,
                            actualFt, "mm", FidelityQuantity.Length, null, fitting.Reference);
                        verified++;
                    }
                }

                // A fitting with no checked connector at all, including one whose joined pipes all
                // had unreadable diameters, still gets one failed row and a flag.
                if (verified == 0 && unverified == 0)
                {
                    _ledger.AddRow(id, "connector.diameter", null, null, "mm", null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        fitting.Reference + " (kind '" + fitting.Kind + "'): the fitting has no round End connector joined to a pipe or a fitting of this call, so its size could not be verified.",
                        id, fitting.Reference, "connector.diameter", null, null, null, null, null);
                }
            }
        }

        /// <summary>Reads every stated pipe diameter back once more after the
        /// build transaction committed.</summary>
        private void VerifyAfterCommit(List<SegmentSpec> segments)
        {
            foreach (var seg in segments)
            {
                // Only segments with a stated diameter have a value to compare against;
                // type-default sizes are not re-read here.
                if (!seg.DiameterMm.HasValue) continue;

                var pipe = seg.PipeId != null ? _doc.GetElement(seg.PipeId) as Pipe : null;
                string id = seg.PipeId != null ? seg.PipeId.GetValue().ToString() : "?";
                var diameterParam = pipe != null && pipe.IsValidObject
                    ? pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)
                    : null;
                // A distinct field name keeps these post-commit rows apart from any other diameter
                // row for the same pipe.
                const string field = "RBS_PIPE_DIAMETER_PARAM (post-commit)";

                if (diameterParam == null || diameterParam.StorageType != StorageType.Double)
                {
                    _ledger.AddRow(id, field, seg.DiameterMm.Value, null, "mm", null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        $"network.segments[{seg.Index}] (id '{seg.Id}'): the pipe's diameter cannot be read after the commit.",
                        id, $"network.segments[{seg.Index}].diameterMm", field, seg.DiameterMm.Value, null, "mm", null, null);
                }
                else
                {
                    double actualFt = diameterParam.AsDouble();
                    _ledger.CheckNumber(id, field, seg.DiameterMm.Value, ParameterUnitHelper.FeetToMillimeters(actualFt),
                        actualFt, "mm", FidelityQuantity.Length, null, $"network.segments[{seg.Index}].diameterMm");
                }
            }
        }

        /// <summary>
        /// Creates one pipe per segment in list order. The first failure throws
        /// StageFailureException with that segment's index, and the pipes created before it are
        /// left to the transaction rollback.
        /// </summary>
        private void RunPipeStage(List<SegmentSpec> segments, ElementId systemTypeId, ElementId pipeTypeId,
            ElementId levelId, List<string> pipeIds, List<string> warnings)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                Pipe newPipe;
                try
                {
                    newPipe = Pipe.Create(_doc, systemTypeId, pipeTypeId, levelId, seg.StartXYZ, seg.EndXYZ);
                }
                catch (Exception ex)
                {
                    throw new StageFailureException("pipes", i,
                        $"Pipe.Create failed for network.segments[{i}] (id '{seg.Id}'): {ex.Message}");
                }
                if (newPipe == null)
                    throw new StageFailureException("pipes", i,
                        $"Pipe.Create returned null for network.segments[{i}] (id '{seg.Id}').");

                // Both the handle and the id are kept: ResolvePipe prefers a fresh lookup by id
                // and falls back to the handle.
                seg.Pipe = newPipe;
                seg.PipeId = newPipe.Id;
                pipeIds.Add(newPipe.Id.GetValue().ToString());
                // The diameter, mark and provenance writes are recorded in _writes, which
                // StrictParameterWrite.Verify re-reads in VerifyBuilt; a null diameter is passed
                // through for ApplyLength to handle.
                StrictParameterWrite.ApplyLength(_writes, _ledger, newPipe, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
                    $"network.segments[{i}].diameterMm", seg.DiameterMm);
                StrictParameterWrite.SetMark(_writes, _ledger, newPipe, seg.Mark);
                seg.Provenance.Apply(_writes, newPipe);
                // End points are read back immediately, before any fitting can shorten the pipe,
                // under the before-fittings field names.
                VerifyCreatedEnds(newPipe, seg, $"network.segments[{i}]");
            }
        }

        private void RunFittingStage(List<FittingSpec> fittings, List<string> fittingIds,
            List<object> unfittedNodes, List<string> warnings)
        {
            if (fittings.Count == 0) return;

            // Fittings are inserted in declaration order. A fitting declared earlier at a node
            // takes the pipes' free connectors there, so a later one at the same node finds none
            // and is skipped.
            for (int i = 0; i < fittings.Count; i++)
            {
                var fit = fittings[i];
                string reason = TryCreateFitting(fit, i, fittingIds, warnings);
                if (reason == null) continue;

                // A skipped fitting is listed in unfittedNodes with its plan position and reason
                // and raised as FITTING_NOT_INSERTED; the loop then goes on with the next fitting.
                unfittedNodes.Add(new { atXyMm = new[] { fit.AtX, fit.AtY }, kind = fit.Kind, reason });
                _ledger.Raise("FITTING_NOT_INSERTED",
                    $"network.fittings[{i}] (kind '{fit.Kind}', at [{WriteFidelity.Invariant(fit.AtX)}, {WriteFidelity.Invariant(fit.AtY)}] mm) was not inserted: {reason}",
                    null, $"network.fittings[{i}]", "fitting", fit.Kind, null, null, null, null);
            }
        }

        /// <summary>Inserts one fitting at its node; returns null on success or
        /// the reason it was skipped.</summary>
        private string TryCreateFitting(FittingSpec fit, int index, List<string> fittingIds, List<string> warnings)
        {
            string prefix = $"network.fittings[{index}] (kind '{fit.Kind}'): ";
            var connectors = new List<Connector>();
            // Connectors are collected in the order of the fitting's segment ids, which is also
            // the order passed to the Revit creation call; for a tee that order is main, main,
            // branch.
            foreach (var seg in fit.Segments)
            {
                // The target is the segment end nearer the node in plan, with that end's own z, so
                // the connector search below measures 3D distance.
                var target = NearestEndpointXYZ(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y);
                var connector = PickFreeConnectorAtNode(seg, target, out var why);
                if (connector == null)
                {
                    string reason = "could not find a free connector at the declared node on segment '" + seg.Id + "' (" + why + ")";
                    AddWarning(warnings, prefix + reason + " - fitting SKIPPED, the pipes remain and are editable (never a rollback for one node).");
                    return reason;
                }
                connectors.Add(connector);
            }

            // Finds the largest pairwise distance between the chosen connector origins. Each
            // connector is within 1 mm of its own segment end, but ends of different segments can
            // still differ in z or plan position.
            double maxGap = 0.0;
            for (int a = 0; a < connectors.Count; a++)
            {
                for (int b = a + 1; b < connectors.Count; b++)
                {
                    double gap = connectors[a].Origin.DistanceTo(connectors[b].Origin);
                    if (gap > maxGap) maxGap = gap;
                }
            }
            // The tolerance is 0.000001 ft, about 0.0003 mm, so almost any gap warns; the fitting
            // is attempted anyway.
            if (maxGap > CoincidenceToleranceFeet)
            {
                AddWarning(warnings, prefix +
                    string.Format("the chosen connectors are up to {0:F3}mm apart (this tool's ", ParameterUnitHelper.FeetToMillimeters(maxGap)) +
                    string.Format("coincidence tolerance is {0:F6}mm); attempting the ", ParameterUnitHelper.FeetToMillimeters(CoincidenceToleranceFeet)) +
                    "fitting anyway - Revit may reject it as non-coincident.");
            }

            Element created;
            string failure;
            // Elbow and union have their own helpers because their failure handling differs;
            // transition, tee and cross share the generic try below.
            if (fit.Kind == "elbow")
            {
                created = TryCreateElbowFitting(connectors[0], connectors[1], out failure);
            }
            else if (fit.Kind == "union")
            {
                created = TryCreateUnionFitting(connectors[0], connectors[1], warnings, out failure);
            }
            else
            {
                try
                {
                    FamilyInstance instance;
                    switch (fit.Kind)
                    {
                        case "transition":
                            instance = _doc.Create.NewTransitionFitting(connectors[0], connectors[1]);
                            break;
                        case "tee":
                            instance = _doc.Create.NewTeeFitting(connectors[0], connectors[1], connectors[2]);
                            break;
                        case "cross":
                            instance = _doc.Create.NewCrossFitting(connectors[0], connectors[1], connectors[2], connectors[3]);
                            break;
                        default:
                            throw new ArgumentException("Unsupported fitting kind '" + fit.Kind + "'.");
                    }
                    created = instance;
                    // A null instance returned without an exception is treated as a failure and
                    // gets the routing-preference message.
                    failure = created == null ? RoutingPreferenceMessage(fit.Kind, null) : null;
                }
                catch (Exception ex)
                {
                    created = null;
                    failure = RoutingPreferenceMessage(fit.Kind, ex.Message);
                }
            }

            if (failure != null)
            {
                AddWarning(warnings, prefix + failure);
                return failure;
            }

            // Only a created fitting is recorded. Its ends are matched to segment ends again so
            // IsFittedEnd knows which end of each pipe the fitting took.
            fittingIds.Add(created.Id.GetValue().ToString());
            var record = new FittingRecord
            {
                Id = created.Id,
                Reference = $"network.fittings[{index}]",
                Kind = fit.Kind
            };
            foreach (var seg in fit.Segments)
            {
                record.Ends.Add(new FittedEnd
                {
                    Segment = seg,
                    AtStart = ReferenceEquals(NearestEndpointXYZ(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y), seg.StartXYZ)
                });
            }
            _fittings.Add(record);
            return null;
        }

        private FamilyInstance TryCreateElbowFitting(Connector a, Connector b, out string failureReason)
        {
            try
            {
                var elbow = _doc.Create.NewElbowFitting(a, b);
                if (elbow == null)
                {
                    failureReason = RoutingPreferenceMessage("elbow", null);
                    return null;
                }
                failureReason = null;
                return elbow;
            }
            catch (Exception ex)
            {
                // The angle is worked out only after a failure, to include it in the reason text.
                double? angle = TryComputeConnectorAngleDeg(a, b);
                string angleText = angle.HasValue
                    ? string.Format("the connector angle is ~{0:F1} degrees", angle.Value)
                    : "the connector angle could not be computed";
                failureReason = "NewElbowFitting failed (" + angleText + "; Revit's elbow fitting requires roughly " +
                                string.Format("{0:F0}-{1:F0} degrees between connectors, outside which ", ElbowMinAngleDeg, ElbowMaxAngleDeg) +
                                "it throws - docs/35 §4 item 3). Underlying Revit error: " + ex.Message;
                return null;
            }
        }

        /// <summary>NewUnionFitting may return null while Revit substituted a
        /// different fitting; that fitting is then adopted with a warning.</summary>
        private Element TryCreateUnionFitting(Connector a, Connector b, List<string> warnings, out string failureReason)
        {
            FamilyInstance union;
            try
            {
                union = _doc.Create.NewUnionFitting(a, b);
            }
            catch (Exception ex)
            {
                failureReason = RoutingPreferenceMessage("union", ex.Message);
                return null;
            }

            if (union != null)
            {
                failureReason = null;
                return union;
            }

            // A null union is accepted only when one of the two connectors is now joined to some
            // other element; that element is returned and recorded under kind union.
            var substituted = FindSubstitutedFittingOwner(a, b);
            if (substituted == null)
            {
                failureReason = RoutingPreferenceMessage("union", null);
                return null;
            }

            AddWarning(warnings, "NewUnionFitting returned null on success: Revit substituted a different fitting " +
                                 $"(elementId {substituted.Id.GetValue()}, type '{DescribeElementType(substituted)}') instead of " +
                                 "a plain union (docs/35 §4 item 3). elementIds reflects the substituted fitting.");
            failureReason = null;
            return substituted;
        }

        private static Element FindSubstitutedFittingOwner(Connector a, Connector b)
        {
            foreach (var connector in new[] { a, b })
            {
                if (!connector.IsConnected) continue;
                foreach (var other in connector.AllRefs.Cast<Connector>())
                {
                    // Skips the connector's own pipe and any MEP system reference; the first other
                    // owner reached through an End or Curve connector is taken.
                    if (other?.Owner == null || other.Owner.Id == connector.Owner.Id || other.Owner is MEPSystem)
                        continue;
                    if (other.ConnectorType == ConnectorType.End || other.ConnectorType == ConnectorType.Curve)
                        return other.Owner;
                }
            }
            return null;
        }

        private static string DescribeElementType(Element e)
        {
            var instance = e as FamilyInstance;
            // Gives "Family: Type" for a family instance, otherwise the element name, or the CLR
            // type name when the name is null.
            if (instance != null && instance.Symbol != null)
                return instance.Symbol.Family?.Name + ": " + instance.Symbol.Name;
            return e.Name ?? e.GetType().Name;
        }

        private static double? TryComputeConnectorAngleDeg(Connector a, Connector b)
        {
            try
            {
                var za = a.CoordinateSystem?.BasisZ;
                var zb = b.CoordinateSystem?.BasisZ;
                if (za == null || zb == null) return null;
                // AngleTo returns radians between 0 and π, so π/2 becomes 90 degrees; any
                // exception while reading the coordinate systems yields null.
                return za.AngleTo(zb) * 180.0 / Math.PI;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            string method = FittingMethodName(kind);
            // The inner error is appended only when the creation call threw; a null return gives
            // the message without it.
            string inner = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return "doc.Create." + method + " could not create a " + kind + " fitting - this call SELECTS the fitting family " +
                   "from the pipe type's RoutingPreferenceManager rather than being independent of routing preferences " +
                   "(docs/35 §4 item 3); the most likely cause is that no " + kind + " fitting family is loaded in the pipe " +
                   "type's routing preferences (a missing part surfaces with PartNotFoundInRoutingPreferences text). " +
                   "Load/enable a " + kind + " entry in Routing Preferences for this pipe type (or use a pipe type that has one) and retry." +
                   inner;
        }

        private static string FittingMethodName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "NewElbowFitting";
                case "transition": return "NewTransitionFitting";
                case "union": return "NewUnionFitting";
                case "tee": return "NewTeeFitting";
                case "cross": return "NewCrossFitting";
                // Kinds outside the five are still named by pattern, although NormalizeFittingKind
                // lets only the five through.
                default: return "New" + kind + "Fitting";
            }
        }

        /// <summary>Picks the segment pipe's free connector nearest the node,
        /// within <see cref="NodeMatchToleranceFeet"/>.</summary>
        private Connector PickFreeConnectorAtNode(SegmentSpec seg, XYZ targetXYZ, out string why)
        {
            List<Connector> free;
            try
            {
                // A pipe that cannot be resolved yields an empty list, which is reported below as
                // having no free connectors.
                free = ResolvePipe(seg)?.ConnectorManager?.Connectors?
                           .Cast<Connector>()
                           .Where(c => !c.IsConnected)
                           .ToList()
                       ?? new List<Connector>();
            }
            catch (Exception ex)
            {
                why = "reading the pipe's ConnectorManager threw: " + ex.Message;
                return null;
            }

            if (free.Count == 0)
            {
                why = "the pipe has no free (unconnected) connectors left - an earlier fitting at this node may already have consumed them";
                return null;
            }

            Connector best = null;
            double bestDistance = double.MaxValue;
            foreach (var connector in free)
            {
                double distance = connector.Origin.DistanceTo(targetXYZ);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = connector;
                }
            }

            // NodeMatchToleranceFeet is 1 mm in feet, about 0.00328 ft; a nearest free connector 2
            // mm from the target is refused, and the measured distance goes into the reason.
            if (bestDistance > NodeMatchToleranceFeet)
            {
                why = string.Format("its nearest free connector is {0:F3}mm from the declared node ", ParameterUnitHelper.FeetToMillimeters(bestDistance)) +
                      string.Format("(node tolerance {0:F3}mm) - check that at_xy_mm ", ParameterUnitHelper.FeetToMillimeters(NodeMatchToleranceFeet)) +
                      "matches this segment's from_xy_mm/to_xy_mm and z_start_mm/z_end_mm";
                return null;
            }

            why = null;
            return best;
        }

        private Pipe ResolvePipe(SegmentSpec seg)
        {
            if (seg == null) return null;

            // A fresh lookup by id is tried first; the cached handle is used only when that lookup
            // fails.
            if (seg.PipeId != null && seg.PipeId != ElementId.InvalidElementId)
            {
                var pipe = _doc.GetElement(seg.PipeId) as Pipe;
                if (pipe != null && pipe.IsValidObject) return pipe;
            }

            try
            {
                if (seg.Pipe != null && seg.Pipe.IsValidObject) return seg.Pipe;
            }
            catch
            {
                // A stale handle throws on access; the pipe is then unresolved.
            }
            return null;
        }

        private static XYZ NearestEndpointXYZ(SegmentSpec seg, double atXFeet, double atYFeet)
        {
            // Measures plan distance only, in feet, from the node's X and Y to each end.
            double toStart = Math.Sqrt(Math.Pow(seg.StartXYZ.X - atXFeet, 2) + Math.Pow(seg.StartXYZ.Y - atYFeet, 2));
            double toEnd = Math.Sqrt(Math.Pow(seg.EndXYZ.X - atXFeet, 2) + Math.Pow(seg.EndXYZ.Y - atYFeet, 2));
            return toStart <= toEnd ? seg.StartXYZ : seg.EndXYZ;
        }

        private List<SegmentSpec> ValidateSegments(PipeNetworkCreationInfo info, FidelityLedger ledger, ProvenanceWriter provenanceWriter)
        {
            if (info.Network == null)
                throw new ArgumentException(
                    "build_pipe_network requires a 'network' object (MCP: network; wire: network) containing 'segments' and " +
                    "optionally 'fittings'. See the tool description for the exact shape.");
            if (info.Network.Segments == null || info.Network.Segments.Count == 0)
                throw new ArgumentException(
                    "network.segments is required and must contain at least one segment - build_pipe_network builds pipework " +
                    "from segments; there is nothing to build without them.");

            var segments = new List<SegmentSpec>();
            // The comparison is ordinal, so ids that differ only in case count as different
            // segments.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < info.Network.Segments.Count; i++)
            {
                var segment = info.Network.Segments[i];
                string at = $"network.segments[{i}]";
                if (segment == null)
                    throw new ArgumentException(at + " is null.");
                if (string.IsNullOrWhiteSpace(segment.Id))
                    throw new ArgumentException(at + ".id is required and must be non-empty - fittings refer to segments by this id.");
                if (!seenIds.Add(segment.Id))
                    throw new ArgumentException(at + ".id '" + segment.Id + "' is a DUPLICATE - segment ids must be unique across the " +
                                                "network, otherwise every fitting reference to it is ambiguous.");

                var (fromX, fromY) = ReadXy(segment.FromXyMm, at + ".from_xy_mm (wire: fromXyMm)");
                var (toX, toY) = ReadXy(segment.ToXyMm, at + ".to_xy_mm (wire: toXyMm)");

                // A missing diameter is recorded in the ledger rather than thrown, so whether it
                // refuses depends on the ledger's strict mode; the loop goes on validating the
                // remaining segments.
                if (!segment.DiameterMm.HasValue)
                    ledger.Missing(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM.ToString(), at + ".diameterMm",
                        at + ".diameter_mm (wire: diameterMm) is required: with strict:true a size is never defaulted " +
                        "(docs/48 section 1.2); pipes are always round in Revit and this tool never substitutes a size.");

                // A null mark leaves Mark unset; only a mark that is present but blank is refused.
                if (segment.Mark != null && string.IsNullOrWhiteSpace(segment.Mark))
                    throw new ArgumentException(at + ".mark is blank. Give a non-empty Mark, or omit mark to leave it unset.");
                if (!segment.ZStartMm.HasValue)
                    throw new ArgumentException(at + ".z_start_mm (wire: zStartMm) is required - the offset above the resolved " +
                                                "level (plus the network's zOffsetMm) for this segment's start.");
                if (!segment.ZEndMm.HasValue)
                    throw new ArgumentException(at + ".z_end_mm (wire: zEndMm) is required - same rule as z_start_mm, for this " +
                                                "segment's end. A different value from z_start_mm is what gives the pipe its slope; " +
                                                "no slope parameter is ever written to Revit.");

                // Refused only when both plan point and z coincide; the same plan point with
                // different z values is a vertical pipe and is accepted with RunMm 0.
                if (fromX == toX && fromY == toY && segment.ZStartMm.Value == segment.ZEndMm.Value)
                    throw new ArgumentException(
                        string.Format("{0} has identical from_xy_mm, to_xy_mm and z ([{1}, {2}, {3}]) - ",
                            at, fromX, fromY, segment.ZStartMm.Value) +
                        "a zero-length pipe cannot be created.");

                // Plan length in millimetres between the two XY points; from [0, 0] to [3000,
                // 4000] it is 5000. The implied slope is derived from the z change over this run
                // and set to 0 when the run is 0.
                double runMm = Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY));
                segments.Add(new SegmentSpec
                {
                    Index = i,
                    Id = segment.Id,
                    Mark = segment.Mark,
                    Provenance = provenanceWriter.Prepare(segment.Provenance, at + ".provenance"),
                    RunMm = runMm,
                    ImpliedSlopeMmPerM = runMm > 0.0
                        ? WriteFidelity.SlopeMmPerM(segment.ZStartMm.Value, segment.ZEndMm.Value, runMm)
                        : 0.0,
                    FromX = fromX,
                    FromY = fromY,
                    ToX = toX,
                    ToY = toY,
                    DiameterMm = segment.DiameterMm,
                    ZStartMm = segment.ZStartMm.Value,
                    ZEndMm = segment.ZEndMm.Value
                });
            }
            return segments;
        }

        private List<FittingSpec> ValidateFittings(PipeNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            var result = new List<FittingSpec>();
            var declared = info.Network.Fittings;
            // Having no fittings is valid; the pipes are then built without being joined.
            if (declared == null || declared.Count == 0) return result;

            var segmentsById = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            for (int i = 0; i < declared.Count; i++)
            {
                var fitting = declared[i];
                string at = $"network.fittings[{i}]";
                if (fitting == null)
                    throw new ArgumentException(at + " is null.");

                string kind = NormalizeFittingKind(fitting.Kind, at);
                var (atX, atY) = ReadXy(fitting.AtXyMm, at + ".at_xy_mm (wire: atXyMm)");

                // The count check uses the normalised kind, so "Tee" still needs exactly three
                // segment ids.
                if (fitting.SegmentIds == null || fitting.SegmentIds.Count != RequiredSegmentCounts[kind])
                    throw new ArgumentException(
                        at + ".segment_ids (wire: segmentIds) must name exactly " +
                        $"{RequiredSegmentCounts[kind]} segments for kind '{kind}'" +
                        (kind == "tee" ? " ([main, main, branch])" : string.Empty) +
                        $"; got {(fitting.SegmentIds == null ? 0 : fitting.SegmentIds.Count)}.");

                var joined = new List<SegmentSpec>();
                foreach (var segmentId in fitting.SegmentIds)
                {
                    // Each id must name a validated segment; the error lists up to MaxCandidates
                    // known ids.
                    if (string.IsNullOrWhiteSpace(segmentId) || !segmentsById.TryGetValue(segmentId, out var seg))
                        throw new ArgumentException(
                            at + ".segment_ids references unknown segment id '" + segmentId + "'. Known segment ids " +
                            $"(first {Math.Min(MaxCandidates, segments.Count)}): " +
                            string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                    joined.Add(seg);
                }

                result.Add(new FittingSpec { Kind = kind, AtX = atX, AtY = atY, Segments = joined });
            }
            return result;
        }

        private static string NormalizeFittingKind(string kind, string at)
        {
            // Trims and lower-cases the kind, so " Elbow " becomes elbow; anything not in
            // RequiredSegmentCounts is refused.
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == null || !RequiredSegmentCounts.ContainsKey(normalized))
                throw new ArgumentException(at + ".kind must be one of elbow|tee|transition|union|cross (got '" + kind + "').");
            return normalized;
        }

        private static (double, double) ReadXy(List<double> value, string at)
        {
            if (value == null)
                throw new ArgumentException(
                    at + " is required and must be a 2-number array [x, y] in millimetres. It was missing or null - if your " +
                    "source data uses a different shape (an {x, y} object, or an [x, y, z] triple), that is a SCHEMA MISMATCH " +
                    "to reconcile, not something this tool will coerce.");
            if (value.Count != 2)
                throw new ArgumentException(
                    $"{at} must be exactly 2 numbers [x, y] in millimetres; got {value.Count}. This tool is " +
                    "2D-in / 3D-out by design - a 3-number array means the input shape and this tool's contract disagree.");
            // NaN and infinities are refused, so no non-finite value reaches the feet conversion
            // or the distance calculations.
            foreach (var number in value)
            {
                if (double.IsNaN(number) || double.IsInfinity(number))
                    throw new ArgumentException($"{at} contains a non-finite number ({number}).");
            }
            return (value[0], value[1]);
        }

        private static MEPSystemClassification ParseSystemClassification(string value)
        {
            string trimmed = value?.Trim() ?? string.Empty;
            if (PipingClassifications.TryGetValue(trimmed, out var classification))
                return classification;

            // These three names get their own message, but they are refused all the same.
            if (string.Equals(trimmed, "Storm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "Recirculation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "CondensateDrain", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "systemClassification '" + value + "' is reserved for future use in Revit (MEPSystemClassification docs) " +
                    "and is not accepted here. Valid values: " + string.Join(", ", PipingClassifications.Keys));

            throw new ArgumentException("Unknown systemClassification '" + value + "'. Valid values: " +
                                        string.Join(", ", PipingClassifications.Keys));
        }

        /// <summary>Resolves an element by integer id, else by name (optionally
        /// "Family: Type"); returns null when neither is given.</summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // The id string must parse as an int and the element behind it must be a T;
                // otherwise the error lists candidates.
                if (!int.TryParse(idStr.Trim(), out var idValue))
                    throw new ArgumentException(label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                var byId = _doc.GetElement(new ElementId(idValue)) as T;
                if (byId == null)
                    throw new ArgumentException("No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                return byId.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                // A colon after the first character splits "Family: Type": for "Standard: Copper"
                // the family is Standard and the type is Copper, and the family is matched against
                // ElementType.FamilyName. A name with no colon, or one that starts with a colon,
                // is matched whole as a type name.
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // Takes the first element of class T whose name matches case-insensitively.
                var byName = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)) return false;
                        if (familyPart == null) return true;
                        var elementType = e as ElementType;
                        return elementType != null
                               && string.Equals(elementType.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                    });
                if (byName == null)
                    throw new ArgumentException("No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                return byName.Id;
            }

            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            var names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e =>
                {
                    var elementType = e as ElementType;
                    // Element types show as "Family: Name" and other elements, such as levels, by
                    // name alone; empty names and duplicates are dropped and at most 20 are kept.
                    if (elementType == null || string.IsNullOrEmpty(elementType.FamilyName)) return e.Name;
                    return elementType.FamilyName + ": " + e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();

            if (names.Count <= 0)
                return "No " + typeof(T).Name + " elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        private static void AddWarning(List<string> warnings, string message)
        {
            warnings.Add(message);
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the run has not finished within the timeout, 10 seconds by
            // default.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName() => "Build Pipe Network";

        /// <summary>
        /// Working record for one segment: the validated millimetre input, the feet points Execute
        /// sets once the level is known, and the pipe handle and id set by RunPipeStage.
        /// </summary>
        private class SegmentSpec
        {
            /// <summary>
            /// Position in network.segments, used in every reference string and by ScopeToSegments.
            /// </summary>
            public int Index;
            public string Id;
            public string Mark;
            /// <summary>
            /// Plan run in millimetres; 0 marks a vertical segment, which skips the slope and
            /// at-node checks.
            /// </summary>
            public double RunMm;
            public double ImpliedSlopeMmPerM;
            public double FromX;
            public double FromY;
            public double ToX;
            public double ToY;
            public double? DiameterMm;
            public double ZStartMm;
            public double ZEndMm;
            /// <summary>
            /// Project coordinates in feet, null until Execute converts them.
            /// </summary>
            public XYZ StartXYZ;
            public XYZ EndXYZ;
            public Pipe Pipe;
            public ElementId PipeId;
            /// <summary>
            /// Starts as an empty plan and is replaced by ProvenanceWriter.Prepare during
            /// validation.
            /// </summary>
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
        }

        /// <summary>
        /// One fitting created or adopted in this call; Reference names the input entry its ledger
        /// rows point at.
        /// </summary>
        private class FittingRecord
        {
            public ElementId Id;
            public string Reference;
            public string Kind;
            /// <summary>
            /// Filled only for fittings this call created; adopted fittings keep it empty.
            /// </summary>
            public List<FittedEnd> Ends = new List<FittedEnd>();
        }

        /// <summary>
        /// Records which end of which segment a created fitting joined; AtStart false means the
        /// EndXYZ end.
        /// </summary>
        private class FittedEnd
        {
            public SegmentSpec Segment;
            public bool AtStart;
        }

        /// <summary>
        /// Validated fitting input: AtX and AtY stay in millimetres, while NodeXYZ holds the
        /// converted node, whose z is not used.
        /// </summary>
        private class FittingSpec
        {
            public string Kind;
            public double AtX;
            public double AtY;
            public List<SegmentSpec> Segments;
            public XYZ NodeXYZ;
        }

        /// <summary>
        /// Carries the stage name and item index into the failure envelope's failedStage and
        /// failedIndex.
        /// </summary>
        private class StageFailureException : Exception
        {
            public StageFailureException(string stage, int index, string message) : base(message)
            {
                Stage = stage;
                Index = index;
            }

            public string Stage { get; }
            public int Index { get; }
        }
    }
}
