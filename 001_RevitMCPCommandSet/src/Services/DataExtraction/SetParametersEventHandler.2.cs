/*
 * Runs the set_parameters command as a Revit external event handler that writes values into named
 * parameters on a batch of elements. A caller stores the request with SetParameters, Revit later
 * calls Execute on its own thread, and the caller blocks in WaitForCompletion until Execute
 * signals the shared ManualResetEvent and then reads Result. Execute validates the request, then
 * either builds a read-only plan through BuildPlan or opens one Transaction and passes each
 * element id to ApplyToOneElement. Per-element and per-parameter failures become entries in the
 * result. Only an exception rolls the batch back and turns the result into a failure.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.DataExtraction;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.DataExtraction
{
    /// <summary>
    /// External event handler for the set_parameters command. One Transaction wraps the whole batch.
    /// </summary>
    public class SetParametersEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>Transaction name used for every (non-dry-run) attempt - reported back even when
        /// the transaction rolls back, so a caller can log/echo which transaction was in flight.</summary>
        private const string TransactionName = "MCP:set_parameters";

        /// <summary>Per-call hard ceiling on the number of element ids one request may carry. Above
        /// this the handler rejects outright in Execute().</summary>
        public const int MaxElementIds = 200;

        /// <summary>Element-count threshold above which approve:true must be explicitly set.</summary>
        public const int GateElementThreshold = 50;

        /// <summary>
        /// Only replaced by SetParameters; Execute reads it once at the start, so a request stored
        /// after Execute begins applies to the next run.
        /// </summary>
        public SetParametersInfo RequestData { get; private set; }
        /// <summary>
        /// Only assigned by Execute, on every path, so a caller should read it after
        /// WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Starts unsignalled and is set in Execute's finally block; being a manual-reset event, it
        /// stays signalled until SetParameters or ResetCompletion clears it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// Re-read on every access from the UIApplication captured in Execute, so it must not be
        /// used before Execute has run; if no document is active, the access fails inside Execute's
        /// try and yields a failure result.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Reset completion state to allow a new command execution.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Storing a request also re-arms the completion event, so a later wait blocks until the
        /// next Execute finishes rather than returning at once because of the previous run.
        /// </summary>
        public void SetParameters(SetParametersInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Every path assigns Result and sets the completion event; validation failures are thrown
        /// and caught below rather than returned, so they share one failure shape.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Tells the outer catch whether to report the transaction name: validation errors
            // thrown before the transaction starts report null instead.
            bool transactionPhaseStarted = false;

            try
            {
                // A missing request is thrown here and reported as a normal failure result, not
                // left to escape to Revit.
                var info = RequestData ?? throw new ArgumentNullException(nameof(RequestData), "No set_parameters data provided");

                // Null lists are treated as empty so the count checks below reject them with a
                // clear message instead of a null dereference.
                var elementIdStrs = info.ElementIds ?? new List<string>();
                var paramRequests = info.Parameters ?? new List<ParameterSetRequest>();

                if (elementIdStrs.Count == 0)
                {
                    throw new ArgumentException("set_parameters requires at least one id in elementIds.");
                }

                // Per-call size ceiling.
                if (elementIdStrs.Count > MaxElementIds)
                {
                    throw new ArgumentException(
                        $"set_parameters supports at most {MaxElementIds} element ids per call (got {elementIdStrs.Count}) - " +
                        "split the request into multiple calls.");
                }

                if (paramRequests.Count == 0)
                {
                    throw new ArgumentException("set_parameters requires at least one entry in parameters.");
                }

                // Gate safety net - large batches or clearing a value require approve:true.
                bool willClear = paramRequests.Any(p => p.Value == null || p.Value.Type == JTokenType.Null);
                // The gate runs before the dry-run branch, so dry runs also need approve:true. For
                // example, 50 ids with no null value pass (the test is strictly greater), 51 ids
                // without approve are rejected, and even a single id is rejected when any
                // parameter value is null or JSON null.
                if ((elementIdStrs.Count > GateElementThreshold || willClear) && !info.Approve)
                {
                    throw new InvalidOperationException(
                        $"set_parameters: approve:true is required ({elementIdStrs.Count} elements > {GateElementThreshold}" +
                        (willClear ? ", and/or a parameter is being cleared (null value)" : "") +
                        ") - this call should have been gated server-side before reaching Revit.");
                }

                // ── DRY RUN - validate and report storage types, no transaction ──────────────
                var perElementResults = new List<object>();
                // Despite its name it holds ids of elements with no per-parameter error, filled
                // from the elementOk flag of ApplyToOneElement.
                var anyParameterSucceeded = new List<string>();

                if (info.DryRun)
                {
                    // Read-only pass - never opens a Transaction, never modifies the document.
                    var dryRunResult = BuildPlan(elementIdStrs, paramRequests, warnings);
                    sw.Stop();
                    Result = new
                    {
                        Success = true,
                        DryRun = true,
                        Error = (string)null,
                        ExecutionTimeMs = sw.ElapsedMilliseconds,
                        Warnings = warnings,
                        Plan = dryRunResult
                    };
                    return; // finally{} still runs, signalling completion
                }

                // One transaction for the whole batch: elements that failed individually do not
                // stop the commit, so writes made on other elements are still saved.
                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionPhaseStarted = true;
                    try
                    {
                        foreach (var idStr in elementIdStrs)
                        {
                            var elementResult = ApplyToOneElement(
                                idStr, paramRequests, warnings, out bool elementOk);
                            perElementResults.Add(elementResult);
                            if (elementOk)
                                anyParameterSucceeded.Add(idStr);
                        }

                        // Commit is reached even when every element reported errors; only an
                        // exception or a status other than Committed makes the call a failure.
                        var commitStatus = transaction.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                $"set_parameters: transaction did not commit (status: {commitStatus}) - no changes were saved.");
                        }
                        sw.Stop();
                        Result = new
                        {
                            Success = true,
                            // ids of the elements whose requested parameters were all written cleanly.
                            DocumentUpdated = anyParameterSucceeded,
                            TransactionStatus = TransactionName,
                            ExecutionTimeMs = sw.ElapsedMilliseconds,
                            Warnings = warnings,
                            Results = perElementResults
                        };
                    }
                    catch (Exception)
                    {
                        // Rolls back only when the transaction is still open, for example when
                        // ApplyValue throws mid-batch; after a commit attempt the status is no
                        // longer Started, so no rollback is tried.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        // Rethrowing hands the exception to the outer catch, which builds the
                        // failure result with the transaction name.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure result carries no per-element results, so a caller cannot see which
                // elements were written before an exception rolled them back.
                Result = new
                {
                    Success = false,
                    Error = ex.Message,
                    TransactionStatus = transactionPhaseStarted ? TransactionName : null,
                    ExecutionTimeMs = sw.ElapsedMilliseconds,
                    Warnings = warnings
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Resolve one element id and try every parameter in <paramref name="paramRequests"/>
        /// against it. An unresolvable/non-numeric id, or a missing/readonly/clear-failed
        /// parameter name, gets its own per-item error entry but never aborts the rest of the
        /// batch. Caller (Execute) owns the Transaction.
        /// </summary>
        private object ApplyToOneElement(
            string idStr,
            List<ParameterSetRequest> paramRequests,
            List<string> warnings,
            out bool elementOk)
        {
            // Set false first so each early return below reports failure without assigning it
            // again.
            elementOk = false;

            // Surrounding whitespace is trimmed, so " 123 " is accepted, while a null id, "12.0"
            // or a value outside the int range fails parsing and yields an error entry whose Id
            // echoes the raw input.
            if (!int.TryParse(idStr?.Trim(), out int intId))
            {
                return new
                {
                    Id = idStr,
                    Success = false,
                    UpdatedParameters = new List<string>(),
                    Errors = new List<object>
                    {
                        new { ParameterName = "(element)", Reason = $"'{idStr}' is not a valid integer element id." }
                    }
                };
            }

            Element element;
            try
            {
                // GetElement failures are caught per id so one bad id yields its own error entry
                // rather than aborting the whole batch and rolling back the transaction.
                element = _doc.GetElement(new ElementId((long)intId));
            }
            catch (Exception ex)
            {
                return new
                {
                    Id = idStr,
                    Success = false,
                    UpdatedParameters = new List<string>(),
                    Errors = new List<object>
                    {
                        new { ParameterName = "(element)", Reason = $"GetElement threw: {ex.Message}" }
                    }
                };
            }

            if (element == null)
            {
                return new
                {
                    Id = idStr,
                    Success = false,
                    UpdatedParameters = new List<string>(),
                    Errors = new List<object>
                    {
                        new { ParameterName = "(element)", Reason = $"No element found with id '{idStr}'." }
                    }
                };
            }

            var updated = new List<string>();
            var errors = new List<object>();

            // Each request ends up in exactly one of the two lists, either errors or updated, so
            // with a non-empty request list an element has no errors only if every parameter was
            // written.
            foreach (var req in paramRequests)
            {
                var name = req.Name;
                // Blank names are reported per parameter and skipped; the null-coalesce keeps the
                // error entry readable when the name is null.
                if (string.IsNullOrWhiteSpace(name))
                {
                    errors.Add(new { ParameterName = name ?? "(unnamed)", Reason = "Parameter request has no name." });
                    continue;
                }

                var param = element.LookupParameter(name);

                // Type-level fallback.
                if (param == null)
                {
                    // Elements without a type return InvalidElementId, which skips the lookup; a
                    // parameter found on the type element belongs to that type, so the write goes
                    // to the type rather than the instance.
                    var typeId = element.GetTypeId();
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                    {
                        var elementType = _doc.GetElement(typeId);
                        param = elementType?.LookupParameter(name);
                    }
                }

                if (param == null)
                {
                    errors.Add(new { ParameterName = name, Reason = $"Parameter '{name}' not found on this element (instance or type)." });
                    continue;
                }

                // Overall outcome of this single parameter attempt - a per-parameter failure is
                // recorded in `errors` but never aborts the rest of the element's (or batch's)
                // parameters.
                var outcome = ParameterUnitHelper.ApplyValue(param, req.Value);
                if (!outcome.Success)
                {
                    errors.Add(new { ParameterName = name, Reason = outcome.Reason });
                    continue;
                }

                updated.Add(name);

                if (outcome.Converted)
                {
                    // Per-parameter conversion warning so the caller can see a mm value was
                    // converted to feet.
                    warnings.Add($"set_parameters: element '{idStr}' parameter '{name}' detected as a length parameter - " +
                                 $"converted {outcome.InputMm:0.####}mm -> {outcome.WrittenFeet:0.########}ft before writing.");
                }
                if (outcome.Cleared)
                {
                    warnings.Add($"set_parameters: element '{idStr}' parameter '{name}' cleared.");
                }
            }

            // For example, with three requests where two write and one name is not found,
            // elementOk is false, yet the two writes stay in the committed transaction.
            elementOk = errors.Count == 0 && updated.Count > 0;

            return new
            {
                Id = idStr,
                // per-element ok = every requested parameter name resolved and wrote cleanly -
                // independent of TransactionStatus (all-or-nothing across the whole batch).
                Success = elementOk,
                UpdatedParameters = updated,
                Errors = errors
            };
        }

        /// <summary>
        /// Read-only validation/storage-type plan for dryRun. Mirrors ApplyToOneElement's
        /// element-resolution and parameter-lookup logic (instance-then-type fallback,
        /// same per-element/per-parameter granularity), but opens no Transaction and never
        /// writes.
        /// </summary>
        private object BuildPlan(List<string> elementIdStrs, List<ParameterSetRequest> paramRequests, List<string> warnings)
        {
            var perElement = new List<object>();

            foreach (var idStr in elementIdStrs)
            {
                // Same id parsing as ApplyToOneElement, so a dry run rejects exactly the ids a
                // real run would reject.
                if (!int.TryParse(idStr?.Trim(), out int intId))
                {
                    perElement.Add(new
                    {
                        Id = idStr,
                        Exists = false,
                        Reason = $"'{idStr}' is not a valid integer element id.",
                        Parameters = new List<object>()
                    });
                    continue;
                }

                Element element;
                try
                {
                    element = _doc.GetElement(new ElementId((long)intId));
                }
                catch (Exception ex)
                {
                    perElement.Add(new
                    {
                        Id = idStr,
                        Exists = false,
                        Reason = $"GetElement threw: {ex.Message}",
                        Parameters = new List<object>()
                    });
                    continue;
                }

                if (element == null)
                {
                    perElement.Add(new
                    {
                        Id = idStr,
                        Exists = false,
                        Reason = $"No element found with id '{idStr}'.",
                        Parameters = new List<object>()
                    });
                    continue;
                }

                var perParam = new List<object>();

                foreach (var req in paramRequests)
                {
                    var name = req.Name;
                    // Computed before the name check so every branch below uses the same
                    // definition of clearing as the approve gate in Execute.
                    var isClear = req.Value == null || req.Value.Type == JTokenType.Null;

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        perParam.Add(new { Name = name ?? "(unnamed)", Exists = false, Reason = "Parameter request has no name." });
                        continue;
                    }

                    var param = element.LookupParameter(name);

                    // Type-level fallback, same as ApplyToOneElement.
                    if (param == null)
                    {
                        var typeId = element.GetTypeId();
                        if (typeId != null && typeId != ElementId.InvalidElementId)
                        {
                            var elementType = _doc.GetElement(typeId);
                            param = elementType?.LookupParameter(name);
                        }
                    }

                    if (param == null)
                    {
                        perParam.Add(new
                        {
                            Name = name,
                            Exists = false,
                            Reason = $"Parameter '{name}' not found on this element (instance or type)."
                        });
                        continue;
                    }

                    // Read-only parameters are reported with Exists false so the plan marks them
                    // as not writable, even though the parameter was found.
                    if (param.IsReadOnly)
                    {
                        perParam.Add(new { Name = name, Exists = false, Reason = "Parameter is read-only." });
                        continue;
                    }

                    // A clear is reported with its storage type only; whether the clear would
                    // succeed is not tested here.
                    if (isClear)
                    {
                        perParam.Add(new
                        {
                            Name = name,
                            Exists = true,
                            Action = "clear",
                            StorageType = param.StorageType.ToString()
                        });
                        continue;
                    }

                    // Only Double parameters go through length detection; a value is converted
                    // only for parameters detected as length-valued.
                    if (param.StorageType == StorageType.Double)
                    {
                        var kind = ParameterUnitHelper.DetectLength(param, out var runtimeType);
                        // Mirrors a write that would be refused: an undetectable length kind is
                        // shown as non-existent, with the detected runtime type in the reason.
                        if (kind == ParameterUnitHelper.LengthKind.Unknown)
                        {
                            perParam.Add(new
                            {
                                Name = name,
                                Exists = false,
                                Reason = $"Could not determine whether this parameter is length-valued (detected type: {runtimeType}) - would refuse to write."
                            });
                            continue;
                        }

                        if (kind == ParameterUnitHelper.LengthKind.Yes)
                        {
                            // Parsed with the invariant culture and NumberStyles.Any, so "1,200"
                            // reads as 1200 and "1.5" as 1.5; text that does not parse is still
                            // reported as a set, only without conversion figures.
                            if (double.TryParse(req.Value?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var mm))
                            {
                                // Uses the same conversion helper as the write path, so
                                // WrittenFeet shows the value a real run would store.
                                var feet = ParameterUnitHelper.MillimetersToFeet(mm);
                                perParam.Add(new
                                {
                                    Name = name,
                                    Exists = true,
                                    Action = "set",
                                    StorageType = "Double",
                                    WouldConvertLengthInput = true,
                                    InputMm = mm,
                                    WrittenFeet = feet
                                });
                            }
                            else
                            {
                                perParam.Add(new
                                {
                                    Name = name,
                                    Exists = true,
                                    Action = "set",
                                    StorageType = "Double",
                                    WouldConvertLengthInput = false
                                });
                            }
                            continue;
                        }

                        // LengthKind.No - plain Number, written unconverted, no warning.
                        perParam.Add(new
                        {
                            Name = name,
                            Exists = true,
                            Action = "set",
                            StorageType = "Double",
                            WouldConvertLengthInput = false
                        });
                        continue;
                    }

                    // Integer, String and ElementId parameters are listed with their storage type,
                    // and the supplied value is not checked against that type.
                    perParam.Add(new
                    {
                        Name = name,
                        Exists = true,
                        Action = "set",
                        StorageType = param.StorageType.ToString()
                    });
                }

                // Elements that resolve are listed with Exists true even when every parameter
                // entry below failed, so callers must inspect Parameters for per-name problems.
                perElement.Add(new
                {
                    Id = idStr,
                    Exists = true,
                    Parameters = perParam
                });
            }

            // Warnings are left empty here on purpose - dry-run does not add to the warning list.
            return new { Elements = perElement };
        }

        /// <summary>
        /// Returns false when the timeout passes before Execute signals; it returns true at once
        /// while the event is still set from an earlier run that has not been re-armed.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 15000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Required by IExternalEventHandler; the fixed label identifies this handler to Revit.
        /// </summary>
        public string GetName()
        {
            return "Set Parameters";
        }
    }
}
