using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP;

/// <summary>
/// External event handler for the build_pipe_network MCP tool. Builds an
/// entire pipework subassembly - every declared segment (pipe) plus every
/// declared fitting part - inside ONE transaction that this handler starts
/// itself. Problems that do not stop the build are reported as non-fatal
/// warnings in result.warnings.
///
/// Pipe size is set through RBS_PIPE_DIAMETER_PARAM on each new Pipe; if
/// that parameter is not found or not writable the pipe keeps the type's
/// default size and a warning is emitted.
/// </summary>
public class BuildPipeNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
{
    /// <summary>
    /// Transaction name of the build.
    /// </summary>
    private const string GroupName = "MCP:build_pipe_network";

    /// <summary>Internal feet to millimetres.</summary>
    private const double FeetToMm = 304.8;

    /// <summary>
    /// How close a free connector's origin must be to a fitting's node
    /// point to count as "at that node" (1mm). See PickFreeConnectorAtNode.
    /// </summary>
    private const double NodeMatchToleranceFeet = 1.0 / FeetToMm;

    /// <summary>
    /// Loose coincidence check applied to a resolved fitting's own
    /// connector-to-connector distance. Revit's own fitting creation is
    /// what actually enforces coincidence, so this is only a warning
    /// threshold.
    /// </summary>
    private const double CoincidenceToleranceFeet = 1e-6;

    /// <summary>
    /// Cap on the number of candidates named in an error message.
    /// </summary>
    private const int MaxCandidates = 20;

    /// <summary>
    /// Cap on non-fatal warnings, so a pathological network does not
    /// produce an oversized result. Summarized once past the cap.
    /// </summary>
    private const int MaxWarnings = 60;

    /// <summary>
    /// Lower end of the rough connector-angle range quoted when
    /// NewElbowFitting fails. Advisory only - the call is always attempted.
    /// </summary>
    private const double ElbowMinAngleDeg = 2.0;

    /// <summary>
    /// Upper end of the rough connector-angle range quoted when
    /// NewElbowFitting fails. Degrees, measured as XYZ.AngleTo of the two
    /// connectors' own CoordinateSystem BasisZ vectors. Advisory only.
    /// </summary>
    private const double ElbowMaxAngleDeg = 95.0;

    private UIApplication _uiApp;
    private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
    private Document _doc => _uiDoc.Document;

    private readonly ManualResetEvent _resetEvent =
        new ManualResetEvent(false);

    /// <summary>Installed for the duration of the build transaction.</summary>
    private Utils.CapturingFailurePreprocessor _activeCapture;

    /// <summary>Number of captured messages already copied into warnings.</summary>
    private int _drainedFailureCount;

    /// <summary>
    /// Resets the completion signal before the event is raised.
    /// </summary>
    public void ResetCompletion() => _resetEvent.Reset();

    public PipeNetworkCreationInfo NetworkData { get; private set; }
    public object Result { get; private set; }

    public void SetParameters(PipeNetworkCreationInfo data)
    {
        NetworkData = data;
        _resetEvent.Reset();
    }

