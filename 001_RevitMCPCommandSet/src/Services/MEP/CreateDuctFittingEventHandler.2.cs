/*
 * Creates one duct fitting (elbow, transition, union, tee or tap) between existing Revit ducts
 * that are named by element id, after first finding the free connectors that actually meet.
 * Execute validates the kind and the id count and builds a DuctContext for each duct. It then
 * picks connectors with a kind-specific resolver and either reports the resolution as a dry run or
 * calls the matching doc.Create.New*Fitting inside one transaction. Every outcome, success or
 * failure, is written to Result as an anonymous object rather than thrown. The ManualResetEvent is
 * signalled in a finally block, so a caller blocked in WaitForCompletion is released on every
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Spike-valid kinds for create_duct_fitting (docs/03-api-design.md §1). 'cap' is
    /// explicitly DEFERRED - M2.1 REPORT claim 3 verified doc.Create.NewCapFitting doesn't
    /// exist, and capping an open duct end (vs joining/tapping/transitioning/unioning) is a
    /// genuinely different mechanism out of scope for THIS tool. 'connector_refs' is the same
    /// kind of deferred alternative input.
    /// </summary>
    public class CreateDuctFittingEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Manual-reset, so once Execute sets it, it stays signalled; every later WaitForCompletion
        /// returns true at once until ResetCompletion or SetParameters clears it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// _uiDoc and _doc read through _uiApp, which is only assigned at the start of Execute, so
        /// neither can be used before the first Execute call.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        private const string TransactionName = "MCP:create_duct_fitting";

        // Revit internal units are feet; every millimetre value crossed on the wire is
        // converted at this boundary (docs/03-api-design.md §2).
        private const double FeetToMm = 304.8;

        // "Coincident enough" tolerance for resolving a disambiguation-free connector pair -
        // 1e-6 ft (~0.0003mm). A pair whose nearest free connectors are farther apart than
        // this is NOT treated as the same joint.
        private const double CoincidenceToleranceFeet = 1e-06;

        // Bounds every 'no connectors available'/'not coincident' diagnostic (docs/03-api-design.md
        // §8 'diagnostics must return the actual candidate set (bounded)').
        private const int MaxCandidates = 20;

        /// <summary>
        /// Serves both as the whitelist of accepted kinds (NormalizeKind rejects anything not a
        /// key) and as the exact number of ductIds each kind needs.
        /// </summary>
        private static readonly Dictionary<string, int> RequiredDuctCounts = new Dictionary<string, int>
        {
            { "elbow", 2 }, { "transition", 2 }, { "union", 2 }, { "tap", 2 }, { "tee", 3 },
        };

        /// <summary>
        /// Read by Execute on each run; a null value is reported through Result as an error rather
        /// than thrown to the caller.
        /// </summary>
        public DuctFittingCreationInfo FittingData { get; private set; }

        /// <summary>Result object set after execution</summary>
        public object Result { get; private set; }

        /// <summary>
        /// Clears the signal without touching FittingData, so a following WaitForCompletion blocks
        /// until the next Execute reaches its finally block.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Stores the input and clears the completion signal, so waiting afterwards observes this
        /// request's run and not a previous one.
        /// </summary>
        public void SetParameters(DuctFittingCreationInfo data)
        {
            FittingData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Validation, resolution and fitting creation all throw on failure; the outer catch turns
        /// any exception into a success=false Result carrying ex.Message, and finally releases
        /// waiters.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Set only after transaction.Start succeeds, so a failure result names the transaction
            // only when one was actually opened.
            bool transactionStarted = false;

            try
            {
                var data = FittingData ?? throw new ArgumentNullException(nameof(FittingData), "No duct fitting data provided");
                string kind = NormalizeKind(data.Kind);

                if (data.DuctIds == null)
                {
                    throw new ArgumentException("create_duct_fitting requires ductIds.");
                }
                // Indexing cannot fail here because NormalizeKind has already rejected every kind
                // that is not a key of RequiredDuctCounts.
                int expectedCount = RequiredDuctCounts[kind];
                if (data.DuctIds.Count != expectedCount)
                {
                    throw new ArgumentException($"kind '{kind}' requires exactly {expectedCount} ductIds ({DuctIdsDescription(kind)}); got {data.DuctIds.Count}.");
                }

                // Collected BEFORE any transaction (or dry-run guard) so every failure path
                // above this point can surface real candidate ids instead of a bare "NOT FOUND"
                // (docs/03-api-design.md §8).
                var ducts = data.DuctIds.Select(BuildDuctContext).ToList();

                // Filled by exactly one switch branch: two connectors for elbow, transition and
                // union, three for tee, and only the branch connector for tap.
                Connector[] conns;
                // Non-null only for tap, where the trunk is passed to the fitting call as a whole
                // curve instead of a connector.
                MEPCurve trunkForTap = null;
                List<object> connectorSizes;

                switch (kind)
                {
                    case "elbow":
                    case "transition":
                    case "union":
                        {
                            var (a, b, sizes) = ResolveCoincidentPair(ducts[0], ducts[1]);
                            conns = new[] { a, b };
                            connectorSizes = sizes;
                            if (kind == "elbow")
                            {
                                // Only elbows get the angle check; it can add a warning but never
                                // stops creation.
                                CheckElbowAngle(a, b, warnings);
                            }
                            break;
                        }
                    case "tee":
                        {
                            var (c1, c2, cBranch, sizes) = ResolveTeeJunction(ducts[0], ducts[1], ducts[2]);
                            conns = new[] { c1, c2, cBranch };
                            connectorSizes = sizes;
                            break;
                        }
                    case "tap":
                        {
                            var (branchConn, trunk, sizes) = ResolveTapJunction(ducts[0], ducts[1]);
                            conns = new[] { branchConn };
                            trunkForTap = trunk;
                            connectorSizes = sizes;
                            break;
                        }
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }

                // A dry run returns after every lookup and connector resolution has succeeded but
                // before any transaction, so the model is left untouched and the resolved
                // connector sizes are still reported.
                if (data.DryRun)
                {
                    stopwatch.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        error = (string)null,
                        duration_ms = stopwatch.ElapsedMilliseconds,
                        warnings = warnings,
                        resolved = new { kind, connectorSizes }
                    };
                    return;
                }

                // Disposing the transaction at the end of the using block covers the case where
                // neither Commit nor RollBack ran.
                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionStarted = true;
                    try
                    {
                        // CreateFitting turns every API failure, and every null result, into an
                        // InvalidOperationException, which lands in the catch below.
                        var fitting = CreateFitting(kind, conns, trunkForTap);

                        transaction.Commit();
                        stopwatch.Stop();
                        Result = new
                        {
                            success = true,
                            created = new[] { fitting.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            duration_ms = stopwatch.ElapsedMilliseconds,
                            warnings = warnings
                        };
                    }
                    catch (Exception)
                    {
                        // Rolls the document back and rethrows, so the outer catch builds the
                        // failure Result with transactionName filled in.
                        transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    transactionName = transactionStarted ? TransactionName : null,
                    duration_ms = stopwatch.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lower-cases the kind, so " Elbow " becomes "elbow". 'cap' gets its own
        /// message; null, empty or any other non-whitelisted value gets the generic one.
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == "cap")
            {
                throw new ArgumentException("kind 'cap' is DEFERRED in create_duct_fitting - M2.1 REPORT " +
                    "(claim 3) verified no doc.Create.NewCapFitting exists; capping an open duct end is " +
                    "a different mechanism (a routing-preference cap family placed via the UI, or a " +
                    "different API path entirely) and is out of scope for this tool. Supported kinds: " +
                    "elbow, tee, transition, tap, union.");
            }
            if (normalized == null || !RequiredDuctCounts.ContainsKey(normalized))
            {
                throw new ArgumentException("create_duct_fitting requires kind to be one of " +
                    "elbow|tee|transition|tap|union (got '" + kind + "'). 'cap' and a connector_refs " +
                    "alternative input are deferred in this slice (docs/03 §1 amendment pending).");
            }
            return normalized;
        }

        /// <summary>
        /// Used only to build the wrong-count error message; tap and tee spell out the role each
        /// position in ductIds plays.
        /// </summary>
        private static string DuctIdsDescription(string kind)
        {
            switch (kind)
            {
                case "tap": return "2 ductIds: [branch-duct, trunk-duct]";
                case "tee": return "3 ductIds: [main, main, branch]";
                default: return "2 ductIds";
            }
        }

        /// <summary>
        /// Any failure here throws with CandidateDuctIds appended, so the caller gets real ids to
        /// retry with. Blank, non-integer and non-Duct ids each produce their own message.
        /// </summary>
        private DuctContext BuildDuctContext(string ductId)
        {
            if (string.IsNullOrWhiteSpace(ductId))
            {
                throw new ArgumentException("create_duct_fitting requires non-empty ductIds entries. " + CandidateDuctIds());
            }
            if (!int.TryParse(ductId.Trim(), out int parsedId))
            {
                throw new ArgumentException($"Duct id '{ductId}' is not a valid integer element id. " + CandidateDuctIds());
            }

            // Ids that resolve to an element that is not a Duct are refused in the same way as ids
            // that resolve to nothing.
            var duct = _doc.GetElement(new ElementId((long)parsedId)) as Duct;
            if (duct == null)
            {
                throw new ArgumentException($"No Duct element found with id '{ductId}'. " + CandidateDuctIds());
            }

            // AllConnectors keeps the duct's full connector order, which DescribeConnector uses as
            // connectorIndex. FreeConnectors is the unconnected subset, captured once at this
            // moment.
            var allConnectors = duct?.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();
            var free = allConnectors.Where(c => !c.IsConnected).ToList();

            return new DuctContext { DuctId = ductId, Curve = duct, AllConnectors = allConnectors, FreeConnectors = free };
        }

        // Bounded candidate set for "no Duct elements at all" diagnostics - callers asking for
        // ids that don't exist can re-list and retry (docs/03-api-design.md §8).
        private string CandidateDuctIds()
        {
            // Takes the first MaxCandidates ducts in collector order, so in a large model the list
            // is a sample and not the full set.
            var ids = new FilteredElementCollector(_doc)
                .OfClass(typeof(Duct))
                .Cast<Duct>()
                .Select(d => d.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();
            if (ids.Count == 0)
            {
                return "No Duct elements exist in the document.";
            }
            return $"Available Duct element ids (first {ids.Count}): {string.Join(", ", ids)}";
        }

        /// <summary>
        /// Finds the closest same-Domain free-connector pair between two ducts, never mixing
        /// Domains into one connector pair. "Coincident enough" (CoincidenceToleranceFeet) is
        /// what stands in for the spec's disambiguation-free premise (docs/03-api-design.md §1):
        /// if the closest pair isn't near enough to be the intended joint, this refuses with a
        /// bounded candidate list rather than silently connecting two arbitrary free connectors.
        /// </summary>
        private (Connector, Connector, List<object>) ResolveCoincidentPair(DuctContext ductA, DuctContext ductB)
        {
            if (ductA.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductA.DuctId}' has no free (unconnected) connectors to attach a fitting to.");
            }
            if (ductB.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductB.DuctId}' has no free (unconnected) connectors to attach a fitting to.");
            }

            Connector bestA = null, bestB = null;
            double bestDistance = double.MaxValue;

            // Checks every cross pair of free connectors. Because the comparison is strict, the
            // first pair found at the smallest distance wins ties.
            foreach (var a in ductA.FreeConnectors)
            {
                foreach (var b in ductB.FreeConnectors)
                {
                    // Mixing Domains into one fitting would fail at the API; never considered.
                    if (a.Domain != b.Domain)
                    {
                        continue;
                    }
                    double dist = a.Origin.DistanceTo(b.Origin);
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestA = a;
                        bestB = b;
                    }
                }
            }

            // Example: a pair 0.5 mm apart is about 0.00164 ft, which exceeds 1e-6 ft. The call is
            // refused and the message reports 0.500mm against a tolerance printed as 0.000305mm.
            if (bestA == null || bestDistance > CoincidenceToleranceFeet)
            {
                // Connectors from ductA come first in the list, so after BoundCandidates cuts it
                // to 20, ductB's connectors may be left out.
                var candidates = ductA.FreeConnectors.Select(c => DescribeConnector(ductA, c))
                    .Concat(ductB.FreeConnectors.Select(c => DescribeConnector(ductB, c)));
                string whyNoMatch = bestA == null
                    ? "no same-Domain free connector pair exists between the two ducts"
                    : $"the closest free connector pair is {bestDistance * FeetToMm:F3}mm apart " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a coincident connector pair between duct '{ductA.DuctId}' and " +
                    $"duct '{ductB.DuctId}' ({whyNoMatch}). Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            // On success these descriptions become connectorSizes in the dry-run result, in the
            // same order as the returned connectors.
            var sizes = new List<object>
            {
                DescribeConnector(ductA, bestA),
                DescribeConnector(ductB, bestB)
            };
            return (bestA, bestB, sizes);
        }

        /// <summary>
        /// Finds a tap point for one branch endpoint onto a trunk duct. Tap connection
        /// (NewTakeoffFitting(connector, trunkAsMEPCurve)) consumes the WHOLE trunk MEPCurve
        /// rather than a discrete trunk connector; "coincidence" here is therefore measured
        /// from the branch connector to the trunk CURVE, not to another connector.
        /// </summary>
        private (Connector, MEPCurve, List<object>) ResolveTapJunction(DuctContext ductBranch, DuctContext ductTrunk)
        {
            if (ductBranch.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductBranch.DuctId}' (branch) has no free (unconnected) connectors to tap into " +
                    $"trunk duct '{ductTrunk.DuctId}'.");
            }
            // Distance to the trunk is measured to this centerline curve. A trunk without a
            // LocationCurve leaves best null, and the call is refused with its own message.
            var trunkCenterline = (ductTrunk.Curve.Location as LocationCurve)?.Curve;

            Connector best = null;
            double bestDistance = double.MaxValue;
            if (trunkCenterline != null)
            {
                foreach (var branchConn in ductBranch.FreeConnectors)
                {
                    double dist;
                    try
                    {
                        // A connector whose distance query throws is skipped, not failed, so a tap
                        // can still resolve from the branch's other free connectors.
                        dist = trunkCenterline.Distance(branchConn.Origin);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        best = branchConn;
                    }
                }
            }

            if (best == null || bestDistance > CoincidenceToleranceFeet)
            {
                // Only the branch's connectors are listed; the trunk has no candidate connectors
                // because it is used as a whole curve.
                var candidates = ductBranch.FreeConnectors.Select(c => DescribeConnector(ductBranch, c));
                string whyNoMatch = trunkCenterline == null
                    ? "could not read the trunk duct's LocationCurve to project the branch connector against"
                    : $"the closest branch free connector is {bestDistance * FeetToMm:F3}mm from the trunk duct's " +
                      $"centerline (tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a tap point for branch duct '{ductBranch.DuctId}' onto trunk duct " +
                    $"'{ductTrunk.DuctId}' ({whyNoMatch}). Branch candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            // The second entry describes the trunk by id only, since no trunk connector was
            // chosen.
            var sizes = new List<object>
            {
                DescribeConnector(ductBranch, best),
                new { ductId = ductTrunk.DuctId, note = "consumed as the trunk MEPCurve, no discrete connector selected - " +
                    "NewTakeoffFitting(branchConnector, trunkDuctAsMEPCurve)" }
            };
            // Returns the trunk as an MEPCurve, which is the form the takeoff call in
            // CreateFitting takes.
            return (best, ductTrunk.Curve, sizes);
        }

        /// <summary>
        /// Finds the combination of free connectors, one per duct and same Domain across all
        /// three, that minimises the maximum pairwise distance across ALL THREE endpoints -
        /// a genuine 3-way junction where the three ducts meet at one shared node.
        /// </summary>
        private (Connector, Connector, Connector, List<object>) ResolveTeeJunction(DuctContext ductMain1, DuctContext ductMain2, DuctContext ductBranch)
        {
            if (ductMain1.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductMain1.DuctId}' (main) has no free (unconnected) connectors to attach a tee to.");
            }
            if (ductMain2.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductMain2.DuctId}' (main) has no free (unconnected) connectors to attach a tee to.");
            }
            if (ductBranch.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Duct '{ductBranch.DuctId}' (branch) has no free (unconnected) connectors to attach a tee to.");
            }

            Connector bestM1 = null, bestM2 = null, bestBranch = null;
            double bestMaxDistance = double.MaxValue;

            // Every pair of main connectors is checked against every branch connector. A triple is
            // only scored if all three share the first main connector's Domain.
            foreach (var m1 in ductMain1.FreeConnectors)
            {
                foreach (var m2 in ductMain2.FreeConnectors)
                {
                    if (m1.Domain != m2.Domain)
                    {
                        continue;
                    }
                    foreach (var b in ductBranch.FreeConnectors)
                    {
                        if (b.Domain != m1.Domain)
                        {
                            continue;
                        }
                        double d1 = m1.Origin.DistanceTo(m2.Origin);
                        double d2 = m1.Origin.DistanceTo(b.Origin);
                        double d3 = m2.Origin.DistanceTo(b.Origin);
                        // Scores the triple by its widest span. Example: m1 and m2 coincide and
                        // the branch end is 2 mm away, giving about 0.00656 ft, which exceeds 1e-6
                        // ft, so the call is refused and the message reports 2.000mm.
                        double maxPair = Math.Max(d1, Math.Max(d2, d3));
                        if (maxPair < bestMaxDistance)
                        {
                            bestMaxDistance = maxPair;
                            bestM1 = m1;
                            bestM2 = m2;
                            bestBranch = b;
                        }
                    }
                }
            }

            // bestM1 stays null only when no same-Domain triple exists; otherwise the tolerance
            // decides.
            if (bestM1 == null || bestMaxDistance > CoincidenceToleranceFeet)
            {
                var candidates = ductMain1.FreeConnectors.Select(c => DescribeConnector(ductMain1, c))
                    .Concat(ductMain2.FreeConnectors.Select(c => DescribeConnector(ductMain2, c)))
                    .Concat(ductBranch.FreeConnectors.Select(c => DescribeConnector(ductBranch, c)));
                string whyNoMatch = bestM1 == null
                    ? "no same-Domain free connector triple exists across the three ducts"
                    : $"the closest free connector triple spans {bestMaxDistance * FeetToMm:F3}mm " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a coincident tee junction across ducts '{ductMain1.DuctId}' (main), " +
                    $"'{ductMain2.DuctId}' (main), '{ductBranch.DuctId}' (branch) ({whyNoMatch}). " +
                    $"Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            var sizes = new List<object>
            {
                DescribeConnector(ductMain1, bestM1),
                DescribeConnector(ductMain2, bestM2),
                DescribeConnector(ductBranch, bestBranch)
            };
            return (bestM1, bestM2, bestBranch, sizes);
        }

        /// <summary>
        /// The switch mirrors the one in Execute: conns carries two entries for elbow, transition
        /// and union, three for tee, and one plus trunkForTap for tap.
        /// </summary>
        private FamilyInstance CreateFitting(string kind, Connector[] conns, MEPCurve trunkForTap)
        {
            FamilyInstance fitting;
            try
            {
                switch (kind)
                {
                    case "elbow":
                        fitting = _doc.Create.NewElbowFitting(conns[0], conns[1]);
                        break;
                    case "transition":
                        fitting = _doc.Create.NewTransitionFitting(conns[0], conns[1]);
                        break;
                    case "union":
                        fitting = _doc.Create.NewUnionFitting(conns[0], conns[1]);
                        break;
                    case "tee":
                        fitting = _doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]);
                        break;
                    case "tap":
                        fitting = _doc.Create.NewTakeoffFitting(conns[0], trunkForTap);
                        break;
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try, including the default-case
                // ArgumentException, is rewrapped with the routing-preference message and keeps
                // the original text as detail.
                throw new InvalidOperationException(RoutingPreferenceMessage(kind, ex.Message));
            }

            // A null return without an exception is reported with the same message, minus the
            // underlying-error suffix.
            if (fitting == null)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage(kind));
            }
            return fitting;
        }

        /// <summary>
        /// Names the exact fitting method and duct-type routing-preference dependency when a
        /// fitting couldn't be created: the New*Fitting calls SELECT the fitting family from
        /// the connectors' duct type's RoutingPreferenceManager, and fail if that duct type has
        /// none of the requested fitting family loaded.
        /// </summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            // Example: kind "tee" names NewTeeFitting. Without innerError, detail is empty and the
            // message ends at "retry.".
            string methodName = FittingMethodName(kind);
            string detail = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return $"doc.Create.{methodName} could not create a {kind} fitting - this call SELECTS the " +
                $"fitting family from the duct type's RoutingPreferenceManager rather than being " +
                $"independent of routing preferences (M2.1 REPORT claim 3 correction, docs/03 §0(b)); " +
                $"the most likely cause is that no {kind} fitting family is loaded in the duct type's " +
                $"routing preferences. Load/enable a {kind} entry in Routing Preferences for this duct " +
                $"type (or use a duct type that has one) and retry.{detail}";
        }

        /// <summary>
        /// The default branch builds a name from the raw kind string; every whitelisted kind has an
        /// explicit case.
        /// </summary>
        private static string FittingMethodName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "NewElbowFitting";
                case "transition": return "NewTransitionFitting";
                case "union": return "NewUnionFitting";
                case "tee": return "NewTeeFitting";
                case "tap": return "NewTakeoffFitting";
                default: return "New" + kind + "Fitting";
            }
        }

        /// <summary>
        /// Warns (without failing) when the angle between the two elbow connectors' basis
        /// vectors exceeds 175 degrees, i.e. the joint is nearly straight and the resulting
        /// fitting may not form a visible bend.
        /// </summary>
        private static void CheckElbowAngle(Connector a, Connector b, List<string> warnings)
        {
            try
            {
                // CoordinateSystem.BasisZ is the connector's direction. If either is missing, the
                // check is skipped and no warning is produced.
                var ba = a.CoordinateSystem?.BasisZ;
                var bb = b.CoordinateSystem?.BasisZ;
                if (ba == null || bb == null)
                {
                    return;
                }
                // AngleTo returns radians in the range 0 to π. Example: opposite vectors give π,
                // which is 180 degrees, above 175, so a warning is added; perpendicular vectors
                // give 90 degrees and add nothing.
                double angleDeg = ba.AngleTo(bb) * 180.0 / Math.PI;
                if (angleDeg > 175.0)
                {
                    warnings.Add($"Elbow angle is ~{angleDeg:F1} degrees (connectors point almost the same " +
                        $"direction) - the resulting fitting may be a near-straight pass-through rather " +
                        $"than a visible bend; verify in Revit.");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the diagnostic record used both in candidate lists and in connectorSizes.
        /// Coordinates are converted from feet to millimetres, so an origin X of 1 ft is reported
        /// as 304.8.
        /// </summary>
        private static object DescribeConnector(DuctContext ctx, Connector c)
        {
            return new
            {
                ductId = ctx.DuctId,
                connectorIndex = ctx.AllConnectors.IndexOf(c),
                originMm = new
                {
                    x = c.Origin.X * FeetToMm,
                    y = c.Origin.Y * FeetToMm,
                    z = c.Origin.Z * FeetToMm
                },
                shape = c.Shape.ToString(),
                size = DescribeSize(c)
            };
        }

        /// <summary>
        /// Example: a round connector with Radius 0.25 ft reports diameterMm 152.4. Rectangular and
        /// oval connectors report width and height, each times 304.8.
        /// </summary>
        private static object DescribeSize(Connector c)
        {
            try
            {
                if (c.Shape == ConnectorProfileType.Round)
                {
                    return (object)new { diameterMm = c.Radius * 2.0 * FeetToMm };
                }
                if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                {
                    return (object)new { widthMm = c.Width * FeetToMm, heightMm = c.Height * FeetToMm };
                }
            }
            catch (Exception)
            {
            }
            // Other profile shapes, and any exception while reading sizes, yield an empty object,
            // so describing a connector never throws for size reasons.
            return new { };
        }

        /// <summary>
        /// Cuts the already-concatenated sequence to the first MaxCandidates entries, so earlier
        /// ducts in the sequence take priority.
        /// </summary>
        private static List<object> BoundCandidates(IEnumerable<object> candidates)
        {
            return candidates.Take(MaxCandidates).ToList();
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, 10 seconds by default.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Duct Fitting";
        }

        /// <summary>
        /// Per-request snapshot of one duct. FreeConnectors is a subset of AllConnectors taken when
        /// the context was built.
        /// </summary>
        private class DuctContext
        {
            public string DuctId;
            public MEPCurve Curve;
            public List<Connector> AllConnectors;
            public List<Connector> FreeConnectors;
        }
    }
}
