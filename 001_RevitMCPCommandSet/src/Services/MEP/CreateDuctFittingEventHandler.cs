/*
 * Places a single duct fitting in the active Revit document where free connectors of existing
 * ducts meet, and stores a JSON-ready result object. A caller stores the request with
 * SetParameters, which also clears the completion signal, and then raises the external event.
 * Revit calls Execute, which checks the kind and the duct count, loads each duct's connectors, and
 * picks the coincident pair, the triple or the tap point. It then either stops for a dry run or
 * creates the fitting inside one transaction. Every outcome, failures included, lands in Result
 * with ok, timing and warnings, and the completion event is then set so WaitForCompletion returns.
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
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Event handler for MCP: create_duct_fitting - creates one duct fitting
    /// (elbow / tee / transition / tap / union) at an existing coincident
    /// connector pair between existing Duct elements. Kind "cap" is rejected.
    /// Steps: validate inputs -> resolve connectors by coincidence -> if DryRun: stop (no transaction) ->
    /// Transaction "MCP:create_duct_fitting" -> doc.Create.New*Fitting(...) -> commit/rollback -> return fitting ElementId.
    /// </summary>
    public class CreateDuctFittingEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Reported in the result's transaction field whenever a transaction was started, even one
        /// that was later rolled back.
        /// </summary>
        private const string TransactionName = "MCP:create_duct_fitting";
        /// <summary>
        /// Revit stores lengths in feet; multiplying by 304.8 gives millimetres, so 1 ft becomes
        /// 304.8 mm in every reported position, size and distance.
        /// </summary>
        private const double FeetToMm = 304.8;

        /// <summary>
        /// Endpoint-distance tolerance for a coincident connector pair, in feet
        /// (Revit's internal unit).
        /// </summary>
        private const double CoincidenceToleranceFeet = 1e-06;

        /// <summary>
        /// Bounds how many free connectors are serialized into a "Candidates considered"
        /// error when coincidence resolution fails.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Required ductIds count per kind.
        /// </summary>
        private static readonly Dictionary<string, int> RequiredDuctCounts = new Dictionary<string, int>
        {
            { "elbow", 2 }, { "transition", 2 }, { "union", 2 }, { "tap", 2 }, { "tee", 3 },
        };

        public CreateDuctFittingEventHandler()
        {
        }

        /// <summary>
        /// Set only at the start of Execute, so the two document properties below are valid only
        /// while Execute or a method it calls is running.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Re-read on every access rather than cached, so each use sees the document that is active
        /// at that moment.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Starts unsignaled and is set at the end of each Execute. Because it is a manual-reset
        /// event, it stays signaled until ResetCompletion or SetParameters clears it again.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Written by SetParameters and only read by Execute; a null value makes Execute report
        /// ok=false instead of throwing out of the handler.
        /// </summary>
        public DuctFittingCreationInfo FittingData { get; private set; }
        /// <summary>
        /// Replaced wholesale on every Execute by one of three anonymous shapes: dry run, success
        /// or failure.
        /// </summary>
        public object Result { get; private set; }

        public void SetParameters(DuctFittingCreationInfo data)
        {
            FittingData = data;
            // Clearing the signal here makes a later WaitForCompletion block until this request's
            // Execute finishes, not return on an earlier run's signal.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Only tells the failure result whether to name the transaction; it is never reset
            // after a rollback.
            bool transactionStarted = false;

            try
            {
                if (FittingData == null)
                    throw new ArgumentNullException(nameof(FittingData), "No duct fitting data provided");

                // Throws for null, unknown or "cap" kinds, so the dictionary lookup below cannot
                // miss.
                string kind = NormalizeKind(FittingData.Kind);
                // A null list fails here; an empty list passes and then fails the count check with
                // "got 0".
                var ductIds = FittingData.DuctIds
                    ?? throw new ArgumentException("create_duct_fitting requires ductIds.");

                // For example, kind "tee" needs 3, so ductIds ["10","11"] produce "requires
                // exactly 3 ductIds (3 ductIds: [main, main, branch]); got 2."
                int requiredCount = RequiredDuctCounts[kind];
                if (ductIds.Count != requiredCount)
                    throw new ArgumentException(
                        $"kind '{kind}' requires exactly {requiredCount} ductIds " +
                        $"({DuctIdsDescription(kind)}); got {ductIds.Count}.");

                // Resolve connector/context per supplied duct id, in the order the caller
                // supplied them ([branch, trunk] for tap; [main, main, branch]
                // for tee; [first, second] for elbow/transition/union).
                var ducts = ductIds.Select(BuildDuctContext).ToList();

                Connector[] connectors;
                MEPCurve trunkForTap = null;
                // Holds only the chosen connectors (or the branch connector plus a trunk note) and
                // is returned only by a dry run.
                List<object> candidates;

                switch (kind)
                {
                    case "elbow":
                    case "transition":
                    case "union":
                    {
                        // Throws if the ducts share no connector pair within tolerance, so
                        // reaching the next line means a and b coincide.
                        var (a, b, pairCandidates) = ResolveCoincidentPair(ducts[0], ducts[1]);
                        connectors = new[] { a, b };
                        candidates = pairCandidates;

                        // Runs before the dry-run check, so a dry run also returns the
                        // near-straight elbow warning.
                        if (kind == "elbow")
                            CheckElbowAngle(a, b, warnings);

                        break;
                    }
                    case "tee":
                    {
                        var (a, b, c, teeCandidates) = ResolveTeeJunction(ducts[0], ducts[1], ducts[2]);
                        connectors = new[] { a, b, c };
                        candidates = teeCandidates;
                        break;
                    }
                    case "tap":
                    {
                        // A tap uses one connector from the branch duct; the trunk is passed as a
                        // whole curve, so connectors holds a single entry.
                        var (a, trunk, tapCandidates) = ResolveTapJunction(ducts[0], ducts[1]);
                        connectors = new[] { a };
                        trunkForTap = trunk;
                        candidates = tapCandidates;
                        break;
                    }
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }

                // Every validation and connector search has already run, so a dry run reports the
                // same errors a real run would, but it returns before any Transaction is opened
                // and leaves the document unchanged.
                if (FittingData.DryRun)
                {
                    stopwatch.Stop();
                    Result = new
                    {
                        ok = true,
                        dryRun = true,
                        transaction = (string)null,
                        timingMs = stopwatch.ElapsedMilliseconds,
                        warnings,
                        wouldStart = new
                        {
                            kind,
                            candidates
                        }
                    };
                    return;
                }

                // All changes to the document go through this one named transaction; disposing it
                // at the end of the using block covers every exit path.
                using (Transaction t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    transactionStarted = true;

                    try
                    {
                        // Throws InvalidOperationException if Revit rejects the request or returns
                        // null; the catch below then undoes the transaction.
                        FamilyInstance fitting = CreateFitting(kind, connectors, trunkForTap);

                        t.Commit();

                        stopwatch.Stop();
                        // The id is returned as a one-element string array even though one fitting
                        // is created.
                        Result = new
                        {
                            ok = true,
                            fittingId = new[] { fitting.Id.GetValue().ToString() },
                            transaction = TransactionName,
                            timingMs = stopwatch.ElapsedMilliseconds,
                            warnings,
                        };
                    }
                    catch (Exception)
                    {
                        // Undoes anything the create call may have partly done; the rethrow passes
                        // the error to the outer catch, which builds the ok=false result.
                        t.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Validation errors, resolution errors and fitting errors all end up here. Their
                // message becomes the error field, so the candidate dumps built in the resolve
                // methods reach the caller.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    transaction = transactionStarted ? TransactionName : (string)null,
                    timingMs = stopwatch.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on success, dry run and failure alike, so a waiting caller is woken every
                // time Execute runs and does not have to sit out its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>Validates kind and normalizes it to lower case.</summary>
        private static string NormalizeKind(string kind)
        {
            // Trims and lower-cases the kind, so " Elbow " becomes "elbow"; a null kind stays null
            // and fails the next check.
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == "cap")
                throw new ArgumentException(
                    "kind 'cap' is DEFERRED in create_duct_fitting - M2.1 REPORT (claim 3) verified " +
                    "no doc.Create.NewCapFitting exists; capping an open duct end is a different " +
                    "mechanism (a routing-preference cap family placed via the UI, or a different " +
                    "API path entirely) and is out of scope for this tool. Supported kinds: " +
                    "elbow, tee, transition, tap, union.");
            // The null test comes first because looking up a null key in a Dictionary throws
            // instead of returning false.
            if (normalized == null || !RequiredDuctCounts.ContainsKey(normalized))
                throw new ArgumentException(
                    $"create_duct_fitting requires kind to be one of elbow|tee|transition|tap|union (got '{kind}'). " +
                    "'cap' and a connector_refs alternative input are deferred in this slice (docs/03 §1 amendment pending).");
            return normalized;
        }

        private static string DuctIdsDescription(string kind)
        {
            // Only tap and tee name the role of each position; for the remaining kinds the order
            // of the two ids does not matter.
            return kind switch
            {
                "tap" => "2 ductIds: [branch-duct, trunk-duct]",
                "tee" => "3 ductIds: [main, main, branch]",
                _ => "2 ductIds",
            };
        }

        /// <summary>Intermediate per-duct context resolved from a raw ductIds entry.</summary>
        private class DuctContext
        {
            public string DuctId;
            /// <summary>
            /// The duct typed as MEPCurve, which is what the tap path hands to Revit as the host.
            /// </summary>
            public MEPCurve Curve;
            /// <summary>
            /// Every connector on the duct, connected or not; DescribeConnector uses positions in
            /// this list as the connector index.
            /// </summary>
            public List<Connector> AllConnectors;
            /// <summary>
            /// The subset of AllConnectors not yet connected, which is the only pool the resolve
            /// methods search.
            /// </summary>
            public List<Connector> FreeConnectors;
        }

        /// <summary>
        /// Parses/validates one raw ductId, looks up its Duct element, and
        /// reads its connectors. "a valid MEPCurve (Duct) id" = the element exists
        /// in the document and IS a Duct.
        /// </summary>
        private DuctContext BuildDuctContext(string ductId)
        {
            if (string.IsNullOrWhiteSpace(ductId))
                throw new ArgumentException(
                    $"create_duct_fitting requires non-empty ductIds entries. {CandidateDuctIds()}");

            // The id is trimmed before parsing; non-numeric text and values outside the Int32
            // range are both rejected here.
            if (!int.TryParse(ductId.Trim(), out int raw))
                throw new ArgumentException(
                    $"Duct id '{ductId}' is not a valid integer element id. {CandidateDuctIds()}");

            var element = _doc.GetElement(new ElementId(raw));
            // A lookup that finds nothing and an element that is not a Duct both fail this type
            // test and get the same error.
            if (!(element is Duct duct))
                throw new ArgumentException(
                    $"No Duct element found with id '{ductId}'. {CandidateDuctIds()}");

            var connectorManager = duct.ConnectorManager;
            // A duct without a connector manager gets empty lists, which later fails with "no free
            // (unconnected) connectors".
            var allConnectors = connectorManager?.Connectors != null
                ? connectorManager.Connectors.Cast<Connector>().ToList()
                : new List<Connector>();

            // "Candidates considered" must list *free* connectors only, not every connector.
            var freeConnectors = allConnectors.Where(c => !c.IsConnected).ToList();

            return new DuctContext
            {
                DuctId = ductId,
                Curve = duct,
                AllConnectors = allConnectors,
                FreeConnectors = freeConnectors,
            };
        }

        private string CandidateDuctIds()
        {
            // Scans the whole document on every call, but it is only reached on an id error, and
            // it lists at most MaxCandidates ids so the message stays short.
            var allDucts = new FilteredElementCollector(_doc)
                .OfClass(typeof(Duct))
                .Cast<Duct>()
                .Select(d => d.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            return allDucts.Count > 0
                ? $"Available Duct element ids (first {allDucts.Count}): {string.Join(", ", allDucts)}"
                : "No Duct elements exist in the document.";
        }

        /// <summary>Elbow/transition/union: coincident pair between exactly two ducts.</summary>
        private (Connector connA, Connector connB, List<object> candidates) ResolveCoincidentPair(
            DuctContext ductA, DuctContext ductB)
        {
            if (ductA.Curve.Id == ductB.Curve.Id)
                throw new ArgumentException(
                    $"Duct ids '{ductA.DuctId}' and '{ductB.DuctId}' refer to the same Duct element; two different ducts are required.");

            // Both duct checks run before the search, so a failure names the specific duct that
            // has no free end.
            if (ductA.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductA.DuctId}' has no free (unconnected) connectors to attach a fitting to.");

            if (ductB.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductB.DuctId}' has no free (unconnected) connectors to attach a fitting to.");

            Connector bestA = null, bestB = null;
            double bestDistance = double.MaxValue;

            foreach (var connA in ductA.FreeConnectors)
            {
                foreach (var connB in ductB.FreeConnectors)
                {
                    // Connectors from different domains are never paired, so a duct pair whose
                    // connectors all have mismatched domains leaves bestA null.
                    if (connA.Domain != connB.Domain)
                        continue;

                    double distance = connA.Origin.DistanceTo(connB.Origin);
                    // The strict less-than keeps the first pair found when distances tie,
                    // following the connector manager's order.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestA = connA;
                        bestB = connB;
                    }
                }
            }

            // Because the free lists are non-empty here, a null bestA can only mean that no
            // same-domain pair exists; otherwise the closest pair was simply too far apart.
            if (bestA == null || bestDistance > CoincidenceToleranceFeet)
            {
                // DescribeConnector runs lazily through Take, so only the first MaxCandidates
                // connectors (the first duct's first) are described.
                var candidates = BoundCandidates(
                    ductA.FreeConnectors.Select(c => DescribeConnector(ductA, c))
                        .Concat(ductB.FreeConnectors.Select(c => DescribeConnector(ductB, c))));
                string reason = bestA == null
                    ? "no same-Domain free connector pair exists between the two ducts"
                    : $"the closest free connector pair is {bestDistance * FeetToMm:F3}mm apart " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";

                throw new InvalidOperationException(
                    $"Could not resolve a coincident connector pair between duct '{ductA.DuctId}' and " +
                    $"duct '{ductB.DuctId}' ({reason}). Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(candidates));
            }

            var pairCandidates = new List<object>
            {
                DescribeConnector(ductA, bestA),
                DescribeConnector(ductB, bestB),
            };
            return (bestA, bestB, pairCandidates);
        }

        /// <summary>Tee: 3 pairwise-coincident connectors across 3 ducts.</summary>
        private (Connector conn1, Connector conn2, Connector conn3, List<object> candidates) ResolveTeeJunction(
            DuctContext ductMain1, DuctContext ductMain2, DuctContext ductBranch)
        {
            if (ductMain1.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductMain1.DuctId}' (main) has no free (unconnected) connectors to attach a tee to.");

            if (ductMain2.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductMain2.DuctId}' (main) has no free (unconnected) connectors to attach a tee to.");

            if (ductBranch.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductBranch.DuctId}' (branch) has no free (unconnected) connectors to attach a tee to.");

            Connector bestM1 = null, bestM2 = null, bestBranch = null;
            // Tracks the smallest worst-case spread seen so far; a triple is judged by its
            // farthest pair, not by the sum of its distances.
            double bestTripleMax = double.MaxValue;

            foreach (var c1 in ductMain1.FreeConnectors)
            {
                foreach (var c2 in ductMain2.FreeConnectors)
                {
                    if (c1.Domain != c2.Domain)
                        continue;

                    foreach (var c3 in ductBranch.FreeConnectors)
                    {
                        // Comparing against c1 alone is enough, since c1 and c2 already passed the
                        // same-domain test above.
                        if (c3.Domain != c1.Domain)
                            continue;

                        // The farthest pair among the 3 must be within tolerance.
                        double d12 = c1.Origin.DistanceTo(c2.Origin);
                        double d13 = c1.Origin.DistanceTo(c3.Origin);
                        double d23 = c2.Origin.DistanceTo(c3.Origin);
                        // For example, d12 = 0, d13 = 5e-7 ft and d23 = 2e-6 ft give a triple of
                        // 2e-6 ft, which exceeds the tolerance. The triple is rejected even though
                        // both mains coincide.
                        double triple = Math.Max(d12, Math.Max(d13, d23));

                        if (triple < bestTripleMax)
                        {
                            bestTripleMax = triple;
                            bestM1 = c1;
                            bestM2 = c2;
                            bestBranch = c3;
                        }
                    }
                }
            }

            if (bestM1 == null || bestTripleMax > CoincidenceToleranceFeet)
            {
                var candidates = BoundCandidates(
                    ductMain1.FreeConnectors.Select(c => DescribeConnector(ductMain1, c))
                        .Concat(ductMain2.FreeConnectors.Select(c => DescribeConnector(ductMain2, c)))
                        .Concat(ductBranch.FreeConnectors.Select(c => DescribeConnector(ductBranch, c))));
                string reason = bestM1 == null
                    ? "no same-Domain free connector triple exists across the three ducts"
                    : $"the closest free connector triple spans {bestTripleMax * FeetToMm:F3}mm " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";

                throw new InvalidOperationException(
                    $"Could not resolve a coincident tee junction across ducts '{ductMain1.DuctId}' (main), " +
                    $"'{ductMain2.DuctId}' (main), '{ductBranch.DuctId}' (branch) ({reason}). " +
                    $"Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(candidates));
            }

            // Returned in the order main, main, branch, which is the order CreateFitting passes to
            // NewTeeFitting.
            var tripleCandidates = new List<object>
            {
                DescribeConnector(ductMain1, bestM1),
                DescribeConnector(ductMain2, bestM2),
                DescribeConnector(ductBranch, bestBranch),
            };
            return (bestM1, bestM2, bestBranch, tripleCandidates);
        }
        /// <summary>
        /// Tap: NewTakeoffFitting(connector = BRANCH connector on the branch duct,
        /// host = existing trunk MEPCurve). No discrete trunk connector is selected;
        /// the trunk duct object itself is the host. So the resolution here finds only
        /// the nearest free branch-duct Connector to the trunk duct's LocationCurve.
        /// </summary>
        private (Connector branchConn, MEPCurve trunkCurve, List<object> candidates) ResolveTapJunction(
            DuctContext ductBranch, DuctContext ductTrunk)
        {
            // The trunk duct is just a MEPCurve host and doesn't need a free connector
            // itself - only the branch side does.
            if (ductBranch.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Duct '{ductBranch.DuctId}' (branch) has no free (unconnected) connectors to tap into trunk duct '{ductTrunk.DuctId}'.");

            // A trunk whose Location is not a LocationCurve yields null; the search is then
            // skipped and the error blames the unreadable centerline.
            Curve trunkCenterline = (ductTrunk.Curve.Location as LocationCurve)?.Curve;
            Connector bestBranch = null;
            double bestDistance = double.MaxValue;

            if (trunkCenterline != null)
            {
                foreach (var c in ductBranch.FreeConnectors)
                {
                    double dist;
                    try
                    {
                        // Measures from the connector origin to the nearest point of the trunk
                        // centerline curve, not to any trunk connector.
                        dist = trunkCenterline.Distance(c.Origin);
                    }
                    catch (Exception)
                    {
                        continue; // skip this connector, don't abort the whole search
                    }

                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestBranch = c;
                    }
                }
            }

            // With the same tolerance, the branch connector origin must lie on the trunk
            // centerline itself; one sitting 0.5 ft off the axis is 152.4 mm away and is rejected.
            if (bestBranch == null || bestDistance > CoincidenceToleranceFeet)
            {
                var candidates = BoundCandidates(ductBranch.FreeConnectors.Select(c => DescribeConnector(ductBranch, c)));
                string reason = trunkCenterline == null
                    ? "could not read the trunk duct's LocationCurve to project the branch connector against"
                    : $"the closest branch free connector is {bestDistance * FeetToMm:F3}mm from the trunk duct's " +
                      $"centerline (tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";

                throw new InvalidOperationException(
                    $"Could not resolve a tap point for branch duct '{ductBranch.DuctId}' onto trunk duct " +
                    $"'{ductTrunk.DuctId}' ({reason}). Branch candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(candidates));
            }

            // The trunk entry carries only a note, since the trunk is used as a host curve and no
            // trunk connector exists to describe.
            var tapCandidates = new List<object>
            {
                DescribeConnector(ductBranch, bestBranch),
                new { ductId = ductTrunk.DuctId, note = "consumed as the trunk MEPCurve, no discrete connector selected - NewTakeoffFitting(branchConnector, trunkDuctAsMEPCurve)" },
            };
            return (bestBranch, ductTrunk.Curve, tapCandidates);
        }

        /// <summary>
        /// Builds the fitting failure message pointing at the duct type's routing
        /// preferences; used both when the create call throws and when it returns null.
        /// </summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            string fittingMethod = FittingMethodName(kind);
            // The Revit exception text is appended so the caller sees both this explanation and
            // the underlying cause.
            string suffix = innerError != null ? $" Underlying Revit error: {innerError}" : string.Empty;
            return $"doc.Create.{fittingMethod} could not create a {kind} fitting - this call SELECTS the fitting " +
                   "family from the duct type's RoutingPreferenceManager rather than being " +
                   "independent of routing preferences (M2.1 REPORT claim 3 correction, docs/03 §0(b)); " +
                   "the most likely cause is that no " + kind + " fitting family is loaded in the duct " +
                   "type's routing preferences. Load/enable a " + kind + " entry in Routing Preferences " +
                   "for this duct type (or use a duct type that has one) and retry." + suffix;
        }

        /// <summary>Maps a kind to its doc.Create.New*Fitting method name for the message text.</summary>
        private static string FittingMethodName(string kind)
        {
            // The fallback arm only builds a name from the kind text, so a message can still be
            // produced for a name not listed.
            return kind switch
            {
                "elbow" => "NewElbowFitting",
                "transition" => "NewTransitionFitting",
                "union" => "NewUnionFitting",
                "tee" => "NewTeeFitting",
                "tap" => "NewTakeoffFitting",
                _ => "New" + kind + "Fitting"
            };
        }

        /// <summary>
        /// Dispatches to the corresponding doc.Create.New*Fitting call. Returns the
        /// FamilyInstance or throws an InvalidOperationException naming the kind.
        /// </summary>
        private FamilyInstance CreateFitting(string kind, Connector[] conns, MEPCurve trunkForTap)
        {
            // Each New*Fitting call receives the connectors in the order the resolve method
            // returned them.
            FamilyInstance result;
            try
            {
                switch (kind)
                {
                    case "elbow":
                        result = _doc.Create.NewElbowFitting(conns[0], conns[1]);
                        break;
                    case "transition":
                        result = _doc.Create.NewTransitionFitting(conns[0], conns[1]);
                        break;
                    case "union":
                        result = _doc.Create.NewUnionFitting(conns[0], conns[1]);
                        break;
                    case "tee":
                        result = _doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]);
                        break;
                    case "tap":
                        result = _doc.Create.NewTakeoffFitting(conns[0], trunkForTap);
                        break;
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the switch, including the unsupported-kind
                // ArgumentException, becomes an InvalidOperationException with the
                // routing-preference message, keeping the original text as a suffix.
                throw new InvalidOperationException(RoutingPreferenceMessage(kind, ex.Message));
            }

            // A null return from Revit gets the same message, just without an underlying error.
            if (result == null)
                throw new InvalidOperationException(RoutingPreferenceMessage(kind));

            return result;
        }

        /// <summary>
        /// Elbow only: an angle above 175 degrees between the two connectors'
        /// coordinate-system Z axes means the ducts are almost collinear and the
        /// resulting "elbow" is effectively a straight pass-through, not a visible bend -
        /// surfaced as a warning rather than failing.
        /// </summary>
        private static void CheckElbowAngle(Connector connA, Connector connB, List<string> warnings)
        {
            try
            {
                // A missing coordinate system on either connector skips the check silently, and no
                // warning is added.
                var dirA = connA.CoordinateSystem?.BasisZ;
                var dirB = connB.CoordinateSystem?.BasisZ;
                if (dirA == null || dirB == null)
                    return;

                // AngleTo returns radians from 0 to π, so the result falls between 0 and 180
                // degrees; for example, 3.08 rad becomes about 176.5 degrees and adds the warning.
                double angleDeg = dirA.AngleTo(dirB) * 180.0 / Math.PI;
                if (angleDeg > 175.0)
                    warnings.Add(
                        $"Elbow angle is ~{angleDeg:F1} degrees (connectors point almost the same direction) - " +
                        "the resulting fitting may be a near-straight pass-through rather than a visible bend; verify in Revit.");
            }
            catch (Exception)
            {
                // CoordinateSystem not readable - skip the angle warning rather than abort the whole fitting.
            }
        }

        /// <summary>Serializes one connector into the candidate-dump shape.</summary>
        private static object DescribeConnector(DuctContext ctx, Connector c)
        {
            // The index is looked up in AllConnectors, so it stays the same whether or not other
            // connectors on the duct are connected. Coordinates are converted to mm, so an origin
            // with X = 10 ft reports x = 3048.
            return new
            {
                ductId = ctx.DuctId,
                connectorIndex = ctx.AllConnectors.IndexOf(c),
                originMm = new
                {
                    x = c.Origin.X * FeetToMm,
                    y = c.Origin.Y * FeetToMm,
                    z = c.Origin.Z * FeetToMm,
                },
                shape = c.Shape.ToString(),
                size = DescribeSize(c),
            };
        }

        /// <summary>
        /// Connector size is Radius (round) or Width/Height (rectangular/oval) depending on
        /// Shape; any other shape yields an empty object. Values are in feet
        /// (Revit internal unit) - converted to mm here.
        /// </summary>
        private static object DescribeSize(Connector c)
        {
            try
            {
                // For a round connector with Radius 0.5 ft, diameterMm is 0.5 × 2 × 304.8 = 304.8.
                if (c.Shape == ConnectorProfileType.Round)
                    return new { diameterMm = c.Radius * 2 * FeetToMm };
                if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                    return new { widthMm = c.Width * FeetToMm, heightMm = c.Height * FeetToMm };
            }
            catch (Exception)
            {
            }
            // Shapes other than round, rectangular and oval, and any connector whose size cannot
            // be read, get an empty object, so building a candidate description never fails
            // because of its size.
            return new { };
        }

        /// <summary>Caps a candidate list at <see cref="MaxCandidates"/> for the bounded error dump.</summary>
        private static List<object> BoundCandidates(IEnumerable<object> candidates)
        {
            // Materializes at most MaxCandidates items; with a lazy input, nothing past the cap is
            // ever evaluated.
            return candidates.Take(MaxCandidates).ToList();
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns true once Execute has signaled and false if the timeout (10 seconds by
            // default) runs out first; Result is only meaningful after a true return.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // The display name reported for this handler.
            return "Create Duct Fitting";
        }
    }
}
