using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External event handler that builds a conduit run network - conduit segments plus their
    /// fittings (elbow, tee, cross, union) - from one batch of declarative geometry.
    ///
    /// Conduit is created directly via Conduit.Create, then the fittings are created between
    /// free connectors matched to each declared node by position.
    ///
    /// Both stages run in ONE transaction: an exception rolls the whole build back, and a
    /// fitting Revit cannot create is skipped and reported in unfittedNodes. `DryRun=true`
    /// only validates and resolves the inputs.
    /// </summary>
    public class BuildConduitNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private const string GroupName = "MCP:build_conduit_network";
        private const string RolledBackTxnName = GroupName + " (rolled back)";

        // Unit constants - the wire contract is millimetres; Revit measures lengths internally
        // in decimal feet. 304.8 mm per foot.
        private const double FeetToMm = 304.8;

        // Plan (XY) tolerance for matching a declared fitting node to a free conduit connector: 1mm.
        private const double NodeMatchToleranceFeet = 1.0 / FeetToMm; // 3.2808398950131233E-03

        // Connector-coincidence tolerance used ONLY to decide whether to warn that Revit may
        // refuse a fitting whose chosen connectors are not coincident. Expressed in feet.
        private const double CoincidenceToleranceFeet = 1e-6;

        // Upper bound on names listed in "did you mean" hints.
        private const int MaxCandidates = 20;

        // Stable fitting-kind -> exact segment count binding. A tee joins [main, main, branch].
        private static readonly Dictionary<string, int> RequiredSegmentCounts = new Dictionary<string, int>
        {
            { "elbow", 2 },
            { "tee", 3 },
            { "cross", 4 },
            { "union", 2 }
        };

        // Bound on the warning list so a big network with many skipped fittings keeps the
        // response small.
        private const int MaxWarnings = 60;

        // Angle range between elbow connectors quoted in the elbow failure message.
        private const double ElbowMinAngleDeg = 2.0;
        private const double ElbowMaxAngleDeg = 95.0;

        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        // The capturing preprocessor installed on the build transaction.
        private CapturingFailurePreprocessor? _activeCapture;

        private UIApplication? _uiApp;
        private UIDocument? _uiDoc => _uiApp.ActiveUIDocument;
        private Document? _doc => _uiDoc.Document;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ConduitNetworkCreationInfo? NetworkData { get; private set; }
        public object? Result { get; private set; }

        public void SetParameters(ConduitNetworkCreationInfo data)
        {
            NetworkData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool committed = false;
            bool rolledBackOnError = false;
            string? rollbackDetail = null;
            var conduitIds = new List<string>();
            var fittingIds = new List<string>();
            var unfittedNodes = new List<object>();

            try
            {
                var info = NetworkData ?? throw new ArgumentNullException(nameof(NetworkData), "No conduit network data provided");

                // (1) Shape validation of the declarative geometry - cheap and Revit-independent.
                var segments = ValidateSegments(info);
                var fittingSpecs = ValidateFittings(info, segments);

                // (2) Required ids / names. No silent defaults.
                ElementId? conduitTypeId = ResolveByIdOrName<ConduitType>(
                    info.ConduitTypeId, info.ConduitTypeName, "ConduitType");
                if (conduitTypeId == null)
                {
                    throw new ArgumentException(
                        "build_conduit_network requires conduitTypeId or conduitTypeName - there is no default " +
                        "ConduitType. " + CandidateList<ConduitType>());
                }

                ElementId? levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException(
                        "build_conduit_network requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                }

                // (3) The resolved level MUST be a Level for the datum transform below.
                Level resolvedLevel = _doc.GetElement(levelId) as Level
                    ?? throw new InvalidOperationException(
                        $"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");

                // (4) 2D-plan-to-3D transform: per-segment Z from z_start_mm/z_end_mm plus the
                // network-level zOffsetMm, relative to the resolved level's datum.
                foreach (var seg in segments)
                {
                    seg.StartXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.FromX, seg.FromY, info.ZOffsetMm + seg.ZStartMm), resolvedLevel);
                    seg.EndXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.ToX, seg.ToY, info.ZOffsetMm + seg.ZEndMm), resolvedLevel);
                }

                foreach (var fit in fittingSpecs)
                {
                    // Node XY only - fittings are matched in plan to their own conduit endpoints.
                    fit.NodeXYZ = LevelDatum.ToProjectFeet(new JZPoint(fit.AtX, fit.AtY, 0), resolvedLevel);
                }

                // (5) DryRun: report the resolved plan without touching the model.
                if (info.DryRun)
                {
                    var countsPerKind = new Dictionary<string, int>();
                    foreach (string k in RequiredSegmentCounts.Keys) countsPerKind[k] = 0;
                    foreach (var fs in fittingSpecs) countsPerKind[fs.Kind] += 1;
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        txnGroup = (string?)null,
                        durationMs = sw.ElapsedMilliseconds,
                        warnings = warnings,
                        plan = new
                        {
                            resolvedLevelId = levelId.GetValue().ToString(),
                            resolvedConduitTypeId = conduitTypeId.GetValue().ToString(),
                            conduits = segments.Count,
                            fittings = fittingSpecs.Count,
                            sizing = countsPerKind
                        }
                    };
                    return;
                }

                // (6) Assemble - conduits, then fittings, in ONE transaction. Any exception
                // rolls the whole build back.
                int failureMessageCount = 0;
                using (Transaction tx = new Transaction(_doc, GroupName))
                {
                    _activeCapture = InstallFailureHandling(tx);
                    tx.Start();
                    committed = true;
                    try
                    {
                        RunConduitStage(segments, conduitTypeId, levelId, conduitIds, warnings);
                        RunFittingStage(fittingSpecs, fittingIds, unfittedNodes, warnings);

                        DrainFailures(_activeCapture, "build", warnings);
                        failureMessageCount = _activeCapture?.Messages.Count ?? 0;
                        var commitStatus = tx.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            if (_activeCapture != null)
                            {
                                for (int i = failureMessageCount; i < _activeCapture.Messages.Count; i++)
                                {
                                    rollbackDetail ??= _activeCapture.Messages[i];
                                    AddWarning(warnings, "revit error at commit: " + _activeCapture.Messages[i]);
                                }
                            }
                            conduitIds.Clear();
                            fittingIds.Clear();
                            unfittedNodes.Clear();
                            rolledBackOnError = true;
                            AddWarning(warnings,
                                "the ENTIRE build ROLLED BACK headlessly at commit: Revit raised error-severity " +
                                "failures on the finished assembly (docs/09 §28.5). The captured errors are " +
                                "listed above; nothing was created.");
                        }
                        else if (_activeCapture != null)
                        {
                            for (int i = failureMessageCount; i < _activeCapture.Messages.Count; i++)
                            {
                                AddWarning(warnings, "revit warning during build: " + _activeCapture.Messages[i]);
                            }
                            failureMessageCount = _activeCapture.Messages.Count;
                        }
                    }
                    catch (Exception)
                    {
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                var allCreated = new List<string>(conduitIds);
                allCreated.AddRange(fittingIds);
                Result = new
                {
                    success = !rolledBackOnError,
                    primarySkipReason = rolledBackOnError
                        ? "the build rolled back at commit on error-severity failures; nothing was created" +
                          (rollbackDetail != null ? ": " + rollbackDetail : " (see warnings)")
                        : (string?)null,
                    elementIds = allCreated,
                    txnGroup = rolledBackOnError ? RolledBackTxnName : GroupName,
                    durationMs = sw.ElapsedMilliseconds,
                    warnings = warnings,
                    // A committed build with non-empty unfittedNodes is not a complete success -
                    // every entry is a junction the caller must join by hand.
                    plan = new
                    {
                        conduits = conduitIds.Count,
                        fittings = fittingIds.Count,
                        unfittedNodes = unfittedNodes,
                        failureMessageCount = failureMessageCount
                    }
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    stage = (ex as StageFailureException)?.Stage,
                    stageIndex = (ex as StageFailureException)?.Index ?? -1,
                    txnGroup = committed ? RolledBackTxnName : null,
                    durationMs = sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                try
                {
                    if (Result != null)
                    {
                        var diagDir = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Gardetec");
                        System.IO.Directory.CreateDirectory(diagDir);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(diagDir, "last_conduit_network_build_result.json"),
                            JsonConvert.SerializeObject(Result, Formatting.Indented));
                    }
                }
                catch
                {
                }
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------------------------------
        // Transaction failure handling
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Installs the capturing failures preprocessor (clearAfterRollback on) on the transaction.
        /// </summary>
        private static CapturingFailurePreprocessor InstallFailureHandling(Transaction tx)
        {
            CapturingFailurePreprocessor preprocessor = new CapturingFailurePreprocessor();
            FailureHandlingOptions failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(preprocessor);
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            return preprocessor;
        }

        /// <summary>
        /// Copies the messages the failures preprocessor captured into the warning list,
        /// prefixed with the stage name, up to the warning bound.
        /// </summary>
        private static void DrainFailures(CapturingFailurePreprocessor? capture, string stage,
            List<string> warnings)
        {
            if (capture == null) return;
            foreach (string msg in capture.Messages)
            {
                if (warnings.Count >= MaxWarnings) return;
                warnings.Add("revit warning during " + stage + ": " + msg);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Assembly stages
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Create each segment as a Conduit and size it.
        /// </summary>
        private void RunConduitStage(List<SegmentSpec> segments, ElementId conduitTypeId, ElementId levelId,
            List<string> conduitIds, List<string> warnings)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                Conduit conduit;
                try
                {
                    conduit = Conduit.Create(_doc, conduitTypeId, seg.StartXYZ, seg.EndXYZ, levelId);
                }
                catch (Exception ex)
                {
                    throw new StageFailureException(
                        "conduits", i,
                        $"Conduit.Create failed for network.segments[{i}] (id '{seg.Id}'): {ex.Message}");
                }
                if (conduit == null)
                {
                    throw new StageFailureException(
                        "conduits", i,
                        $"Conduit.Create returned null for network.segments[{i}] (id '{seg.Id}').");
                }

                seg.Conduit = conduit;
                seg.ConduitId = conduit.Id;
                conduitIds.Add(conduit.Id.GetValue().ToString());

                ApplySizing(seg, warnings);
            }

            DrainFailures(_activeCapture, "conduits", warnings);
        }

        /// <summary>
        /// Write RBS_CONDUIT_DIAMETER_PARAM (millimetres at the API boundary, feet inside). A
        /// failed size write is a warning, not a stage failure: the conduit exists and the type
        /// default is an acceptable fallback.
        /// </summary>
        private void ApplySizing(SegmentSpec seg, List<string> warnings)
        {
            string where = $"segment '{seg.Id}': ";
            try
            {
                Parameter diameter = seg.Conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (diameter == null || diameter.IsReadOnly)
                {
                    AddWarning(warnings, where +
                        "RBS_CONDUIT_DIAMETER_PARAM not found or read-only on the new conduit; size left at the type default.");
                    return;
                }
                diameter.Set(seg.DiameterMm / FeetToMm);
            }
            catch (Exception ex)
            {
                AddWarning(warnings, where + "failed to set conduit diameter parameter: " + ex.Message);
            }
        }

        /// <summary>
        /// Create each declared fitting; a fitting that cannot be created is recorded as an
        /// unfittedNodes entry instead of failing the build.
        /// </summary>
        private void RunFittingStage(List<FittingSpec> fittings, List<string> fittingIds,
            List<object> unfittedNodes, List<string> warnings)
        {
            if (fittings.Count == 0) return;

            for (int i = 0; i < fittings.Count; i++)
            {
                var fit = fittings[i];
                string reason = TryCreateFitting(fit, i, fittingIds, warnings);
                if (reason != null)
                {
                    unfittedNodes.Add(new
                    {
                        nearXyMm = new[] { fit.AtX, fit.AtY },
                        kind = fit.Kind,
                        segmentIds = fit.Segments.Select(s => s.Id).ToList(),
                        reason = reason
                    });
                }
            }

            DrainFailures(_activeCapture, "fittings", warnings);
        }

        /// <summary>
        /// Match a free connector of each named segment to the declared node (by position only)
        /// and create the fitting. Returns null on success, otherwise the reason it was skipped.
        /// </summary>
        private string TryCreateFitting(FittingSpec fit, int index, List<string> fittingIds, List<string> warnings)
        {
            string where = $"network.fittings[{index}] (kind '{fit.Kind}'): ";

            // Match phase: a segment that cannot be matched leaves the node unfitted - never a
            // build failure and never a rollback.
            var connectors = new List<Connector>();
            foreach (var seg in fit.Segments)
            {
                string why;
                Connector conn = PickFreeConnectorAtNode(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y, out why);
                if (conn == null)
                {
                    string reason = $"could not find a free connector at the declared node on segment '{seg.Id}' ({why})";
                    AddWarning(warnings, where + reason +
                        " - fitting SKIPPED, the conduits remain and are editable (never a rollback for one node).");
                    return reason;
                }
                connectors.Add(conn);
            }

            // A vertical segment has both ends at the node in plan; pick the end nearest the
            // other segments' chosen connectors.
            for (int k = 0; k < fit.Segments.Count; k++)
            {
                var s = fit.Segments[k];
                double planLen = Math.Sqrt(
                    Math.Pow(s.StartXYZ.X - s.EndXYZ.X, 2) + Math.Pow(s.StartXYZ.Y - s.EndXYZ.Y, 2));
                if (planLen > NodeMatchToleranceFeet) continue;
                var others = connectors.Where((c, j) => j != k).ToList();
                connectors[k] = PickFreeConnectorNearest(s, others, connectors[k]);
            }

            // When the chosen connectors are NOT near-coincident, Revit may still refuse the
            // fitting. The warning sets expectations; the attempt is still made.
            double maxPairwiseDistance = 0.0;
            for (int a = 0; a < connectors.Count; a++)
                for (int b = a + 1; b < connectors.Count; b++)
                {
                    double d = connectors[a].Origin.DistanceTo(connectors[b].Origin);
                    if (d > maxPairwiseDistance) maxPairwiseDistance = d;
                }
            if (maxPairwiseDistance > CoincidenceToleranceFeet)
            {
                AddWarning(warnings, where +
                    $"the chosen connectors are up to {maxPairwiseDistance * FeetToMm:F3}mm apart (this tool's " +
                    $"coincidence tolerance is {CoincidenceToleranceFeet * FeetToMm:F6}mm); attempting the " +
                    "fitting anyway - Revit may reject it as non-coincident.");
            }

            // Create phase - failure messages carry the real reason.
            Element fitting = null;
            string failureReason = null;
            if (fit.Kind == "elbow")
            {
                fitting = TryCreateElbowFitting(connectors[0], connectors[1], out failureReason);
            }
            else if (fit.Kind == "union")
            {
                fitting = TryCreateUnionFitting(connectors[0], connectors[1], warnings, out failureReason);
            }
            else
            {
                try
                {
                    FamilyInstance created;
                    switch (fit.Kind)
                    {
                        case "tee":
                            created = _doc.Create.NewTeeFitting(connectors[0], connectors[1], connectors[2]);
                            break;
                        case "cross":
                            created = _doc.Create.NewCrossFitting(connectors[0], connectors[1], connectors[2], connectors[3]);
                            break;
                        default:
                            throw new ArgumentException(
                                $"Unsupported fitting kind '{fit.Kind}'.");
                    }
                    fitting = created;

                    // Returning null without an exception is the same failure mode as a throw.
                    failureReason = fitting == null ? RoutingPreferenceMessage(fit.Kind) : null;
                }
                catch (Exception ex)
                {
                    fitting = null;
                    failureReason = RoutingPreferenceMessage(fit.Kind, ex.Message);
                }
            }

            if (failureReason != null)
            {
                AddWarning(warnings, where + failureReason);
                return failureReason;
            }

            fittingIds.Add(fitting.Id.GetValue().ToString());
            return null;
        }

        /// <summary>
        /// Create an elbow fitting; on failure, report the connector angle alongside the
        /// underlying Revit error.
        /// </summary>
        private FamilyInstance TryCreateElbowFitting(Connector a, Connector b, out string failureReason)
        {
            try
            {
                var elbow = _doc.Create.NewElbowFitting(a, b);
                if (elbow == null)
                {
                    failureReason = RoutingPreferenceMessage("elbow");
                    return null;
                }
                failureReason = null;
                return elbow;
            }
            catch (Exception ex)
            {
                double? deg = TryComputeConnectorAngleDeg(a, b);
                string angleText = deg.HasValue
                    ? $"the connector angle is ~{deg.Value:F1} degrees"
                    : $"the connector angle could not be computed";
                failureReason = $"NewElbowFitting failed ({angleText}; Revit's elbow fitting requires roughly " +
                    $"{ElbowMinAngleDeg:F0}-{ElbowMaxAngleDeg:F0} degrees between connectors, outside which " +
                    $"it throws). Underlying Revit error: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Create a union fitting. When Revit returns null, look for an element it substituted
        /// at the connectors and report that instead.
        /// </summary>
        private Element TryCreateUnionFitting(Connector a, Connector b, List<string> warnings, out string failureReason)
        {
            FamilyInstance? union;
            try
            {
                union = _doc.Create.NewUnionFitting(a, b);
            }
            catch (Exception ex)
            {
                failureReason = RoutingPreferenceMessage(
                    "union", ex.Message);
                return null;
            }
            if (union != null)
            {
                failureReason = null;
                return union;
            }
            Element substituted = FindSubstitutedFittingOwner(a, b);
            if (substituted == null)
            {
                failureReason = RoutingPreferenceMessage("union");
                return null;
            }
            AddWarning(warnings, $"NewUnionFitting returned null on success: Revit substituted a different fitting " +
                $"(elementId {substituted.Id.GetValue()}, type '{DescribeElementType(substituted)}') instead of " +
                $"a plain union. elementIds reflects the substituted fitting.");
            failureReason = null;
            return substituted;
        }

        /// <summary>
        /// Find another element already connected to <paramref name="a" /> or
        /// <paramref name="b" /> through an end or curve connector, ignoring MEP systems.
        /// </summary>
        private static Element FindSubstitutedFittingOwner(Connector a, Connector b)
        {
            foreach (Connector seed in new[] { a, b })
            {
                if (!seed.IsConnected) continue;
                foreach (Connector other in seed.AllRefs.Cast<Connector>())
                {
                    if (other == null || other.Owner == null || other.Owner.Id == seed.Owner.Id) continue;
                    if (other.Owner is MEPSystem) continue;
                    if (other.ConnectorType != ConnectorType.End && other.ConnectorType != ConnectorType.Curve) continue;
                    return other.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// Human-readable element type for a substituted-fitting warning ("Family: Type" for
        /// family instances, otherwise the element name).
        /// </summary>
        private static string DescribeElementType(Element e)
        {
            if (e is FamilyInstance fi && fi.Symbol != null)
                return fi.Symbol.Family?.Name + ": " + fi.Symbol.Name;
            return (e.Name ?? e.GetType().Name);
        }

        /// <summary>
        /// Angle in degrees between the two connectors' local Z axes. Returns null rather than
        /// throwing when the coordinate systems are unavailable, since this is used only to
        /// enrich an already-failing error message.
        /// </summary>
        private static double? TryComputeConnectorAngleDeg(Connector a, Connector b)
        {
            try
            {
                XYZ za = a.CoordinateSystem?.BasisZ;
                XYZ zb = b.CoordinateSystem?.BasisZ;
                if (za == null || zb == null) return null;
                return za.AngleTo(zb) * 180.0 / Math.PI;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reason text for a Create.* fitting call that returned null or threw - points at the
        /// conduit type's routing preferences, from which these calls select the fitting family.
        /// </summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            string method = FittingMethodName(kind);
            string suffix = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return $"doc.Create.{method} could not create a {kind} fitting - this call SELECTS the fitting " +
                $"family from the conduit type's RoutingPreferenceManager rather than being independent of " +
                $"routing preferences; the most likely cause is that no {kind} fitting family is loaded in the " +
                $"conduit type's routing preferences (a missing part surfaces with " +
                $"PartNotFoundInRoutingPreferences text). Load/enable a {kind} entry in Routing Preferences " +
                $"for this conduit type (or use a conduit type that has one) and retry." + suffix;
        }

        private static string FittingMethodName(string kind) => kind switch
        {
            "elbow" => "NewElbowFitting",
            "union" => "NewUnionFitting",
            "tee" => "NewTeeFitting",
            "cross" => "NewCrossFitting",
            _ => "New" + kind + "Fitting"
        };

        /// <summary>
        /// Among the conduit's free connectors, pick the one nearest the declared plan node
        /// (XY only). Returns null with a reason when nothing is within the node tolerance.
        /// </summary>
        private Connector PickFreeConnectorAtNode(SegmentSpec seg, double atXFeet, double atYFeet, out string why)
        {
            List<Connector> free;
            try
            {
                Conduit conduit = ResolveConduit(seg);
                free = conduit?.ConnectorManager?.Connectors?.Cast<Connector>()
                    .Where(c => !c.IsConnected).ToList()
                    ?? new List<Connector>();
            }
            catch (Exception ex)
            {
                why = "reading the conduit's ConnectorManager threw: " + ex.Message;
                return null;
            }

            if (free.Count == 0)
            {
                why = "the conduit has no free (unconnected) connectors left - an earlier fitting at this " +
                    "node may already have consumed them";
                return null;
            }

            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in free)
            {
                double d = Math.Sqrt(
                    Math.Pow(c.Origin.X - atXFeet, 2) + Math.Pow(c.Origin.Y - atYFeet, 2));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }

            if (bestDist > NodeMatchToleranceFeet)
            {
                why = $"its nearest free connector is {bestDist * FeetToMm:F3}mm (plan) from the declared node " +
                    $"(node tolerance {NodeMatchToleranceFeet * FeetToMm:F3}mm) - check that atXyMm matches " +
                    "this segment's fromXyMm/toXyMm";
                return null;
            }

            why = null;
            return best;
        }

        /// <summary>
        /// Among the conduit's free connectors, pick the one nearest (3D) any of the given
        /// connectors; returns the fallback when there is nothing to compare against.
        /// </summary>
        private Connector PickFreeConnectorNearest(SegmentSpec seg, List<Connector> others, Connector fallback)
        {
            if (others.Count == 0) return fallback;
            Connector best = fallback;
            double bestDist = double.MaxValue;
            Conduit conduit = ResolveConduit(seg);
            if (conduit == null) return fallback;
            foreach (Connector c in conduit.ConnectorManager.Connectors.Cast<Connector>().Where(x => !x.IsConnected))
            {
                double d = others.Min(o => o.Origin.DistanceTo(c.Origin));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Resolve a segment's placed Conduit by its recorded element id, falling back to the
        /// cached object reference.
        /// </summary>
        private Conduit ResolveConduit(SegmentSpec seg)
        {
            if (seg == null) return null;
            if (seg.ConduitId != null && seg.ConduitId != ElementId.InvalidElementId)
            {
                if (_doc.GetElement(seg.ConduitId) is Conduit c && c.IsValidObject)
                    return c;
            }
            try
            {
                if (seg.Conduit != null && seg.Conduit.IsValidObject)
                    return seg.Conduit;
            }
            catch
            {
                // A deleted native element's managed wrapper can throw on touch - treat as unresolved.
            }
            return null;
        }

        // ---------------------------------------------------------------------------------------
        // Shape + reference validation
        // ---------------------------------------------------------------------------------------

        private List<SegmentSpec> ValidateSegments(ConduitNetworkCreationInfo info)
        {
            if (info.Network == null)
            {
                throw new ArgumentException(
                    "build_conduit_network requires a 'network' object (MCP: network; wire: network) " +
                    "containing 'segments' and optionally 'fittings'. See the tool description " +
                    "for the exact shape.");
            }
            if (info.Network.Segments == null || info.Network.Segments.Count == 0)
            {
                throw new ArgumentException(
                    "network.segments is required and must contain at least one segment - build_conduit_network " +
                    "builds conduit runs from segments; there is nothing to build without them.");
            }

            var specs = new List<SegmentSpec>();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < info.Network.Segments.Count; i++)
            {
                var raw = info.Network.Segments[i];
                string where = $"network.segments[{i}]";
                if (raw == null) throw new ArgumentException(where + " is null.");
                if (string.IsNullOrWhiteSpace(raw.Id))
                    throw new ArgumentException(where + ".id is required and must be non-empty - fittings refer to segments by this id.");
                if (!seenIds.Add(raw.Id))
                    throw new ArgumentException(
                        where + ".id '" + raw.Id + "' is a DUPLICATE - segment ids must be unique across the network, " +
                        "otherwise every fitting reference to it is ambiguous.");

                var (fromX, fromY) = ReadXy(raw.FromXyMm, where + ".from_xy_mm (wire: fromXyMm)");
                var (toX, toY) = ReadXy(raw.ToXyMm, where + ".to_xy_mm (wire: toXyMm)");

                if (raw.DiameterMm == null)
                {
                    throw new ArgumentException(
                        where + ".diameter_mm (wire: diameterMm) is required - conduit is always round in Revit and " +
                        "this tool never substitutes a default size.");
                }
                if (raw.ZStartMm == null)
                {
                    throw new ArgumentException(
                        where + ".z_start_mm (wire: zStartMm) is required - the offset above the resolved level " +
                        "(plus the network's zOffsetMm) for this segment's start.");
                }
                if (raw.ZEndMm == null)
                {
                    throw new ArgumentException(
                        where + ".z_end_mm (wire: zEndMm) is required - same rule as z_start_mm, for this segment's end.");
                }

                // Degenerate segment: every component identical. Same XY with different z is a
                // valid vertical run.
                if (fromX == toX && fromY == toY && raw.ZStartMm.Value == raw.ZEndMm.Value)
                {
                    throw new ArgumentException(
                        $"{where} has identical from_xy_mm, to_xy_mm and z ([{fromX}, {fromY}, {raw.ZStartMm.Value}]) - " +
                        "a zero-length conduit cannot be created.");
                }

                specs.Add(new SegmentSpec
                {
                    Id = raw.Id,
                    FromX = fromX, FromY = fromY,
                    ToX = toX, ToY = toY,
                    DiameterMm = raw.DiameterMm.Value,
                    ZStartMm = raw.ZStartMm.Value,
                    ZEndMm = raw.ZEndMm.Value
                });
            }
            return specs;
        }

        private List<FittingSpec> ValidateFittings(ConduitNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            var specs = new List<FittingSpec>();
            var rawFittings = info.Network.Fittings;
            if (rawFittings == null || rawFittings.Count == 0)
                return specs;

            var byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            for (int i = 0; i < rawFittings.Count; i++)
            {
                var raw = rawFittings[i];
                string where = $"network.fittings[{i}]";
                if (raw == null) throw new ArgumentException(where + " is null.");

                string kind = NormalizeFittingKind(raw.Kind, where);
                var (atX, atY) = ReadXy(raw.AtXyMm, where + ".at_xy_mm (wire: atXyMm)");

                // Exact segment count per kind: elbow 2, tee 3 ([main, main, branch]), cross 4,
                // union 2. A count mismatch is an ArgumentException naming the kind and both numbers.
                if (raw.SegmentIds == null || raw.SegmentIds.Count != RequiredSegmentCounts[kind])
                {
                    string countReason = $"{where}.segment_ids (wire: segmentIds) must name exactly " +
                        $"{RequiredSegmentCounts[kind]} segments for kind '{kind}'";
                    string example = kind == "tee" ? " ([main, main, branch])" : string.Empty;
                    throw new ArgumentException(
                        countReason + example + $"; got {(raw.SegmentIds == null ? 0 : raw.SegmentIds.Count)}.");
                }

                var resolved = new List<SegmentSpec>();
                foreach (string id in raw.SegmentIds)
                {
                    if (string.IsNullOrWhiteSpace(id) || !byId.TryGetValue(id, out SegmentSpec spec))
                    {
                        throw new ArgumentException(
                            $"{where}.segment_ids references unknown segment id '{id}'. Known segment ids " +
                            $"(first {Math.Min(MaxCandidates, segments.Count)}): " +
                            string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                    }
                    resolved.Add(spec);
                }

                specs.Add(new FittingSpec
                {
                    // Normalized lower-case - this is the key RequiredSegmentCounts and the
                    // per-kind dispatch read.
                    Kind = kind,
                    AtX = atX,
                    AtY = atY,
                    Segments = resolved
                });
            }
            return specs;
        }

        private static string NormalizeFittingKind(string kind, string at)
        {
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == null || !RequiredSegmentCounts.ContainsKey(normalized))
            {
                throw new ArgumentException(
                    at + ".kind must be one of elbow|tee|cross|union (got '" + kind + "').");
            }
            return normalized;
        }

        /// <summary>
        /// Strict 2D-in contract: exactly two finite numbers, [x, y], millimetres. Null =>
        /// missing; any other count => unsupported. Other shapes are never coerced.
        /// </summary>
        private static (double x, double y) ReadXy(List<double> value, string at)
        {
            if (value == null)
                throw new ArgumentException(
                    at + " is required and must be a 2-number array [x, y] in millimetres. " +
                    "It was missing or null - if your source data uses a different shape (an {x, y} " +
                    "object, or an [x, y, z] triple), that is a SCHEMA MISMATCH to reconcile, not " +
                    "something this tool will coerce.");
            if (value.Count != 2)
                throw new ArgumentException(
                    $"{at} must be exactly 2 numbers [x, y] in millimetres; got {value.Count}. This tool is " +
                    "2D-in / 3D-out by design - a 3-number array means the input shape and this tool's " +
                    "contract disagree.");
            foreach (double n in value)
            {
                if (double.IsNaN(n) || double.IsInfinity(n))
                    throw new ArgumentException($"{at} contains a non-finite number ({n}).");
            }
            return (value[0], value[1]);
        }

        // ---------------------------------------------------------------------------------------
        // Resolution + candidate hints
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Resolve an element by explicit Id first, then by name. A name of the form
        /// "Family: Type" also requires the element type's family name to match; names match
        /// case-insensitively. Returns null when neither id nor name is given.
        /// </summary>
        private ElementId? ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // A present-but-non-numeric id is a contract failure, not a skip.
                if (!int.TryParse(idStr.Trim(), out int id))
                    throw new ArgumentException(
                        $"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                if (!(_doc.GetElement(new ElementId((long)id)) is T element))
                    throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                return element.Id;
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
                T match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().FirstOrDefault(e =>
                    string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                    && (familyPart == null || (e is ElementType et
                        && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));
                if (match == null)
                    throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
                return match.Id;
            }

            return null;
        }

        /// <summary>Up to MaxCandidates distinct available names for a "did you mean" hint.</summary>
        private string CandidateList<T>() where T : Element
        {
            List<string> names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)
                    ? et.FamilyName + ": " + e.Name
                    : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count <= 0)
                return "No " + typeof(T).Name + " elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Append a warning up to MaxWarnings, then exactly one "suppressed" notice, then nothing.
        /// </summary>
        private static void AddWarning(List<string> warnings, string message)
        {
            if (warnings.Count < MaxWarnings)
            {
                warnings.Add(message);
            }
            else if (warnings.Count == MaxWarnings)
            {
                warnings.Add(
                    $"... further warnings suppressed after {MaxWarnings} to keep the response frame under " +
                    "the plugin's single-read socket limit (PROTOCOL.md §12e). Re-run smaller sub-networks to see the rest.");
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Build Conduit Network";
        }

        // ---------------------------------------------------------------------------------------
        // Internal spec carriers
        // ---------------------------------------------------------------------------------------

        private class SegmentSpec
        {
            public string Id;
            public double FromX;
            public double FromY;
            public double ToX;
            public double ToY;
            public double DiameterMm;
            public double ZStartMm;
            public double ZEndMm;
            // Filled in by Execute's 2D-plan-to-3D transform and the conduit stage.
            public XYZ StartXYZ;
            public XYZ EndXYZ;
            public Conduit Conduit;
            public ElementId ConduitId;
        }

        private class FittingSpec
        {
            public string Kind;
            public double AtX;
            public double AtY;
            public List<SegmentSpec> Segments;
            // Filled in by Execute: fittings take node XY only.
            public XYZ NodeXYZ;
        }

        /// <summary>Which assembly stage failed and at which declared index.</summary>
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
