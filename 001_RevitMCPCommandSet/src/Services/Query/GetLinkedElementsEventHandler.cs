/*
 * Answers the remote "get_linked_elements" command inside Revit's external-event context and
 * reports back through a waitable reset event. A caller stores a request with SetParameters,
 * Execute runs, and the caller blocks in WaitForCompletion until Execute signals. Execute checks
 * the category names and the limit, finds the link instances in the open document, and passes each
 * chosen instance to ReadOneLink. ReadOneLink collects each category from that link's document,
 * caps the count, and sends every element through Project, which maps link-space feet to
 * host-space millimetres using the link's total transform. Problems with a single link, category
 * or element become warnings; only bad input or an unexpected exception makes the whole result
 * ok=false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Read-only extraction of elements held in Revit LINKED models.
    ///
    /// Coordinates are transformed by the link instance's GetTotalTransform() so every
    /// returned X/Y/Z is in the HOST model's coordinate space, and converted to millimetres.
    ///
    /// Nothing here writes to the document.
    /// </summary>
    public class GetLinkedElementsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, SetParameters and
        /// ResetCompletion clear it, and WaitForCompletion blocks on it.
        /// </summary>
        readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned at the start of Execute, so _uiDoc and _doc only work once Execute has begun.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// Revit stores lengths in feet. The area and volume factors are this value in metres
        /// squared and cubed (0.3048² and 0.3048³).
        /// </summary>
        const double FeetToMm = 304.8;
        const double SqFtToSqM = 0.09290304;
        const double CuFtToCuM = 0.028316846592;
        /// <summary>
        /// Applies per category per link when Limit is missing or not positive.
        /// </summary>
        const int DefaultLimit = 500;
        /// <summary>Hard ceiling. A link can easily hold 100k+ elements; this command is for reading totals, not all of them</summary>
        const int MaxLimit = 2000;

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        public LinkedElementsRequestInfo RequestData { get; private set; }

        public object Result { get; private set; }

        /// <summary>
        /// Clears the event too, so a signal left from the previous run cannot satisfy the next
        /// wait.
        /// </summary>
        public void SetParameters(LinkedElementsRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                // A missing request becomes an empty one, which then fails the category check
                // below with a clear message.
                var info = RequestData ?? new LinkedElementsRequestInfo();

                if (info.Categories == null || info.Categories.Count == 0)
                    throw new ArgumentException(
                        "get_linked_elements requires a non-empty 'categories' list (e.g. [\"OST_Rooms\"]). " +
                        "There is deliberately no all-categories mode: an unfiltered collect over a " +
                        "linked architectural model returns tens of thousands of elements and overflows the frame.");

                var cats = new List<BuiltInCategory>();
                foreach (var raw in info.Categories)
                {
                    // Blank entries are skipped without a warning. A list made only of blanks
                    // passes the check above, so every loaded link comes back with zero elements.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var name = raw.Trim();
                    // Parsing ignores case. IsDefined is also needed because TryParse accepts any
                    // numeric string, such as "99999999", as an enum value.
                    if (!Enum.TryParse(name, true, out BuiltInCategory bic) || !Enum.IsDefined(typeof(BuiltInCategory), bic))
                        throw new ArgumentException(
                            $"Unknown category '{name}'. Category names are BuiltInCategory values, " +
                            "e.g. OST_Rooms, OST_Walls, OST_Doors, OST_Windows, OST_Floors, OST_Ceilings, OST_MEPSpaces, OST_Furniture.");
                    cats.Add(bic);
                }

                // Examples: null gives 500, 0 or -3 gives 500, 5000 gives 2000 with a warning.
                int limit = info.Limit ?? DefaultLimit;
                if (limit <= 0) limit = DefaultLimit;
                if (limit > MaxLimit)
                {
                    warnings.Add($"limit {limit} exceeds the commandset cap of {MaxLimit}; using {MaxLimit}.");
                    limit = MaxLimit;
                }
                bool withParams = info.IncludeParameters ?? false;

                // Every placed instance counts separately, so a model linked twice is read twice,
                // each time with its own transform.
                var links = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                if (links.Count == 0)
                    throw new InvalidOperationException(
                        "This document contains no Revit links. get_linked_elements reads elements out of LINKED " +
                        "models; for the host document's own elements use get_current_view_elements.");

                List<RevitLinkInstance> targets;
                if (!string.IsNullOrWhiteSpace(info.LinkId))
                {
                    // Matches the id's decimal text exactly after trimming, so "0123" does not
                    // match id 123.
                    targets = links.Where(i => i.Id.GetValue().ToString() == info.LinkId.Trim()).ToList();
                    if (targets.Count == 0)
                        throw new ArgumentException(
                            $"No Revit link with id '{info.LinkId}'. Available links: " +
                            string.Join("; ", links.Select(i => $"{i.Id.GetValue()} = {i.Name}")));
                }
                else
                {
                    targets = links;
                }

                var outLinks = new List<object>();
                // All links write into one shared warnings list, which appears once at the top
                // level of the result.
                foreach (var inst in targets)
                {
                    outLinks.Add(ReadOneLink(inst, cats, limit, withParams, warnings));
                }

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["links"] = outLinks
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A failure still returns the warnings gathered before the exception, alongside
                // the message and the elapsed time.
                Result = new { ok = false, error = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Runs on success and failure alike, so a waiting caller is always released.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Reads every requested category out of one link document.
        /// </summary>
        private object ReadOneLink(RevitLinkInstance instance, List<BuiltInCategory> cats, int limit, bool withParams, List<string> warnings)
        {
            string idStr = instance.Id.GetValue().ToString();
            string linkName = instance.Name;

            Document linkDoc = null;
            // A throw here leaves linkDoc null, so the link gets two warnings and is reported as
            // not loaded.
            try { linkDoc = instance.GetLinkDocument(); }
            catch (Exception ex) { warnings.Add($"link '{linkName}' (id {idStr}): GetLinkDocument() threw: {ex.Message}"); }

            if (linkDoc == null)
            {
                warnings.Add($"link '{linkName}' (id {idStr}) is not loaded - no elements read from it. Load it in Revit (Manage > Manage Links) and re-run.");
                // Unloaded entries carry no droppedByLimit field.
                return new { linkId = idStr, linkName, loaded = false, elementCount = 0, elements = new List<object>() };
            }

            Transform xf;
            try { xf = instance.GetTotalTransform(); }
            catch (Exception ex)
            {
                warnings.Add($"link '{linkName}' (id {idStr}): GetTotalTransform() threw ({ex.Message}); falling back to the identity transform. " +
                             "COORDINATES FROM THIS LINK ARE IN LINK-LOCAL SPACE AND MUST NOT BE TRUSTED FOR PLACEMENT.");
                // Identity keeps the output shape intact, but the points stay in the link's own
                // space; the warning above says so.
                xf = Transform.Identity;
            }

            var elements = new List<object>();
            int droppedByLimit = 0;

            foreach (var bic in cats)
            {
                List<Element> found;
                try
                {
                    // WhereElementIsNotElementType drops type definitions, so only placed
                    // instances are returned. A failed collect skips just this category.
                    found = new FilteredElementCollector(linkDoc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
                catch (Exception ex)
                {
                    warnings.Add($"link '{linkName}': collecting {bic} failed: {ex.Message}");
                    continue;
                }

                // The cap applies per category, so two categories can return up to twice the limit
                // from one link. Example: 2600 walls with limit 2000 keeps the first 2000 in
                // collector order and adds 600 to droppedByLimit.
                if (found.Count > limit)
                {
                    droppedByLimit += found.Count - limit;
                    warnings.Add($"link '{linkName}': category {bic} has {found.Count} elements, " +
                                 $"returning the first {limit} (raise `limit`, max {MaxLimit}).");
                    found = found.Take(limit).ToList();
                }

                foreach (var e in found)
                {
                    // elementCount counts only the elements that projected successfully; skipped
                    // ones appear only as warnings.
                    try { elements.Add(Project(e, xf, linkDoc, withParams)); }
                    catch (Exception ex) { warnings.Add($"link '{linkName}': element {e?.Id?.GetValue()} skipped: {ex.Message}"); }
                }
            }

            return new
            {
                linkId = idStr,
                linkName,
                loaded = true,
                elementCount = elements.Count,
                droppedByLimit,
                elements
            };
        }

        /// <summary>
        /// Projects one linked element into a host-coordinate DTO.
        /// </summary>
        private object Project(Element e, Transform xf, Document linkDoc, bool withParams)
        {
            var dto = new Dictionary<string, object>
            {
                ["id"] = e.Id.GetValue().ToString(),
                ["name"] = e.Name,
                ["category"] = e.Category?.Name,
            };

            try
            {
                // The level is looked up in the link document because the element's ids belong
                // there. Any failure just leaves the "level" key out.
                if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId &&
                    linkDoc.GetElement(e.LevelId) is Level lvl)
                {
                    dto["level"] = lvl.Name;
                }
            }
            catch { }

            // ---- location (mm, host space) ----
            switch (e.Location)
            {
                // Elements whose Location is neither a point nor a curve get no location keys at
                // all.
                case LocationPoint lp when lp.Point != null:
                    dto["locationMm"] = ToMm(xf.OfPoint(lp.Point));
                    break;
                case LocationCurve lc when lc.Curve != null:
                    dto["startMm"] = ToMm(xf.OfPoint(lc.Curve.GetEndPoint(0)));
                    dto["endMm"] = ToMm(xf.OfPoint(lc.Curve.GetEndPoint(1)));
                    // The length is taken from the link-space curve and converted from feet,
                    // unlike the end points, which are transformed first.
                    dto["lengthMm"] = Math.Round(lc.Curve.Length * FeetToMm, 3);
                    break;
            }

            // ---- 3D bounding box (mm, host space) ----
            try
            {
                // Transforming only Min and Max would give a wrong box once the link is rotated.
                // So all eight corners are transformed and a new host-aligned box is taken around
                // them. Bits 0, 1 and 2 of i choose Max for X, Y and Z; for example, i=5 (binary
                // 101) gives (Max.X, Min.Y, Max.Z).
                var bb = e.get_BoundingBox(null);
                if (bb != null)
                {
                    var corners = new List<XYZ>();
                    for (int i = 0; i < 8; i++)
                        corners.Add(new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                                            (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                            (i & 4) == 0 ? bb.Min.Z : bb.Max.Z));
                    var t = corners.Select(c => xf.OfPoint(c)).ToList();
                    dto["boundingBoxMm"] = new
                    {
                        min = new { x = Math.Round(t.Min(c => c.X) * FeetToMm, 3), y = Math.Round(t.Min(c => c.Y) * FeetToMm, 3), z = Math.Round(t.Min(c => c.Z) * FeetToMm, 3) },
                        max = new { x = Math.Round(t.Max(c => c.X) * FeetToMm, 3), y = Math.Round(t.Max(c => c.Y) * FeetToMm, 3), z = Math.Round(t.Max(c => c.Z) * FeetToMm, 3) }
                    };
                }
            }
            catch { }

            // ---- room-specific measurements ----
            if (e is Room room)
            {
                // An unplaced room has no location; a placed one that is not enclosed has zero area.
                double areaFt2 = room.Area;
                dto["roomData"] = new
                {
                    number = room.Number,
                    name = room.Name,
                    areaSqFt = Math.Round(areaFt2, 4),
                    areaSqM = Math.Round(areaFt2 * SqFtToSqM, 4),
                    volumeCuFt = Math.Round(room.Volume, 4),
                    volumeCuM = Math.Round(room.Volume * CuFtToCuM, 4),
                    unboundedHeightMm = Math.Round(room.UnboundedHeight * FeetToMm, 3),
                    placed = room.Location != null
                };
            }

            if (withParams)
            {
                var ps = new List<object>();
                // Each parameter prefers its display-formatted value and falls back to the raw
                // string. Parameters that throw are left out silently.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        ps.Add(new
                        {
                            name = p.Definition?.Name,
                            value = p.AsValueString() ?? p.AsString(),
                            storageType = p.StorageType.ToString(),
                            readOnly = p.IsReadOnly
                        });
                    }
                    catch { }
                }
                dto["parameters"] = ps;
            }

            return dto;
        }

        /// <summary>
        /// Rounds to three decimals after converting; for example, (1, 2.5, 0) ft becomes (304.8,
        /// 762, 0) mm.
        /// </summary>
        private static object ToMm(XYZ p) => new
        {
            x = Math.Round(p.X * FeetToMm, 3),
            y = Math.Round(p.Y * FeetToMm, 3),
            z = Math.Round(p.Z * FeetToMm, 3)
        };

        /// <summary>
        /// Returns false if the event is not signalled within the timeout, which defaults to ten
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Must match the command name the remote side sends, and the name used in the error
            // messages above.
            return "get_linked_elements";
        }
    }
}
