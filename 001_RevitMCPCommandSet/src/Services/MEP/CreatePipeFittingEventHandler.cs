/*
 * Places one pipe fitting at the point where the free ends of the requested pipes meet. Execute
 * receives a request set earlier through SetParameters and checks the kind and the pipe count. It
 * resolves each id to a pipe with its free connectors and searches for a coincident same-Domain
 * set of connectors. It then either reports that set as a dry-run preview or creates the fitting
 * inside one transaction. Every outcome is written to Result and then the wait handle is signaled,
 * so the caller must set parameters first and read Result only after WaitForCompletion returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// create_pipe_fitting handler: places an elbow, transition, union, tee or cross fitting
    /// on the coincident free connectors of the named pipes.
    ///
    /// Connector resolution: every named pipe must expose at least one free
    /// (IsConnected == false) connector; the chosen connectors must share a Domain and
    /// their Origins must coincide within tolerance. Otherwise the request fails and the
    /// candidate connectors are listed.
    ///
    /// The fitting family is selected by Revit from the pipe type's routing preferences;
    /// a failed or null placement is reported as a routing preference problem. A dry run
    /// only reports the matched connectors.
    /// </summary>
    public class CreatePipeFittingEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used as the transaction name and echoed in Result, whether the transaction committed or
        /// was rolled back.
        /// </summary>
        private const string TransactionName = "MCP:create_pipe_fitting";
        /// <summary>
        /// Connector origins and sizes are in Revit's internal feet; this factor turns them into
        /// millimetres only for reported values and messages, e.g. 0.5 ft becomes 152.4 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Compared directly against Origin distances in feet, so coincidence is judged in internal
        /// units before any conversion.
        /// </summary>
        private const double CoincidenceToleranceFeet = 0.000001;  // 1e-6 ft ~ 0.30 micrometers
        /// <summary>
        /// This bound and ElbowMaxAngleDeg appear only in the elbow failure message; no angle is
        /// checked before NewElbowFitting is called.
        /// </summary>
        private const double ElbowMinAngleDeg = 2.0;
        private const double ElbowMaxAngleDeg = 95.0;
        /// <summary>
        /// Caps both the pipe id list in bad-id errors and the connector candidate list in
        /// resolution errors.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Starts unsignaled; it is reset by SetParameters or ResetCompletion and set only in
        /// Execute's finally block, so a waiter is always released, even on failure.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;

        /// <summary>
        /// Both properties read through _uiApp, which is assigned at the top of Execute, so any
        /// helper that uses _doc only works once Execute has started.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// Read by Execute; a null value makes Execute fail with a missing-data error instead of
        /// throwing out of the handler.
        /// </summary>
        public PipeFittingCreationInfo FittingData { get; private set; }
        /// <summary>
        /// An anonymous object whose shape depends on the outcome: success with elementIds, a
        /// dry-run preview, or failure with an error message. A caller should read it only after
        /// the wait handle is signaled.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Store the request and clear the completion signal, so a following WaitForCompletion
        /// blocks until this request's Execute finishes.
        /// </summary>
        public void SetParameters(PipeFittingCreationInfo data)
        {
            FittingData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Maps each supported kind to its exact pipe count; NormalizeKind uses the keys as the
        /// list of valid kinds.
        /// </summary>
        private static readonly Dictionary<string, int> RequiredPipeCounts = new Dictionary<string, int>
        {
            { "elbow", 2 },
            { "transition", 2 },
            { "union", 2 },
            { "tee", 3 },
            { "cross", 4 }
        };

        /// <summary>
        /// Runs the whole request: validate, resolve connectors, then either preview or create. The
        /// outer catch turns every failure into a success = false Result, and the finally block
        /// signals completion.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Tracks whether a transaction was started, so the failure Result names the
            // transaction only when one was opened and rolled back.
            bool txOpened = false;
            try
            {
                var fittingData = FittingData
                    ?? throw new ArgumentNullException(nameof(FittingData), "No pipe fitting data provided");

                // Kind is checked before pipeIds, so an invalid kind is reported even when pipeIds
                // is also missing.
                var kind = NormalizeKind(fittingData.Kind);
                if (fittingData.PipeIds == null)
                {
                    throw new ArgumentException("create_pipe_fitting requires pipeIds.");
                }

                // The indexer cannot miss here, because NormalizeKind has already thrown for any
                // kind that is not a key.
                var expectedPipeCount = RequiredPipeCounts[kind];
                if (fittingData.PipeIds.Count != expectedPipeCount)
                {
                    throw new ArgumentException(
                        $"kind '{kind}' requires exactly {expectedPipeCount} pipeIds ({PipeIdsDescription(kind)}); " +
                        $"got {fittingData.PipeIds.Count}.");
                }

                // Resolve every named pipe and partition its connectors into ALL vs FREE.
                var pipeContexts = fittingData.PipeIds.Select(BuildPipeContext).ToList();

                // Topology resolution check (BEFORE transaction) against the named pipes only.
                Connector[] connectors;
                // Resolution runs before any transaction, so a topology failure never opens or
                // rolls back a transaction. The connector order follows pipeIds order, e.g. for a
                // tee it is main, main, branch.
                List<object> matched;
                switch (kind)
                {
                    case "elbow":
                    case "transition":
                    case "union":
                        var pair = ResolveCoincidentPair(pipeContexts[0], pipeContexts[1]);
                        connectors = new[] { pair.a, pair.b };
                        matched = pair.matched;
                        break;
                    case "tee":
                        var tee = ResolveTeeJunction(pipeContexts[0], pipeContexts[1], pipeContexts[2]);
                        connectors = new[] { tee.main1, tee.main2, tee.branch };
                        matched = tee.matched;
                        break;
                    case "cross":
                        var cross = ResolveCrossJunction(pipeContexts[0], pipeContexts[1], pipeContexts[2], pipeContexts[3]);
                        connectors = new[] { cross.a, cross.b, cross.c, cross.d };
                        matched = cross.matched;
                        break;
                    // Reached only if RequiredPipeCounts gains a kind that has no case here.
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }

                // A dry run returns right after resolution; the finally block still signals
                // completion, and the document is not changed.
                if (fittingData.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        error = (string)null,
                        timing_ms = sw.ElapsedMilliseconds,
                        warnings,
                        preview = new { kind, matched_connectors = matched }
                    };
                    return;
                }

                // The fitting is created and committed in a single transaction, so a failed
                // placement leaves the document as it was.
                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    txOpened = true;
                    try
                    {
                        // The warnings list is shared with the union path, which may add a
                        // substitution note that ends up in Result.
                        var fitting = CreateFitting(kind, connectors, warnings);
                        var commitStatus = transaction.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                $"Transaction '{TransactionName}' did not commit (status {commitStatus}); the fitting was not kept.");
                        }
                        sw.Stop();
                        // elementIds holds the returned element's id, which for a union may be the
                        // substituted fitting.
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { fitting.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            timing_ms = sw.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch (Exception)
                    {
                        // Roll back before rethrowing, so the outer catch records the failure with
                        // txOpened already true.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                        {
                            transaction.RollBack();
                        }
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
                    error = ex.Message,
                    transactionName = txOpened ? TransactionName : null,
                    timing_ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Signaled on every path, including the dry-run return and exceptions, so
                // WaitForCompletion never waits out its timeout because of an error here.
                _resetEvent.Set();
            }
        }

        // --------------------------------------------------------------
        // Validation helpers
        // --------------------------------------------------------------

        private static string NormalizeKind(string kind)
        {
            // Trimming and lower-casing let input such as " Tee " match the "tee" key; null stays
            // null and is rejected below.
            var k = kind?.Trim().ToLowerInvariant();
            if (k == null || !RequiredPipeCounts.ContainsKey(k))
            {
                throw new ArgumentException(
                    $"create_pipe_fitting requires kind to be one of elbow|tee|transition|union|cross (got '{kind}').");
            }
            return k;
        }

        /// <summary>
        /// Used only to explain a wrong pipe count; the tee text states the required main, main,
        /// branch order.
        /// </summary>
        private static string PipeIdsDescription(string kind)
        {
            switch (kind)
            {
                case "tee": return "3 pipeIds: [main, main, branch]";
                case "cross": return "4 pipeIds";
                default: return "2 pipeIds";
            }
        }

        /// <summary>
        /// Turns one id string into a PipeContext. A blank id, a non-integer id or an id that is
        /// not a Pipe throws, and each error lists pipe ids that do exist.
        /// </summary>
        private PipeContext BuildPipeContext(string pipeId)
        {
            if (string.IsNullOrWhiteSpace(pipeId))
            {
                throw new ArgumentException("create_pipe_fitting requires non-empty pipeIds entries. " + CandidatePipeIds());
            }

            // The id must parse as a 32-bit int, so a value such as "12.0" or " abc " fails here,
            // while surrounding spaces are trimmed away first.
            if (!int.TryParse(pipeId.Trim(), out var pipeIdValue))
            {
                throw new ArgumentException($"Pipe id '{pipeId}' is not a valid integer element id. " + CandidatePipeIds());
            }

            // The as-cast yields null for both a missing element and an element of another class,
            // so both end in the same error.
            var pipe = _doc.GetElement(new ElementId(pipeIdValue)) as Pipe;
            if (pipe == null)
            {
                throw new ArgumentException($"No Pipe element found with id '{pipeId}'. " + CandidatePipeIds());
            }

            // A null connector manager gives an empty list, which the resolvers later report as
            // having no free connectors.
            var allConnectors = pipe.ConnectorManager?.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();
            var freeConnectors = allConnectors.Where(c => !c.IsConnected).ToList();
            return new PipeContext
            {
                PipeId = pipeId,
                AllConnectors = allConnectors,
                FreeConnectors = freeConnectors
            };
        }

        /// <summary>
        /// Gives at most MaxCandidates pipe ids in collector order, to help the caller correct a
        /// bad id.
        /// </summary>
        private string CandidatePipeIds()
        {
            var ids = new FilteredElementCollector(_doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Select(p => p.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();
            return ids.Count > 0
                ? $"Available Pipe element ids (first {ids.Count}): {string.Join(", ", ids)}"
                : "No Pipe elements exist in the document.";
        }

        /// <summary>
        /// Find a coincident free-connector pair between pipeA and pipeB - same Domain AND
        /// coincident Origins. Two free connectors with different Domains are never a valid
        /// pair.
        /// </summary>
        private (Connector a, Connector b, List<object> matched) ResolveCoincidentPair(PipeContext pipeA, PipeContext pipeB)
        {
            if (int.Parse(pipeA.PipeId.Trim()) == int.Parse(pipeB.PipeId.Trim()))
            {
                throw new ArgumentException($"Pipe ids '{pipeA.PipeId}' and '{pipeB.PipeId}' refer to the same Pipe element; two different pipes are required.");
            }
            // Each pipe is checked for free connectors first, so the error names the pipe that
            // blocks the fitting.
            if (pipeA.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipeA.PipeId}' has no free (unconnected) connectors to attach a fitting to.");
            }
            if (pipeB.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipeB.PipeId}' has no free (unconnected) connectors to attach a fitting to.");
            }

            Connector bestA = null;
            Connector bestB = null;
            // Exhaustive search over every free pair, keeping the closest same-Domain pair. The
            // strict < below keeps the first pair found when two pairs tie.
            var bestDistance = double.MaxValue;

            // Example: A has a free end at (0,0,0) and B has free ends at (0,0,0) and (10,0,0) ft;
            // the distances 0 and 10 keep the first pair, and 0 is within tolerance.
            foreach (var cxA in pipeA.FreeConnectors)
            {
                foreach (var cxB in pipeB.FreeConnectors)
                {
                    if (cxA.Domain != cxB.Domain)
                    {
                        continue;
                    }
                    var dist = cxA.Origin.DistanceTo(cxB.Origin);
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestA = cxA;
                        bestB = cxB;
                    }
                }
            }

            // Fails when no same-Domain pair exists at all, or when the closest one is farther
            // apart than the tolerance. For example, a 0.01 ft gap is reported as 3.048 mm against
            // a tolerance printed as 0.000305 mm.
            if (bestA == null || bestDistance > CoincidenceToleranceFeet)
            {
                // Candidates are listed for pipe A first, then pipe B, and cut to MaxCandidates,
                // so pipe B's ends can be left out when pipe A has many.
                var candidates = pipeA.FreeConnectors.Select(c => (object)DescribeConnector(pipeA, c))
                    .Concat(pipeB.FreeConnectors.Select(c => (object)DescribeConnector(pipeB, c)));
                var detail = bestA == null
                    ? "no same-Domain free connector pair exists between the two pipes"
                    : $"the closest free connector pair is {bestDistance * FeetToMm:F3}mm apart " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a coincident connector pair between pipe '{pipeA.PipeId}' and " +
                    $"pipe '{pipeB.PipeId}' ({detail}). Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            // These descriptions become the dry-run preview; their order matches the connectors
            // returned for creation.
            var matched = new List<object>
            {
                DescribeConnector(pipeA, bestA),
                DescribeConnector(pipeB, bestB)
            };
            return (bestA, bestB, matched);
        }

        /// <summary>
        /// Find a coincident tee junction across two main pipes and one branch pipe -
        /// every pair among the three connectors must be coincident and share a Domain.
        /// </summary>
        private (Connector main1, Connector main2, Connector branch, List<object> matched) ResolveTeeJunction(
            PipeContext pipeMain1,
            PipeContext pipeMain2,
            PipeContext pipeBranch)
        {
            if (pipeMain1.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipeMain1.PipeId}' (main) has no free (unconnected) connectors to attach a tee to.");
            }
            if (pipeMain2.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipeMain2.PipeId}' (main) has no free (unconnected) connectors to attach a tee to.");
            }
            if (pipeBranch.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipeBranch.PipeId}' (branch) has no free (unconnected) connectors to attach a tee to.");
            }

            Connector bestA = null;
            Connector bestB = null;
            Connector bestC = null;
            // The score of a triple is its largest pairwise distance, so all three origins must
            // lie within tolerance of each other, not just of one connector.
            var bestWorst = double.MaxValue;

            foreach (var cxA in pipeMain1.FreeConnectors)
            {
                foreach (var cxB in pipeMain2.FreeConnectors)
                {
                    if (cxA.Domain != cxB.Domain)
                    {
                        continue;
                    }
                    foreach (var cxC in pipeBranch.FreeConnectors)
                    {
                        // The branch is compared only with the first main's Domain, which is
                        // enough because the two mains have already been checked to be equal.
                        if (cxC.Domain != cxA.Domain)
                        {
                            continue;
                        }
                        var d12 = cxA.Origin.DistanceTo(cxB.Origin);
                        var d13 = cxA.Origin.DistanceTo(cxC.Origin);
                        var d23 = cxB.Origin.DistanceTo(cxC.Origin);
                        // Example: origins at 0, 0 and 0.001 ft along one axis give a worst
                        // distance of 0.001, which exceeds the tolerance and fails.
                        var worst = Math.Max(d12, Math.Max(d13, d23));
                        if (worst < bestWorst)
                        {
                            bestWorst = worst;
                            bestA = cxA; bestB = cxB; bestC = cxC;
                        }
                    }
                }
            }

            // The same failure rule as the pair case, applied to the worst of the three pairwise
            // distances of the best triple.
            if (bestA == null || bestWorst > CoincidenceToleranceFeet)
            {
                var candidates = pipeMain1.FreeConnectors.Select(c => (object)DescribeConnector(pipeMain1, c))
                    .Concat(pipeMain2.FreeConnectors.Select(c => (object)DescribeConnector(pipeMain2, c)))
                    .Concat(pipeBranch.FreeConnectors.Select(c => (object)DescribeConnector(pipeBranch, c)));
                var detail = bestA == null
                    ? "no same-Domain free connector triple exists across the three pipes"
                    : $"the closest free connector triple spans {bestWorst * FeetToMm:F3}mm " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a coincident tee junction across pipes '{pipeMain1.PipeId}' (main), " +
                    $"'{pipeMain2.PipeId}' (main), '{pipeBranch.PipeId}' (branch) ({detail}). " +
                    $"Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            // The order main1, main2, branch is kept because NewTeeFitting receives the connectors
            // in this order.
            var matched = new List<object>
            {
                DescribeConnector(pipeMain1, bestA),
                DescribeConnector(pipeMain2, bestB),
                DescribeConnector(pipeBranch, bestC)
            };
            return (bestA, bestB, bestC, matched);
        }

        /// <summary>
        /// Find a coincident cross junction across exactly four pipes - every pair among the
        /// four connectors must be coincident and share a Domain.
        /// </summary>
        private (Connector a, Connector b, Connector c, Connector d, List<object> matched) ResolveCrossJunction(
            PipeContext pipe1,
            PipeContext pipe2,
            PipeContext pipe3,
            PipeContext pipe4)
        {
            if (pipe1.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipe1.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            }
            if (pipe2.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipe2.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            }
            if (pipe3.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipe3.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            }
            if (pipe4.FreeConnectors.Count == 0)
            {
                throw new InvalidOperationException($"Pipe '{pipe4.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            }

            Connector bestA = null;
            Connector bestB = null;
            Connector bestC = null;
            Connector bestD = null;
            // As with the tee, a quadruple is scored by the largest of its six pairwise distances.
            // The search visits every combination, so the cost is the product of the four
            // free-connector counts.
            var bestWorst = double.MaxValue;

            foreach (var cxA in pipe1.FreeConnectors)
            {
                foreach (var cxB in pipe2.FreeConnectors)
                {
                    if (cxB.Domain != cxA.Domain)
                    {
                        continue;
                    }
                    foreach (var cxC in pipe3.FreeConnectors)
                    {
                        if (cxC.Domain != cxA.Domain)
                        {
                            continue;
                        }
                        foreach (var cxD in pipe4.FreeConnectors)
                        {
                            // Every connector is compared with cxA's Domain, which by transitivity
                            // makes all four equal.
                            if (cxD.Domain != cxA.Domain)
                            {
                                continue;
                            }
                            var d12 = cxA.Origin.DistanceTo(cxB.Origin);
                            var d13 = cxA.Origin.DistanceTo(cxC.Origin);
                            var d14 = cxA.Origin.DistanceTo(cxD.Origin);
                            var d23 = cxB.Origin.DistanceTo(cxC.Origin);
                            var d24 = cxB.Origin.DistanceTo(cxD.Origin);
                            var d34 = cxC.Origin.DistanceTo(cxD.Origin);
                            var worst = Math.Max(d12, Math.Max(d13, Math.Max(d14, Math.Max(d23, Math.Max(d24, d34)))));
                            if (worst < bestWorst)
                            {
                                bestWorst = worst;
                                bestA = cxA; bestB = cxB; bestC = cxC; bestD = cxD;
                            }
                        }
                    }
                }
            }

            // Fails when no same-Domain quadruple exists or when the best one spans more than the
            // tolerance; candidates from pipes 1 to 4 are concatenated in order and then capped.
            if (bestA == null || bestWorst > CoincidenceToleranceFeet)
            {
                var candidates = pipe1.FreeConnectors.Select(c => (object)DescribeConnector(pipe1, c))
                    .Concat(pipe2.FreeConnectors.Select(c => (object)DescribeConnector(pipe2, c)))
                    .Concat(pipe3.FreeConnectors.Select(c => (object)DescribeConnector(pipe3, c)))
                    .Concat(pipe4.FreeConnectors.Select(c => (object)DescribeConnector(pipe4, c)));
                var detail = bestA == null
                    ? "no same-Domain free connector quadruple exists across the four pipes"
                    : $"the closest free connector quadruple spans {bestWorst * FeetToMm:F3}mm " +
                      $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
                throw new InvalidOperationException(
                    $"Could not resolve a coincident cross junction across pipes '{pipe1.PipeId}', " +
                    $"'{pipe2.PipeId}', '{pipe3.PipeId}', '{pipe4.PipeId}' ({detail}). " +
                    $"Candidates considered (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(BoundCandidates(candidates)));
            }

            var matched = new List<object>
            {
                DescribeConnector(pipe1, bestA),
                DescribeConnector(pipe2, bestB),
                DescribeConnector(pipe3, bestC),
                DescribeConnector(pipe4, bestD)
            };
            return (bestA, bestB, bestC, bestD, matched);
        }

        // --------------------------------------------------------------
        // Creation helper
        // --------------------------------------------------------------

        /// <summary>
        /// Places the fitting for the given kind. Elbow and union have their own handling; for
        /// transition, tee and cross an exception or a null result from Revit is turned into a
        /// routing preference error.
        /// </summary>
        private Element CreateFitting(string kind, Connector[] conns, List<string> warnings)
        {
            // Elbow and union are sent to their own helpers before the try below, so their errors
            // are not wrapped a second time here.
            if (kind == "elbow")
            {
                return CreateElbowFitting(conns[0], conns[1]);
            }
            if (kind == "union")
            {
                return CreateUnionFitting(conns[0], conns[1], warnings);
            }

            FamilyInstance fitting;
            try
            {
                // For transition, tee and cross, any exception from Revit is rethrown as a routing
                // preference message that keeps the original text but not the original exception
                // type.
                switch (kind)
                {
                    case "transition": fitting = _doc.Create.NewTransitionFitting(conns[0], conns[1]); break;
                    case "tee": fitting = _doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]); break;
                    case "cross": fitting = _doc.Create.NewCrossFitting(conns[0], conns[1], conns[2], conns[3]); break;
                    default: throw new ArgumentException($"Unsupported kind '{kind}'.");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage(kind, ex.Message));
            }
            // A null result without an exception is reported with the same routing preference
            // text, minus the underlying error.
            if (fitting == null)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage(kind));
            }
            return fitting;
        }

        /// <summary>
        /// Places an elbow. When Revit throws, the error names the computed angle between the
        /// two connectors; a null result is reported as a routing preference error.
        /// </summary>
        private FamilyInstance CreateElbowFitting(Connector first, Connector second)
        {
            FamilyInstance elbow;
            try
            {
                elbow = _doc.Create.NewElbowFitting(first, second);
            }
            catch (Exception ex)
            {
                // The angle is computed only after a failure, to add context to the message; a
                // null angle is reported as not computable rather than hidden.
                var angle = TryComputeConnectorAngleDeg(first, second);
                var angleText = angle.HasValue
                    ? $"the connector angle is ~{angle.Value:F1} degrees"
                    : "the connector angle could not be computed";
                throw new InvalidOperationException(
                    "NewElbowFitting failed (" + angleText +
                    "; Revit's elbow fitting requires roughly " +
                    $"{ElbowMinAngleDeg:F0}-{ElbowMaxAngleDeg:F0} degrees between connectors, outside which " +
                    "it throws - docs/35 §4 item 3). Underlying Revit error: " + ex.Message);
            }

            // Unlike a thrown error, a null elbow is reported as a routing preference problem.
            if (elbow == null)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage("elbow"));
            }
            return elbow;
        }

        /// <summary>
        /// Places a union. An exception is reported as a routing preference error. When
        /// NewUnionFitting returns null, the fitting Revit connected to the source connectors
        /// instead is looked up, reported as a warning and returned.
        /// </summary>
        private Element CreateUnionFitting(Connector first, Connector second, List<string> warnings)
        {
            FamilyInstance unionFitting;
            try
            {
                unionFitting = _doc.Create.NewUnionFitting(first, second);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage("union", ex.Message));
            }

            if (unionFitting != null)
            {
                return unionFitting;
            }

            // Null result: look for the fitting now attached to the source connectors.
            var substituted = FindSubstitutedFittingOwner(first, second);
            if (substituted == null)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage("union"));
            }
            // The warning goes into the caller's list, so a success Result shows that elementIds
            // holds the substituted fitting, not a union.
            warnings.Add(
                $"NewUnionFitting returned null on success: Revit substituted a different fitting " +
                $"(elementId {substituted.Id.GetValue()}, type '{DescribeElementType(substituted)}') instead of " +
                $"a plain union (docs/35 §4 item 3). elementIds reflects the substituted fitting.");
            return substituted;
        }

        /// <summary>
        /// Returns the owner of the first End or Curve connector referenced by either connected
        /// source connector, skipping the source connector's own element and MEP systems.
        /// Null when no such owner exists.
        /// </summary>
        private static Element FindSubstitutedFittingOwner(Connector first, Connector second)
        {
            // The first connector is checked before the second, and the first qualifying reference
            // wins, so at most one owner is returned.
            foreach (var connector in new[] { first, second })
            {
                if (!connector.IsConnected)
                {
                    continue;
                }
                foreach (Connector reference in connector.AllRefs)
                {
                    // Skipping the connector's own pipe and any MEP system leaves only other
                    // physical elements, such as a fitting connected at this end.
                    if (reference?.Owner == null || reference.Owner.Id == connector.Owner.Id
                        || reference.Owner is MEPSystem)
                    {
                        continue;
                    }
                    // The flag is true only for End and Curve connectors; references of any other
                    // connector type are passed over.
                    var isCollectorName = reference.ConnectorType == ConnectorType.End
                        || reference.ConnectorType == ConnectorType.Curve;
                    if (!isCollectorName)
                    {
                        continue;
                    }
                    return reference.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// For a family instance this gives "Family: Type"; otherwise it falls back to the element
        /// name, and then to its .NET class name.
        /// </summary>
        private static string DescribeElementType(Element element)
        {
            return element is FamilyInstance fi && fi.Symbol != null
                ? $"{fi.Symbol.Family?.Name}: {fi.Symbol.Name}"
                : element.Name ?? element.GetType().Name;
        }

        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            var method = FittingMethodName(kind);
            // The underlying Revit error is appended only when one was caught; null results
            // produce the message without it.
            var inner = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return $"doc.Create.{method} could not create a {kind} fitting - this call SELECTS the fitting family from the pipe type's " +
                   "RoutingPreferenceManager rather than being independent of routing preferences (docs/35 §4 item 3); " +
                   $"the most likely cause is that no {kind} fitting family is loaded in the pipe type's routing preferences " +
                   "(a missing part surfaces with PartNotFoundInRoutingPreferences text). Load/enable a " +
                   $"{kind} entry in Routing Preferences for this pipe type (or use a pipe type that has one) and retry." + inner;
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
                // Only reached for a kind outside the five cases; it builds the name from the kind
                // text, e.g. "foo" gives "NewfooFitting".
                default: return "New" + kind + "Fitting";
            }
        }

        /// <summary>
        /// Angle in degrees between the two connectors' CoordinateSystem.BasisZ directions.
        /// Returns null when either connector has no usable coordinate system.
        /// </summary>
        private static double? TryComputeConnectorAngleDeg(Connector a, Connector b)
        {
            try
            {
                var dirA = a.CoordinateSystem?.BasisZ;
                var dirB = b.CoordinateSystem?.BasisZ;
                if (dirA == null || dirB == null)
                {
                    return null;
                }
                // AngleTo gives radians from 0 to pi, so the result ranges from 0 to 180; for
                // example, perpendicular directions give pi/2, or 90 degrees.
                return dirA.AngleTo(dirB) * 180.0 / Math.PI;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the JSON shape used in both previews and error candidates; coordinates are
        /// converted to mm, e.g. an X of 1 ft becomes 304.8.
        /// </summary>
        private static object DescribeConnector(PipeContext ctx, Connector c)
        {
            return new
            {
                pipeId = ctx.PipeId,
                connectorIndex = ctx.AllConnectors.IndexOf(c),
                coordinate = new { x = c.Origin.X * FeetToMm, y = c.Origin.Y * FeetToMm, z = c.Origin.Z * FeetToMm },
                profileType = c.Shape.ToString(),
                size = DescribeSize(c)
            };
        }

        private static object DescribeSize(Connector c)
        {
            try
            {
                // Round => diameter; Rectangular/Oval => width x height.
                if (c.Shape == ConnectorProfileType.Round)
                {
                    // The radius is doubled into a diameter and converted, e.g. a 0.25 ft radius
                    // gives 152.4 mm.
                    return new { diameter = c.Radius * 2.0 * FeetToMm };
                }
                if (c.Shape == ConnectorProfileType.Rectangular || c.Shape == ConnectorProfileType.Oval)
                {
                    return new { width = c.Width * FeetToMm, height = c.Height * FeetToMm };
                }
            }
            catch (Exception)
            {
                // no size to report
            }
            // Other profile shapes, or a size property that throws, give an empty object, so
            // describing a connector never fails because of its size.
            return new { };
        }

        /// <summary>
        /// Takes the first MaxCandidates items in concatenation order, so earlier pipes' connectors
        /// take precedence over later ones.
        /// </summary>
        private static List<object> BoundCandidates(IEnumerable<object> candidates) =>
            candidates.Take(MaxCandidates).ToList();

        // --------------------------------------------------------------
        // IWaitableExternalEventHandler / IExternalEventHandler
        // --------------------------------------------------------------

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);

        /// <summary>
        /// The name Revit uses for this external event handler.
        /// </summary>
        public string GetName() => "Create Pipe Fitting";

        /// <summary>
        /// Built once per named pipe by BuildPipeContext. AllConnectors keeps the full order for
        /// connector indexes, and FreeConnectors is the unconnected subset that the resolvers
        /// search.
        /// </summary>
        private class PipeContext
        {
            public string PipeId;
            public List<Connector> AllConnectors;
            public List<Connector> FreeConnectors;
        }
    }
}
