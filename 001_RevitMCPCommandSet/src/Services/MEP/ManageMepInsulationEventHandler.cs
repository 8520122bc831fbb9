/*
 * Runs one insulation or lining request on the Revit API thread and hands back a JSON-ready
 * result. A caller stores a request with SetParameters, raises the external event, then blocks in
 * WaitForCompletion. Execute normalises action and kind, sends list_types, list, add or remove to
 * its own method, and stores that method's dictionary in Result. Any exception becomes an ok=false
 * result instead. The reset event is signalled in finally, so waiters always wake. Add and remove
 * each change the model inside one named transaction, and add wraps each host in its own
 * subtransaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// IExternalEventHandler behind the manage_mep_insulation tool.
    ///
    /// What it automates)
    /// ------------
    /// Insulation and lining are created through the STATIC factories
    ///
    ///     DuctInsulation.Create(Document, hostId, typeId, thickness)
    ///         -- Autodesk.Revit.DB.Mechanical.DuctInsulation, inherits InsulationLiningBase
    ///     PipeInsulation.Create(Document, hostId, typeId, thickness)
    ///         -- Autodesk.Revit.DB.Plumbing.PipeInsulation, inherits InsulationLiningBase
    ///     DuctLining.Create(Document, hostId, typeId, thickness)
    ///         -- Autodesk.Revit.DB.Mechanical.DuctLining, inherits InsulationLiningBase (DUCTS ONLY)
    ///
    /// Lining is ducts-only, so trying to line a pipe is refused -
    /// it never silently falls back to insulation, because they are different products.
    ///
    /// Args hygiene - fail loud, never fall back silent)
    /// -------------------------------------------------
    /// thicknessMm <=0 or missing on add   -> ArgumentException
    /// kind lining for a pipe              -> ArgumentException (refusal, see above)
    /// host already carries insulation     -> skipped and reported in warnings, unless
    ///                                        args.replace is set, in which case the existing
    ///                                        insulation/lining is deleted before creating.
    /// </summary>
    public class ManageMepInsulationEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Assigned at the start of every Execute; _uiDoc, _doc and every helper that reads them
        /// would throw a NullReferenceException if used before the first Execute.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Starts unsignalled; SetParameters and ResetCompletion reset it, and Execute sets it in
        /// its finally block, so WaitForCompletion returns true for failed runs as well as
        /// successful ones.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>Decimal feet -> millimetres. Revit internal unit feet.</summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Each name is also echoed in the result's txn field, so the caller can tell which
        /// transaction was opened.
        /// </summary>
        private const string TxnAdd    = "MCP:manage_mep_insulation/add";
        private const string TxnRemove = "MCP:manage_mep_insulation/remove";

        /// <summary>
        /// Read through on every access rather than cached, so it always reflects the document that
        /// is active during the current Execute.
        /// </summary>
        private UIDocument _uiDoc { get { return _uiApp.ActiveUIDocument; } }
        private Document _doc     { get { return _uiDoc.Document; } }

        public void ResetCompletion() { _resetEvent.Reset(); }

        // parameters
        public InsulationRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Overwritten by each Execute; it holds either a success dictionary from one of the action
        /// methods or the anonymous error object.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Resetting here means a following WaitForCompletion waits for this request's run and not
        /// for a signal left from the previous one.
        /// </summary>
        public void SetParameters(InsulationRequestInfo data) { RequestData = data; _resetEvent.Reset(); }

        /// <summary>IExternalEventHandler.Execute - runs on Revit API thread.</summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            Stopwatch sw = Stopwatch.StartNew();
            List<string> warnings = new List<string>();
            // Passed by ref into add and remove and set right after Transaction.Start, so an error
            // result reports whether a transaction had been opened before the failure.
            string txnStarted = null;

            try
            {
                // A null request becomes an empty one, so its empty action falls to the default
                // branch and fails as an unknown action.
                InsulationRequestInfo info = RequestData ?? new InsulationRequestInfo();
                string action = (info.Action ?? "").Trim().ToLowerInvariant();
                // Kind is checked before the switch, so even list_types and list fail on an
                // invalid kind, although they never use it; e.g. " Lining " is normalised to
                // "lining".
                string kind = String.IsNullOrWhiteSpace(info.Kind) ? "insulation" : info.Kind.Trim().ToLowerInvariant();
                if (kind != "insulation" && kind != "lining")
                    throw new ArgumentException("kind must be \"insulation\" or \"lining\"; got '" + info.Kind + "'.");

                switch (action)
                {
                    case "list_types": Result = ListTypes(sw, warnings); break;
                    case "list":       Result = ListExisting(info, sw, warnings); break;
                    case "add":        Result = Add(info, kind, sw, warnings, ref txnStarted); break;
                    case "remove":     Result = Remove(info, kind, sw, warnings, ref txnStarted); break;
                    default:
                        throw new ArgumentException("Unknown action '" + info.Action + "'. Valid: add, remove, list, list_types. Call list_types before add - insulation type names are project content, not API constants.");
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Warnings gathered before the failure are kept in the error result; the stopwatch
                // is stopped here because the success paths stop it in their own methods.
                Result = new { ok = false, error = ex.Message, txn = txnStarted, ms = sw.ElapsedMilliseconds, warnings = warnings };
            }
            finally { _resetEvent.Set(); }
        }

        // ------------------------------------------------------------------ list_types

        private object ListTypes(Stopwatch sw, List<string> warnings)
        {
            List<object> rows = new List<object>();

            // Rows come out grouped as duct insulation, then pipe insulation, then duct lining, in
            // collector order within each group.
            CollectTypes(typeof(DuctInsulationType), "ductInsulation", rows);
            CollectTypes(typeof(PipeInsulationType), "pipeInsulation", rows);
            CollectTypes(typeof(DuctLiningType), "ductLining", rows);

            if (rows.Count == 0)
                warnings.Add("This document has NO insulation or lining types loaded. `add` will fail until one exists - types are project content; load or create one in Revit first.");

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true }, { "ms", sw.ElapsedMilliseconds }, { "warnings", warnings },
                { "types", rows }
            };
        }

        /// <summary>
        /// Swallows any exception, so a failing class contributes no rows (or only the rows added
        /// before the throw) while the other classes are still listed.
        /// </summary>
        private void CollectTypes(Type t, string kindLabel, List<object> rows)
        {
            try
            {
                foreach (ElementType et in new FilteredElementCollector(_doc).OfClass(t).Cast<ElementType>())
                    rows.Add(new Dictionary<string, object>
                    {
                        { "id", et.Id.GetValue() }, { "name", SafeName(et) }, { "kind", kindLabel }
                    });
            }
            catch { }
        }

        // ------------------------------------------------------------------ list

        private object ListExisting(InsulationRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            // null means no filter. Ids that do not parse are dropped silently, so a list made
            // only of non-numbers gives an empty set and matches nothing.
            HashSet<long> wanted = null;
            if (info.ElementIds != null && info.ElementIds.Count > 0)
            {
                wanted = new HashSet<long>();
                foreach (string e in info.ElementIds)
                    if (Int64.TryParse((e ?? "").Trim(), out long v)) wanted.Add(v);
            }

            List<object> rows = new List<object>();
            // Collects every InsulationLiningBase element of both kinds; kind is not used to
            // filter here.
            foreach (InsulationLiningBase lining in new FilteredElementCollector(_doc).OfClass(typeof(InsulationLiningBase)).Cast<InsulationLiningBase>())
            {
                long hostId;
                // An element whose host id cannot be read is left out of the listing entirely.
                try { hostId = lining.HostElementId.GetValue(); }
                catch { continue; }
                if (wanted != null && !wanted.Contains(hostId)) continue;

                double thicknessFt = 0;
                // If the thickness read fails, the row is still reported, with thickness 0.
                try { thicknessFt = lining.Thickness; } catch { }

                rows.Add(new Dictionary<string, object>
                {
                    { "id", lining.Id.GetValue() },
                    { "hostId", hostId },
                    { "kind", lining is DuctLining ? "lining" : "insulation" },
                    { "typeName", TypeNameOf(lining) },
                    { "thicknessMm", Math.Round(thicknessFt * FeetToMm, 2) }
                });
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true }, { "ms", sw.ElapsedMilliseconds }, { "warnings", warnings },
                { "count", rows.Count }, { "insulation", rows }
            };
        }

        // ------------------------------------------------------------------ add

        private object Add(InsulationRequestInfo info, string kind, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // Hosts are resolved before thickness is checked, so unknown ids raise their warning
            // or exception first.
            List<Element> hosts = ResolveHosts(info, warnings);

            if (info.ThicknessMm == null || info.ThicknessMm.Value <= 0)
                throw new ArgumentException("add requires thicknessMm > 0 (millimetres). Got: " + (info.ThicknessMm == null ? "nothing" : info.ThicknessMm.Value.ToString()) + ".");
            // Converted once to Revit's internal feet and reused for every host.
            double thicknessFt = ParameterUnitHelper.MillimetersToFeet(info.ThicknessMm.Value);

            // The two category sets share no category, so a host lands in at most one list; hosts
            // in neither list only produce a warning.
            List<Element> ducts = hosts.Where(IsDuctSide).ToList();
            List<Element> pipes = hosts.Where(IsPipeSide).ToList();
            foreach (Element h in hosts.Where(h => !IsDuctSide(h) && !IsPipeSide(h)))
                warnings.Add("element " + h.Id.GetValue() + " (" + CategoryNameOf(h) + ") is neither duct-side nor pipe-side - skipped.");

            // kind/host mismatches are REFUSALS, not silent substitutions.
            if (kind == "lining")
            {
                // A single pipe-side host aborts the whole lining request, including its duct
                // hosts, before any transaction opens.
                if (pipes.Count > 0)
                    throw new ArgumentException("Lining is DUCTS-ONLY in Revit; " + pipes.Count + " of the given hosts are pipe-side. Lining a pipe is impossible - this is a refusal, not a fallback to insulation, because they are different products with different costs.");
                if (ducts.Count == 0) throw new ArgumentException("No duct-side host resolved for lining.");
            }
            // Catches insulation requests whose resolved hosts were all outside both category
            // sets.
            if (ducts.Count == 0 && pipes.Count == 0)
                throw new ArgumentException("No valid host resolved - nothing to insulate.");

            // type per host side, resolved only when that side has hosts.
            ElementType ductType = kind == "lining"
                ? ResolveType(typeof(DuctLiningType),    info.TypeName, "duct lining", ducts.Count > 0, warnings)
                : ResolveType(typeof(DuctInsulationType), info.TypeName, "duct insulation", ducts.Count > 0, warnings);
            ElementType pipeType = kind == "lining"
                ? null   // lining on a pipe is the refusal above; unreachable, but typed for clarity
                : ResolveType(typeof(PipeInsulationType), info.TypeName, "pipe insulation", pipes.Count > 0, warnings);

            // Filtered by kind, so adding insulation only looks for existing insulation; a duct
            // that already has lining is not treated as occupied.
            Dictionary<long, List<long>> existingByHost = ExistingByHost(kind);

            List<object> plan = new List<object>();
            // Collects hosts that already carry this kind and will be skipped because replace is
            // off; its count is reported as skippedExisting.
            List<long> toReplace = new List<long>();
            foreach (Element host in ducts.Concat(pipes))
            {
                long hostId = host.Id.GetValue();
                bool has = existingByHost.ContainsKey(hostId);
                if (has && !info.Replace) toReplace.Add(hostId);
                plan.Add(new Dictionary<string, object> { { "hostId", hostId }, { "existing", has }, { "willReplace", has && info.Replace }, { "willSkip", has && !info.Replace } });
            }
            if (toReplace.Count > 0) warnings.Add(toReplace.Count + " host(s) already carry " + kind + " and were SKIPPED (Revit refuses doubles). Pass replace:true to swap them.");

            // A dry run returns the plan and chosen type names before any transaction exists, so
            // the model is untouched and txn is null.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true }, { "dryRun", true }, { "txn", null }, { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "plan", new Dictionary<string, object> { { "kind", kind }, { "thicknessMm", info.ThicknessMm.Value }, { "ductTypeName", ductType != null ? SafeName(ductType) : null }, { "pipeTypeName", pipeType != null ? SafeName(pipeType) : null }, { "hosts", plan } } }
                };
            }

            List<string> created = new List<string>();
            List<string> failures = new List<string>();

            using (Transaction t = new Transaction(_doc, TxnAdd))
            {
                t.Start(); txnStarted = TxnAdd;
                try
                {
                    // Each host gets its own subtransaction, so one host that fails is rolled back
                    // alone and the others stay in the outer transaction.
                    foreach (Element host in ducts.Concat(pipes))
                    {
                        long hostId = host.Id.GetValue();
                        bool has = existingByHost.ContainsKey(hostId);
                        // Same skip rule as the planning loop above, so the plan and the actual
                        // run agree.
                        if (has && !info.Replace) continue;

                        SubTransaction st = new SubTransaction(_doc);
                        try
                        {
                            st.Start();
                            // The old elements are deleted inside the same subtransaction as the
                            // creation, so if creation then fails, the rollback restores them.
                            if (has && info.Replace)
                                foreach (long goneId in existingByHost[hostId])
                                    _doc.Delete(ElementIdCompat.New(goneId));

                            Element made;
                            // ductType is non-null on this branch because a duct-side host means
                            // ducts.Count > 0; on the pipe branch kind must be insulation, so
                            // pipeType is set.
                            if (IsDuctSide(host))
                                made = kind == "lining"
                                    ? (Element)DuctLining.Create(_doc, host.Id, ductType.Id, thicknessFt)
                                    : DuctInsulation.Create(_doc, host.Id, ductType.Id, thicknessFt);
                            else
                                made = PipeInsulation.Create(_doc, host.Id, pipeType.Id, thicknessFt);
                            created.Add(made.Id.GetValue().ToString());
                            st.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rolls back only a subtransaction that is still open, then records
                            // the failure and moves on to the next host.
                            if (st.HasStarted() && !st.HasEnded()) st.RollBack();
                            failures.Add("host " + hostId + ": " + ex.Message);
                        }
                        finally { st.Dispose(); }
                    }
                    // If nothing was created and something failed, the throw reaches the outer
                    // catch, which rolls back the whole transaction and yields ok=false. When
                    // every host was merely skipped, created and failures are both 0 and an empty
                    // transaction is committed.
                    if (created.Count == 0 && failures.Count > 0)
                        throw new InvalidOperationException("No " + kind + " could be created on any host. Nothing was committed. First failures: " + String.Join(" | ", failures.Take(3)));
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            // Partial failure still commits the hosts that succeeded and reports the rest as
            // warnings, listing at most ten messages.
            if (failures.Count > 0)
                warnings.Add(failures.Count + " host(s) could NOT be " + (kind == "lining" ? "lined" : "insulated") + " and were left unchanged: " + String.Join(" | ", failures.Take(10)) + ".");

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true }, { "elementIds", created.ToArray() }, { "txn", TxnAdd },
                { "ms", sw.ElapsedMilliseconds }, { "warnings", warnings },
                { "kind", kind }, { "created", created.Count }, { "skippedExisting", toReplace.Count }, { "failed", failures.Count }
            };
        }

        // ------------------------------------------------------------------ remove

        private object Remove(InsulationRequestInfo info, string kind, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            List<Element> hosts = ResolveHosts(info, warnings);
            // Keyed by the requested kind, so removing insulation never deletes lining on the same
            // duct, and vice versa.
            Dictionary<long, List<long>> existingByHost = ExistingByHost(kind);

            List<long> toDelete = new List<long>();
            int absent = 0;
            foreach (Element host in hosts)
            {
                long hostId = host.Id.GetValue();
                // Every element of that kind on the host is queued, since the map can hold several
                // per host.
                if (existingByHost.ContainsKey(hostId)) toDelete.AddRange(existingByHost[hostId]);
                else absent++;
            }
            if (absent > 0) warnings.Add(absent + " host(s) had no " + kind + " to remove.");
            // Finding nothing to delete is an error, not an ok result with zero removed.
            if (toDelete.Count == 0)
                throw new ArgumentException("None of the given hosts carry any " + kind + " - nothing to remove.");

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true }, { "dryRun", true }, { "txn", null }, { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings }, { "plan", new { kind = kind, count = toDelete.Count } }
                };
            }

            // All deletions share one transaction; a failing delete rolls back every deletion in
            // the request.
            using (Transaction t = new Transaction(_doc, TxnRemove))
            {
                t.Start(); txnStarted = TxnRemove;
                try
                {
                    foreach (long id in toDelete)
                        _doc.Delete(ElementIdCompat.New(id));
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true }, { "elementIds", toDelete.Select(d => d.ToString()).ToArray() },
                { "txn", TxnRemove }, { "ms", sw.ElapsedMilliseconds }, { "warnings", warnings },
                { "removed", toDelete.Count }
            };
        }

        // ------------------------------------------------------------------ helpers

        private List<Element> ResolveHosts(InsulationRequestInfo info, List<string> warnings)
        {
            // Used by add and remove; list reads ElementIds on its own and tolerates an empty
            // list.
            if (info.ElementIds == null || info.ElementIds.Count == 0)
                throw new ArgumentException("elementIds is required for this action.");

            List<Element> resolved = new List<Element>();
            List<string> unresolved = new List<string>();
            foreach (string raw in info.ElementIds)
            {
                // Blank entries are skipped without a warning; non-numeric and unknown ids are
                // warned about.
                if (String.IsNullOrWhiteSpace(raw)) continue;
                if (!Int64.TryParse(raw.Trim(), out long v))
                    { unresolved.Add(raw + " (not a number)"); continue; }
                Element el = null;
                try { el = _doc.GetElement(ElementIdCompat.New(v)); } catch { /* null below */ }
                if (el == null) unresolved.Add(raw.Trim());
                else resolved.Add(el);
            }
            if (unresolved.Count > 0)
                warnings.Add(unresolved.Count + " id(s) did not resolve and were skipped: " + String.Join(", ", unresolved.Take(15)) + ".");
            // Throws only when no id at all resolved; partial resolution continues with a warning.
            if (resolved.Count == 0) throw new ArgumentException("No element id resolved - nothing to act on.");
            return resolved;
        }

        /// <summary>
        /// Maps host id to the ids of all its elements of the requested kind, so add can skip or
        /// replace and remove can delete them all.
        /// </summary>
        private Dictionary<long, List<long>> ExistingByHost(string kind)
        {
            Dictionary<long, List<long>> byHost = new Dictionary<long, List<long>>();
            foreach (InsulationLiningBase lining in new FilteredElementCollector(_doc).OfClass(typeof(InsulationLiningBase)).Cast<InsulationLiningBase>())
            {
                bool isLining = lining is DuctLining;
                // Lining means DuctLining only; insulation means any other InsulationLiningBase,
                // which covers both duct and pipe insulation.
                if ((kind == "lining") != isLining) continue;
                long hostId;
                try { hostId = lining.HostElementId.GetValue(); } catch { continue; }
                if (!byHost.TryGetValue(hostId, out List<long> ids)) { ids = new List<long>(); byHost[hostId] = ids; }
                ids.Add(lining.Id.GetValue());
            }
            return byHost;
        }

        private ElementType ResolveType(Type t, string wantName, string label, bool needed, List<string> warnings)
        {
            // Skips the lookup, and the missing-type error, for a side that has no hosts.
            if (!needed) return null;
            List<ElementType> all = new FilteredElementCollector(_doc).OfClass(t).Cast<ElementType>().ToList();
            if (all.Count == 0)
                throw new InvalidOperationException(
                    "No " + label + " TYPE exists in this document, so nothing can be created. " +
                    "Types are project content - load or create one in Revit first (list_types shows what exists).");

            if (!String.IsNullOrWhiteSpace(wantName))
            {
                string want = wantName.Trim();
                // An exact match wins over a case-insensitive one, e.g. with types "Foam" and
                // "foam" a request for "foam" picks the second.
                ElementType hit = all.FirstOrDefault(x => String.Equals(SafeName(x), want, StringComparison.Ordinal))
                               ?? all.FirstOrDefault(x => String.Equals(SafeName(x), want, StringComparison.OrdinalIgnoreCase));
                // The error lists at most 20 available names so the caller can retry with a valid
                // one.
                if (hit == null)
                    throw new ArgumentException("No " + label + " type named '" + want + "'. Available: "
                        + String.Join(", ", all.Select(x => "'" + SafeName(x) + "'").Take(20)) + ".");
                return hit;
            }

            // With no name given, the collector's first type is used, with a warning when there is
            // a choice.
            ElementType chosen = all.First();
            if (all.Count > 1)
                warnings.Add(all.Count + " " + label + " types exist and none was named; '" + SafeName(chosen) + "' was used. Pass typeName to choose - insulation types carry different materials and costs.");
            return chosen;
        }

        /// <summary>
        /// Classifies by the category id cast to BuiltInCategory; a missing category or any
        /// exception counts as not duct-side.
        /// </summary>
        private static bool IsDuctSide(Element el)
        {
            try
            {
                if (el.Category == null) return false;
                BuiltInCategory bic = (BuiltInCategory)el.Category.Id.GetValue();
                return bic == BuiltInCategory.OST_DuctCurves
                    || bic == BuiltInCategory.OST_DuctFitting
                    || bic == BuiltInCategory.OST_DuctAccessory
                    || bic == BuiltInCategory.OST_FlexDuctCurves;
            }
            catch { return false; }
        }

        /// <summary>
        /// Mirrors IsDuctSide for pipes, flex pipes, pipe fittings and pipe accessories.
        /// </summary>
        private static bool IsPipeSide(Element el)
        {
            try
            {
                if (el.Category == null) return false;
                BuiltInCategory bic = (BuiltInCategory)el.Category.Id.GetValue();
                return bic == BuiltInCategory.OST_PipeCurves
                    || bic == BuiltInCategory.OST_PipeFitting
                    || bic == BuiltInCategory.OST_FlexPipeCurves
                    || bic == BuiltInCategory.OST_PipeAccessory;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when the element has no valid type id, the type is missing, or any call
        /// throws, so list rows never fail on a bad type.
        /// </summary>
        private string TypeNameOf(Element el)
        {
            try
            {
                ElementId tid = el.GetTypeId();
                if (tid == null || tid == ElementId.InvalidElementId) return null;
                Element t = _doc.GetElement(tid);
                return t != null ? t.Name : null;
            }
            catch { return null; }
        }

        private string CategoryNameOf(Element el)
        {
            // Falls back to "(no category)" both for a null category and for any exception.
            try { return el.Category != null ? el.Category.Name : "(no category)"; }
            catch { return "(no category)"; }
        }

        /// <summary>
        /// A null name from here makes the exact and case-insensitive comparisons in ResolveType
        /// skip that type.
        /// </summary>
        private static string SafeName(Element el) { try { return el.Name; } catch { return null; } }

        /// <summary>
        /// Returns false on timeout, 10 seconds by default; the handler is not stopped, so Result
        /// may still be filled in later.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() { return "Manage MEP Insulation"; }
    }
}
