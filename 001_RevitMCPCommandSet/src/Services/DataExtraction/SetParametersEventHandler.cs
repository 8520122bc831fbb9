/*
 * Runs one set_parameters request on the Revit thread. A caller stores the request with
 * SetParameters, raises the external event and blocks in WaitForCompletion, while Execute builds
 * Result and always signals the wait handle when it finishes. Execute rejects malformed input
 * outright, resolves each element id and plans every element-parameter pair through
 * ParameterUnitHelper before any transaction opens. It then returns a plan (dry run), settles
 * without writing, or writes and verifies everything in one transaction. Problems become flags on
 * a FidelityLedger and entries on per-element WriteOutcome objects, and both feed the final
 * FidelityEnvelope.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.DataExtraction;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.DataExtraction
{
    /// <summary>
    /// Handler for the set_parameters command.
    /// Parses the args into a SetParametersInfo, validates eagerly (id cap, non-empty parameter list, blank or
    /// duplicate names), resolves every element, plans each (element,parameter) write through ParameterUnitHelper,
    /// then - approve-gated for more than GateElementThreshold elements or any null value - writes all planned
    /// entries in ONE "MCP:set_parameters" transaction, reads each value back, and commits or rolls back
    /// through StrictParameterWrite.
    /// </summary>
    public class SetParametersEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Assigned only through SetParameters and read once at the start of Execute.
        /// </summary>
        public SetParametersInfo RequestData { get; private set; }
        /// <summary>
        /// Holds the completed envelope from the latest Execute, which sets it on every path,
        /// including the error path.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Used for the transaction and for the Txn label of both the success and error envelopes.
        /// </summary>
        private const string TransactionName = "MCP:set_parameters";

        /// <summary>MaxElementIds is a hard cap - exceeding it rejects the call; more than GateElementThreshold
        /// elements requires approve:true.</summary>
        public const int MaxElementIds = 200;
        /// <summary>
        /// With 50 ids no approval is needed, while 51 ids without approve:true are refused before
        /// planning.
        /// </summary>
        public const int GateElementThreshold = 50;

        /// <summary>
        /// Starts unsignaled, and Execute sets it in its finally block, so a waiter wakes whether
        /// the run succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// Valid only after Execute has assigned _uiApp, so reading it earlier dereferences null.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// Resetting after storing the request clears any signal left by an earlier run, so the
        /// next wait blocks until this request completes.
        /// </summary>
        public void SetParameters(SetParametersInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>Pairs a successfully planned write with the report entry awaiting its verification read-back.</summary>
        private sealed class Planned
        {
            /// <summary>
            /// Several Planned items for the same element share this one WriteOutcome, so failures
            /// from different parameters gather on one report entry.
            /// </summary>
            public WriteOutcome Outcome;
            public ParameterUnitHelper.PlannedParameterWrite Write;
        }

        /// <summary>
        /// Each stage can end the run early: validation errors throw to the outer catch, a dry run
        /// returns the plan, and a refusal or empty plan settles without a transaction.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            var ledger = new FidelityLedger(strict: true);  // overridden by RequestData.Strict before any Raise call
            // The collector stays null until the transaction starts, so the error path absorbs
            // nothing when failure happens earlier.
            FidelityFailureCollector collector = null;
            bool txnStarted = false;
            bool committed = false;

            // Per requested element, in request order.
            var outcomes = new List<WriteOutcome>();

            try
            {
                // A missing request throws here and is reported by the outer catch as an error
                // envelope.
                var req = RequestData ?? throw new ArgumentNullException("RequestData", "No set_parameters data provided");
                ledger.Strict = req.Strict;

                // Null lists become empty so that the count checks below reject them with their
                // specific messages.
                var elementIds = req.ElementIds ?? new List<string>();
                var requests = req.Parameters ?? new List<ParameterSetRequest>();

                if (elementIds.Count == 0)
                {
                    throw new ArgumentException("set_parameters requires at least one id in elementIds.");
                }
                // The hard cap ignores approve: 201 ids are always rejected.
                if (elementIds.Count > MaxElementIds)
                {
                    throw new ArgumentException($"set_parameters supports at most {MaxElementIds} element ids per call (got {elementIds.Count}) - " +
                        "split the request into multiple calls.");
                }
                if (requests.Count == 0)
                {
                    throw new ArgumentException("set_parameters requires at least one entry in parameters.");
                }
                // Runs before any element lookup, so one blank or repeated name fails the whole
                // call without touching the model.
                ValidateRequests(requests);

                // Both a C# null and a JSON null token count as clearing a value.
                bool hasNullValue = requests.Any(p => p.Value == null || p.Value.Type == JTokenType.Null);
                if ((elementIds.Count > GateElementThreshold || hasNullValue) && !req.Approve)
                {
                    throw new InvalidOperationException(
                        $"set_parameters: approve:true is required ({elementIds.Count} elements > {GateElementThreshold}" +
                        (hasNullValue ? ", and/or a parameter is being cleared (null value)" : "") +
                        ") - this call should have been gated server-side before reaching Revit.");
                }

                // --- PLAN EVERY (ELEMENT, PARAMETER) WRITE (BEFORE txn). ---
                var planned = new List<Planned>();
                // Only the dry-run branch reads these entries; the settled envelope reports from
                // outcomes.
                var resultEntries = new List<object>();
                for (int e = 0; e < elementIds.Count; e++)
                {
                    var idStr = elementIds[e];
                    var outcome = new WriteOutcome(idStr, "set");
                    outcomes.Add(outcome);

                    var parameterEntries = new List<object>();
                    // A failed lookup returns null with a reason in problem, and that reason is
                    // reported per element without stopping the loop.
                    var element = ResolveElement(idStr, out var problem);

                    // An unresolved element gets one "(element)" failure and none of its
                    // parameters are attempted.
                    if (element == null)
                    {
                        ledger.Raise("PARAM_MISSING",
                            $"Element '{idStr}' cannot be written: {problem} None of the {requests.Count} requested parameter(s) were written on it.",
                            idStr, $"elementIds[{e}]");
                        outcome.Failed.Add(new { name = "(element)", code = "PARAM_MISSING", message = problem });
                        resultEntries.Add(new { elementId = idStr, ok = false, error = problem, parameters = new List<object>() });
                        continue;
                    }

                    for (int p = 0; p < requests.Count; p++)
                    {
                        var pr = requests[p];
                        // Trimming matches the name that ValidateRequests checked for duplicates.
                        var name = pr.Name.Trim();
                        var reqField = $"parameters[{p}]";
                        // Snapshot of the flag count, so the flags raised for just this pair can
                        // be taken at the Skip below.
                        int before = ledger.Flags.Count;

                        // The owner may be the element itself or its type, and isType tells Plan
                        // which one it writes.
                        var param = ParameterUnitHelper.ResolveParameter(_doc, element, name, out var owner, out bool isType, out var resolveError);
                        ParameterUnitHelper.PlannedParameterWrite write = null;
                        if (param == null)
                        {
                            var msg = resolveError ?? $"Parameter '{name}' not found on element {idStr} (instance or type).";
                            ledger.Raise("PARAM_MISSING", msg, idStr, reqField, name, ParameterUnitHelper.GivenValue(pr.Value));
                        }
                        else
                        {
                            write = ParameterUnitHelper.Plan(ledger, owner, param, isType, idStr, name, reqField, pr.Value, pr.Unit);
                        }

                        // The first new flag explains the failure; if Plan returned null without
                        // raising, code and message are both null.
                        var planFlags = ledger.Flags.Skip(before).ToList();
                        if (write == null)
                        {
                            var failFlag = planFlags.FirstOrDefault();
                            outcome.Failed.Add(new { name, code = failFlag?.Code, message = failFlag?.Message });
                            parameterEntries.Add(new { name, ok = false, code = failFlag?.Code, error = failFlag?.Message });
                            continue;
                        }

                        planned.Add(new Planned { Outcome = outcome, Write = write });
                        outcome.Planned.Add(name);
                        parameterEntries.Add(ParameterUnitHelper.Describe(write));
                    }

                    // The element is marked ok even when some of its parameters failed; each
                    // parameter entry carries its own ok.
                    resultEntries.Add(new { elementId = idStr, ok = true, parameters = parameterEntries });
                }

                // Returns before any transaction, so a dry run never changes the model; the plan
                // also lists the failed pairs.
                if (req.DryRun)
                {
                    stopwatch.Stop();
                    var plannedOut = resultEntries;
                    var dryRun = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = stopwatch.ElapsedMilliseconds };
                    dryRun.AddWarnings(warnings);
                    dryRun.Extras["plan"] = new { elements = plannedOut };
                    Result = dryRun.Complete();
                    return;
                }

                // A refusal or nothing to write: settle without opening a transaction.
                if (ledger.HasRefusal || planned.Count == 0)
                {
                    stopwatch.Stop();
                    Result = SettledEnvelope(ledger, outcomes, committed, txnStarted, collector, warnings, stopwatch.ElapsedMilliseconds);
                    return;
                }

                // --- SINGLE "MCP:set_parameters" TRANSACTION - writes only. ---
                using (var txn = new Transaction(_doc, TransactionName))
                {
                    txn.Start();
                    // Set immediately after Start so the error envelope labels the transaction as
                    // started even if a later step throws.
                    txnStarted = true;
                    // Installed on this transaction so failures raised during writes or commit are
                    // captured for the envelope.
                    collector = FidelityFailureCollector.Install(txn);
                    try
                    {
                        // Collects every executed write so Verify can read them all back after the
                        // whole batch.
                        var writeSet = new ParameterUnitHelper.ParameterWriteSet();
                        foreach (var item in planned)
                        {
                            int before = ledger.Flags.Count;
                            // A false result means the write failed, and the flags it raised since
                            // the snapshot explain it.
                            if (!ParameterUnitHelper.Execute(item.Write, ledger, writeSet))
                            {
                                FailEntry(item, ledger.Flags.Skip(before).FirstOrDefault());
                            }
                        }

                        // Flags added from here on come only from the read-back check.
                        int verifyFrom = ledger.Flags.Count;
                        ParameterUnitHelper.Verify(_doc, writeSet, ledger);
                        // Attribute each read-back raise to the planned entry it belongs to.
                        foreach (var flag in ledger.Flags.Skip(verifyFrom))
                        {
                            // A flag matches when its field is the write's name and its element id
                            // is either the written owner or the requested element; the first
                            // matching item receives it, and an unmatched flag stays only in the
                            // ledger.
                            var item = planned.FirstOrDefault(p =>
                                p.Write.Name == flag.Field && (p.Write.OwnerId == flag.ElementId || p.Write.RequestedElementId == flag.ElementId));
                            if (item != null) FailEntry(item, flag);
                        }

                        // The ledger's flags decide between commit and rollback, and the returned
                        // bool drives Committed and the written-id list.
                        committed = StrictParameterWrite.CommitOrRollBack(txn, ledger);
                    }
                    catch (Exception)
                    {
                        // An active transaction must not survive a thrown write path.
                        if (txn.GetStatus() == TransactionStatus.Started)
                        {
                            txn.RollBack();
                        }
                        // Rethrowing sends the failure to the outer catch, which builds the error
                        // envelope.
                        throw;
                    }
                }

                stopwatch.Stop();
                Result = SettledEnvelope(ledger, outcomes, committed, txnStarted, collector, warnings, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Committed is always false here, even though the ledger may already hold flags
                // from planning.
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(collector?.All, 60);
                env.Extras["results"] = WriteResults.Results(env, outcomes);
                Result = env.Complete();
            }
            finally
            {
                // Runs on every path, so WaitForCompletion never blocks until timeout because of
                // an exception.
                _resetEvent.Set();
            }
        }

        /// <summary>Stamps one planned write's failure flag onto that write's own report entry.</summary>
        private static void FailEntry(Planned p, FidelityFlag flag)
        {
            // A null flag stamps a failure with null code and message.
            p.Outcome.Fail(p.Write.Name, flag?.Code, flag?.Message);
        }

        /// <summary>The closing step for every run that reaches the transaction decision: records the written
        /// ids, the warnings, the failures the collector captured and the per-entry results, then completes
        /// the envelope.</summary>
        private FidelityEnvelope SettledEnvelope(FidelityLedger ledger, List<WriteOutcome> outcomes, bool committed, bool txnStarted,
            FidelityFailureCollector collector, List<string> warnings, long ms)
        {
            var env = new FidelityEnvelope(ledger)
            {
                Committed = committed,
                Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, committed),
                Ms = ms,
            };
            WriteResults.AddWrittenElementIds(env, committed, outcomes);
            env.AddWarnings(warnings);
            env.AbsorbCaptured(collector?.All, 60);
            env.Extras["results"] = WriteResults.Results(env, outcomes);
            return env.Complete();
        }

        /// <summary>Parameter names may not be blank or repeated within one call.</summary>
        private static void ValidateRequests(List<ParameterSetRequest> requests)
        {
            // Ordinal comparison keeps "Mark" and "mark" distinct, while trimming makes " Mark"
            // and "Mark" duplicates.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < requests.Count; i++)
            {
                // A null entry in the list is reported as having no name.
                var name = requests[i]?.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException($"parameters[{i}] has no name.");
                }
                if (!seen.Add(name.Trim()))
                {
                    throw new ArgumentException(
                        $"parameters[{i}]: '{name.Trim()}' appears more than once; one call writes each parameter name once.");
                }
            }
        }

        private Element ResolveElement(string idStr, out string problem)
        {
            problem = null;
            // Parses the trimmed text with the invariant culture: " 123 " gives 123, while "12a"
            // or a null id yields a problem message.
            if (!long.TryParse(idStr?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            {
                problem = $"'{idStr}' is not a valid integer element id.";
                return null;
            }

            Element element;
            try
            {
                // An exception from the lookup becomes a per-element problem rather than aborting
                // the whole call.
                element = _doc.GetElement(ElementIdCompat.New(id));
            }
            catch (Exception ex)
            {
                problem = "GetElement threw: " + ex.Message;
                return null;
            }
            if (element == null)
            {
                // The null element is returned together with this reason.
                problem = $"No element found with id '{idStr}'.";
            }
            return element;
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 15000)
        {
            // Returns false on timeout, in which case Result may still hold nothing from this
            // request.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName() => "Set Parameters";
    }
}
