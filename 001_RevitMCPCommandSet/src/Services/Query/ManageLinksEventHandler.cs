/*
 * Runs the query.manage_links request inside Revit's external-event callback. SetParameters stores
 * the request and clears the completion signal, Execute dispatches on the action, and
 * WaitForCompletion lets the requesting thread block until Execute signals in its finally block. A
 * list call gathers every RevitLinkType with its status, scrubbed path and placed-instance count,
 * plus linked CAD ImportInstances with level, view ownership, pin state and format. Load, reload
 * and unload first resolve one link by id or name, may stop at a dry-run plan, then act and
 * re-read the status so the reply reports the outcome. Every path stores its reply in Result, and
 * failures become an ok=false object rather than escaping.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// External-event handler for query.manage_links.
    ///
    /// Revit links are read-only documents, so this tool exists chiefly for
    /// the obstacle/clash workflow: unload a discipline link to clear the view
    /// ("hide structure so I can coordinate round the ducts"), then reload it
    /// when the structure is wanted back. Unloading an already-unloaded link
    /// is refused.
    /// </summary>
    public class ManageLinksEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion clear it and Execute's finally
        /// sets it, so each wait pairs with one Execute.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Captured at the start of each Execute. _uiDoc and _doc read through it, so the helpers
        /// below can only be used while Execute is running.
        /// </summary>
        private UIApplication _uiApp;
        public void ResetCompletion() { _resetEvent.Reset(); }

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public ManageLinksRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Holds either a Dictionary or an anonymous object, depending on which path Execute took.
        /// </summary>
        public object Result { get; private set; }

        public void SetParameters(ManageLinksRequestInfo data)
        {
            RequestData = data;
            // Clearing here means a wait started after this call cannot see the previous request's
            // signal.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                // A null request is replaced by a default-constructed one, so the lines below
                // never dereference null.
                var info = RequestData ?? new ManageLinksRequestInfo();
                // Actions are matched after trimming and lower-casing, so " Unload " is accepted
                // as unload.
                var action = (info.Action ?? "").Trim().ToLowerInvariant();

                // list needs no link resolution and returns before ResolveLink, so it also works
                // in a document with no Revit links.
                if (action == "list")
                {
                    Result = ListLinks(sw, warnings);
                    return;
                }
                if (action != "load" && action != "reload" && action != "unload")
                    throw new ArgumentException(
                        $"Unknown action '{info.Action}'. Valid: list, load, reload, unload.");

                // ResolveLink throws when there are no links, the id is bad, or the name is
                // ambiguous or unknown. Those messages reach the caller through the catch below.
                var type = ResolveLink(info);
                // Taken once before acting and reported as statusBefore. StatusOf yields
                // "(unknown)" rather than throwing.
                var status = StatusOf(type);

                // Unloading what is already unloaded is refused.
                if (action == "unload" && status == nameof(LinkedFileStatus.Unloaded))
                    throw new ArgumentException($"Link '{SafeName(type)}' is already unloaded.");
                // A load on a loaded link is turned into a reload, so the switch calls Reload and
                // the plan or result shows "reload".
                if (action == "load" && status == nameof(LinkedFileStatus.Loaded))
                {
                    warnings.Add($"Link '{SafeName(type)}' is already loaded - treating load as reload (re-reads the file from disk).");
                    action = "reload";
                }

                // Added before the dry-run check, so a dry-run unload carries the same warning.
                if (action == "unload")
                    warnings.Add(
                        $"Unloading '{SafeName(type)}' makes get_obstacles and clash_detection BLIND to " +
                        "everything in it - both will produce clear-looking results that mean nothing for " +
                        "that content until it is loaded again. It also drops it from get_linked_elements.");

                // A dry run stops after validation. The link has been resolved and the refusals
                // above have applied, but nothing is changed, txn is null, and the reported status
                // is the one before any action.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["plan"] = new
                        {
                            action, linkId = type.Id.GetValue(), link = SafeName(type), status,
                        },
                    };
                    return;
                }

                switch (action)
                {
                    case "reload": type.Reload();                                     break;
                    case "load":   type.Load();                                       break;
                    case "unload": type.Unload(null /* saveCallback */);             break;
                }

                // Report what actually happened rather than what was asked.
                var after = StatusOf(type);
                // For unload, any status other than Loaded counts as success; for load and reload,
                // only Loaded does. Example: a reload whose file is missing ends in a non-Loaded
                // status, so wanted is false and the warning below is added while ok stays true.
                bool wanted = action == "unload"
                    ? after != nameof(LinkedFileStatus.Loaded)
                    : after == nameof(LinkedFileStatus.Loaded);
                if (!wanted)
                    warnings.Add(
                        $"Revit reported no error but the link's status afterwards is '{after}', not " +
                        $"what '{action}' should produce. The linked FILE may be missing or unreadable " +
                        "at its stored path - check `list` for the path.");

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                    ["link"] = new { id = type.Id.GetValue(), name = SafeName(type), statusBefore = status, statusAfter = after },
                };
            }
            catch (Exception ex)
            {
                // The warnings gathered before the failure are still returned alongside the
                // scrubbed message.
                sw.Stop();
                // Revit's own messages can contain the user's linked-file paths.
                Result = new { ok = false, error = LocalFileAccess.ScrubKnown(ex.Message),
                               txn = (string)null, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally { _resetEvent.Set(); }
        }

        /// <summary>
        /// Every link TYPE in the document with its status and how many
        /// instances of it are placed. Status is the whole point of `list` -
        /// it tells you, before get_linked_elements / get_obstacles come back
        /// empty, that the link is simply not loaded.
        ///
        /// Also reports the CAD links (DWG/DXF/DGN/SAT/SKP/3DM/OBJ) under
        /// `cadLinks` rather than omitting them: a DWG is an ImportInstance,
        /// not a RevitLinkType, so enumerating RevitLinkType alone would return
        /// `links: []` for a document whose only link is a CAD file -
        /// indistinguishable from "this document has no links".
        ///
        /// CAD links are NOT touched by load/reload/unload: those are Revit-link
        /// verbs. A CAD link is read by its id with read_cad_layers.
        /// </summary>
        private object ListLinks(Stopwatch sw, List<string> warnings)
        {
            // Read first. The counts below are keyed by the same long id that t.Id.GetValue()
            // gives, so the two can be joined.
            var types = LinkTypes();

            // Instance counts per type - a type can be placed more than once.
            var counts = new Dictionary<long, int>();
            try
            {
                // Counts every placed RevitLinkInstance by its type id. If enumeration fails, the
                // warning is added and every instanceCount falls back to 0.
                foreach (var inst in new FilteredElementCollector(_doc)
                                     .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    long typeId = inst.GetTypeId().GetValue();
                    // Example: two instances of type 12 and one of type 15 leave {12: 2, 15: 1}. A
                    // type with no placed instance gets no entry and reports 0.
                    counts[typeId] = counts.TryGetValue(typeId, out int c) ? c + 1 : 1;
                }
            }
            catch (Exception ex) { warnings.Add($"Instances could not be counted: {ex.Message}"); }

            var links = new List<object>();
            int unloaded = 0;
            foreach (var t in types)
            {
                string status = StatusOf(t);
                // A link whose status cannot be read ("(unknown)") is also counted as not loaded.
                if (status != nameof(LinkedFileStatus.Loaded)) unloaded++;
                links.Add(new
                {
                    id = t.Id.GetValue(), name = SafeName(t), status, path = PathOf(t),
                    instanceCount = counts.TryGetValue(t.Id.GetValue(), out int c) ? c : 0,
                });
            }

            // CAD links (ImportInstance, IsLinked) - see read_cad_layers. They
            // are reported here rather than silently omitted: omitting them
            // makes a DWG-linked model look as if it had no links at all.
            var cadLinks = ListCadLinks(warnings);

            if (unloaded > 0)
                warnings.Add($"{unloaded} link(s) are not loaded. Everything in " +
                             "them is invisible to get_linked_elements, get_obstacles and clash_detection " +
                             "until loaded.");
            // The message tells a document with no links of any kind apart from one whose only
            // links are CAD files.
            if (links.Count == 0)
                warnings.Add(cadLinks.Count == 0
                    ? "This document has no Revit links at all - it is not a federated model, or the discipline links were never placed."
                    : $"This document has no Revit links; its {cadLinks.Count} CAD link(s) are " +
                      "under cadLinks.");
            if (cadLinks.Count > 0)
                warnings.Add("cadLinks are linked CAD files (DWG, DXF, DGN, SAT, SKP, 3DM, OBJ). " +
                             "load, reload and unload act on Revit links only; read_cad_layers reads a CAD " +
                             "link's layers by its id.");

            sw.Stop();
            // Unlike the load, reload and unload replies, this one carries no txn key.
            return new
            {
                ok = true,
                ms = sw.ElapsedMilliseconds,
                warnings,
                links,
                cadLinks,
            };
        }

        /// <summary>
        /// Enumerate the linked CAD files. DWG, DXF, DGN, SAT, SKP, 3DM and OBJ
        /// are all the same ImportInstance and are not special-cased.
        /// </summary>
        private List<Dictionary<string, object>> ListCadLinks(List<string> warnings)
        {
            // An exception outside the per-element try blocks ends enumeration with a warning, and
            // whatever was collected so far is still returned.
            var outList = new List<Dictionary<string, object>>();
            try
            {
                foreach (var inst in new FilteredElementCollector(_doc)
                                     .OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
                {
                    // IsLinked separates a live external CAD link from a model
                    // whose geometry was imported IN rather than referenced.
                    bool linked;
                    // An instance whose IsLinked throws is skipped rather than failing the whole
                    // list.
                    try { linked = inst.IsLinked; }
                    catch { continue; }
                    if (!linked) continue;

                    Element type = null;
                    try { type = _doc.GetElement(inst.GetTypeId()); } catch { }
                    // SafeName returns null for a null type, because reading Name on null throws
                    // and is caught. The category name is then used instead.
                    string name = SafeName(type) ?? inst.Category?.Name;
                    var level = CadLinkLevel(inst);
                    Autodesk.Revit.DB.View ownerView = null;
                    bool viewSpecific = false;
                    try
                    {
                        viewSpecific = inst.ViewSpecific;
                        // OwnerViewId is only followed for view-specific instances; otherwise
                        // ownerView stays null.
                        if (viewSpecific) ownerView = _doc.GetElement(inst.OwnerViewId) as Autodesk.Revit.DB.View;
                    }
                    catch { }

                    bool? pinned = null;
                    // Left null rather than false when Pinned cannot be read, so the reply tells
                    // unknown apart from unpinned.
                    try { pinned = inst.Pinned; } catch { }

                    outList.Add(new Dictionary<string, object>
                    {
                        ["id"] = inst.Id.GetValue(),
                        ["typeId"] = type != null ? (object)type.Id.GetValue() : null,
                        ["name"] = name,
                        // Not narrowed to dwg: every CAD format Revit links is
                        // reported the same way.
                        ["kind"] = "cad_link",
                        ["format"] = CadFormat(name),
                        ["level"] = level?.Name,
                        ["levelId"] = level != null ? (object)level.Id.GetValue() : null,
                        ["viewSpecific"] = viewSpecific,
                        ["ownerView"] = ownerView?.Name,
                        ["pinned"] = pinned,
                        ["status"] = CadStatusOf(type),
                        ["path"] = CadPathOf(type),
                    });
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"CAD links could not be listed: {ex.Message}");
            }
            return outList;
        }

        /// <summary>
        /// The level a CAD link is hosted on: read from its base-level
        /// parameter, with the element's LevelId as a fallback. Null for a
        /// view-specific link or when neither resolves to a level.
        /// </summary>
        private Level CadLinkLevel(ImportInstance inst)
        {
            try
            {
                // The parameter is read by its built-in id and used only when it stores an
                // ElementId that resolves to a Level.
                var p = inst.get_Parameter((BuiltInParameter)(-1007702));
                if (p != null && p.StorageType == StorageType.ElementId)
                    if (_doc.GetElement(p.AsElementId()) is Level lv) return lv;
                // Fallback for when the parameter gives no level.
                if (inst.LevelId != null && inst.LevelId != ElementId.InvalidElementId)
                    return _doc.GetElement(inst.LevelId) as Level;
            }
            catch { }
            // Also reached when any lookup throws, since the catch swallows the exception.
            return null;
        }

        /// <summary>
        /// The link's own extension - dwg/dxf/dgn/sat/skp/3dm/obj - read from
        /// its name. Null when the name carries no plausible extension.
        /// </summary>
        internal static string CadFormat(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The last dot decides, so "plan.v2.dwg" yields "dwg".
            int dot = name.LastIndexOf('.');
            if (dot < 0 || dot == name.Length - 1) return null;
            string ext = name.Substring(dot + 1).Trim().ToLowerInvariant();
            // Rejects extensions longer than 5 characters or containing anything other than
            // letters and digits. Example: "site plan.dwg" gives "dwg". "Rev 1.2 plan" gives "2
            // plan", which holds a space, so the result is null. "notes." already returned null on
            // the line above.
            if (ext.Length == 0 || ext.Length > 5 || !ext.All(char.IsLetterOrDigit)) return null;
            return ext;
        }

        /// <summary>
        /// Null when there is no type or it is not an external file reference. "(unknown)" when
        /// reading the status throws, matching StatusOf.
        /// </summary>
        private static string CadStatusOf(Element type)
        {
            try
            {
                if (type == null || !type.IsExternalFileReference()) return null;
                return type.GetExternalFileReference().GetLinkedFileStatus().ToString();
            }
            catch { return "(unknown)"; }
        }

        private static string CadPathOf(Element type)
        {
            try
            {
                if (type == null || !type.IsExternalFileReference()) return null;
                var er = type.GetExternalFileReference();
                if (er == null) return null;
                // Scrubbed like every other path we return: this is a user's
                // saved file.
                return LocalFileAccess.ScrubKnown(
                    ModelPathUtils.ConvertModelPathToUserVisiblePath(er.GetAbsolutePath()));
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-collected on every call, so ListLinks and ResolveLink each work from their own
        /// snapshot.
        /// </summary>
        private List<RevitLinkType> LinkTypes()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList();
        }

        /// <summary>
        /// Resolve the link to act on by id or by name - and refuse an
        /// AMBIGUOUS name rather than acting on whichever comes first.
        /// </summary>
        private RevitLinkType ResolveLink(ManageLinksRequestInfo info)
        {
            var types = LinkTypes();
            if (types.Count == 0)
                throw new InvalidOperationException(
                    $"This document has no Revit links - nothing to {info.Action}.");

            // An id, when given, wins over any name. A non-numeric or unmatched id fails rather
            // than falling back to the name.
            if (!string.IsNullOrWhiteSpace(info.LinkId))
            {
                if (!long.TryParse(info.LinkId.Trim(), out long id))
                    throw new ArgumentException($"linkId '{info.LinkId}' is not a number.");
                var byId = types.FirstOrDefault(t => t.Id.GetValue() == id);
                if (byId == null)
                    throw new ArgumentException($"No RevitLinkType with id {id}. Available: {Candidates(types)}");
                return byId;
            }

            if (string.IsNullOrWhiteSpace(info.LinkName))
                throw new ArgumentException($"One of linkId / linkName is required. Available: {Candidates(types)}");

            // Exact match before substring, so a name contained in another
            // link's name still resolves to itself.
            var want = info.LinkName.Trim();
            // Tries a case-sensitive exact match, then a case-insensitive one, then a unique
            // substring. Example: with links "Arch" and "Arch-Site", "Arch" picks "Arch" and
            // "arch" picks "Arch" at the second step. "site" picks "Arch-Site" as the only
            // substring hit, while "ar" matches both and is refused.
            var exact = types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.Ordinal))
                     ?? types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // A link whose name cannot be read is treated as an empty name, which never contains
            // the non-blank search text.
            var partial = types.Where(t => (SafeName(t) ?? "")
                .IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (partial.Count == 1) return partial[0];
            if (partial.Count > 1)
                throw new ArgumentException(
                    $"'{want}' matches {partial.Count} links: " +
                    $"{string.Join(", ", partial.Select(t => $"'{SafeName(t)}'"))}. " +
                    "Name one exactly, or pass linkId.");
            throw new ArgumentException($"No link matches '{want}'. Available: {Candidates(types)}");
        }

        private static string Candidates(List<RevitLinkType> types)
        {
            // Only the first 20 links are listed, so error messages stay short in large federated
            // models.
            return string.Join(", ", types.Take(20)
                .Select(t => $"'{SafeName(t)}' ({t.Id.GetValue()})"));
        }

        private static string StatusOf(RevitLinkType t)
        {
            try
            {
                var s = t.GetLinkedFileStatus();
                return s.ToString();
            }
            catch { return "(unknown)"; }
        }

        private static string PathOf(RevitLinkType t)
        {
            try
            {
                var er = t.GetExternalFileReference();
                if (er == null) return null;
                // Scrubbed like every other path we return: this is a user's
                // saved file and may sit inside their profile.
                return LocalFileAccess.ScrubKnown(
                    ModelPathUtils.ConvertModelPathToUserVisiblePath(er.GetAbsolutePath()));
            }
            catch { return null; }
        }

        /// <summary>
        /// Turns any failure reading Name, including a null element, into null, so listing and
        /// matching keep going.
        /// </summary>
        private static string SafeName(Element el)
        {
            try { return el.Name; } catch { return null; }
        }

        /// <summary>
        /// Returns false on timeout. Result may then still hold the previous request's reply.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Manage Links";
    }
}
