/*
 * Lists the active document's Revit link types, or loads, reloads or unloads one of them, as an
 * external-event request. SetParameters stores the request and resets the wait handle. Execute
 * then runs with the UIApplication, picks a branch from the trimmed, lowercased action, resolves
 * the target link type by id or name, and stores a dictionary or anonymous object in Result. Its
 * finally block signals the handle so WaitForCompletion can return true. Exceptions inside Execute
 * are caught and reported as ok=false with the message. Name, status and path lookups catch their
 * own exceptions and fall back to null or "(unknown)", so one unreadable link does not abort a
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.Exceptions;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Inspect and change which Revit links are LOADED.
    ///
    /// A link that is "Unloaded" is the single most common reason every OTHER tool in this
    /// suite returns a clean answer for a building that has clearly missing scope:
    ///   - get_linked_elements: those elements are simply not harvested (the resolver skips
    ///     links it cannot reach), so "the structural frame has 0 elements" can mean "the
    ///     structural model is unloaded";
    ///   - get_obstacles / clash_detection: the element is not EXPORTED at all, so the clash
    ///     can never be found - and nothing says so.
    /// `list` makes that visible up front. `load` / `reload` put content back in scope.
    ///
    /// SCOPE: this is read/toggle of document state only. It never saves the document, and it
    /// does not reload a linked file with a different path (`Reload` keeps the stored path -
    /// there is deliberately no way to re-point a link here).
    /// </summary>
    public class ManageLinksEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Set at the end of every Execute and cleared by SetParameters or ResetCompletion; a
        /// caller should set parameters, raise the event, then wait on this handle.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private UIApplication _uiApp;
        /// <summary>
        /// Evaluated on every access from _uiApp, which only Execute assigns, so _doc is usable
        /// only once Execute has started.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ManageLinksRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(ManageLinksRequestInfo data)
        {
            RequestData = data;
            // Clearing here stops a wait that starts after this call from seeing the signal left
            // by an earlier Execute.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                // A null request becomes a default one; if its action is null it becomes "" and is
                // rejected below as an unknown action.
                var info = RequestData ?? new ManageLinksRequestInfo();
                var action = (info.Action ?? "").Trim().ToLowerInvariant();

                if (action == "list") { Result = ListLinks(sw, warnings); return; }

                if (action != "load" && action != "reload" && action != "unload")
                {
                    throw new ArgumentException(
                        $"Unknown action '{info.Action}'. Valid: list, load, reload, unload.");
                }

                // Throws when the document has no links or the id or name doesn't match; the catch
                // below turns that into an ok=false result.
                var link = ResolveLink(info);
                var before = StatusOf(link);

                // Only unloading an already-unloaded link is refused; load of an unloaded link and
                // reload in any state go ahead.
                if (action == "unload" && before == "Unloaded")
                {
                    throw new ArgumentException($"Link '{SafeName(link)}' is already unloaded.");
                }

                if (action == "load" && before == "Loaded")
                {
                    // Loading a loaded link RE-READS it from disk - still reported, because it
                    // is what the caller actually wants and is not an error.
                    warnings.Add($"Link '{SafeName(link)}' is already loaded - treating load as reload (re-reads the file from disk).");
                    // The changed action is what gets executed, reported in a dry-run plan and
                    // checked against the status afterwards.
                    action = "reload";
                }

                if (action == "unload")
                {
                    warnings.Add(
                        $"Unloading '{SafeName(link)}' makes get_obstacles and clash_detection BLIND to " +
                        "everything in it - both will produce clear-looking results that mean nothing for " +
                        "that content until it is loaded again. It also drops it from get_linked_elements.");
                }

                // A dry run still performs resolution, the load-to-reload switch and all warnings,
                // but calls nothing on the link, so only the status before is reported.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["dryRun"] = true,
                        ["txn"] = null,
                        ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["plan"] = new { action, linkId = link.Id.GetValue(), link = SafeName(link), status = before },
                    };
                    return;
                }

                switch (action)
                {
                    case "reload": link.Reload(); break;
                    case "load":   link.Load();   break;
                    case "unload": link.Unload(null); break;
                }

                // For load and reload any status other than "Loaded" (including "(unknown)") adds
                // a warning; for unload only "Loaded" does. Either way ok stays true.
                var after = StatusOf(link);
                if ((action != "unload" && after != "Loaded") || (action == "unload" && after == "Loaded"))
                {
                    warnings.Add(
                        $"Revit reported no error but the link's status afterwards is '{after}', not what " +
                        $"'{action}' should produce. The linked FILE may be missing or unreadable at its " +
                        "stored path - check `list` for the path.");
                }

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["link"] = new { id = link.Id.GetValue(), name = SafeName(link), status = before, statusAfter = after },
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Warnings gathered before the failure are kept in the error result.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    hint = (string)null,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                // Runs on every path, including the early returns for list and dry run and thrown
                // exceptions, so a waiter is always released.
                _resetEvent.Set();
            }
        }

        private object ListLinks(System.Diagnostics.Stopwatch sw, List<string> warnings)
        {
            // Not guarded: a collector failure here propagates to Execute's catch and the whole
            // list fails.
            var types = LinkTypes();

            // Instance counts per type, so the caller can tell a 1-instance link from an
            // unused one. Only RevitLinkInstance occurrences count - unloaded instances still
            // appear as instances.
            var instanceCounts = new Dictionary<long, int>();
            // A failure while counting instances only adds a warning; every row then reports an
            // instanceCount of 0.
            try
            {
                foreach (var instance in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var tid = instance.GetTypeId().GetValue();
                    // Keyed by type id. For example, two instances whose type id is 123 leave
                    // {123: 2}.
                    instanceCounts[tid] = instanceCounts.TryGetValue(tid, out var c) ? c + 1 : 1;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Instances could not be counted: {ex.Message}");
            }

            var rows = new List<object>();
            int unloaded = 0;
            foreach (var t in types)
            {
                var status = StatusOf(t);
                // Counts every status other than "Loaded", including "(unknown)", so the warning
                // below may include links whose status could not be read.
                if (status != "Loaded") unloaded++;
                rows.Add(new Dictionary<string, object>
                {
                    ["id"] = t.Id.GetValue(),
                    ["name"] = SafeName(t),
                    ["status"] = status,
                    ["path"] = PathOf(t),
                    ["instanceCount"] = instanceCounts.TryGetValue(t.Id.GetValue(), out var n) ? n : 0,
                });
            }

            if (unloaded > 0)
            {
                warnings.Add(
                    $"{unloaded} link(s) are not loaded. Everything in them is invisible to " +
                    "get_linked_elements, get_obstacles and clash_detection until loaded.");
            }
            // Checked separately from the unloaded count, so an empty document gets this warning
            // alone.
            if (rows.Count == 0)
            {
                warnings.Add("This document has no Revit links at all - it is not a federated model, or the discipline links were never placed.");
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["links"] = rows,
            };
        }

        /// <summary>
        /// Collects link types, not instances, so the ids shown by list and accepted as linkId are
        /// type ids.
        /// </summary>
        private List<RevitLinkType> LinkTypes()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>()
                .ToList();
        }

        /// <summary>
        /// A non-blank linkId wins and linkName is then ignored. Otherwise matching is exact case,
        /// then any case, then a unique substring. With links "Arch" and "Arch-Annex": "arch"
        /// matches "Arch" by any case, "Ann" matches only the annex, and "rch" hits both and
        /// throws.
        /// </summary>
        private RevitLinkType ResolveLink(ManageLinksRequestInfo info)
        {
            var types = LinkTypes();
            if (types.Count == 0)
                throw new InvalidOperationException($"This document has no Revit links - nothing to {info.Action}.");

            if (!string.IsNullOrWhiteSpace(info.LinkId))
            {
                if (!long.TryParse(info.LinkId.Trim(), out var id))
                    throw new ArgumentException($"linkId '{info.LinkId}' is not a number.");
                var hit = types.FirstOrDefault(t => t.Id.GetValue() == id);
                if (hit == null)
                    throw new ArgumentException($"No RevitLinkType with id {id}. Available: {Candidates(types)}");
                return hit;
            }

            if (string.IsNullOrWhiteSpace(info.LinkName))
                throw new ArgumentException($"One of linkId / linkName is required. Available: {Candidates(types)}");

            var want = info.LinkName.Trim();
            // Case-sensitive comparison comes first, so when two names differ only by case the one
            // typed exactly is chosen over the first any-case match.
            var exact = types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.Ordinal))
                     ?? types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // A name that failed to read becomes "", so that link can never match a non-empty
            // search.
            var partial = types.Where(t => (SafeName(t) ?? "").IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (partial.Count == 1) return partial[0];
            if (partial.Count > 1)
                throw new ArgumentException($"'{want}' matches {partial.Count} links: {string.Join(", ", partial.Select(t => $"'{SafeName(t)}'"))}. Name one exactly, or pass linkId.");

            throw new ArgumentException($"No link matches '{want}'. Available: {Candidates(types)}");
        }

        private static string Candidates(List<RevitLinkType> types)
        {
            // Only the first 20 links are listed, which keeps error messages short in large
            // federations.
            return string.Join(", ", types.Take(20).Select(t => $"'{SafeName(t)}' ({t.Id.GetValue()})"));
        }

        private static string StatusOf(RevitLinkType t)
        {
            // Any exception yields "(unknown)", which callers treat as not loaded.
            try { return t.GetLinkedFileStatus().ToString(); }
            catch { return "(unknown)"; }
        }

        /// <summary>
        /// Returns null when there is no external reference or the lookup throws; otherwise the
        /// absolute path as a user-visible string.
        /// </summary>
        private static string PathOf(RevitLinkType t)
        {
            try
            {
                var extRef = t.GetExternalFileReference();
                if (extRef == null) return null;
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
            }
            catch { return null; }
        }

        private static string SafeName(Element el)
        {
            try { return el.Name; }
            catch { return null; }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if Execute has not signalled within the timeout (10 s by default);
            // Result then still holds the previous value or null.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Manage Links";
        }
    }
}
