/*
 * Creates a single pipe in the active Revit document from a queued request. Every input is
 * resolved and checked first, with no transaction open. The request then ends in one of three
 * ways: a dry-run plan, a refusal, or one transaction that creates the pipe, writes and reads back
 * its size, mark and provenance, optionally joins it to a target connector, and commits or rolls
 * back. A caller stores input with SetParameters, which clears the completion signal, and then
 * raises the external event. Revit runs Execute, which always stores an envelope in Result and
 * sets the signal in its finally block, so WaitForCompletion followed by reading Result gives the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Revit external event handler that creates one pipe segment between two
    /// explicit absolute endpoints (millimetres). No flow-based sizing, no fitting
    /// auto-generation: the geometry is built exactly as the caller requested.
    /// </summary>
    public class CreatePipeEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        // ONE transaction name per plugin command, quoted verbatim by every
        // error/warning; dryRun/validate run none.
        private const string TransactionName = "MCP:create_pipe";
        /// <summary>
        /// Manual-reset signal shared between the caller's thread and Revit's thread. SetParameters
        /// or ResetCompletion clears it, only Execute's finally sets it, and WaitForCompletion
        /// waits on it. Once set it stays set until cleared, so a second wait without a reset
        /// returns at once.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Captured at the start of Execute. _uiDoc and _doc read through it on every access, so
        /// they only work after Execute has begun and always follow whichever document is active at
        /// that moment.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Clears the signal alone and leaves PipeData and Result as they were.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>Recognised MEPSystemClassification names that describe piping systems (used when no systemTypeId/systemTypeName is given).</summary>
        private static readonly Dictionary<string, MEPSystemClassification> PipingClassifications =
            new Dictionary<string, MEPSystemClassification>(StringComparer.OrdinalIgnoreCase)
            {
                { "SupplyHydronic", MEPSystemClassification.SupplyHydronic },
                { "ReturnHydronic", MEPSystemClassification.ReturnHydronic },
                { "Sanitary",       MEPSystemClassification.Sanitary },
                { "Vent",           MEPSystemClassification.Vent },
                { "DomesticHotWater", MEPSystemClassification.DomesticHotWater },
                { "DomesticColdWater", MEPSystemClassification.DomesticColdWater },
                { "OtherPipe",      MEPSystemClassification.OtherPipe },
                { "FireProtectWet",  MEPSystemClassification.FireProtectWet },
                { "FireProtectDry",  MEPSystemClassification.FireProtectDry },
                { "FireProtectPreaction", MEPSystemClassification.FireProtectPreaction },
                { "FireProtectOther", MEPSystemClassification.FireProtectOther },
            };

        /// <summary>
        /// Parameters for the creation operation.
        /// </summary>
        public PipeCreationInfo PipeData { get; private set; }

        /// <summary>
        /// Outcome envelope of the last Execute, read by the waiting thread. It is always
        /// assigned before the completion signal is raised via _resetEvent.Set() in the finally.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set the parameters for the create operation.
        /// </summary>
        public void SetParameters(PipeCreationInfo data)
        {
            PipeData = data;
            // Cleared right after storing the data so that a later WaitForCompletion blocks until
            // Execute has run on this data, instead of returning on the previous run's signal.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Executes the external event to create a pipe.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Stored first because every resolver and candidate list below reaches the document
            // through _uiApp.
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // The ledger starts strict and is overridden with the caller's flag just below. If
            // PipeData is null, it stays strict for the failure envelope.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            // Declared outside the try so the final envelope and the outer catch can report how
            // far the transaction got.
            bool started = false, committed = false;
            string attemptedId = null;             // Id of the created pipe, real branch only

            try
            {
                // Missing data becomes an exception that the outer catch turns into a failure
                // envelope, the same route taken by every validation throw below.
                var info = PipeData ?? throw new ArgumentNullException("PipeData", "No pipe data provided");
                ledger.Strict = info.Strict;

                // --- Resolve the explicit endpoints (throws ArgumentException on missing/invalid) ---
                if (info.StartPoint == null || info.EndPoint == null)
                {
                    throw new ArgumentException(
                        "create_pipe requires both startPoint and endPoint.");
                }

                // --- Optional compound slope arg ---
                // Validated BEFORE any transaction/resolution: a declared slope that disagrees
                // with startPoint/endPoint is refused outright - the caller must fix the
                // geometry, not rely on a silent override. A zero-run (vertical-riser) pair has
                // no defined slope at all; only flag it when slopeMmPerM was actually given.
                if (info.SlopeMmPerM.HasValue)
                {
                    // Run is the horizontal plan distance only. For example, dx 3000 and dy 4000
                    // give a run of 5000 mm, whatever the Z difference.
                    double dx = info.EndPoint.X - info.StartPoint.X, dy = info.EndPoint.Y - info.StartPoint.Y;
                    double run = Math.Sqrt(dx * dx + dy * dy);
                    // Exact zero comparison: only a perfectly vertical pair is rejected, and any
                    // nonzero run goes on to the slope comparison.
                    if (run == 0.0)
                    {
                        throw new ArgumentException(
                            "slopeMmPerM was given but startPoint/endPoint have zero horizontal run "
                            + "(a vertical riser); slope has no meaning here.");
                    }

                    // Recomputed from the caller's endpoints, not re-read from the created pipe.
                    double computed = WriteFidelity.SlopeMmPerM(
                        info.StartPoint.Z, info.EndPoint.Z, run);
                    // Absolute tolerance of 0.1 mm/m. A declared 10.0 against a computed 10.05
                    // passes (delta 0.05), while a declared 10.2 against 10.05 throws (delta
                    // 0.15).
                    double delta = Math.Abs(computed - info.SlopeMmPerM.Value);
                    if (delta > 0.1)
                    {
                        throw new ArgumentException(
                            $"slopeMmPerM ({info.SlopeMmPerM:0.####} mm/m) disagrees with the slope "
                            + $"startPoint/endPoint give ({computed:0.####} mm/m over a "
                            + $"{run:0.##} mm horizontal run): {delta:0.####} mm/m off, "
                            + $"tolerance {0.1} mm/m (CONTRACT C6). create_pipe builds "
                            + "slope from the explicit endPoint.z (Revit's RBS_PIPE_SLOPE parameter's "
                            + "writability is unverified, docs/35 §4 item 2) - set endPoint.z to match "
                            + "the declared slope, or omit slopeMmPerM.");
                    }
                }

                // --- Resolve piping system type (optional on a new document) ---
                bool hasSystemType = !string.IsNullOrWhiteSpace(info.SystemTypeId)
                                  || !string.IsNullOrWhiteSpace(info.SystemTypeName);

                // When no system type is named, InvalidElementId reaches Pipe.Create unchanged. A
                // type that must be created is only flagged here and made inside the transaction,
                // so a dry run or refusal never creates one.
                ElementId systemTypeId = ElementId.InvalidElementId;
                bool shouldCreateSystemType = false;
                MEPSystemClassification desiredClassification = default(MEPSystemClassification);

                if (hasSystemType)
                {
                    if (!string.IsNullOrWhiteSpace(info.SystemTypeId))
                    {
                        // Passing null as the name means only the id is used. A non-integer or
                        // unknown id throws with candidates instead of falling back to
                        // systemTypeName.
                        systemTypeId = ResolveByIdOrName<PipingSystemType>(
                            info.SystemTypeId, null, "PipingSystemType");

                        if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                        {
                            warnings.Add(
                                "systemClassification ignored: systemTypeId was given and always wins.");
                        }
                    }
                    else
                    {
                        // Matching is exact apart from trimming and case, against either the bare
                        // name or the "Family: Type" form shown in candidate lists. If several
                        // types share the name, the first one collected wins.
                        PipingSystemType system = new FilteredElementCollector(_doc)
                            .OfClass(typeof(PipingSystemType))
                            .Cast<PipingSystemType>()
                            .FirstOrDefault(e => string.Equals(e.Name,
                                info.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase)
                                || string.Equals(e.FamilyName + ": " + e.Name,
                                info.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase));

                        if (system != null)
                        {
                            systemTypeId = system.Id;
                        }
                        else if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                        {
                            // Parsed now so an unknown classification fails before any
                            // transaction. The type itself is created later, inside the
                            // transaction.
                            desiredClassification = ParseSystemClassification(info.SystemClassification);
                            shouldCreateSystemType = true;
                        }
                        else
                        {
                            throw new ArgumentException(
                                "No PipingSystemType named '" + info.SystemTypeName + "'. "
                                + CandidateList<PipingSystemType>()
                                + " Pass systemClassification to create one automatically.");
                        }
                    }
                }
                else
                {
                    // Not an error: the pipe is still created, with InvalidElementId as its system
                    // type.
                    warnings.Add(
                        "No systemTypeId/systemTypeName provided; pipe will be created without "
                        + "a MEP system assignment (ElementId.InvalidElementId).");
                    if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                    {
                        warnings.Add(
                            "systemClassification given without systemTypeName/systemTypeId; ignored "
                            + "(nothing to name the new type).");
                    }
                }

                // --- Resolve pipe type (required) ---
                ElementId pipeTypeId = ResolveByIdOrName<PipeType>(
                    info.PipeTypeId, info.PipeTypeName, "PipeType");
                // Null here means neither id nor name was given; a bad id or name has already
                // thrown inside the resolver.
                if (pipeTypeId == null)
                {
                    throw new ArgumentException(
                        "create_pipe requires pipeTypeId or pipeTypeName - there is no default PipeType. "
                        + CandidateList<PipeType>());
                }

                // --- Resolve level (required) ---
                ElementId levelId = ResolveByIdOrName<Level>(
                    info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException(
                        "create_pipe requires levelId or levelName - there is no default level. "
                        + CandidateList<Level>());
                }

                // --- Optional relative placement against the target level ---
                Level targetLevel = _doc.GetElement(levelId) as Level;
                // Both endpoints are converted with the resolved level as reference. From here on,
                // start and end are the values used by Pipe.Create, the connect-target distance
                // check, the dry-run plan and the endpoint readback.
                XYZ start = LevelDatum.ToProjectFeet(info.StartPoint, targetLevel);
                XYZ end = LevelDatum.ToProjectFeet(info.EndPoint, targetLevel);

                // --- Resolve optional connectTo target (validate before any transaction) ---
                Connector connectTargetConnector = info.ConnectTo != null
                    ? ResolveConnectTarget(info.ConnectTo, start, end)
                    : null;

                // --- Caller-explicit-only sizes, validate-before-transaction ---
                // A missing diameterMm is recorded on the ledger as a Missing value; under
                // strict:true a size is never defaulted.
                if (!info.DiameterMm.HasValue)
                    ledger.Missing(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM.ToString(),
                        "diameterMm", "diameterMm is required: with strict:true a size is never "
                        + "defaulted (docs/48 section 1.2).");

                // --- Provenance prepared pre-transaction ---------
                // Built before the DryRun branch below so a dry run validates the whole
                // request without touching Revit; the SAME prepared object is applied at
                // the real write site.
                var provenance = new ProvenanceWriter(_doc, ledger)
                    .Prepare(info.Provenance, "provenance");

                // A dry run returns after all validation but before any transaction, so the
                // document is untouched. Input errors above still throw into the outer catch, so a
                // dry run reports them just as a real call would.
                if (info.DryRun)
                {
                    // strict:false type-default disclosure: missing size IS the type-default path.
                    if (!ledger.Strict && !info.DiameterMm.HasValue)
                        ledger.Raise("ASSUMED_TYPE_DEFAULT",
                            "diameterMm was not given: with strict:false the real call would use "
                            + "the type default.",
                            parameter: "diameterMm",
                            builtIn: BuiltInParameter.RBS_PIPE_DIAMETER_PARAM.ToString());
                    sw.Stop();
                    // Txn stays null because no transaction was started on this path.
                    var r = new FidelityEnvelope(ledger)
                    {
                        DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds,
                    };
                    r.AddWarnings(warnings);
                    // systemTypeId is null both when no system type was named and when one is
                    // still to be created. In the second case, systemTypeToCreate carries the name
                    // and classification instead.
                    r.Extras["plan"] = new
                    {
                        systemTypeId = hasSystemType && !shouldCreateSystemType
                            ? systemTypeId.GetValue().ToString() : null,
                        systemTypeToCreate = shouldCreateSystemType
                            ? new { name = info.SystemTypeName, systemClassification = desiredClassification.ToString() }
                            : null,
                        pipeTypeId = pipeTypeId.GetValue().ToString(),
                        levelId = levelId.GetValue().ToString(),
                        start = new { x = start.X, y = start.Y, z = start.Z },
                        end = new { x = end.X, y = end.Y, z = end.Z },
                        sizeParams = BuildSizeParamsFeet(info),
                        connectTo = connectTargetConnector != null
                            ? new { elementId = info.ConnectTo.ElementId, connectorIndex = info.ConnectTo.ConnectorIndex }
                            : null,
                    };
                    // Provenance is listed only when the prepared set has entries, copied into a
                    // plain dictionary for serialisation.
                    if (provenance.Count > 0)
                        r.Extras["provenance"] = provenance.Values.ToDictionary(
                            kv => kv.Key, kv => kv.Value);
                    Result = r.Complete();
                    return;
                }

                // Refusal-before-commit: any refusal on the ledger is reported together,
                // never a silent Created.
                if (ledger.HasRefusal)
                {
                    // Any refusal recorded on the ledger during validation stops a real run here,
                    // before a transaction opens. The envelope then reports every refusal
                    // together, and no element is created.
                    sw.Stop();
                    var refused = new FidelityEnvelope(ledger)
                    {
                        Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds,
                    };
                    refused.AddWarnings(warnings);
                    Result = refused.Complete();
                    return;
                }

                using (var tx = new Transaction(_doc, TransactionName))
                {
                    tx.Start();
                    // Set immediately after Start so that a later throw is labelled as a started
                    // but uncommitted transaction by the outer catch.
                    started = true;
                    // Captures Revit failure messages raised during this transaction; both the
                    // success and failure envelopes absorb up to 60 of them.
                    collector = FidelityFailureCollector.Install(tx);
                    try
                    {
                        if (shouldCreateSystemType)
                        {
                            // PipingSystemType.Create returns the new type element.
                            var newSystemType = PipingSystemType.Create(_doc, desiredClassification, info.SystemTypeName);
                            // Made inside the same transaction as the pipe, so a rollback removes
                            // the new system type too.
                            systemTypeId = newSystemType.Id;
                            warnings.Add(string.Format(
                                "No PipingSystemType named '{0}' existed; created one with classification {1}.",
                                info.SystemTypeName, desiredClassification));
                        }

                        // Size snapshot of the connect target, so a size change on it is disclosed.
                        var preExistingEndpointOwner = connectTargetConnector?.Owner != null
                            ? StrictParameterWrite.Snapshot(connectTargetConnector.Owner)
                            : null;
                        // Uses the resolved, newly created or invalid system type id, together
                        // with the feet endpoints computed before the transaction.
                        Pipe newPipe = Pipe.Create(_doc, systemTypeId, pipeTypeId, levelId, start, end);
                        if (newPipe == null)
                        {
                            throw new InvalidOperationException("Pipe.Create returned null.");
                        }
                        // Recorded as soon as the pipe exists but reported as an element id only
                        // if the transaction commits.
                        attemptedId = StrictParameterWrite.IdOf(newPipe);

                        // Collects every parameter write so that Verify can read each one back
                        // after all writes and the connection are done.
                        var writes = new StrictWriteSet();
                        // diameter: the parameter is set first, then verified below.
                        StrictParameterWrite.ApplyLength(writes, ledger, newPipe,
                            BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "diameterMm", info.DiameterMm);
                        // Mark and provenance go into the same write set, so they are verified
                        // alongside the diameter.
                        StrictParameterWrite.SetMark(writes, ledger, newPipe, info.Mark);
                        provenance.Apply(writes, newPipe);

                        // Post-creation connection only when the caller explicitly asked for it; the nearest
                        // connector of the new pipe to the target is the one that meaningfully pairs up.
                        if (connectTargetConnector != null)
                        {
                            // The new pipe's connectors are ranked by distance to the target's
                            // origin. For a pipe from (0,0,0) to (10,0,0) ft with the target at
                            // (10.01,0,0), the end connector (0.01 ft away) beats the start
                            // connector (10.01 ft away).
                            var newPipeConnectors = newPipe.ConnectorManager.Connectors.Cast<Connector>();
                            newPipeConnectors.OrderBy(c => c.Origin.DistanceTo(connectTargetConnector.Origin))
                                .First()
                                .ConnectTo(connectTargetConnector);
                        }

                        // Readback: written parameters, then the endpoints in project feet.
                        StrictParameterWrite.Verify(_doc, writes, ledger);
                        // Endpoints are checked after any connection, against the same feet values
                        // that were passed to Pipe.Create.
                        StrictParameterWrite.VerifyEndpoints(
                            ledger,
                            newPipe,
                            start,
                            end);

                        // slope: checked on the just-set endpoints, never through parameter Verify.
                        if (info.SlopeMmPerM.HasValue)
                        {
                            // Runs only when a slope was declared; it was already checked against
                            // the inputs before the transaction and is now checked on the created
                            // pipe.
                            StrictParameterWrite.VerifySlope(
                                ledger, newPipe, info.SlopeMmPerM.Value, start, end);
                        }

                        // The connect target's size must be unchanged by the connection.
                        StrictParameterWrite.VerifyUnchanged(ledger, preExistingEndpointOwner);

                        // The ledger decides between commit and rollback. A false result means
                        // nothing was kept and the pipe id is not reported.
                        committed = StrictParameterWrite.CommitOrRollBack(tx, ledger);
                    }
                    catch (Exception)
                    {
                        // Exception-rollback branch.
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        // Rethrown so the outer catch builds the failure envelope; the using block
                        // then disposes the transaction.
                        throw;
                    }
                }

                // Reached whether the ledger committed or rolled back, so both outcomes share this
                // envelope, differing only in Committed and Txn.
                sw.Stop();
                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, started, committed),
                    Ms = sw.ElapsedMilliseconds,
                };
                // A rolled-back pipe no longer exists, so its id is only listed on commit.
                if (committed) envelope.ElementIds.Add(attemptedId);
                envelope.AddWarnings(warnings);                                 // bare warnings, verbatim
                // The collector is null only if the transaction never started; captured messages
                // are capped at 60.
                envelope.AbsorbCaptured(collector?.All, cap: 60);
                Result = envelope.Complete();
                return;
            }
            catch (Exception ex)
            {
                // Catches both validation throws from before the transaction (started false) and
                // rethrown transaction errors (started true). Either way, the envelope records
                // nothing committed and carries the exception message.
                sw.Stop();
                // Failure envelope: error set, nothing committed.
                var failure = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, started, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                failure.AddWarnings(warnings);
                failure.AbsorbCaptured(collector?.All, cap: 60);
                Result = failure.Complete();
                return;
            }
            finally
            {
                // Runs on every path, including the early returns for dry run and refusal and any
                // exception, so a waiter is always released with Result already assigned.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds the planned size parameters for a dry run (feet-only math):
        /// {} when diameterMm is null (strict:false type-default path),
        /// else { "RBS_PIPE_DIAMETER_PARAM": &lt;ft&gt; }.
        /// </summary>
        private static object BuildSizeParamsFeet(PipeCreationInfo info)
        {
            // An empty anonymous object, which serialises as {}, meaning no size would be written.
            if (!info.DiameterMm.HasValue)
                return new { };
            return new
            {
                RBS_PIPE_DIAMETER_PARAM = ParameterUnitHelper.MillimetersToFeet(info.DiameterMm.Value)
            };
        }

        /// <summary>Maps a caller-supplied systemClassification name to a piping MEPSystemClassification.</summary>
        private static MEPSystemClassification ParseSystemClassification(string value)
        {
            // Trimmed and matched case-insensitively, so " sanitary " maps to Sanitary; null
            // becomes an empty key and falls through to the unknown-value error.
            string key = value?.Trim() ?? string.Empty;
            if (PipingClassifications.TryGetValue(key, out var classification))
            {
                return classification;
            }

            // Recognised by Revit's enum but reserved for future use, never creatable.
            if (string.Equals(key, "Storm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Recirculation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "CondensateDrain", StringComparison.OrdinalIgnoreCase))
            {
                // Reserved names get their own message but list the same accepted keys.
                throw new ArgumentException(
                    "systemClassification '" + value + "' is reserved for future use in Revit "
                    + "(MEPSystemClassification docs) and is not accepted here. Valid values: "
                    + string.Join(", ", PipingClassifications.Keys));
            }

            throw new ArgumentException(
                "Unknown systemClassification '" + value + "'. Valid values: "
                + string.Join(", ", PipingClassifications.Keys));
        }

        /// <summary>
        /// Resolves the target element's MEP connector and validates it is unconnected and within
        /// 10 mm (project feet) of either pipe endpoint, so the new pipe can meaningfully snap to it.
        /// </summary>
        private Connector ResolveConnectTarget(PipeConnectToInfo connectTo, XYZ startFeet, XYZ endFeet)
        {
            // The id is trimmed before parsing, so " 123 " parses, while null or "abc" fails.
            if (!int.TryParse(connectTo.ElementId?.Trim(), out int idInt))
            {
                throw new ArgumentException(
                    "connectTo.elementId '" + connectTo.ElementId + "' is not a valid integer element id.");
            }

            Element targetElement = _doc.GetElement(new ElementId(idInt));
            if (targetElement == null)
            {
                throw new ArgumentException(
                    "connectTo.elementId '" + connectTo.ElementId + "' does not resolve to an element "
                    + "in this document.");
            }

            ConnectorManager connectorManager;
            // Only curve elements and family instances that have an MEP model expose connectors;
            // any other element ends at the no-connectors error below.
            if (targetElement is MEPCurve mepCurve)
            {
                connectorManager = mepCurve.ConnectorManager;
            }
            else if (targetElement is FamilyInstance familyInstance)
            {
                connectorManager = familyInstance.MEPModel?.ConnectorManager;
            }
            else
            {
                connectorManager = null;
            }

            if (connectorManager == null)
            {
                throw new ArgumentException(
                    "Element " + connectTo.ElementId + " has no MEP connectors to connect to.");
            }

            // Revit's connector enumeration order is not guaranteed stable across sessions, so index
            // a fixed order sorted by the connector's Id property (CONTRACT C4).
            var connectors = ConnectorOrdering.ById(
                connectorManager.Connectors.Cast<Connector>(), x => x.Id);
            // The index is checked against the sorted list; an element with two connectors accepts
            // 0 and 1 only.
            if (connectTo.ConnectorIndex < 0 || connectTo.ConnectorIndex >= connectors.Count)
            {
                throw new ArgumentException(
                    $"connectTo.connectorIndex {connectTo.ConnectorIndex} is out of range - element "
                    + $"{connectTo.ElementId} has {connectors.Count} connector(s). Revit's connector "
                    + "enumeration order is not guaranteed stable across sessions; re-read the element's "
                    + "connectors if this index was cached.");
            }

            // The index selects from the Id-sorted order, not from the raw enumeration.
            Connector target = connectors[connectTo.ConnectorIndex];

            // A 10 mm radius (about 0.033 ft) around either endpoint. A target 0.02 ft from the
            // end passes, while one 0.05 ft away fails, with its distance shown in mm.
            double snapRadiusFeet = ParameterUnitHelper.MillimetersToFeet(10.0);
            double distStart = startFeet.DistanceTo(target.Origin);
            double distEnd = endFeet.DistanceTo(target.Origin);
            double nearest = Math.Min(distStart, distEnd);
            if (nearest > snapRadiusFeet)
            {
                throw new ArgumentException(
                    $"connectTo target connector is not within 10 mm of either pipe endpoint (nearest: "
                    + $"{ParameterUnitHelper.FeetToMillimeters(nearest):0.#} mm). "
                    + "Set start_mm/end_mm to coincide with the target connector's location, or omit connect_to.");
            }

            // Checked after distance, so a connected target that is also too far away reports the
            // distance error first.
            if (target.IsConnected)
            {
                throw new ArgumentException(
                    $"connectTo target connector (element {connectTo.ElementId}, index {connectTo.ConnectorIndex}) "
                    + "is already connected to something else.");
            }

            return target;
        }

        /// <summary>
        /// Resolves an element of the given type by Id (preferred) then by Name (with an optional
        /// "Family: Type" prefix). Returns null only when neither idStr nor nameStr is
        /// provided; throws ArgumentException (with valid candidates) when no match is found.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label)
            where T : Element
        {
            // The id wins whenever it is present: a bad id throws and the name is never tried.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out int idInt))
                {
                    throw new ArgumentException(
                        label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                }

                // The `as T` cast means an id belonging to an element of another class is reported
                // as not found.
                var byId = _doc.GetElement(new ElementId(idInt)) as T;
                if (byId == null)
                {
                    throw new ArgumentException(
                        "No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                }

                return byId.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();

                // Optional "Family: Type" prefix.
                int colon = nameStr.IndexOf(':');
                // A colon after the first character splits the name, so "Pipe Types: Standard"
                // gives family "Pipe Types" and type "Standard"; a leading colon is kept as part
                // of the name.
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                var match = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        // With a family prefix, only ElementType elements can match, so a prefixed
                        // name never matches a Level.
                        if (familyPart != null)
                        {
                            return e is ElementType et
                                && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        }

                        return true;
                    });

                if (match == null)
                {
                    throw new ArgumentException(
                        "No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                }

                // The first match in collector order is returned when several elements qualify.
                return match.Id;
            }

            // Neither a name nor an id provided - the caller decides how to handle it.
            return null;
        }

        /// <summary>Builds an " Available [names]." candidate list for a resolve error message.</summary>
        private string CandidateList<T>() where T : Element
        {
            // Names use the same "Family: Type" form the resolver accepts, so a listed candidate
            // can be passed back as a name. Distinct runs before Take, giving up to 20 unique
            // names.
            var names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e =>
                {
                    if (e is ElementType et && !string.IsNullOrEmpty(et.FamilyName))
                    {
                        return et.FamilyName + ": " + e.Name;
                    }
                    return e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();

            // For example, three pipe types give "Available PipeType names (first 3): ...", and an
            // empty document gives the "No ... elements exist" text.
            return names.Count > 0
                ? "Available " + typeof(T).Name + " names (first " + names.Count + "): "
                    + string.Join(", ", names)
                : "No " + typeof(T).Name + " elements exist in the document.";
        }

        /// <summary>
        /// Waits for the operation to complete.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout, in which case Result has not been replaced by this run's
            // envelope and should not be read as its outcome.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Gets the name of this external event handler.
        /// </summary>
        public string GetName()
        {
            return "Create Pipe";
        }
    }
}