    /// <summary>
    /// External-event entry point. Validates everything resolvable BEFORE
    /// opening the transaction (dry_run and live share every validation),
    /// then - unless dry_run - builds pipes and fittings inside one
    /// transaction, rolling the whole network back on the first
    /// pipe-creation failure (partial pipework is never committed). A
    /// fitting that cannot be created warns and is skipped without rolling
    /// back the pipes around it, and its node is reported in unfittedNodes.
    /// </summary>
    public void Execute(UIApplication uiapp)
    {
        _uiApp = uiapp;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var warnings = new List<string>();
        bool txnStarted = false;
        bool rolledBack = false;
        string commitFailureMessage = null;
        var pipeIds = new List<string>();
        var fittingIds = new List<string>();
        var unfittedNodes = new List<object>();

        try
        {
            var info = NetworkData ?? throw new ArgumentNullException(nameof(NetworkData), "No pipe network data provided");
            var segments = ValidateSegments(info);
            var fittings = ValidateFittings(info, segments);

            bool hasSystemFields = !string.IsNullOrWhiteSpace(info.SystemTypeId)
                                || !string.IsNullOrWhiteSpace(info.SystemTypeName);
            ElementId systemTypeId = ElementId.InvalidElementId;
            bool createSystemType = false;
            MEPSystemClassification systemClassification = default;
            if (!hasSystemFields)
            {
                AddWarning(warnings, "No systemTypeId/systemTypeName provided; every pipe in this network " +
                    "will be created without a MEP system assignment (ElementId.InvalidElementId), exactly " +
                    "as create_pipe behaves.");
                if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                {
                    AddWarning(warnings, "systemClassification given without systemTypeName/systemTypeId; ignored " +
                        "(nothing to name the new type).");
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(info.SystemTypeId))
                {
                    // always wins when given
                    systemTypeId = ResolveByIdOrName<PipingSystemType>(info.SystemTypeId, null, "PipingSystemType");
                    if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                    {
                        AddWarning(warnings, "systemClassification ignored: systemTypeId was given and always " +
                            "wins.");
                    }
                }
                else
                {
                    var existing = new FilteredElementCollector(_doc)
                        .OfClass(typeof(PipingSystemType))
                        .Cast<PipingSystemType>()
                        .FirstOrDefault(e => string.Equals(e.Name, info.SystemTypeName.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        systemTypeId = existing.Id;
                    }
                    else if (!string.IsNullOrWhiteSpace(info.SystemClassification))
                    {
                        systemClassification = ParseSystemClassification(info.SystemClassification);
                        createSystemType = true;
                    }
                    else
                    {
                        throw new ArgumentException($"No PipingSystemType named '{info.SystemTypeName}'. " +
                            CandidateList<PipingSystemType>() +
                            " Pass systemClassification to create one automatically.");
                    }
                }
            }

            var pipeTypeId = ResolveByIdOrName<PipeType>(info.PipeTypeId, info.PipeTypeName, "PipeType");
            if (pipeTypeId == null)
            {
                throw new ArgumentException("build_pipe_network requires pipeTypeId or pipeTypeName - there is no " +
                    "default PipeType. " + CandidateList<PipeType>());
            }

            var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
            if (levelId == null)
            {
                throw new ArgumentException("build_pipe_network requires levelId or levelName - there is no " +
                    "default level. " + CandidateList<Level>());
            }

            // Segment/fitting coordinates and the network's zOffsetMm are
            // model millimetres above the target level's datum; they are
            // converted to project feet only after the level is resolved.
            if (!(_doc.GetElement(levelId) is Level targetLevel))
            {
                throw new InvalidOperationException(
                    $"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");
            }
            foreach (var seg in segments)
            {
                seg.StartXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.FromX, seg.FromY,
                    info.ZOffsetMm + seg.ZStartMm), targetLevel);
                seg.EndXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.ToX, seg.ToY,
                    info.ZOffsetMm + seg.ZEndMm), targetLevel);
            }
            foreach (var fit in fittings)
            {
                // the node z is never declared on a fitting
                fit.NodeXYZ = LevelDatum.ToProjectFeet(new JZPoint(fit.AtX, fit.AtY, 0.0),
                    targetLevel);
            }

            // Everything resolvable has now resolved.
            if (info.DryRun)
            {
                // No transaction is opened in a dry run; the result reports
                // the resolved ids and the first segment's geometry.
                var f0 = segments[0];
                sw.Stop();
                Result = new
                {
                    accepted = true,
                    dryRun = true,
                    message = (string)null,
                    executionTimeMs = sw.ElapsedMilliseconds,
                    warnings,
                    data = new
                    {
                        levelId = levelId.GetValue().ToString(),
                        pipeTypeId = pipeTypeId.GetValue().ToString(),
                        systemTypeId = hasSystemFields && !createSystemType ? systemTypeId.GetValue().ToString() : (string)null,
                        systemTypeToCreate = createSystemType
                            ? (object)new { name = info.SystemTypeName, classification = systemClassification.ToString() }
                            : null,
                        segmentCount = segments.Count,
                        fittingCount = fittings.Count,
                        firstSegment = new
                        {
                            id = f0.Id,
                            start = new { x = f0.StartXYZ.X, y = f0.StartXYZ.Y, z = f0.StartXYZ.Z },
                            end = new { x = f0.EndXYZ.X, y = f0.EndXYZ.Y, z = f0.EndXYZ.Z },
                            diameterFeet = f0.DiameterMm / FeetToMm,
                        },
                    }
                };
                return;
            }

            // ---- create the network inside one transaction ----
            long pipesMs = -1, fittingsMs = -1;
            using (var tx = new Transaction(_doc, GroupName))
            {
                _activeCapture = InstallFailureHandling(tx);
                _drainedFailureCount = 0;
                tx.Start();
                txnStarted = true;
                try
                {
                    if (createSystemType)
                    {
                        systemTypeId = PipingSystemType.Create(_doc, systemClassification, info.SystemTypeName).Id;
                        AddWarning(warnings, $"No PipingSystemType named '{info.SystemTypeName}' existed; " +
                            $"created one with classification {systemClassification}.");
                    }

                    var sPipes = System.Diagnostics.Stopwatch.StartNew();
                    RunPipeStage(segments, systemTypeId, pipeTypeId, levelId, pipeIds, warnings);
                    pipesMs = sPipes.ElapsedMilliseconds;

                    var sFit = System.Diagnostics.Stopwatch.StartNew();
                    RunFittingStage(fittings, fittingIds, unfittedNodes, warnings);
                    fittingsMs = sFit.ElapsedMilliseconds;

                    // Error-severity failures can surface only at Commit(),
                    // rolling the whole transaction back. The message count
                    // is noted before Commit() so that any messages captured
                    // during the commit are reported as its failure reason.
                    DrainFailures(_activeCapture, "build", warnings);
                    int commitFailuresStart = _activeCapture?.Messages.Count ?? 0;
                    var status = tx.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        if (_activeCapture != null)
                        {
                            for (int i = commitFailuresStart; i < _activeCapture.Messages.Count; i++)
                            {
                                var msg = _activeCapture.Messages[i];
                                if (commitFailureMessage == null) commitFailureMessage = msg;
                                AddWarning(warnings, "revit error at commit: " + msg);
                            }
                        }
                        pipeIds.Clear();
                        fittingIds.Clear();
                        unfittedNodes.Clear();
                        rolledBack = true;
                        AddWarning(warnings, "the ENTIRE build ROLLED BACK headlessly at commit: Revit raised " +
                            "error-severity failures on the finished assembly (docs/09 §28.5). The captured " +
                            "errors are listed above; nothing was created.");
                    }
                    else
                    {
                        DrainFailures(_activeCapture, "build", warnings);
                    }
                }
                catch (Exception)
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }
                    throw;
                }
            }

            sw.Stop();
            var allElementIds = new List<string>();
            allElementIds.AddRange(pipeIds);
            allElementIds.AddRange(fittingIds);

            Result = new
            {
                accepted = !rolledBack,
                message = rolledBack
                    ? "the build rolled back at commit on error-severity failures; nothing was created" +
                      (commitFailureMessage != null ? ": " + commitFailureMessage : " (see warnings)")
                    : (string)null,
                elementIds = allElementIds,
                txnName = rolledBack ? RolledBackTxnName : GroupName,
                executionTimeMs = sw.ElapsedMilliseconds,
                warnings,
                data = new
                {
                    pipeCount = pipeIds.Count,
                    fittingCount = fittingIds.Count,
                    // Node points where no fitting part was created (the connectors stay free)
                    unfittedNodes,
                    pipesMs,
                    fittingsMs,
                }
            };
        }
        catch (StageFailureException fex)
        {
            sw.Stop();
            Result = new
            {
                accepted = false,
                message = fex.Message,
                stage = fex.Stage,
                index = fex.Index,
                txnName = txnStarted ? RolledBackTxnName : (string)null,
                executionTimeMs = sw.ElapsedMilliseconds,
                warnings,
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            Result = new
            {
                accepted = false,
                message = ex.Message,
                stage = (string)null,
                index = -1,
                txnName = txnStarted ? RolledBackTxnName : (string)null,
                executionTimeMs = sw.ElapsedMilliseconds,
                warnings,
            };
        }
        finally
        {
            // Best-effort copy of the last result to local application data.
            try
            {
                if (Result != null)
                {
                    string dropBeside = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Gardetec");
                    Directory.CreateDirectory(dropBeside);
                    File.WriteAllText(Path.Combine(dropBeside, "last_pipe_network_build_result.json"),
                        JsonConvert.SerializeObject(Result, Formatting.Indented));
                }
            }
            catch
            {
            }
            _resetEvent.Set();
        }
    }

    /// <summary>
    /// Installs a CapturingFailurePreprocessor on the build transaction so
    /// Revit's failure messages can be reported in result.warnings rather
    /// than swallowed.
    /// </summary>
    private static Utils.CapturingFailurePreprocessor InstallFailureHandling(Transaction tx)
    {
        var capture = new Utils.CapturingFailurePreprocessor();
        var opts = tx.GetFailureHandlingOptions();
        opts.SetFailuresPreprocessor(capture);
        opts.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(opts);
        return capture;
    }

    /// <summary>
    /// Copies every message the capturing preprocessor has accumulated since
    /// the previous call into this tool's own non-fatal warnings, up to the
    /// warning cap.
    /// </summary>
    private void DrainFailures(Utils.CapturingFailurePreprocessor capture,
                                      string stage,
                                      List<string> warnings)
    {
        if (capture == null) return;
        int start = _drainedFailureCount;
        _drainedFailureCount = capture.Messages.Count;
        for (int i = start; i < capture.Messages.Count; i++)
        {
            if (warnings.Count >= MaxWarnings) return;
            warnings.Add($"revit warning during {stage}: {capture.Messages[i]}");
        }
    }

    // ---- stage 1: pipes ------------------------------------------------

    /// <summary>
    /// Builds every validated segment's Pipe element inside the already
    /// started transaction. The first failure aborts the stage.
    /// </summary>
    private void RunPipeStage(List<SegmentSpec> segments,
                              ElementId systemTypeId,
                              ElementId pipeTypeId,
                              ElementId levelId,
                              List<string> pipeIds,
                              List<string> warnings)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            Pipe p;
            try
            {
                p = Pipe.Create(_doc, systemTypeId, pipeTypeId, levelId, seg.StartXYZ, seg.EndXYZ);
            }
            catch (Exception cex)
            {
                throw new StageFailureException("pipes", i,
                    $"Pipe.Create failed for network.segments[{i}] (id '{seg.Id}'): {cex.Message}");
            }
            if (p == null)
            {
                throw new StageFailureException("pipes", i,
                    $"Pipe.Create returned null for network.segments[{i}] (id '{seg.Id}').");
            }
            // Keep the concrete Pipe and its id for the fitting stage
            seg.Pipe = p;
            seg.PipeId = p.Id;
            pipeIds.Add(p.Id.GetValue().ToString());

            ApplySizing(seg, warnings);
        }
        DrainFailures(_activeCapture, "pipes", warnings);
    }

    /// <summary>
    /// Sets RBS_PIPE_DIAMETER_PARAM on a new pipe. If the parameter is
    /// missing or read-only the pipe keeps the type's default size and a
    /// warning is emitted.
    /// </summary>
    private void ApplySizing(SegmentSpec seg, List<string> warnings)
    {
        var tag = $"segment '{seg.Id}': ";
        try
        {
            Parameter diamPm = seg.Pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (diamPm == null || diamPm.IsReadOnly)
            {
                AddWarning(warnings, $"{tag}RBS_PIPE_DIAMETER_PARAM not found or read-only on the new pipe; " +
                    "size left at the type default.");
                return;
            }
            diamPm.Set(seg.DiameterMm / FeetToMm);
        }
        catch (Exception ex)
        {
            AddWarning(warnings, $"{tag}failed to set pipe diameter parameter: {ex.Message}");
        }
    }

    // ---- stage 2: fittings ---------------------------------------------

    /// <summary>
    /// Resolves and creates every declared fitting part. A fitting that
    /// cannot be created is skipped with a warning, WITHOUT rolling back
    /// the pipes around it, and its node is recorded in unfittedNodes.
    /// </summary>
    private void RunFittingStage(List<FittingSpec> fittings,
                                 List<string> fittingIds,
                                 List<object> unfittedNodes,
                                 List<string> warnings)
    {
        if (fittings.Count == 0)
        {
            return;
        }
        for (int i = 0; i < fittings.Count; i++)
        {
            var fit = fittings[i];
            var failure = TryCreateFitting(fit, i, fittingIds, warnings);
            if (failure != null)
            {
                unfittedNodes.Add(new
                {
                    at_xy_mm = new double[] { fit.AtX, fit.AtY },
                    kind = fit.Kind,
                    reason = failure,
                });
            }
        }
        DrainFailures(_activeCapture, "fittings", warnings);
    }

    /// <summary>
    /// One fitting's resolution + creation attempt. Returns null on
    /// success, otherwise the reason the fitting was not created.
    /// </summary>
    private string TryCreateFitting(FittingSpec fit, int index, List<string> fittingIds, List<string> warnings)
    {
        var tag = $"network.fittings[{index}] (kind '{fit.Kind}'): ";
        var connectors = new List<Connector>();
        foreach (var seg in fit.Segments)
        {
            var connector = PickFreeConnectorAtNode(seg, NearestEndpointXYZ(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y), out string why);
            if (connector == null)
            {
                var reason = $"could not find a free connector at the declared node on segment '{seg.Id}' ({why})";
                AddWarning(warnings, tag + reason +
                    " - fitting SKIPPED, the pipes remain and are editable (never a rollback for one node).");
                return reason;
            }
            connectors.Add(connector);
        }

        // Loose coincidence warning across every connector the fitting
        // will touch (Revit's own fitting creation enforces the real rule).
        double maxPair = 0.0;
        for (int a = 0; a < connectors.Count; a++)
        {
            for (int b = a + 1; b < connectors.Count; b++)
            {
                double d = connectors[a].Origin.DistanceTo(connectors[b].Origin);
                if (d > maxPair) maxPair = d;
            }
        }
        if (maxPair > CoincidenceToleranceFeet)
        {
            AddWarning(warnings, tag + $"the chosen connectors are up to {maxPair * FeetToMm:F3}mm apart " +
                $"(this tool's coincidence tolerance is {CoincidenceToleranceFeet * FeetToMm:F6}mm); attempting the " +
                "fitting anyway - Revit may reject it as non-coincident.");
        }

        Element createdElement;
        string reasonMessage;
        createdElement = null;
        reasonMessage = null;
        switch (fit.Kind)
        {
            case "elbow":
                createdElement = TryCreateElbowFitting(connectors[0], connectors[1], out reasonMessage);
                break;
            case "union":
                createdElement = TryCreateUnionFitting(connectors[0], connectors[1], warnings, out reasonMessage);
                break;
            default:
                try
                {
                    FamilyInstance fitting = fit.Kind switch
                    {
                        "transition" => _doc.Create.NewTransitionFitting(connectors[0], connectors[1]),
                        "tee" => _doc.Create.NewTeeFitting(connectors[0], connectors[1], connectors[2]),
                        "cross" => _doc.Create.NewCrossFitting(connectors[0], connectors[1], connectors[2], connectors[3]),
                        _ => throw new ArgumentException($"Unsupported fitting kind '{fit.Kind}'."),
                    };
                    createdElement = fitting;
                    reasonMessage = createdElement == null
                        ? RoutingPreferenceMessage(fit.Kind)
                        : null;
                }
                catch (Exception cex)
                {
                    createdElement = null;
                    reasonMessage = RoutingPreferenceMessage(fit.Kind, cex.Message);
                }
                break;
        }

        if (reasonMessage != null)
        {
            AddWarning(warnings, tag + reasonMessage);
            return reasonMessage;
        }
        fittingIds.Add(createdElement.Id.GetValue().ToString());
        return null;
    }

    /// <summary>
    /// NewElbowFitting. When Revit throws, the failure reason includes the
    /// angle between the two connectors' CoordinateSystem BasisZ vectors
    /// and the rough angle range the elbow is expected to accept.
    /// </summary>
    private FamilyInstance TryCreateElbowFitting(Connector a, Connector b, out string failureReason)
    {
        try
        {
            var result = _doc.Create.NewElbowFitting(a, b);
            if (result == null)
            {
                failureReason = RoutingPreferenceMessage("elbow");
                return null;
            }
            failureReason = null;
            return result;
        }
        catch (Exception cex)
        {
            double? angle = TryComputeConnectorAngleDeg(a, b);
            string angleText = angle != null
                ? $"the connector angle is ~{angle.Value:F1} degrees"
                : "the connector angle could not be computed";
            failureReason =
                $"NewElbowFitting failed ({angleText}; Revit's elbow fitting requires roughly " +
                $"{ElbowMinAngleDeg:F0}-{ElbowMaxAngleDeg:F0} degrees between connectors, outside which " +
                $"it throws - docs/35 §4 item 3). Underlying Revit error: {cex.Message}";
            return null;
        }
    }

    /// <summary>
    /// NewUnionFitting. When it returns null, a fitting that Revit
    /// connected to either connector in its place is looked up and, if
    /// found, reported as the created element with an explicit warning.
    /// </summary>
    private Element TryCreateUnionFitting(Connector a,
        Connector b,
        List<string> warnings,
        out string failureReason)
    {
        FamilyInstance attempt;
        try
        {
            attempt = _doc.Create.NewUnionFitting(a, b);
        }
        catch (Exception cex)
        {
            failureReason = RoutingPreferenceMessage("union", cex.Message);
            return null;
        }
        if (attempt != null)
        {
            failureReason = null;
            return attempt;
        }

        Element substituted = FindSubstitutedFittingOwner(a, b);
        if (substituted == null)
        {
            failureReason = RoutingPreferenceMessage("union");
            return null;
        }
        AddWarning(warnings,
            $"NewUnionFitting returned null on success: Revit substituted a different fitting " +
            $"(elementId {substituted.Id.GetValue()}, type '{DescribeElementType(substituted)}') instead of " +
            $"a plain union (docs/35 §4 item 3). elementIds reflects the substituted fitting.");
        failureReason = null;
        return substituted;
    }

    /// <summary>
    /// Finds the owner of an element connected (via Connector.AllRefs) to one of the two
    /// resolved connectors through an End or Curve connector, other than the pipe itself
    /// and MEP systems.
    /// </summary>
    private static Element FindSubstitutedFittingOwner(Connector a, Connector b)
    {
        foreach (var c in new[] { a, b })
        {
            if (!c.IsConnected) continue;
            foreach (Connector other in c.AllRefs.Cast<Connector>())
            {
                if (other?.Owner == null) continue;
                if (other.Owner.Id == c.Owner.Id) continue;
                if (other.Owner is MEPSystem) continue;
                if (other.ConnectorType == ConnectorType.End
                    || other.ConnectorType == ConnectorType.Curve)
                {
                    return other.Owner;
                }
            }
        }
        return null;
    }

    private static string DescribeElementType(Element e)
    {
        if (e is FamilyInstance fi && fi.Symbol != null)
        {
            return fi.Symbol.Family?.Name + ": " + fi.Symbol.Name;
        }
        return e.Name ?? e.GetType().Name;
    }

    /// <summary>
    /// Angle (degrees) between two connectors' own CoordinateSystem
    /// BasisZ vectors. Any exception degrades to "unknown" (null) rather
    /// than propagating.
    /// </summary>
    private static double? TryComputeConnectorAngleDeg(Connector a, Connector b)
    {
        try
        {
            var za = a.CoordinateSystem?.BasisZ;
            var zb = b.CoordinateSystem?.BasisZ;
            if (za == null || zb == null)
            {
                return null;
            }
            return za.AngleTo(zb) * 180.0 / Math.PI;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The shared routing-preference diagnostic for a fitting that could
    /// not be created, with the underlying Revit error appended when one
    /// was caught.
    /// </summary>
    private static string RoutingPreferenceMessage(string kind, string innerError = null)
    {
        var method = FittingMethodName(kind);
        var tail = innerError != null
            ? " Underlying Revit error: " + innerError
            : string.Empty;
        return $"doc.Create.{method} could not create a {kind} fitting - this call SELECTS the fitting " +
            $"family from the pipe type's RoutingPreferenceManager rather than being independent of " +
            $"routing preferences (docs/35 §4 item 3); the most likely cause is that no {kind} fitting " +
            $"family is loaded in the pipe type's routing preferences (a missing part surfaces with " +
            $"PartNotFoundInRoutingPreferences text). Load/enable a {kind} entry in Routing Preferences " +
            $"for this pipe type (or use a pipe type that has one) and retry.{tail}";
    }

    private static string FittingMethodName(string kind) => kind switch
    {
        "elbow" => "NewElbowFitting",
        "transition" => "NewTransitionFitting",
        "union" => "NewUnionFitting",
        "tee" => "NewTeeFitting",
        "cross" => "NewCrossFitting",
        _ => "New" + kind + "Fitting",
    };

    /// <summary>
    /// Picks the free (unconnected) connector of the segment's pipe that is
    /// nearest to the given endpoint, provided it lies within
    /// NodeMatchToleranceFeet of it.
    /// </summary>
    private Connector PickFreeConnectorAtNode(SegmentSpec seg, XYZ targetXYZ, out string why)
    {
        List<Connector> freeConnectors;
        try
        {
            freeConnectors = (ResolvePipe(seg)?.ConnectorManager?.Connectors
                              ?.Cast<Connector>()
                              .Where(c => !c.IsConnected)
                              .ToList())
                             ?? [];
        }
        catch (Exception ex)
        {
            why = "reading the pipe's ConnectorManager threw: " + ex.Message;
            return null;
        }
        if (freeConnectors.Count == 0) { why = "the pipe has no free (unconnected) connectors left - an earlier fitting at this node may already have consumed them"; return null; }
        Connector best = null;
        double bestDist = double.MaxValue;
        foreach (var c in freeConnectors)
        {
            double d = c.Origin.DistanceTo(targetXYZ);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        if (bestDist > NodeMatchToleranceFeet)
        {
            why = $"its nearest free connector is {bestDist * FeetToMm:F3}mm from the declared node " +
                  $"(node tolerance {NodeMatchToleranceFeet * FeetToMm:F3}mm) - check that at_xy_mm " +
                  $"matches this segment's from_xy_mm/to_xy_mm and z_start_mm/z_end_mm";
            return null;
        }
        why = null;
        return best;
    }

    private Pipe ResolvePipe(SegmentSpec seg)
    {
        if (seg == null) return null;

        // Prefer the stable ElementId, else the concrete reference kept on the spec from stage 1
        if (seg.PipeId != null && seg.PipeId != ElementId.InvalidElementId)
        {
            if (_doc.GetElement(seg.PipeId) is Pipe p && p.IsValidObject) return p;
        }
        try
        {
            if (seg.Pipe != null && seg.Pipe.IsValidObject) return seg.Pipe;
        }
        catch
        {
            return null;
        }
        return null;
    }

    private static XYZ NearestEndpointXYZ(SegmentSpec seg, double atXFeet, double atYFeet)
    {
        // Whichever endpoint of this segment is closest to the node's own
        // (x, y) is the one that node identifies on this segment
        double dStart = Math.Sqrt(Math.Pow(seg.StartXYZ.X - atXFeet, 2) + Math.Pow(seg.StartXYZ.Y - atYFeet, 2));
        double dEnd = Math.Sqrt(Math.Pow(seg.EndXYZ.X - atXFeet, 2) + Math.Pow(seg.EndXYZ.Y - atYFeet, 2));
        return dStart <= dEnd ? seg.StartXYZ : seg.EndXYZ;
    }

    // ---- validation ----------------------------------------------------

    private static readonly Dictionary<string, int> RequiredSegmentCounts =
        new(StringComparer.Ordinal)
        {
            ["elbow"] = 2,
            ["transition"] = 2,
            ["union"] = 2,
            ["tee"] = 3,
            ["cross"] = 4,
        };

    private static readonly Dictionary<string, MEPSystemClassification> PipingClassifications =
        new(StringComparer.OrdinalIgnoreCase)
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
            ["FireProtectOther"] = MEPSystemClassification.FireProtectOther,
        };

    /// <summary>
    /// Validates every segment up front (shared by dry_run and live so a
    /// rejection is deterministic before a transaction would ever open).
    /// Segment ids must be unique within the network - fittings
    /// refer to segments by id, so a duplicate would make that reference
    /// ambiguous.
    /// </summary>
    private List<SegmentSpec> ValidateSegments(PipeNetworkCreationInfo info)
    {
        if (info.Network == null)
        {
            throw new ArgumentException("build_pipe_network requires a 'network' object (MCP: network; wire: network) containing " +
                "'segments' and optionally 'fittings'. See the tool description for the exact shape.");
        }
        if (info.Network.Segments == null || info.Network.Segments.Count == 0)
        {
            throw new ArgumentException("network.segments is required and must contain at least one " +
                "segment - build_pipe_network builds pipework from segments; there is nothing to build " +
                "without them.");
        }

        var result = new List<SegmentSpec>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < info.Network.Segments.Count; i++)
        {
            var s = info.Network.Segments[i];
            var at = $"network.segments[{i}]";
            if (s == null)
            {
                throw new ArgumentException($"{at} is null.");
            }
            if (string.IsNullOrWhiteSpace(s.Id))
            {
                throw new ArgumentException($"{at}.id is required and must be non-empty - fittings refer " +
                    "to segments by this id.");
            }
            if (!seenIds.Add(s.Id))
            {
                throw new ArgumentException($"{at}.id '{s.Id}' is a DUPLICATE - segment ids must be unique " +
                    "across the network, otherwise every fitting reference to it is ambiguous.");
            }

            var (fromX, fromY) = ReadXy(s.FromXyMm, $"{at}.from_xy_mm (wire: fromXyMm)");
            var (toX, toY) = ReadXy(s.ToXyMm, $"{at}.to_xy_mm (wire: toXyMm)");

            if (!s.DiameterMm.HasValue)
            {
                throw new ArgumentException($"{at}.diameter_mm (wire: diameterMm) is required - pipes are always " +
                    "round in Revit and this tool never substitutes a default size.");
            }
            if (!s.ZStartMm.HasValue)
            {
                throw new ArgumentException($"{at}.z_start_mm (wire: zStartMm) is required - the offset " +
                    "above the resolved level (plus the network's zOffsetMm) for this segment's start.");
            }
            if (!s.ZEndMm.HasValue)
            {
                throw new ArgumentException($"{at}.z_end_mm (wire: zEndMm) is required - same rule as " +
                    "z_start_mm, for this segment's end. A different value from z_start_mm is what gives " +
                    "the pipe its slope; no slope parameter is ever written to Revit.");
            }

            if (fromX == toX && fromY == toY)
            {
                if (s.ZStartMm.Value == s.ZEndMm.Value)
                {
                    throw new ArgumentException($"{at} has identical from_xy_mm, to_xy_mm and z " +
                        $"([{fromX}, {fromY}, {s.ZStartMm.Value}]) - " +
                        "a zero-length pipe cannot be created.");
                }
            }

            result.Add(new SegmentSpec
            {
                Id = s.Id,
                FromX = fromX, FromY = fromY,
                ToX = toX, ToY = toY,
                // These remain millimetres here and are converted
                // with LevelDatum.ToProjectFeet after target-level resolution.
                DiameterMm = s.DiameterMm.Value,
                ZStartMm = s.ZStartMm.Value,
                ZEndMm = s.ZEndMm.Value,
            });
        }
        return result;
    }

    /// <summary>
    /// Validates every declared fitting up front. dry_run and live share
    /// this path so a dry run still rejects every problem that is knowable
    /// without a transaction open.
    /// </summary>
    private List<FittingSpec> ValidateFittings(PipeNetworkCreationInfo info, List<SegmentSpec> segments)
    {
        var result = new List<FittingSpec>();
        var rawFittings = info.Network.Fittings;
        if (rawFittings == null || rawFittings.Count == 0)
        {
            // fittings is optional - a pipes-only network is valid
            return result;
        }

        var byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);

        for (int i = 0; i < rawFittings.Count; i++)
        {
            var f = rawFittings[i];
            var at = $"network.fittings[{i}]";
            if (f == null)
            {
                throw new ArgumentException($"{at} is null.");
            }

            var kind = NormalizeFittingKind(f.Kind, at);

            var (atX, atY) = ReadXy(f.AtXyMm, $"{at}.at_xy_mm (wire: atXyMm)");

            if (f.SegmentIds == null || f.SegmentIds.Count != RequiredSegmentCounts[kind])
            {
                throw new ArgumentException($"{at}.segment_ids (wire: segmentIds) must name exactly " +
                    $"{RequiredSegmentCounts[kind]} segments for kind '{kind}'" +
                    (kind == "tee" ? " ([main, main, branch])" : string.Empty) +
                    $"; got {(f.SegmentIds == null ? 0 : f.SegmentIds.Count)}.");
            }

            var resolvedSegments = new List<SegmentSpec>();
            foreach (var segId in f.SegmentIds)
            {
                if (string.IsNullOrWhiteSpace(segId) || !byId.TryGetValue(segId, out var seg))
                {
                    throw new ArgumentException($"{at}.segment_ids references unknown segment id '{segId}'. " +
                        $"Known segment ids (first {Math.Min(MaxCandidates, segments.Count)}): " +
                        string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                }
                resolvedSegments.Add(seg);
            }

            result.Add(new FittingSpec
            {
                Kind = kind,
                AtX = atX,
                AtY = atY,
                Segments = resolvedSegments,
            });
        }
        return result;
    }

    private static string NormalizeFittingKind(string kind, string at)
    {
        var k = kind?.Trim().ToLowerInvariant();
        if (k == null || !RequiredSegmentCounts.ContainsKey(k))
        {
            throw new ArgumentException($"{at}.kind must be one of elbow|tee|transition|union|cross " +
                $"(got '{kind}').");
        }
        return k;
    }

    /// <summary>
    /// Every network coordinate (segment endpoints, fitting at_xy_mm) is a
    /// 2-number array [x, y] in millimetres. Any other shape is rejected
    /// rather than coerced.
    /// </summary>
    private static (double X, double Y) ReadXy(List<double> value, string at)
    {
        if (value == null)
        {
            throw new ArgumentException($"{at} is required and must be a 2-number array [x, y] in millimetres. " +
                "It was missing or null - if your source data uses a different shape (an {x, y} object, " +
                "or an [x, y, z] triple), that is a SCHEMA MISMATCH to reconcile, not something this tool " +
                "will coerce.");
        }
        if (value.Count != 2)
        {
            throw new ArgumentException($"{at} must be exactly 2 numbers [x, y] in millimetres; got {value.Count}. " +
                "This tool is 2D-in / 3D-out by design - a 3-number array means the input shape and this " +
                "tool's contract disagree.");
        }
        foreach (double v in value)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                throw new ArgumentException($"{at} contains a non-finite number ({v}).");
            }
        }
        return (value[0], value[1]);
    }

    private static MEPSystemClassification ParseSystemClassification(string value)
    {
        var key = value?.Trim() ?? string.Empty;
        if (PipingClassifications.TryGetValue(key, out var classification))
        {
            return classification;
        }
        if (string.Equals(key, "Storm", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "Recirculation", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "CondensateDrain", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"systemClassification '{value}' is reserved for future use in Revit " +
                "(MEPSystemClassification docs) and is not accepted here. Valid values: " +
                string.Join(", ", PipingClassifications.Keys));
        }
        throw new ArgumentException($"Unknown systemClassification '{value}'. Valid values: " +
            string.Join(", ", PipingClassifications.Keys));
    }

    // ---- name/id resolution ---------------------------------------------

    private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label)
        where T : Element
    {
        if (!string.IsNullOrWhiteSpace(idStr))
        {
            if (!int.TryParse(idStr.Trim(), out int id))
            {
                throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " +
                    CandidateList<T>());
            }
            if (!(_doc.GetElement(new ElementId((long)id)) is T found))
            {
                throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
            }
            return found.Id;
        }
        if (!string.IsNullOrWhiteSpace(nameStr))
        {
            string familyPart = null;
            string typePart = nameStr.Trim();
            int colon = nameStr.IndexOf(':');
            if (colon > 0)
            {
                familyPart = nameStr.Substring(0, colon).Trim();
                typePart = nameStr.Substring(colon + 1).Trim();
            }
            var found = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .FirstOrDefault(e =>
                    string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase) &&
                    (familyPart == null ||
                     (e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));
            if (found == null)
            {
                throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
            }
            return found.Id;
        }
        return null;
    }

    private string CandidateList<T>() where T : Element
    {
        var candidates = new FilteredElementCollector(_doc)
            .OfClass(typeof(T))
            .Cast<T>()
            .Select(e =>
                e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)
                    ? et.FamilyName + ": " + e.Name
                    : e.Name)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct()
            .Take(MaxCandidates)
            .ToList();
        return candidates.Count > 0
            ? $"Available {typeof(T).Name} names (first {candidates.Count}): {string.Join(", ", candidates)}"
            : "No " + typeof(T).Name + " elements exist in the document.";
    }

    // ---- warnings + completion -----------------------------------------

    private const string RolledBackTxnName = GroupName + " (rolled back)";

    private static void AddWarning(List<string> warnings, string message)
    {
        if (warnings.Count < MaxWarnings)
        {
            warnings.Add(message);
            return;
        }
        // Past the cap, a single indicator entry is added once.
        if (warnings.Count == MaxWarnings)
        {
            warnings.Add($"... further warnings suppressed after {MaxWarnings} to keep the response frame " +
                "under the plugin's single-read socket limit (PROTOCOL.md §12e). Re-run smaller sub-networks " +
                "to see the rest.");
        }
    }

    public string GetName() => "Build Pipe Network";

    public bool WaitForCompletion(int timeoutMilliseconds = 10000)
    {
        return _resetEvent.WaitOne(timeoutMilliseconds);
    }

    // ---- record/exception type declarations ----------------------------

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

    /// <summary>
    /// One declared segment: the validated millimetre inputs, the
    /// feet-geometry computed after level resolution, and (live) the
    /// created Pipe and its id.
    /// </summary>
    private class SegmentSpec
    {
        public string Id;
        public double FromX, FromY, ToX, ToY;
        public double DiameterMm;
        public double ZStartMm, ZEndMm;
        public XYZ StartXYZ, EndXYZ;
        public Pipe Pipe;
        public ElementId PipeId;
    }

    private class FittingSpec
    {
        public string Kind;
        public double AtX, AtY;
        public List<SegmentSpec> Segments;
        public XYZ NodeXYZ;
    }
}
