/*
 * Creates one straight Revit pipe from millimetre start and end points, driven by an
 * external-event round trip: a caller passes a request to SetParameters, Revit runs Execute on its
 * API thread, and the caller blocks in WaitForCompletion until Result is filled. Execute checks
 * the inputs, resolves the system type, pipe type, level and optional connection target, then
 * either reports the resolved values as a dry run or builds everything inside one transaction. The
 * helper methods only read the document, except ApplySizing, which Execute calls inside that
 * transaction. Problems that don't stop the pipe from being built are collected as warning strings
 * and returned with the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates a single straight Revit pipe from explicit start/end (millimetre) coordinates.
    /// </summary>
    public class CreatePipeEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used as the Revit transaction name and echoed in Result. A failure result carries it
        /// only if the transaction was actually started.
        /// </summary>
        private const string TransactionName = "MCP:create_pipe";

        /// <summary>
        /// Word-form system classification names -> <see cref="MEPSystemClassification"/>.
        /// Only the piping-relevant subset is exposed, enumerated explicitly.
        /// </summary>
        private static readonly Dictionary<string, MEPSystemClassification> PipingClassifications =
            new Dictionary<string, MEPSystemClassification>(StringComparer.OrdinalIgnoreCase)
            {
                { "SupplyHydronic", MEPSystemClassification.SupplyHydronic },
                { "ReturnHydronic", MEPSystemClassification.ReturnHydronic },
                { "Sanitary", MEPSystemClassification.Sanitary },
                { "Vent", MEPSystemClassification.Vent },
                { "DomesticHotWater", MEPSystemClassification.DomesticHotWater },
                { "DomesticColdWater", MEPSystemClassification.DomesticColdWater },
                { "OtherPipe", MEPSystemClassification.OtherPipe },
                { "FireProtectWet", MEPSystemClassification.FireProtectWet },
                { "FireProtectDry", MEPSystemClassification.FireProtectDry },
                { "FireProtectPreaction", MEPSystemClassification.FireProtectPreaction },
                { "FireProtectOther", MEPSystemClassification.FireProtectOther }
            };

        /// <summary>
        /// Starts unsignalled. Execute always sets it in its finally block, and SetParameters or
        /// ResetCompletion clear it again before the next request.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>Resets the completion signal before re-entrant calls.</summary>
        public void ResetCompletion() { _resetEvent.Reset(); }
        /// <summary>
        /// Assigned at the start of Execute. The two properties below re-read the active document
        /// through it on every access, so they only work once Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Read once at the top of Execute. A null value produces a failure Result rather than an
        /// exception escaping to Revit.
        /// </summary>
        public PipeCreationInfo PipeData { get; private set; }
        /// <summary>
        /// Holds an anonymous object whose shape depends on the outcome: a dry-run report, a
        /// success with the new pipe's id, or a failure with the exception message. Each of these
        /// includes the warnings list as calculations.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Clearing the signal here makes a later WaitForCompletion block until the Execute that
        /// uses this data has finished, rather than returning at once from an earlier run.
        /// </summary>
        public void SetParameters(PipeCreationInfo data)
        {
            this.PipeData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// The order matters: validation and resolution happen before any transaction, so bad input
        /// and dry runs leave the document unchanged. Every exception, from validation or from
        /// inside the transaction, ends up in the outer catch and becomes a failure Result.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            this._uiApp = uiapp;

            // Times the whole call, including validation, so executionTimeMs is reported for dry
            // runs and failures too.
            Stopwatch sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Lets the outer catch tell a validation failure (no transaction name reported) apart
            // from a failure after the transaction began.
            bool transactionStarted = false;

            try
            {
                PipeCreationInfo data = this.PipeData
                    ?? throw new ArgumentNullException("PipeData", "No pipe data provided");

                if (data.StartPoint == null || data.EndPoint == null)
                {
                    throw new ArgumentException("create_pipe requires both startPoint and endPoint.");
                }

                // The slope is not written to the pipe; endPoint.z must already match it.
                if (data.SlopeMmPerM.HasValue)
                {
                    // Only the XY distance counts as the run; the slope check compares the
                    // requested fall against Z separately.
                    double dx = data.EndPoint.X - data.StartPoint.X;
                    double dy = data.EndPoint.Y - data.StartPoint.Y;
                    double horizontalRunMm = Math.Sqrt(dx * dx + dy * dy);
                    // An exact zero test: a start and end that share X and Y make a vertical pipe,
                    // which this rejects when a slope is given. A tiny nonzero run passes.
                    if (horizontalRunMm == 0)
                    {
                        throw new ArgumentException(
                            "slopeMmPerM was given but startPoint/endPoint have zero horizontal run "
                            + "(a vertical riser); slope has no meaning here.");
                    }
                    // Despite its name, this is the absolute Z the end point should have, not a
                    // difference. Worked example: start (0,0,0), end (3000,4000,z), slope 20 mm/m
                    // gives a 5000 mm run, so expected z = 0 + 20 × 5 = 100. Any end z from 99 to
                    // 101 passes the 1 mm tolerance.
                    double expectedRiseMm = data.StartPoint.Z
                        + data.SlopeMmPerM.Value * (horizontalRunMm / 1000.0);
                    double toleranceMm = 1.0;
                    if (Math.Abs(data.EndPoint.Z - expectedRiseMm) > toleranceMm)
                    {
                        throw new ArgumentException(
                            $"slopeMmPerM ({data.SlopeMmPerM.Value:0.####} mm/m) implies endPoint.z = {expectedRiseMm:0.##} mm "
                            + $"over a {horizontalRunMm:0.##} mm horizontal run, but endPoint.z was given as {data.EndPoint.Z:0.##} mm "
                            + $"({Math.Abs(data.EndPoint.Z - expectedRiseMm):0.##} mm off, tolerance {toleranceMm} mm). "
                            + "create_pipe builds slope from the explicit endPoint.z (Revit's RBS_PIPE_SLOPE "
                            + "parameter's writability is unverified, docs/35 §4 item 2) - set endPoint.z to "
                            + "match the declared slope, or omit slopeMmPerM.");
                    }
                }

                // --- Resolve the target system type (or a creatable classification) ---

                bool hasSystemTypeSelector =
                    !string.IsNullOrWhiteSpace(data.SystemTypeId) ||
                    !string.IsNullOrWhiteSpace(data.SystemTypeName);

                // InvalidElementId is also what Pipe.Create receives when no system type is
                // selected, which leaves the pipe without a system assignment.
                ElementId systemTypeIdForPipe = ElementId.InvalidElementId;
                bool autoCreatingSystemType = false;
                // This default has no effect; it is only read when autoCreatingSystemType is set,
                // and that branch overwrites it first.
                MEPSystemClassification autoCreateClassification = MEPSystemClassification.OtherPipe;

                if (hasSystemTypeSelector)
                {
                    // When both an id and a name are given, the id wins and the name is never
                    // looked at. Passing null as the name is fine because a nonblank id either
                    // resolves or throws.
                    if (!string.IsNullOrWhiteSpace(data.SystemTypeId))
                    {
                        systemTypeIdForPipe = ResolveByIdOrName<PipingSystemType>(
                            data.SystemTypeId, null, "PipingSystemType");

                        // systemClassification is ignored when a concrete system type is given
                        if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                        {
                            warnings.Add("systemClassification ignored: systemTypeId was given and always wins.");
                        }
                    }
                    else
                    {
                        // Matches the bare type name, or "FamilyName: Name" written with exactly
                        // one space after the colon, both ignoring case. The first element in
                        // collector order wins. Unlike ResolveByIdOrName, this check does not
                        // split the input at the colon.
                        PipingSystemType byName = new FilteredElementCollector(_doc)
                            .OfClass(typeof(PipingSystemType))
                            .Cast<PipingSystemType>()
                            .FirstOrDefault(e => string.Equals(
                                e.Name, data.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase)
                                || string.Equals(e.FamilyName + ": " + e.Name,
                                data.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase));

                        // Three outcomes: use the existing type, schedule creation of a new one
                        // from the classification, or fail and list the available names.
                        if (byName != null)
                        {
                            systemTypeIdForPipe = byName.Id;
                        }
                        else if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                        {
                            // No type of that name exists: a new one is created from the
                            // classification inside the transaction below.
                            autoCreateClassification = ParseSystemClassification(data.SystemClassification);
                            // Creation is deferred so a dry run never writes anything, and so that
                            // in a real run the new type shares the pipe's transaction.
                            autoCreatingSystemType = true;
                        }
                        else
                        {
                            throw new ArgumentException(
                                "No PipingSystemType named '" + data.SystemTypeName + "'. " +
                                CandidateList<PipingSystemType>() +
                                " Pass systemClassification to create one automatically.");
                        }
                    }
                }
                else
                {
                    // With no selector at all, the pipe is still created; the missing system is
                    // only reported as a warning.
                    warnings.Add("No systemTypeId/systemTypeName provided; pipe will be created without a " +
                        "MEP system assignment (ElementId.InvalidElementId).");

                    if (!string.IsNullOrWhiteSpace(data.SystemClassification))
                    {
                        warnings.Add("systemClassification given without systemTypeName/systemTypeId; ignored " +
                            "(nothing to name the new type).");
                    }
                }

                // --- Resolve PipeType (no default fallback) ---

                ElementId pipeTypeId = ResolveByIdOrName<PipeType>(
                    data.PipeTypeId,
                    data.PipeTypeName,
                    "PipeType");

                // Null only means neither an id nor a name was given. A bad id or an unknown name
                // already threw inside ResolveByIdOrName.
                if (pipeTypeId == null)
                {
                    throw new ArgumentException(
                        "create_pipe requires pipeTypeId or pipeTypeName - there is no default PipeType. " +
                        CandidateList<PipeType>());
                }

                // --- Resolve Level (no default fallback) ---

                ElementId levelId = ResolveByIdOrName<Level>(
                    data.LevelId,
                    data.LevelName,
                    "Level");

                if (levelId == null)
                {
                    throw new ArgumentException(
                        "create_pipe requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                }

                // The id was resolved through the Level class, so this cast yields a Level for any
                // id that got this far.
                Level level = _doc.GetElement(levelId) as Level;

                // --- Convert mm coordinates -> project feet ---

                XYZ startFeet = LevelDatum.ToProjectFeet(data.StartPoint, level);
                // Both endpoints go through the same conversion with the same level. These foot
                // values are what the connector distance check and Pipe.Create use.
                XYZ endFeet = LevelDatum.ToProjectFeet(data.EndPoint, level);

                // --- Optional connect target (resolution/validation only — the actual
                // ConnectTo happens inside the Create transaction so Undo rolls it back too) ---

                Connector connectTargetConnector = null;
                // Resolved before the dry-run exit, so a dry run also reports a bad connection
                // target as a failure.
                if (data.ConnectTo != null)
                {
                    connectTargetConnector = ResolveConnectTarget(data.ConnectTo, startFeet, endFeet);
                }

                // Returns without opening a transaction, so the document is untouched. The finally
                // block still signals completion on this return.
                if (data.DryRun)
                {
                    sw.Stop();
                    // resolvedSystemTypeId is null both when no selector was given and when a type
                    // would be auto-created; the second case is described in
                    // candidateSystemTypeClassification instead.
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        message = (string)null,
                        executionTimeMs = sw.ElapsedMilliseconds,
                        calculations = warnings,
                        data = new
                        {
                            resolvedSystemTypeId = (hasSystemTypeSelector && !autoCreatingSystemType) ? ElementIdExtensions.GetValue(systemTypeIdForPipe).ToString() : null,
                            candidateSystemTypeClassification = autoCreatingSystemType
                                ? new { name = data.SystemTypeName, classification = autoCreateClassification.ToString() }
                                : null,
                            resolvedPipeTypeId = ElementIdExtensions.GetValue(pipeTypeId).ToString(),
                            resolvedLevelId = ElementIdExtensions.GetValue(levelId).ToString(),
                            startFeet = new { x = startFeet.X, y = startFeet.Y, z = startFeet.Z },
                            endFeet = new { x = endFeet.X, y = endFeet.Y, z = endFeet.Z },
                            sizeParams = BuildSizeParamsFeet(data, warnings),
                            connectTarget = connectTargetConnector != null
                                ? new { elementId = data.ConnectTo.ElementId, connectorIndex = data.ConnectTo.ConnectorIndex }
                                : null
                        }
                    };
                    return;
                }

                // The inner catch undoes every change made in this block before rethrowing. The
                // outer catch then turns the exception into the failure Result.
                using (Transaction trans = new Transaction(_doc, TransactionName))
                {
                    trans.Start();
                    transactionStarted = true;

                    try
                    {
                        // Created inside the transaction so a later failure also rolls back
                        // the freshly created system type.
                        if (autoCreatingSystemType)
                        {
                            // Creates the type with the requested name exactly as written,
                            // untrimmed. Its id then replaces the InvalidElementId placeholder.
                            systemTypeIdForPipe = PipingSystemType.Create(
                                _doc, autoCreateClassification, data.SystemTypeName).Id;

                            warnings.Add(
                                $"No PipingSystemType named '{data.SystemTypeName}' existed; created one with classification {autoCreateClassification}.");
                        }

                        // Receives the resolved system type id, or InvalidElementId when none was
                        // selected.
                        Pipe createdPipe = Pipe.Create(
                            _doc,
                            systemTypeIdForPipe,
                            pipeTypeId,
                            levelId,
                            startFeet,
                            endFeet);

                        if (createdPipe == null)
                        {
                            throw new InvalidOperationException("Pipe.Create returned null.");
                        }

                        // Size is set before ConnectTo.
                        ApplySizing(createdPipe, data, warnings);

                        // ConnectTo lives inside the same transaction, so an Undo of
                        // create_pipe reverses the connection too.
                        if (connectTargetConnector != null)
                        {
                            // Uses the new pipe's connector closest to the target.
                            // ResolveConnectTarget has already ensured that one endpoint lies
                            // within 10 mm, so this is that endpoint's connector.
                            Connector thisEnd = ((MEPCurve)createdPipe).ConnectorManager.Connectors
                                .Cast<Connector>()
                                .OrderBy(c => c.Origin.DistanceTo(connectTargetConnector.Origin))
                                .First();
                            thisEnd.ConnectTo(connectTargetConnector);
                        }

                        // The stopwatch stops only after the commit, so commit time is counted. A
                        // commit failure is reported by the outer catch.
                        trans.Commit();
                        sw.Stop();

                        Result = new
                        {
                            success = true,
                            elementIds = new[] { ElementIdExtensions.GetValue(createdPipe.Id).ToString() },
                            transactionName = TransactionName,
                            executionTimeMs = sw.ElapsedMilliseconds,
                            calculations = warnings
                        };
                    }
                    catch (Exception)
                    {
                        // Undoes the auto-created system type, the pipe, its sizing and the
                        // connection together, leaving no partial state.
                        trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionStarted ? TransactionName : null,
                    executionTimeMs = sw.ElapsedMilliseconds,
                    calculations = warnings
                };
            }
            finally
            {
                // Runs on success, on the dry-run return and on any failure, so a waiting caller
                // always wakes up instead of running into its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Applies the requested diameter, if any. If RBS_PIPE_DIAMETER_PARAM cannot be
        /// found or is read-only this just records a warning instead of failing — the
        /// pipe keeps the type's default size.
        /// </summary>
        private void ApplySizing(Pipe pipe, PipeCreationInfo data, List<string> warnings)
        {
            // A missing diameter is not an error; the pipe stays at the type's default size.
            if (!data.DiameterMm.HasValue)
            {
                warnings.Add("Pipe created but diameterMm was not provided; size left at the type default.");
                return;
            }

            try
            {
                // Any failure while setting the size is turned into a warning. The transaction
                // still commits and the pipe keeps its default size.
                Parameter diameterParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (diameterParam == null || diameterParam.IsReadOnly)
                {
                    warnings.Add("RBS_PIPE_DIAMETER_PARAM not found or read-only on the new pipe; size left at the type default.");
                    return;
                }

                // Revit's internal length unit is the foot, which is 304.8 mm. For example, 50 mm
                // becomes about 0.164 ft.
                diameterParam.Set(data.DiameterMm.Value / 304.8);
            }
            catch (Exception ex)
            {
                warnings.Add("Failed to set pipe diameter parameter: " + ex.Message);
            }
        }

        /// <summary>
        /// Predicts for a dry run what ApplySizing would write, using the same millimetre-to-foot
        /// conversion, without touching the document.
        /// </summary>
        private static object BuildSizeParamsFeet(PipeCreationInfo data, List<string> warnings)
        {
            if (!data.DiameterMm.HasValue)
            {
                warnings.Add("diameterMm was not provided; no size would be set.");
                // An empty object rather than null, so the dry-run payload always carries a
                // sizeParams value.
                return new { };
            }

            return new
            {
                diameterFeet = data.DiameterMm.Value / 304.8
            };
        }

        /// <summary>
        /// Maps a word-form classification name to MEPSystemClassification. Throws for
        /// values reserved "for future use in Revit" (Storm, Recirculation, CondensateDrain)
        /// and for any other name not in PipingClassifications.
        /// </summary>
        private static MEPSystemClassification ParseSystemClassification(string value)
        {
            // A null input becomes an empty label, which misses the dictionary and falls through
            // to the "Unknown" error.
            string label = value?.Trim() ?? string.Empty;

            // The lookup ignores case, so "sanitary" maps to Sanitary.
            if (PipingClassifications.TryGetValue(label, out MEPSystemClassification parsed))
            {
                return parsed;
            }

            // These three names get a separate message. Any other unlisted name gets the generic
            // unknown-value error.
            if (string.Equals(label, "Storm", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(label, "Recirculation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(label, "CondensateDrain", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"systemClassification '{value}' is reserved for future use in Revit (MEPSystemClassification docs) and is not accepted here. " +
                    "Valid values: " + string.Join(", ", PipingClassifications.Keys));
            }

            throw new ArgumentException(
                $"Unknown systemClassification '{value}'. Valid values: {string.Join(", ", PipingClassifications.Keys)}");
        }

        /// <summary>
        /// Validates connect_to: in-range connector index on the target element's
        /// connector set, at least one of the new pipe's two endpoints within 10 mm
        /// of that connector's Origin, and the connector not already connected.
        /// </summary>
        private Connector ResolveConnectTarget(PipeConnectToInfo connectTo, XYZ startFeet, XYZ endFeet)
        {
            // Accepts only a value that parses as a 32-bit int. The ElementId is then built from
            // it widened to long.
            if (!int.TryParse(connectTo.ElementId?.Trim(), out int targetIdInt))
            {
                throw new ArgumentException($"connectTo.elementId '{connectTo.ElementId}' is not a valid integer element id.");
            }

            Element host = _doc.GetElement(new ElementId((long)targetIdInt));
            if (host == null)
            {
                throw new ArgumentException($"connectTo.elementId '{connectTo.ElementId}' does not resolve to an element in this document.");
            }

            // Line-based MEP elements supply connectors directly; family instances supply them
            // through their MEP model. Any other element, or a family instance without one, has no
            // connector manager.
            ConnectorManager hostConnectors =
                (host as MEPCurve)?.ConnectorManager
                ?? (host as FamilyInstance)?.MEPModel?.ConnectorManager;

            if (hostConnectors == null)
            {
                throw new ArgumentException($"Element {connectTo.ElementId} has no MEP connectors to connect to.");
            }

            // Copied into a list so the caller's index can be checked and used directly. The index
            // refers to Revit's enumeration order at this moment.
            List<Connector> connectorList = hostConnectors.Connectors.Cast<Connector>().ToList();

            if (connectTo.ConnectorIndex < 0 || connectTo.ConnectorIndex >= connectorList.Count)
            {
                throw new ArgumentException(
                    $"connectTo.connectorIndex {connectTo.ConnectorIndex} is out of range - element {connectTo.ElementId} " +
                    $"has {connectorList.Count} connector(s). Revit's connector enumeration order is not guaranteed " +
                    "stable across sessions; re-read the element's connectors if this index was cached.");
            }

            Connector target = connectorList[connectTo.ConnectorIndex];

            // 10 mm expressed in feet, about 0.0328 ft, so it can be compared with foot distances.
            double toleranceFeet = 10 / 304.8;
            double startDistance = startFeet.DistanceTo(target.Origin);
            double endDistance = endFeet.DistanceTo(target.Origin);
            // Either end may be the one that meets the connector. Only the closer end must be
            // within tolerance.
            double nearest = Math.Min(startDistance, endDistance);

            if (nearest > toleranceFeet)
            {
                throw new ArgumentException(
                    $"connectTo target connector is not within 10 mm of either pipe endpoint " +
                    $"(nearest: {nearest * 304.8:0.#} mm). " +
                    "Set start_mm/end_mm to coincide with the target connector's location, or omit connect_to.");
            }

            // Checked last, so a distance or index error is reported before an occupied-connector
            // error.
            if (target.IsConnected)
            {
                throw new ArgumentException(
                    $"connectTo target connector (element {connectTo.ElementId}, index {connectTo.ConnectorIndex}) is already connected to something else.");
            }

            return target;
        }

        /// <summary>
        /// Matches an int element id first, then an exact (case-insensitive) name.
        /// A name containing ':' is split as "Family: Type" and matched against the
        /// type name and ElementType.FamilyName. Returns null when neither is given.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // An id takes precedence, and the name is ignored once an id is present.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out int id))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                }

                // The as-cast means an id that exists but belongs to a different class is reported
                // as "not found", like a missing id.
                Element byId = _doc.GetElement(new ElementId((long)id)) as T;
                if (byId == null)
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                }

                return byId.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();

                // A colon at position 0 doesn't split, so the whole trimmed text, colon included,
                // is matched as a type name. Example: "Pipe Types: Default" splits into family
                // "Pipe Types" and type "Default".
                int colonIndex = nameStr.IndexOf(':');
                if (colonIndex > 0)
                {
                    familyPart = nameStr.Substring(0, colonIndex).Trim();
                    typePart = nameStr.Substring(colonIndex + 1).Trim();
                }

                // With a family part, only ElementType instances can match, so elements of other
                // classes never match a name that contains a colon. The first match in collector
                // order wins.
                T match = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                        && (familyPart == null
                            || (e is ElementType et
                                && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));

                if (match == null)
                {
                    throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
                }

                return match.Id;
            }

            // Reached only when both inputs are blank; callers treat null as "nothing given" and
            // raise their own error.
            return null;
        }

        /// <summary>
        /// Builds a candidate list for error messages. Candidates are formatted as
        /// "Family: Type" whenever ElementType.FamilyName is available — the same
        /// convention ResolveByIdOrName parses a "Family: Type" input with.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            // Lists at most 20 distinct names in collector order, in the same "Family: Type" form
            // that ResolveByIdOrName accepts, so a listed candidate can be pasted back as input.
            List<string> names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)
                    ? $"{et.FamilyName}: {e.Name}"
                    : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();

            // Tells the caller the document has no elements of that class, rather than printing an
            // empty list.
            if (names.Count == 0)
            {
                return $"No {typeof(T).Name} elements exist in the document.";
            }

            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Returns false if the timeout passes before Execute has signalled completion. Result then
        /// still holds whatever the previous run left, or null.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// The display name this handler reports for itself.
        /// </summary>
        public string GetName()
        {
            return "Create Pipe";
        }
    }
}
