/*
 * Reads the elements of caller-named built-in categories out of the document's Revit links and
 * returns them as flat dictionaries, with positions mapped into host coordinates in millimetres. A
 * caller stores the request through SetParameters, raises the external event so Revit runs Execute
 * on its main thread, and blocks in WaitForCompletion until Execute signals the shared
 * ManualResetEvent from its finally block. Execute validates categories and limit, picks the
 * target link instances, and hands each one to ReadOneLink. ReadOneLink collects each category and
 * passes every element to Project to be flattened. Problems inside a link become warnings, while
 * bad input or a document without links ends the whole request with ok=false.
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
    /// get_linked_elements
    ///
    /// Reads elements out of LINKED models.
    ///
    /// Design notes:
    /// - Elements are grouped under the NAME and INT ID of their link instance, because
    ///   linked-element IDs are only unique within their own document and are NOT valid
    ///   against the host document or a different link.
    /// - Every position is returned in HOST coordinates via the link's total transform,
    ///   so the output can be used directly for placement work.
    /// - There is deliberately no "all categories" mode. An unfiltered collector over an
    ///   architectural model returns tens of thousands of elements. Callers must name categories.
    /// </summary>
    public class GetLinkedElementsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Completion gate that starts unsignalled. SetParameters and ResetCompletion clear it, and
        /// Execute sets it in finally, so WaitForCompletion returns true only after an Execute has
        /// finished, whether it succeeded or failed.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Read once at the start of Execute. If it is null, an empty request is used instead, and
        /// that request then fails the category check.
        /// </summary>
        public LinkedElementsRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Holds either the success dictionary or the anonymous error object. It is assigned before
        /// the gate is set, so a waiter that sees the signal finds this run's result.
        /// </summary>
        public object Result { get; private set; }

        private UIApplication _uiApp;
        /// <summary>
        /// Both accessors re-read from _uiApp on every use, so they are only valid once Execute has
        /// assigned it.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        // Revit internal units are feet; output is in mm.
        private const double FeetToMm = 304.8;
        /// <summary>
        /// 0.3048 squared. For example, 100 ft² times this factor gives 9.290304 m².
        /// </summary>
        private const double SqFtToSqM = 0.09290304;
        /// <summary>
        /// 0.3048 cubed, used to convert room volumes.
        /// </summary>
        private const double CuFtToCuM = 0.028316846592;

        /// <summary>
        /// The limit applies per category within each link, not to the whole response. Two
        /// categories at 500 can return up to 1000 elements from one link.
        /// </summary>
        private const int DefaultLimit = 500;
        private const int MaxLimit = 2000;

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// Storing the request clears the gate, so a wait that starts after this blocks until the
        /// next Execute completes.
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
                LinkedElementsRequestInfo info = RequestData ?? new LinkedElementsRequestInfo();

                // ---------------------------------------------------------------- input validation
                // Resolve category names BEFORE doing any per-link work, so a typo fails fast and
                // unambiguously instead of surfacing a different exception inside every link.
                if (info.Categories == null || info.Categories.Count == 0)
                {
                    throw new ArgumentException(
                        "get_linked_elements requires a non-empty 'categories' list (e.g. [\"OST_Rooms\"]). " +
                        "There is deliberately no all-categories mode: an unfiltered collect over a " +
                        "linked architectural model returns tens of thousands of elements and overflows the frame.");
                }

                var cats = new List<BuiltInCategory>();
                foreach (string catName in info.Categories)
                {
                    // Blank entries are skipped. If every entry is blank, cats stays empty and
                    // each link reports zero elements with no error.
                    if (string.IsNullOrWhiteSpace(catName)) continue;
                    string normalised = catName.Trim();
                    // IsDefined rejects numeric strings such as "99999" that TryParse would still
                    // accept as an undefined value. Case is ignored, so "ost_rooms" resolves. A
                    // category listed twice is collected twice, and its elements appear twice.
                    if (!Enum.TryParse(normalised, ignoreCase: true, out BuiltInCategory bic) ||
                        !Enum.IsDefined(typeof(BuiltInCategory), bic))
                    {
                        throw new ArgumentException(
                            $"Unknown category '{normalised}'. Category names are BuiltInCategory values, " +
                            "e.g. OST_Rooms, OST_Walls, OST_Doors, OST_Windows, OST_Floors, OST_Ceilings, " +
                            "OST_MEPSpaces, OST_Furniture.");
                    }
                    cats.Add(bic);
                }

                // A null, zero or negative limit falls back to 500. A limit of 5000 passes this
                // line and is then capped to 2000 with a warning.
                int limit = info.Limit.HasValue && info.Limit.Value > 0 ? info.Limit.Value : DefaultLimit;
                if (limit > MaxLimit)
                {
                    warnings.Add($"limit {limit} exceeds the commandset cap of {MaxLimit}; using {MaxLimit}.");
                    limit = MaxLimit;
                }

                // A null flag means parameters are left out.
                bool withParams = info.IncludeParameters ?? false;

                // ---------------------------------------------------------------- links
                var allLinks = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                // Having no links at all is an error. An unloaded link only produces a warning
                // further down.
                if (allLinks.Count == 0)
                {
                    throw new InvalidOperationException(
                        "This document contains no Revit links. get_linked_elements reads elements out of " +
                        "LINKED models; for the host document's own elements use get_current_view_elements.");
                }

                List<RevitLinkInstance> targets;
                if (!string.IsNullOrWhiteSpace(info.LinkId))
                {
                    // Matching is done on the decimal text of the instance id against the trimmed
                    // input, so " 123456 " matches id 123456. Non-numeric input never matches, and
                    // the error then lists every link as id = name.
                    targets = allLinks
                        .Where(i => i.Id.GetValue().ToString() == info.LinkId.Trim())
                        .ToList();
                    if (targets.Count == 0)
                    {
                        string available = string.Join("; ",
                            allLinks.Select(i => $"{i.Id.GetValue()} = {i.Name}"));
                        throw new ArgumentException(
                            $"No Revit link with id '{info.LinkId}'. Available links: {available}");
                    }
                }
                else
                {
                    targets = allLinks;
                }

                // ---------------------------------------------------------------- read
                var perLink = new List<object>();
                foreach (RevitLinkInstance instance in targets)
                {
                    // The same warnings list is passed into every link read, so warnings
                    // accumulate in link order.
                    perLink.Add(ReadOneLink(instance, cats, limit, withParams, warnings));
                }

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    // Milliseconds spent INSIDE the Revit main thread only.
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["links"] = perLink,
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Validation exceptions also end up here. Warnings gathered before the failure are
                // still returned alongside the error.
                Result = new
                {
                    ok = false,
                    // Exception message in full; never truncated here.
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                // The signal must come after Result is assigned. Without it, WaitForCompletion
                // would run out its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds the object for one link instance. An unloaded link, a failed transform or a
        /// failed collector each produce a warning, not an exception, so the remaining links are
        /// still read.
        /// </summary>
        private object ReadOneLink(
            RevitLinkInstance instance,
            List<BuiltInCategory> cats,
            int limit,
            bool withParams,
            List<string> warnings)
        {
            string instanceId = instance.Id.GetValue().ToString();
            string instanceName = instance.Name;

            Document linkDoc = null;
            try
            {
                // Caught here so that one broken link cannot abort the whole request. A throw
                // leaves linkDoc null, and the link is then reported as not loaded.
                linkDoc = instance.GetLinkDocument();
            }
            catch (Exception ex)
            {
                warnings.Add($"link '{instanceName}' (id {instanceId}): GetLinkDocument() threw: {ex.Message}");
            }

            if (linkDoc == null)
            {
                // Distinct from "this model has zero elements": the link is reported as not loaded.
                warnings.Add(
                    $"link '{instanceName}' (id {instanceId}) is not loaded - no elements read from it. " +
                    "Load it in Revit (Manage > Manage Links) and re-run.");
                return new { id = instanceId, name = instanceName, loaded = false, elementCount = 0, elements = new List<object>() };
            }

            // This transform is what makes the output usable for placement.
            Transform total;
            try
            {
                total = instance.GetTotalTransform();
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"link '{instanceName}' (id {instanceId}): GetTotalTransform() threw ({ex.Message}); " +
                    "falling back to the identity transform. " +
                    "COORDINATES FROM THIS LINK ARE IN LINK-LOCAL SPACE AND MUST NOT BE TRUSTED FOR PLACEMENT.");
                // With the identity transform, link-local coordinates pass through unchanged.
                total = Transform.Identity;
            }

            var elements = new List<object>();
            int truncatedCount = 0;

            foreach (BuiltInCategory cat in cats)
            {
                List<Element> found;
                try
                {
                    found = new FilteredElementCollector(linkDoc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
                catch (Exception ex)
                {
                    warnings.Add($"link '{instanceName}': collecting {cat} failed: {ex.Message}");
                    continue;
                }

                // truncatedCount adds up across categories. With limit 500, 620 walls and 510
                // doors give 120 + 10 = 130.
                if (found.Count > limit)
                {
                    truncatedCount += found.Count - limit;
                    warnings.Add(
                        $"link '{instanceName}': category {cat} has {found.Count} elements, " +
                        $"returning the first {limit} (raise `limit`, max {MaxLimit}).");
                    // Take keeps the collector's order, so which elements survive depends on that
                    // order.
                    found = found.Take(limit).ToList();
                }

                foreach (Element e in found)
                {
                    try
                    {
                        elements.Add(Project(e, total, linkDoc, withParams));
                    }
                    catch (Exception ex)
                    {
                        // Skipped elements do not count toward truncatedCount. elementCount only
                        // counts elements that were projected successfully.
                        warnings.Add($"link '{instanceName}': element {e?.Id.GetValue()} skipped: {ex.Message}");
                    }
                }
            }

            return new
            {
                id = instanceId,
                name = instanceName,
                loaded = true,
                elementCount = elements.Count,
                // Silent truncation would let a caller build against a partial element list and
                // never know. Zero is the affirmative "nothing was cut".
                truncatedCount,
                elements,
            };
        }

        /// <summary>
        /// Project one linked element into a flat, JSON-safe dictionary.
        ///
        /// COORDINATE RULE: any position emitted here is in host coordinates via
        /// <paramref name="xf"/>. Returning raw GetBoundingBox / Point / GetEndPoint values
        /// would leak link-local coords.
        /// </summary>
        private object Project(Element e, Transform xf, Document linkDoc, bool withParams)
        {
            // This id belongs to the link document and is only unique within that link.
            var o = new Dictionary<string, object>
            {
                ["id"] = e.Id.GetValue().ToString(),
                ["name"] = e.Name,
                ["category"] = e.Category?.Name,
            };

            // Level, resolved in the LINK's own document.
            try
            {
                if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId)
                {
                    // The level id is looked up in linkDoc, not the host, because it is a
                    // link-document id.
                    if (linkDoc.GetElement(e.LevelId) is Level lvl) o["level"] = lvl.Name;
                }
            }
            catch { /* not every element has a level */ }

            Location loc = e.Location;
            if (loc is LocationPoint lp && lp.Point != null)
            {
                // The point is mapped from link feet into host feet first, then converted. A point
                // at (1,0,0) ft with the identity transform gives x = 304.8.
                o["locationMm"] = ToMm(xf.OfPoint(lp.Point));
            }
            else if (loc is LocationCurve lc && lc.Curve != null)
            {
                o["startMm"] = ToMm(xf.OfPoint(lc.Curve.GetEndPoint(0)));
                o["endMm"] = ToMm(xf.OfPoint(lc.Curve.GetEndPoint(1)));
                // Length is read from the untransformed curve and scaled to mm. A 10 ft curve
                // gives 3048.
                o["lengthMm"] = Math.Round(lc.Curve.Length * FeetToMm, 3);
            }

            // Transform all eight corners of the box into host coordinates and take their
            // axis-aligned extent, so a rotated link still yields a correct min/max.
            try
            {
                // Passing a null view asks for the element's model bounding box, which is in link
                // coordinates.
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null)
                {
                    // Transforming only Min and Max would be wrong once the link is rotated. After
                    // a 90° rotation about Z, for example, the X and Y extents swap, and only the
                    // eight transformed corners give the true host min/max.
                    var corners = new List<XYZ>
                    {
                        new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                        new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                        new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                        new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
                    }.Select(c => xf.OfPoint(c)).ToList();
                    o["boundingBoxMm"] = new
                    {
                        min = new { x = Math.Round(corners.Min(c => c.X) * FeetToMm, 3), y = Math.Round(corners.Min(c => c.Y) * FeetToMm, 3), z = Math.Round(corners.Min(c => c.Z) * FeetToMm, 3) },
                        max = new { x = Math.Round(corners.Max(c => c.X) * FeetToMm, 3), y = Math.Round(corners.Max(c => c.Y) * FeetToMm, 3), z = Math.Round(corners.Max(c => c.Z) * FeetToMm, 3) },
                    };
                }
            }
            catch { /* some model elements have no geometry */ }

            // Room data is reported in both unit systems and rounded to 4 decimals. An area of 100
            // ft² gives areaM2 = 9.2903.
            if (e is Room room)
            {
                double areaFt2 = room.Area;
                o["roomData"] = new
                {
                    number = room.Number,
                    name = room.Name,
                    areaFt2 = Math.Round(areaFt2, 4),
                    areaM2 = Math.Round(areaFt2 * SqFtToSqM, 4),
                    volumeFt3 = Math.Round(room.Volume, 4),
                    volumeM3 = Math.Round(room.Volume * CuFtToCuM, 4),
                    unboundedHeightMm = Math.Round(room.UnboundedHeight * FeetToMm, 3),
                    // An unplaced room has no location.
                    isPlaced = room.Location != null,
                };
            }

            if (withParams)
            {
                var ps = new List<object>();
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        // The unit-formatted string is preferred, with the raw string as a
                        // fallback, so value can be null when neither applies.
                        ps.Add(new
                        {
                            name = p.Definition?.Name,
                            value = p.AsValueString() ?? p.AsString(),
                            storageType = p.StorageType.ToString(),
                            isReadOnly = p.IsReadOnly,
                        });
                    }
                    catch { /* some parameters throw on read */ }
                }
                // The key is only added when parameters were requested. An element whose
                // parameters all throw gets an empty list.
                o["parameters"] = ps;
            }

            return o;
        }

        /// <summary>
        /// Expects host-space feet and rounds each axis to 3 decimal places in mm.
        /// </summary>
        private static object ToMm(XYZ p) => new
        {
            x = Math.Round(p.X * FeetToMm, 3),
            y = Math.Round(p.Y * FeetToMm, 3),
            z = Math.Round(p.Z * FeetToMm, 3),
        };

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, which defaults to 10
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        /// <summary>
        /// Matches the command name that this handler's error messages refer to.
        /// </summary>
        public string GetName() => "get_linked_elements";
    }
}
