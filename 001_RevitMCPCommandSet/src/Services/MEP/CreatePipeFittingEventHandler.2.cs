/*
 * Creates one pipe fitting (elbow, transition, union, tee or cross) in the active Revit document
 * from a request that names the kind and the pipe element ids. SetParameters stores the request
 * and clears the completion signal. Revit later calls Execute on its API thread, which checks the
 * kind and the pipe count and reads every pipe's connectors. It then searches for coincident free
 * connectors and either returns a plan (dry run) or opens a transaction and calls the matching
 * creation API. Each outcome is written to Result as an anonymous object, and the signal is set in
 * a finally block so that WaitForCompletion wakes up.
 */
using System;
using System.Collections.Concurrent;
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
    /// MEP-only fitting creation:
    ///   - elbow   : NewElbowFitting(Connector, Connector)
    ///   - transition : NewTransitionFitting(Connector, Connector)   (different sizes/shapes)
    ///   - union   : NewUnionFitting(Connector, Connector)
    ///   - tee     : NewTeeFitting(Connector, Connector, Connector)  (2 mains + 1 branch)
    ///   - cross   : NewCrossFitting(Connector x4)
    /// Each listed pipe's free connectors are read at request processing time and
    /// cross-checked for coincidence. Connector ORDER is load-bearing for tee/cross:
    /// tee = [main1, main2, branch]; cross = [pipe1, pipe2, pipe3, pipe4].
    /// Failures degrade into structured results; nothing throws to the caller.
    /// </summary>
     public class CreatePipeFittingEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Single transaction name; failure results report it only when a transaction was actually
        /// opened.
        /// </summary>
        private const string TransactionName = "MCP:create_pipe_fitting";
        /// <summary>
        /// Revit stores lengths in feet, so multiplying by 304.8 gives millimetres for reported
        /// values only, e.g. 0.5 ft becomes 152.4 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>Maximum distance (in feet) at which free connectors count as coincident.</summary>
        private const double CoincidenceToleranceFeet = 1e-06;
        /// <summary>NewElbowFitting throws for connector angles outside roughly 2-95 degrees (docs/35 §4 item 3).</summary>
        private const double ElbowMinAngleDeg = 2.0;
        /// <summary>
        /// Both elbow bounds appear only in the failure message text; no angle is checked before
        /// NewElbowFitting is called.
        /// </summary>
        private const double ElbowMaxAngleDeg = 95.0;
        /// <summary>Bounds the per-pipe candidate sweep and error payloads on large models.</summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Exact pipe-id count per kind, and also the list of kinds that NormalizeKind accepts, so
        /// a new kind needs matching cases in Execute, CreateFitting and FittingMethodName.
        /// </summary>
        private static readonly Dictionary<string, int> RequiredPipeCounts = new Dictionary<string, int>
        {
            { "elbow", 2 },
            { "transition", 2 },
            { "union", 2 },
            { "tee", 3 },
            { "cross", 4 }
        };

        /// <summary>Per-pipe snapshot taken at request processing time.</summary>
        private class PipeContext
        {
            /// <summary>
            /// The id string as supplied (not trimmed); it is echoed in error messages and
            /// association records.
            /// </summary>
            public string PipeId;
            /// <summary>
            /// Every connector in ConnectorManager order; connectorIndex in the association records
            /// is a position in this list.
            /// </summary>
            public List<Connector> AllConnectors;
            /// <summary>
            /// Only these connectors take part in the coincidence search; connectors that are
            /// already connected are never offered to a fitting.
            /// </summary>
            public List<Connector> FreeConnectors; // !IsConnected
        }

        // Thread synchronization
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned at the start of each Execute; the two properties below read through it, so they
        /// are valid only once Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Clears the signal so that the next WaitForCompletion blocks until a new Execute has
        /// finished.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// The request read by Execute; if it is null, Execute produces a failure result instead of
        /// throwing.
        /// </summary>
        public PipeFittingCreationInfo FittingData { get; private set; }
        /// <summary>
        /// Holds one of three shapes: a dry-run plan, a success with elementIds, or a failure with
        /// error. Read it only after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Call this before raising the external event; resetting here means a wait cannot return
        /// on the signal left by the previous Execute.
        /// </summary>
        public void SetParameters(PipeFittingCreationInfo data)
        {
            FittingData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Every path assigns Result and then sets the signal. Validation, resolution and creation
        /// errors all become a failure result with success=false rather than escaping to Revit.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            // The timing covers validation, connector resolution and creation, and is reported as
            // processingTimeMs in every result shape.
            Stopwatch stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Stays false for validation and resolution failures, so those results report
            // transactionName as null.
            bool transactionStarted = false;

            try
            {
                if (FittingData == null)
                    throw new ArgumentNullException(nameof(FittingData), "No pipe fitting data provided");

                // Throws for unknown kinds, so the RequiredPipeCounts lookup below cannot miss.
                string kind = NormalizeKind(FittingData.Kind);

                // A null list is rejected on its own because the Count check below would otherwise
                // fail with a null reference.
                if (FittingData.PipeIds == null)
                    throw new ArgumentException("create_pipe_fitting requires pipeIds.");

                int required = RequiredPipeCounts[kind];
                // For example, a tee with two ids fails with "kind 'tee' requires exactly 3
                // pipeIds (3 pipeIds: [main, main, branch]); got 2."
                if (FittingData.PipeIds.Count != required)
                    throw new ArgumentException(
                        $"kind '{kind}' requires exactly {required} pipeIds ({PipeIdsDescription(kind)}); got {FittingData.PipeIds.Count}.");

                // Every listed pipe contributes its free connectors, read at request
                // processing time — cheap (no transaction) and yields actionable
                // candidates in not-found errors.
                List<PipeContext> ctxs = FittingData.PipeIds.Select(BuildPipeContext).ToList();

                // The order of this array is passed unchanged to the creation call, so for tee and
                // cross the pipe order in the request decides which connector plays which role.
                Connector[] connectors;
                // One description per chosen connector, in the same order as connectors; it is
                // returned only in the dry-run plan.
                var associations = new List<object>();
                switch (kind)
                {
                    // The three two-pipe kinds share the same pair search and differ only in the
                    // creation call.
                    case "elbow":
                    case "transition":
                    case "union":
                    {
                        (Connector c1, Connector c2, List<object> assocs) =
                            ResolveCoincidentPair(ctxs[0], ctxs[1]);
                        connectors = new[] { c1, c2 };
                        associations = assocs;
                        break;
                    }
                    case "tee":
                    {
                        (Connector main1, Connector main2, Connector branch, List<object> assocs) =
                            ResolveTeeJunction(ctxs[0], ctxs[1], ctxs[2]);
                        connectors = new[] { main1, main2, branch };
                        associations = assocs;
                        break;
                    }
                    case "cross":
                    {
                        (Connector p1, Connector p2, Connector p3, Connector p4, List<object> assocs) =
                            ResolveCrossJunction(ctxs[0], ctxs[1], ctxs[2], ctxs[3]);
                        connectors = new[] { p1, p2, p3, p4 };
                        associations = assocs;
                        break;
                    }
                    // Kept in step with RequiredPipeCounts; NormalizeKind already rejects any
                    // other value.
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }

                // A dry run stops after the connectors are resolved: no transaction is opened and
                // the document is not changed, yet the finally block still sets the signal.
                if (FittingData.DryRun)
                {
                    stopwatch.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        error = (string)null,
                        processingTimeMs = stopwatch.ElapsedMilliseconds,
                        warnings,
                        plan = new
                        {
                            kind,
                            associations
                        }
                    };
                    return;
                }

                // Disposing the transaction ends it; the inner catch rolls back first if an
                // exception leaves it open.
                using (Transaction transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionStarted = true;
                    try
                    {
                        // Throws InvalidOperationException with a routing-preference or angle
                        // message when the API fails or returns null; union may instead return a
                        // substituted fitting and add a warning.
                        Element createdFitting = CreateFitting(kind, connectors, warnings);

                        // Commit can return a status other than Committed without throwing. This
                        // is turned into an error so that success is reported only for a committed
                        // fitting.
                        TransactionStatus commitStatus = transaction.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                $"The {kind} fitting could not be committed (transaction status: {commitStatus}); no fitting was created.");
                        stopwatch.Stop();

                        // One request → one created fitting → one element id.
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { createdFitting.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            processingTimeMs = stopwatch.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch (Exception)
                    {
                        // A rollback is attempted only while the transaction is still open; after
                        // Commit has run, the status is no longer Started.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        // Rethrown so the outer catch builds the single failure result shape.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // The failure result keeps any warnings gathered before the exception and uses the
                // exception message as error.
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    transactionName = transactionStarted ? TransactionName : null,
                    processingTimeMs = stopwatch.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on the dry-run return as well as on success and failure, so a waiter is
                // always released once Execute ends.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lower-cases the kind, e.g. " Tee " becomes "tee". A null or unknown kind
        /// throws, and a null kind shows as got ''.
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            string k = kind?.Trim().ToLowerInvariant();
            if (k == null || !RequiredPipeCounts.ContainsKey(k))
                throw new ArgumentException(
                    $"create_pipe_fitting requires kind to be one of elbow|tee|transition|union|cross (got '{kind}').");
            return k;
        }

        /// <summary>
        /// Text embedded in the pipe-count error; transition, union and elbow all fall to the
        /// default.
        /// </summary>
        private static string PipeIdsDescription(string kind)
        {
            switch (kind)
            {
                case "tee":
                    return "3 pipeIds: [main, main, branch]";
                case "cross":
                    return "4 pipeIds";
                default:
                    return "2 pipeIds";
            }
        }

        /// <summary>
        /// Each validation failure appends the bounded list of pipe ids that exist, so the caller
        /// gets ids it can retry with.
        /// </summary>
        private PipeContext BuildPipeContext(string pipeId)
        {
            if (string.IsNullOrWhiteSpace(pipeId))
                throw new ArgumentException("create_pipe_fitting requires non-empty pipeIds entries. " +
                    CandidatePipeIds());

            // Only text that parses as a 32-bit integer after trimming is accepted; it is then
            // widened to long for ElementId.
            if (!int.TryParse(pipeId.Trim(), out int idValue))
                throw new ArgumentException($"Pipe id '{pipeId}' is not a valid integer element id. " +
                    CandidatePipeIds());

            Element element = _doc.GetElement(new ElementId((long)idValue));
            // A missing id and an element of another class give the same message.
            if (!(element is Pipe pipe))
                throw new ArgumentException($"No Pipe element found with id '{pipeId}'. " +
                    CandidatePipeIds());

            // A null ConnectorManager or Connectors collection gives an empty list, which later
            // surfaces as a "no free connectors" error.
            var allConnectors = pipe.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                ?? new List<Connector>();
            var freeConnectors = allConnectors.Where(c => !c.IsConnected).ToList();

            return new PipeContext
            {
                PipeId = pipeId,
                AllConnectors = allConnectors,
                FreeConnectors = freeConnectors
            };
        }

        /// <summary>Bounded candidate list: which pipes exist in the document.</summary>
        private string CandidatePipeIds()
        {
            // Takes pipes in collector order and stops at MaxCandidates (20), so the message stays
            // short on large models.
            List<string> candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(Pipe))
                .Cast<Pipe>()
                .Select(p => p.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            return candidates.Count > 0
                ? $"Available Pipe element ids (first {candidates.Count}): {string.Join(", ", candidates)}"
                : "No Pipe elements exist in the document.";
        }

        /// <summary>Closest same-Domain free-connector pair between two pipes; throws with the
        /// measured geometry / bounded candidates when no pair is coincident. The
        /// associations entries pair pipeId with the connector's zero-based position
        /// in that pipe's full connector list.</summary>
        private (Connector, Connector, List<object>) ResolveCoincidentPair(
            PipeContext pipeA, PipeContext pipeB)
        {
            // Checked up front so the search below always has something to iterate; an empty side
            // would otherwise be reported as a domain mismatch.
            if (pipeA.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipeA.PipeId}' has no free (unconnected) connectors to attach a fitting to.");
            if (pipeB.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipeB.PipeId}' has no free (unconnected) connectors to attach a fitting to.");

            // Exhaustive search over every free pair; two pipes with two free ends each give four
            // distances. The strict less-than keeps the first pair found on a tie.
            Connector bestA = null;
            Connector bestB = null;
            double bestDistance = double.MaxValue;
            foreach (Connector ca in pipeA.FreeConnectors)
            {
                foreach (Connector cb in pipeB.FreeConnectors)
                {
                    // Connectors in different domains never pair; if no pair matches, bestA stays
                    // null and the reason below says so.
                    if (ca.Domain != cb.Domain) continue;
                    double distance = ca.Origin.DistanceTo(cb.Origin);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestA = ca;
                        bestB = cb;
                    }
                }
            }

            // The tolerance of 1e-6 ft is about 0.0003 mm, so the ends must effectively share an
            // origin. Ends 1 mm apart (about 0.00328 ft) fail and are reported as "1.000mm apart".
            if (bestA != null && bestDistance <= CoincidenceToleranceFeet)
            {
                var assocs = new List<object>
                {
                    DescribeConnector(pipeA, bestA),
                    DescribeConnector(pipeB, bestB)
                };
                return (bestA, bestB, assocs);
            }

            // Lists pipe A's free connectors first and then pipe B's, cut to 20 in total, so B's
            // connectors can be left out when A has many.
            List<object> candidates = BoundCandidates(
                pipeA.FreeConnectors.Select(c => DescribeConnector(pipeA, c) as object)
                    .Concat(pipeB.FreeConnectors.Select(c => DescribeConnector(pipeB, c) as object)));
            // The reason tells a domain mismatch (nothing compared) apart from the nearest pair
            // being too far apart.
            string reason = bestA == null
                ? "no same-Domain free connector pair exists between the two pipes"
                : $"the closest free connector pair is {bestDistance * FeetToMm:F3}mm apart " +
                  $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
            throw new InvalidOperationException(
                $"Could not resolve a coincident connector pair between pipe '{pipeA.PipeId}' and " +
                $"pipe '{pipeB.PipeId}' ({reason}). Candidates considered (bounded to {MaxCandidates}): " +
                JsonConvert.SerializeObject(candidates));
        }

        /// <summary>Tee wiring: NewTeeFitting(mainConn1, mainConn2, branchConn) —
        /// mainConn1/mainConn2 are the free connectors on the two main pipes and
        /// branchConn is the free connector on the branch pipe. Selects the
        /// same-Domain combination minimising the max pairwise origin distance.</summary>
        private (Connector, Connector, Connector, List<object>) ResolveTeeJunction(
            PipeContext pipeMain1, PipeContext pipeMain2, PipeContext pipeBranch)
        {
            if (pipeMain1.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipeMain1.PipeId}' (main) has no free (unconnected) connectors to attach a tee to.");
            if (pipeMain2.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipeMain2.PipeId}' (main) has no free (unconnected) connectors to attach a tee to.");
            if (pipeBranch.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipeBranch.PipeId}' (branch) has no free (unconnected) connectors to attach a tee to.");

            // The search only finds the tightest triple; the main and branch roles come purely
            // from the request order.
            Connector bestMain1 = null, bestMain2 = null, bestBranch = null;
            double bestSpread = double.MaxValue;
            foreach (Connector c1 in pipeMain1.FreeConnectors)
            {
                foreach (Connector c2 in pipeMain2.FreeConnectors)
                {
                    if (c1.Domain != c2.Domain) continue;
                    foreach (Connector c3 in pipeBranch.FreeConnectors)
                    {
                        // Comparing with c1 is enough, because c2 was already required to match
                        // c1, so all three share one domain.
                        if (c3.Domain != c1.Domain) continue;

                        double d12 = c1.Origin.DistanceTo(c2.Origin);
                        double d13 = c1.Origin.DistanceTo(c3.Origin);
                        double d23 = c2.Origin.DistanceTo(c3.Origin);
                        // The spread is the largest of the three pairwise distances. With
                        // distances 0, 0 and 0.5 ft the spread is 0.5 ft, so one far connector
                        // rejects the whole triple.
                        double spread = Math.Max(d12, Math.Max(d13, d23));
                        if (spread < bestSpread)
                        {
                            bestSpread = spread;
                            bestMain1 = c1; bestMain2 = c2; bestBranch = c3;
                        }
                    }
                }
            }

            // Same tolerance as for pairs: every pairwise distance in the chosen triple is at most
            // 1e-6 ft.
            if (bestMain1 != null && bestSpread <= CoincidenceToleranceFeet)
            {
                var assocs = new List<object>
                {
                    DescribeConnector(pipeMain1, bestMain1),
                    DescribeConnector(pipeMain2, bestMain2),
                    DescribeConnector(pipeBranch, bestBranch)
                };
                return (bestMain1, bestMain2, bestBranch, assocs);
            }

            // Free connectors of main1, main2 and the branch, in that order, bounded to 20
            // overall.
            List<object> candidates = BoundCandidates(
                pipeMain1.FreeConnectors.Select(c => DescribeConnector(pipeMain1, c) as object)
                    .Concat(pipeMain2.FreeConnectors.Select(c => DescribeConnector(pipeMain2, c) as object))
                    .Concat(pipeBranch.FreeConnectors.Select(c => DescribeConnector(pipeBranch, c) as object)));
            string reason = bestMain1 == null
                ? "no same-Domain free connector triple exists across the three pipes"
                : $"the closest free connector triple spans {bestSpread * FeetToMm:F3}mm " +
                  $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
            throw new InvalidOperationException(
                $"Could not resolve a coincident tee junction across pipes '{pipeMain1.PipeId}' (main), " +
                $"'{pipeMain2.PipeId}' (main), '{pipeBranch.PipeId}' (branch) ({reason}). " +
                $"Candidates considered (bounded to {MaxCandidates}): " +
                JsonConvert.SerializeObject(candidates));
        }

        /// <summary>Cross wiring: the four listed pipes map to NewCrossFitting's connectors
        /// in the order given. Selects the same-Domain combination minimising the max
        /// pairwise origin distance.</summary>
        private (Connector, Connector, Connector, Connector, List<object>) ResolveCrossJunction(
            PipeContext pipe1, PipeContext pipe2, PipeContext pipe3, PipeContext pipe4)
        {
            if (pipe1.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipe1.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            if (pipe2.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipe2.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            if (pipe3.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipe3.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");
            if (pipe4.FreeConnectors.Count == 0)
                throw new InvalidOperationException(
                    $"Pipe '{pipe4.PipeId}' has no free (unconnected) connectors to attach a cross fitting to.");

            Connector bestP1 = null, bestP2 = null, bestP3 = null, bestP4 = null;
            double bestSpread = double.MaxValue;
            // Four nested loops; with two free connectors per pipe that is 16 combinations, and
            // domain mismatches are skipped at each level.
            foreach (Connector q1 in pipe1.FreeConnectors)
            {
                foreach (Connector q2 in pipe2.FreeConnectors)
                {
                    if (q2.Domain != q1.Domain) continue;
                    foreach (Connector q3 in pipe3.FreeConnectors)
                    {
                        if (q3.Domain != q1.Domain) continue;
                        foreach (Connector q4 in pipe4.FreeConnectors)
                        {
                            // Every connector is checked against q1, so a surviving quadruple
                            // shares one domain.
                            if (q4.Domain != q1.Domain) continue;

                            double d12 = q1.Origin.DistanceTo(q2.Origin);
                            double d13 = q1.Origin.DistanceTo(q3.Origin);
                            double d14 = q1.Origin.DistanceTo(q4.Origin);
                            double d23 = q2.Origin.DistanceTo(q3.Origin);
                            double d24 = q2.Origin.DistanceTo(q4.Origin);
                            double d34 = q3.Origin.DistanceTo(q4.Origin);
                            // The spread is the largest of all six pairwise distances, so every
                            // pair must fall within tolerance for the quadruple to be accepted.
                            double spread = Math.Max(d12, Math.Max(d13, Math.Max(d14,
                                Math.Max(d23, Math.Max(d24, d34)))));
                            if (spread < bestSpread)
                            {
                                bestSpread = spread;
                                bestP1 = q1; bestP2 = q2; bestP3 = q3; bestP4 = q4;
                            }
                        }
                    }
                }
            }

            // The returned connectors follow the pipe order of the request, which is the order
            // NewCrossFitting receives.
            if (bestP1 != null && bestSpread <= CoincidenceToleranceFeet)
            {
                var assocs = new List<object>
                {
                    DescribeConnector(pipe1, bestP1),
                    DescribeConnector(pipe2, bestP2),
                    DescribeConnector(pipe3, bestP3),
                    DescribeConnector(pipe4, bestP4)
                };
                return (bestP1, bestP2, bestP3, bestP4, assocs);
            }

            List<object> candidates = BoundCandidates(
                pipe1.FreeConnectors.Select(c => DescribeConnector(pipe1, c) as object)
                    .Concat(pipe2.FreeConnectors.Select(c => DescribeConnector(pipe2, c) as object))
                    .Concat(pipe3.FreeConnectors.Select(c => DescribeConnector(pipe3, c) as object))
                    .Concat(pipe4.FreeConnectors.Select(c => DescribeConnector(pipe4, c) as object)));
            string reason = bestP1 == null
                ? "no same-Domain free connector quadruple exists across the four pipes"
                : $"the closest free connector quadruple spans {bestSpread * FeetToMm:F3}mm " +
                  $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F6}mm) - not coincident";
            throw new InvalidOperationException(
                $"Could not resolve a coincident cross junction across pipes '{pipe1.PipeId}', " +
                $"'{pipe2.PipeId}', '{pipe3.PipeId}', '{pipe4.PipeId}' ({reason}). " +
                $"Candidates considered (bounded to {MaxCandidates}): " +
                JsonConvert.SerializeObject(candidates));
        }

        /// <summary>
        /// Elbow and union have their own handlers for angle reporting and substitution. The
        /// remaining kinds share one try block that wraps any API exception in the
        /// routing-preference message, keeping the original message.
        /// </summary>
        private Element CreateFitting(string kind, Connector[] conns, List<string> warnings)
        {
            if (kind == "elbow")
                return CreateElbowFitting(conns[0], conns[1]);

            if (kind == "union")
                return CreateUnionFitting(conns[0], conns[1], warnings);

            FamilyInstance fitting;
            try
            {
                switch (kind)
                {
                    case "transition":
                        fitting = _doc.Create.NewTransitionFitting(conns[0], conns[1]);
                        break;
                    case "tee":
                        fitting = _doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]);
                        break;
                    case "cross":
                        fitting = _doc.Create.NewCrossFitting(conns[0], conns[1], conns[2], conns[3]);
                        break;
                    default:
                        throw new ArgumentException($"Unsupported kind '{kind}'.");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(RoutingPreferenceMessage(kind, ex.Message));
            }

            // A null result from these calls is reported with the same routing-preference message,
            // without an inner error.
            if (fitting == null)
                throw new InvalidOperationException(RoutingPreferenceMessage(kind));

            return fitting;
        }

        /// <summary>NewElbowFitting with the connector-angle limit turned into an
        /// actionable message instead of the raw API exception.</summary>
        private FamilyInstance CreateElbowFitting(Connector c1, Connector c2)
        {
            FamilyInstance fitting;
            try
            {
                // Any exception from the API is caught below and rethrown with the measured
                // connector angle, so the caller sees the geometry and not only Revit's text.
                fitting = _doc.Create.NewElbowFitting(c1, c2);
            }
            catch (Exception ex)
            {
                // The angle is computed only after a failure, purely for the message; it may be
                // null if it cannot be computed.
                double? angleDeg = TryComputeConnectorAngleDeg(c1, c2);
                string angleInfo = angleDeg.HasValue
                    ? $"the connector angle is ~{angleDeg.Value:F1} degrees"
                    : "the connector angle could not be computed";
                throw new InvalidOperationException(
                    $"NewElbowFitting failed ({angleInfo}; Revit's elbow fitting requires roughly " +
                    $"{ElbowMinAngleDeg:F0}-{ElbowMaxAngleDeg:F0} degrees between connectors, outside which " +
                    $"it throws - docs/35 §4 item 3). Underlying Revit error: {ex.Message}");
            }

            if (fitting == null)
                throw new InvalidOperationException(RoutingPreferenceMessage("elbow"));

            return fitting;
        }

        /// <summary>NewUnionFitting with substitution detection: on a null result, look
        /// for a fitting Revit placed instead and warn before returning it; otherwise
        /// report the routing-preference failure.</summary>
        private Element CreateUnionFitting(Connector c1, Connector c2, List<string> warnings)
        {
            FamilyInstance fitting;
            try
            {
                fitting = _doc.Create.NewUnionFitting(c1, c2);
            }
            catch (Exception ex)
            {
                // A thrown exception is reported as a routing-preference problem with the original
                // message attached.
                throw new InvalidOperationException(RoutingPreferenceMessage("union", ex.Message));
            }

            // A plain union was created; no substitution check is needed.
            if (fitting != null)
                return fitting;

            // On a null result, the chosen connectors are inspected: if Revit connected them to
            // another element, that element is treated as the created fitting. If neither
            // connector is connected, the call counts as a failure.
            Element carried = FindSubstitutedFittingOwner(c1, c2);
            if (carried == null)
                throw new InvalidOperationException(RoutingPreferenceMessage("union"));

            // The success result then reports the substituted element's id in elementIds, with
            // this warning explaining the difference.
            warnings.Add(
                "NewUnionFitting returned null on success: Revit substituted a different fitting " +
                $"(elementId {carried.Id.GetValue()}, type '{DescribeElementType(carried)}') instead of " +
                $"a plain union (docs/35 §4 item 3). elementIds reflects the substituted fitting.");
            return carried;
        }

        /// <summary>If either connector is connected, returns the owner of the first
        /// End/Curve connector it references that is neither the connector's own
        /// element nor an MEP system.</summary>
        private static Element FindSubstitutedFittingOwner(Connector c1, Connector c2)
        {
            // c1 is checked before c2, and the first qualifying owner found is returned.
            foreach (Connector mine in new[] { c1, c2 })
            {
                if (!mine.IsConnected) continue;

                // The iterator is reset before the first MoveNext so the walk starts at the
                // beginning of AllRefs.
                ConnectorSetIterator iter = mine.AllRefs.ForwardIterator();
                iter.Reset();
                while (iter.MoveNext())
                {
                    // Skips references that are not connectors or that have no owner.
                    if (!(iter.Current is Connector r) || r.Owner == null) continue;
                    // Skips references back to the connector's own pipe.
                    if (r.Owner.Id == mine.Owner.Id) continue;
                    // Connectors also reference their MEP system; those are not fittings and are
                    // skipped.
                    if (r.Owner is MEPSystem) continue;

                    // Only End or Curve connector references are accepted as the substituted
                    // fitting; references of other connector types are passed over.
                    if (r.ConnectorType == ConnectorType.End ||
                        r.ConnectorType == ConnectorType.Curve)
                        return r.Owner;
                }
            }
            return null;
        }

        private static string DescribeElementType(Element e)
        {
            // For a family instance the result reads "FamilyName: TypeName"; otherwise it falls
            // back to the element name and then to the CLR type name.
            if (e is FamilyInstance fi && fi.Symbol != null)
                return $"{fi.Symbol.Family?.Name}: {fi.Symbol.Name}";
            return e.Name ?? e.GetType().Name;
        }

        /// <summary>The actionable message for a failed or null fitting create: these
        /// calls SELECT their fitting family from the pipe type's routing preferences,
        /// so a null create is most likely a missing part for this pipe type.</summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            // Supplies the API method name used in the message.
            string created = FittingMethodName(kind);
            // The original API message is appended only when an exception occurred; a null return
            // leaves it empty.
            string inner = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return
                $"doc.Create.{created} could not create a {kind} fitting - this call SELECTS the fitting " +
                $"family from the pipe type's RoutingPreferenceManager rather than being independent of " +
                $"routing preferences (docs/35 §4 item 3); the most likely cause is that no {kind} fitting " +
                $"family is loaded in the pipe type's routing preferences (a missing part surfaces with " +
                $"PartNotFoundInRoutingPreferences text). Load/enable a {kind} entry in Routing Preferences " +
                $"for this pipe type (or use a pipe type that has one) and retry.{inner}";
        }

        /// <summary>
        /// The default branch builds a name from the kind; every kind accepted by NormalizeKind has
        /// its own case.
        /// </summary>
        private static string FittingMethodName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "NewElbowFitting";
                case "transition": return "NewTransitionFitting";
                case "union": return "NewUnionFitting";
                case "tee": return "NewTeeFitting";
                case "cross": return "NewCrossFitting";
                default: return "New" + kind + "Fitting";
            }
        }

        /// <summary>Angle between the two connectors' coordinate-system Z axes in degrees;
        /// null when the API refuses either coordinate system.</summary>
        private static double? TryComputeConnectorAngleDeg(Connector c1, Connector c2)
        {
            try
            {
                // Either coordinate system may be null; the null-conditional access and the catch
                // below turn both a missing and a refused coordinate system into null.
                XYZ z1 = c1.CoordinateSystem?.BasisZ;
                XYZ z2 = c2.CoordinateSystem?.BasisZ;
                if (z1 == null || z2 == null)
                    return null;
                // AngleTo returns radians in the range 0 to pi, converted to degrees; e.g. pi/2
                // becomes 90.0.
                return z1.AngleTo(z2) * 180.0 / Math.PI;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Per-association record of a resolved connector.</summary>
        private static object DescribeConnector(PipeContext ctx, Connector c)
        {
            // connectorIndex is the position in the pipe's full connector list, and IndexOf gives
            // -1 if the connector is not found there. The origin is converted from feet to
            // millimetres.
            return new
            {
                pipeId = ctx.PipeId,
                connectorIndex = ctx.AllConnectors.IndexOf(c),
                originMm = new
                {
                    x = c.Origin.X * FeetToMm,
                    y = c.Origin.Y * FeetToMm,
                    z = c.Origin.Z * FeetToMm
                },
                profile = c.Shape.ToString(),
                size = DescribeSize(c)
            };
        }

        /// <summary>
        /// Round profiles report a diameter from the radius, e.g. a radius of 0.25 ft gives 152.4
        /// mm. Rectangular and oval profiles report width and height. Any other profile, or a
        /// refused dimension read, gives an empty object.
        /// </summary>
        private static object DescribeSize(Connector c)
        {
            try
            {
                if (c.Shape == ConnectorProfileType.Round)
                    return new { diameterMm = c.Radius * 2.0 * FeetToMm };

                if (c.Shape == ConnectorProfileType.Rectangular ||
                    c.Shape == ConnectorProfileType.Oval)
                    return new { widthMm = c.Width * FeetToMm, heightMm = c.Height * FeetToMm };
            }
            catch (Exception)
            {
                // Some profile types refuse dimension access; an empty size is reported.
            }
            return new { };
        }

        private static List<object> BoundCandidates(IEnumerable<object> candidates)
        {
            // Keeps the first 20 items in input order, so the earlier pipes' connectors take
            // priority in error payloads.
            return candidates.Take(MaxCandidates).ToList();
        }

        /// <summary>
        /// Wait for the external event handler to complete.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns true once Execute has set the signal, or false after the timeout (10 s by
            // default); on false, Result does not describe this request's outcome.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Display name this handler reports for the external event.
        /// </summary>
        public string GetName()
        {
            return "Create Pipe Fitting";
        }
    }
}
