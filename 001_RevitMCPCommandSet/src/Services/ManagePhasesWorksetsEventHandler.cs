/*
 * Runs phase and workset requests on Revit's thread: a caller stores a request with SetParameters,
 * raises the external event, then blocks in WaitForCompletion until Execute signals. Execute picks
 * one of five handlers from the trimmed, lower-cased Action and stores the dictionary it returns
 * in Result; each such result carries ok, ms and warnings plus fields for that action. Any
 * exception becomes an ok=false result with the message and the name of the transaction that had
 * started, if any. The element-editing actions share ResolveElements, phase and workset lookups
 * share an exact-then-case-insensitive match, and edits commit only when at least one element
 * changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Revit-thread executor for the manage_phases_worksets tool.
    /// One handler, several leaves, selected by Action. Phases and worksets
    /// name-resolve the same way (exact match first, then case-insensitive);
    /// worksets are limited to user worksets.
    ///
    /// Every parameter is null/read-only-checked and reported, never assumed.
    /// </summary>
    public class ManagePhasesWorksetsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, so a waiting caller is
        /// released even when the handler throws. SetParameters and ResetCompletion clear it before
        /// the next request.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Captured at the start of each Execute. _uiDoc and _doc read through it, so they can only
        /// be used after Execute has begun.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// These names label the Revit transactions and are also returned in the "txn" field, so
        /// the caller can tell which transaction committed or was rolled back.
        /// </summary>
        private const string TxnPhase = "MCP:manage_phases_worksets/set_element_phase";
        private const string TxnWorkset = "MCP:manage_phases_worksets/set_element_workset";
        private const string TxnCreate = "MCP:manage_phases_worksets/create_workset";

        /// <summary>
        /// Evaluated on every access, so each use reads the document that is active at that moment
        /// rather than a cached one.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Lets a dispatcher clear the completion signal without supplying a new request.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }

        public PhasesWorksetsRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(PhasesWorksetsRequestInfo data)
        {
            // Store the request first, then reset the signal. A later WaitForCompletion therefore
            // waits for this request instead of returning on the previous request's signal.
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Handlers set this through ref right after Transaction.Start. On failure, the error
            // result then names the transaction that was rolled back. It stays null for list,
            // set_active_workset, dry runs and errors raised before a transaction opens.
            string txnStarted = null;

            try
            {
                // A missing request is replaced by a default one so the switch still runs; a null
                // Action is treated as empty and ends in the unknown-action error.
                var info = RequestData ?? new PhasesWorksetsRequestInfo();
                // Matching ignores case and surrounding spaces, so " Set_Element_Phase " selects
                // set_element_phase.
                switch ((info.Action ?? "").Trim().ToLowerInvariant())
                {
                    case "list":               Result = ListAll(sw, warnings); break;
                    case "set_element_phase":  Result = SetElementPhase(info, sw, warnings, ref txnStarted); break;
                    case "set_element_workset":Result = SetElementWorkset(info, sw, warnings, ref txnStarted); break;
                    case "set_active_workset": Result = SetActiveWorkset(info, sw, warnings); break;
                    case "create_workset":     Result = CreateWorkset(info, sw, warnings, ref txnStarted); break;
                    default:
                        throw new ArgumentException("Unknown action '" + info.Action + "'. Valid: list, set_element_phase, set_element_workset, set_active_workset, create_workset.");
                }
            }
            catch (Exception ex)
            {
                // Successful handlers stop the stopwatch themselves; here it is stopped for
                // failures. Warnings gathered before the throw are still returned.
                sw.Stop();
                Result = new { ok = false, error = ex.Message, txn = txnStarted, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------- list

        private object ListAll(Stopwatch sw, List<string> warnings)
        {
            var phases = new List<object>();
            try
            {
                // A failure while reading phases only adds a warning, so worksets are still listed
                // after it.
                foreach (Phase p in _doc.Phases)
                    phases.Add(new { id = (long)p.Id.GetValue(), name = SafeName(p) });
            }
            catch (Exception ex) { warnings.Add("Phases could not be listed: " + ex.Message); }

            // Worksets only exist in worksharing-enabled documents. Asking an
            // unworkshared document is not an error - it simply has none.
            bool isWorkshared = false;
            // If reading IsWorkshared throws, the document is treated as not workshared and no
            // worksets are listed.
            try { isWorkshared = _doc.IsWorkshared; } catch { }

            var worksets = new List<object>();
            string active = null;
            if (isWorkshared)
            {
                try
                {
                    // The active id is read once, before the loop, and each user workset is
                    // compared with it. activeWorkset stays null if no listed workset matches.
                    var activeId = _doc.GetWorksetTable().GetActiveWorksetId();
                    // Only user worksets are collected; worksets of other kinds are left out of
                    // the list.
                    var collector = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset);
                    foreach (Workset w in collector.ToWorksets())
                    {
                        bool isActive = w.Id == activeId;
                        worksets.Add(new { id = w.Id.IntegerValue, name = w.Name, isOpen = w.IsOpen, isActive });
                        if (isActive) active = w.Name;
                    }
                }
                catch (Exception ex) { warnings.Add("Worksets could not be listed: " + ex.Message); }
            }
            else
            {
                warnings.Add("This document is NOT workshared - it has no worksets, and every workset action of this tool will refuse.");
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["isWorkshared"] = isWorkshared,
                ["phases"] = phases,
                ["worksets"] = worksets,
                ["activeWorkset"] = active
            };
        }

        // ------------------------------------------------------------ leaf 1

        private object SetElementPhase(PhasesWorksetsRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // Ids and phase names are resolved before the dry-run check and before any transaction
            // opens. Bad input therefore fails even in a dry run and leaves nothing open.
            var elements = ResolveElements(info, warnings);
            var created = ResolvePhase(info.PhaseName, "phaseName");

            Phase demolished = null;
            bool clearDemolished = false;
            // A blank demolished name leaves Phase Demolished unchanged. "none" in any case, e.g.
            // " None ", clears it. Any other value must name an existing phase.
            if (!string.IsNullOrWhiteSpace(info.DemolishedPhaseName))
            {
                if (info.DemolishedPhaseName.Trim().ToLowerInvariant() == "none")
                    clearDemolished = true;
                else
                    demolished = ResolvePhase(info.DemolishedPhaseName, "demolishedPhaseName");
            }

            // A dry run reports the element count and planned phase names without touching the
            // document, so txn stays null.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        elementsToChange = elements.Count,
                        setPhaseCreated = SafeName(created),
                        setPhaseDemolished = demolished != null ? SafeName(demolished)
                                           : clearDemolished ? "(clear)" : "(unchanged)"
                    }
                };
            }

            var changed = new List<string>();
            var failures = new List<string>();
            // One transaction covers the whole batch. Per-element errors are caught inside the
            // loop, so one refused element does not stop the others.
            using (var t = new Transaction(_doc, TxnPhase))
            {
                t.Start();
                txnStarted = TxnPhase;
                try
                {
                    foreach (var element in elements)
                    {
                        try
                        {
                            var pCreated = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
                            if (pCreated == null || pCreated.IsReadOnly)
                            {
                                failures.Add("element " + element.Id.GetValue() + ": Phase Created is "
                                    + (pCreated == null ? "absent" : "READ-ONLY")
                                    + " (grouped elements and many system families refuse it)");
                                continue;
                            }
                            // The old created phase is kept so it can be restored if setting the
                            // demolished phase fails; such an element is left unchanged and
                            // counted as a failure.
                            var oldCreated = pCreated.AsElementId();
                            if (!pCreated.Set(created.Id))
                            {
                                failures.Add("element " + element.Id.GetValue() + ": Phase Created was refused by Revit");
                                continue;
                            }

                            if (demolished != null || clearDemolished)
                            {
                                var pDemo = element.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                                // If Phase Demolished cannot be written, the created-phase change
                                // is kept and only a warning is added, so the element still counts
                                // as changed.
                                if (pDemo != null && !pDemo.IsReadOnly)
                                {
                                    bool demoSet;
                                    // On an exception the created phase is restored before
                                    // rethrowing; the per-element catch below then records the
                                    // element as a failure.
                                    try { demoSet = pDemo.Set(clearDemolished ? ElementId.InvalidElementId : demolished.Id); }
                                    catch { pCreated.Set(oldCreated); throw; }
                                    if (!demoSet)
                                    {
                                        pCreated.Set(oldCreated);
                                        failures.Add("element " + element.Id.GetValue() + ": Phase Demolished was refused by Revit");
                                        continue;
                                    }
                                }
                                else
                                    warnings.Add("element " + element.Id.GetValue() + ": created phase set, but Phase Demolished is read-only/absent and was left alone.");
                            }

                            // Ids are returned as strings in elementIds.
                            changed.Add(element.Id.GetValue().ToString());
                        }
                        catch (Exception ex)
                        {
                            failures.Add("element " + element.Id.GetValue() + ": " + ex.Message);
                        }
                    }

                    // Commit only if at least one element succeeded. A batch where
                    // everything refused is an error worth a rollback and a message.
                    if (changed.Count == 0)
                        throw new InvalidOperationException("No element's phase could be set. Nothing was committed. First failures: " + string.Join(" | ", failures.Take(3)));

                    // Partial success commits. For example, with 5 resolved elements of which 3
                    // are refused, 2 change, failed is 3, and the warning lists the 3 reasons.
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            // The warning text shows at most 10 failure reasons, but the failed count covers all
            // of them.
            if (failures.Count > 0)
                warnings.Add(failures.Count + " element(s) kept their old phase: " + string.Join(" | ", failures.Take(10)) + ".");

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = changed.ToArray(),
                ["txn"] = TxnPhase,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["changed"] = changed.Count,
                ["failed"] = failures.Count,
                ["createdPhase"] = SafeName(created)
            };
        }

        // ------------------------------------------------------------ leaf 2

        private object SetElementWorkset(PhasesWorksetsRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // The workshared check comes first, so a non-workshared document is refused before ids
            // or names are resolved.
            RequireWorkshared("set_element_workset");
            var elements = ResolveElements(info, warnings);
            var target = ResolveWorkset(info.WorksetName);

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object> { ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings, ["plan"] = new { elementsToChange = elements.Count, setWorkset = target.Name } };
            }

            var changed = new List<string>();
            var failures = new List<string>();
            using (var t = new Transaction(_doc, TxnWorkset))
            {
                t.Start();
                txnStarted = TxnWorkset;
                try
                {
                    foreach (var element in elements)
                    {
                        try
                        {
                            // ELEM_PARTITION_PARAM: "Workset" on elements. Read-only inside
                            // groups and for a handful of elements - reported, never assumed.
                            var p = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                            if (p == null || p.IsReadOnly)
                            {
                                failures.Add("element " + element.Id.GetValue() + ": workset parameter "
                                    + (p == null ? "absent" : "READ-ONLY") + " (elements inside groups refuse it)");
                                continue;
                            }
                            // The workset parameter is set from the target workset's integer id,
                            // obtained through IntegerValue.
                            if (!p.Set(target.Id.IntegerValue))
                            {
                                failures.Add("element " + element.Id.GetValue() + ": workset parameter was refused by Revit");
                                continue;
                            }
                            changed.Add(element.Id.GetValue().ToString());
                        }
                        catch (Exception ex)
                        {
                            failures.Add("element " + element.Id.GetValue() + ": " + ex.Message);
                        }
                    }

                    // Commit only if at least one element succeeded - an all-refused
                    // batch is an error worth a rollback and an explanation.
                    if (changed.Count == 0)
                        throw new InvalidOperationException("No element could be moved to workset '" + target.Name + "'. Nothing was committed. First failures: " + string.Join(" | ", failures.Take(3)));

                    // Same rule as for phases: commit only when at least one element moved,
                    // otherwise roll back through the throw above.
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            if (failures.Count > 0)
                warnings.Add(failures.Count + " element(s) stayed on their old workset: " + string.Join(" | ", failures.Take(10)) + ".");

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = changed.ToArray(),
                ["txn"] = TxnWorkset,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["changed"] = changed.Count,
                ["failed"] = failures.Count,
                ["workset"] = target.Name
            };
        }

        // ------------------------------------------------------------ leaf 3

        // The active workset is session state and is set without a transaction.
        private object SetActiveWorkset(PhasesWorksetsRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            RequireWorkshared("set_active_workset");
            var target = ResolveWorkset(info.WorksetName);

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object> { ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings, ["plan"] = new { setActiveWorkset = target.Name } };
            }

            // No transaction is opened here, and txn stays null in the result. A warning about the
            // lasting effect is added on every successful call.
            _doc.GetWorksetTable().SetActiveWorksetId(target.Id);
            warnings.Add("Active workset is SESSION state: everything created from now on - by any tool or by the user's own modelling - lands in '" + target.Name + "' until someone changes it again. Set it back when the automated work is done.");
            sw.Stop();
            return new Dictionary<string, object> { ["ok"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings, ["activeWorkset"] = target.Name };
        }

        // ------------------------------------------------------------ leaf 4

        private object CreateWorkset(PhasesWorksetsRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            RequireWorkshared("create_workset");
            // The name is trimmed before both the duplicate check and creation, so " Levels "
            // creates "Levels".
            if (string.IsNullOrWhiteSpace(info.WorksetName))
                throw new ArgumentException("create_workset requires worksetName.");

            var name = info.WorksetName.Trim();
            var existing = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).ToWorksets();
            // The duplicate check ignores case and looks only at user worksets. An existing
            // "Levels" therefore blocks "levels".
            if (existing.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A workset named '" + name + "' already exists. Revit would refuse the duplicate; refusing here keeps the error one hop closer to you.");

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object> { ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings, ["plan"] = new { createWorkset = name } };
            }

            Workset created;
            using (var t = new Transaction(_doc, TxnCreate))
            {
                t.Start();
                txnStarted = TxnCreate;
                try
                {
                    // The returned workset's Id and Name are read after the commit to build the
                    // result.
                    created = Workset.Create(_doc, name);
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["txn"] = TxnCreate,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["workset"] = new { id = created.Id.IntegerValue, name = created.Name }
            };
        }

        // -------------------------------------------------------------- shared

        private void RequireWorkshared(string action)
        {
            bool isWorkshared = false;
            // If reading IsWorkshared throws, the document counts as not workshared and the action
            // is refused.
            try { isWorkshared = _doc.IsWorkshared; } catch { }
            if (!isWorkshared)
                throw new InvalidOperationException(action + " requires a WORKSHARED document and this one is not. There are no worksets to act on - a silent no-op here would read as success.");
        }

        private List<Element> ResolveElements(PhasesWorksetsRequestInfo info, List<string> warnings)
        {
            // A null or empty list is rejected. Blank entries are skipped silently and are not
            // counted as unresolved.
            if (info.ElementIds == null || info.ElementIds.Count == 0)
                throw new ArgumentException("elementIds is required for this action.");

            var resolved = new List<Element>();
            var unresolved = new List<string>();
            foreach (var raw in info.ElementIds)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Example: ["12", "abc", "", "99999"], where 99999 is not an element, resolves
                // only 12. The warning then reports 2 skipped ids: "abc (not a number)" and
                // "99999".
                if (!long.TryParse(raw.Trim(), out var num))
                { unresolved.Add(raw + " (not a number)"); continue; }

                Element el = null;
                // An exception from the lookup is treated the same as a missing element.
                try { el = _doc.GetElement(ElementIdCompat.New(num)); } catch { }
                if (el == null) { unresolved.Add(raw.Trim()); continue; }
                // Duplicate ids are not removed, so an element listed twice is processed and
                // counted twice.
                resolved.Add(el);
            }

            // At most 15 unresolved ids are named in the warning; the count covers all of them.
            if (unresolved.Count > 0)
                warnings.Add(unresolved.Count + " id(s) did not resolve and were skipped: " + string.Join(", ", unresolved.Take(15)) + ".");
            // The action throws only when nothing resolved. Some unresolved ids alone only produce
            // the warning above.
            if (resolved.Count == 0)
                throw new ArgumentException("No element id resolved - nothing to change.");

            return resolved;
        }

        private Phase ResolvePhase(string name, string field)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(field + " is required for this action.");

            var all = new List<Phase>();
            // Phases are copied into a list so that both match passes and the error message can
            // use it.
            foreach (Phase p in _doc.Phases) all.Add(p);

            // The exact pass wins over the case-insensitive one. With phases "New" then "NEW", a
            // request for "NEW" picks "NEW"; a request for "new" picks "New", the first
            // case-insensitive match. A phase whose name reads as null never matches.
            var hit = all.FirstOrDefault(p => string.Equals(SafeName(p), name.Trim(), StringComparison.Ordinal))
                   ?? all.FirstOrDefault(p => string.Equals(SafeName(p), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                throw new ArgumentException("No phase named '" + name + "'. Phases in this document: " + string.Join(", ", all.Select(p => "'" + SafeName(p) + "'")) + ".");
            return hit;
        }

        private Workset ResolveWorkset(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("worksetName is required for this action.");

            // Only user worksets are searched, so worksets of other kinds cannot be resolved by
            // name.
            var all = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList();
            var hit = all.FirstOrDefault(w => string.Equals(w.Name, name.Trim(), StringComparison.Ordinal))
                   ?? all.FirstOrDefault(w => string.Equals(w.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                throw new ArgumentException("No user workset named '" + name + "'. Available: " + string.Join(", ", all.Select(w => "'" + w.Name + "'")) + ".");
            return hit;
        }

        private static string SafeName(Element el)
        {
            // Returns null when reading Name throws. Output then shows null, and that phase cannot
            // be matched by name.
            try { return el.Name; } catch { return null; }
        }

        // --------------------------------------------------- wait handshake

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns true once Execute has signalled, or false if the timeout (10 seconds by
            // default) passes first. Result is not cleared by SetParameters.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Display name that Revit's external-event framework asks the handler for.
            return "Manage Phases and Worksets";
        }
    }
}
