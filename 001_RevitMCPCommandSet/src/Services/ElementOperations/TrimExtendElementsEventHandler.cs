/*
 * Trims or extends one or more curve-based elements against a boundary curve. The request names
 * the elements to change, a boundary, and an action word. The boundary comes from another
 * element's location curve, that element's bounding box, a target element, or explicit start and
 * end coordinates, tried in that order. All elements are changed inside a single transaction. For
 * each one, the first intersection with the boundary sets a new end, and an element that cannot be
 * intersected or changed is skipped. The ids of the elements whose curves were replaced are
 * returned through SetSuccess.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    public class TrimExtendElementsEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request payload set by SetParameters and read by ExecuteCore.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Trim/Extend Elements";

        public void SetParameters(JObject parameters)
        {
            _parameters = parameters;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            // Get element(s) to trim/extend
            var elementIdsToken = _parameters["elementIds"];
            var singleElementId = _parameters["elementId"]?.Value<long?>();
            var elementId1 = _parameters["elementId1"]?.Value<long?>();
            var elementId2 = _parameters["elementId2"]?.Value<long?>();

            List<ElementId> elementsToProcess = new List<ElementId>();

            // Precedence: elementIds wins, then elementId, then elementId1 plus an optional
            // elementId2. Later keys are ignored once an earlier one is present.
            if (elementIdsToken != null)
            {
                // elementIds may be a JSON array or a single scalar id, and both produce a list.
                if (elementIdsToken is JArray arr)
                    elementsToProcess = arr.Select(t => CreateElementId(t.Value<long>())).ToList();
                else
                    elementsToProcess = new List<ElementId> { CreateElementId(elementIdsToken.Value<long>()) };
            }
            else if (singleElementId.HasValue)
            {
                elementsToProcess.Add(CreateElementId(singleElementId.Value));
            }
            else if (elementId1.HasValue)
            {
                elementsToProcess.Add(CreateElementId(elementId1.Value));
                if (elementId2.HasValue)
                    elementsToProcess.Add(CreateElementId(elementId2.Value));
            }

            // This check runs before any document lookup, so ids that merely do not exist are not
            // caught here and are skipped later in the loop.
            if (elementsToProcess.Count == 0)
            {
                SetError("elementId or elementIds is required");
                return;
            }

            // Get boundary element or lines
            Curve boundaryCurve = null;
            // boundaryElementId takes priority. target is consulted only if that yields no curve.
            var boundaryElementId = _parameters["boundaryElementId"]?.Value<long?>();
            var target = _parameters["target"];

            if (boundaryElementId.HasValue)
            {
                Element boundaryElement = doc.GetElement(CreateElementId(boundaryElementId.Value));
                LocationCurve boundaryLoc = boundaryElement?.Location as LocationCurve;
                if (boundaryLoc != null)
                    boundaryCurve = boundaryLoc.Curve;
                else if (boundaryElement != null)
                {
                    // Elements without a location curve fall back to their bounding box
                    BoundingBoxXYZ bbox = boundaryElement.get_BoundingBox(null);
                    // The bounding box becomes a horizontal line from the min corner to the max X
                    // and Y, kept at min Z, so the box's height plays no part.
                    if (bbox != null)
                    {
                        // Create a line from bbox
                        XYZ min = bbox.Min;
                        XYZ max = bbox.Max;
                        boundaryCurve = Line.CreateBound(new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z));
                    }
                }
            }

            // A boundaryElementId that resolves to nothing falls through to target rather than
            // failing right away.
            if (boundaryCurve == null && target != null)
            {
                var targetElementId = target["elementId"]?.Value<long?>();
                if (targetElementId.HasValue)
                {
                    Element el = doc.GetElement(CreateElementId(targetElementId.Value));
                    LocationCurve elLoc = el?.Location as LocationCurve;
                    if (elLoc != null)
                        boundaryCurve = elLoc.Curve;
                }

                // Fallback: start/end coordinates
                if (boundaryCurve == null && target["start"] != null && target["end"] != null)
                {
                    // x and y are read without a fallback, while z defaults to 0.
                    var startPt = target["start"];
                    var endPt = target["end"];
                    XYZ startInternal = XyzFromMm(
                        startPt["x"].Value<double>(),
                        startPt["y"].Value<double>(),
                        startPt["z"]?.Value<double>() ?? 0);
                    XYZ endInternal = XyzFromMm(
                        endPt["x"].Value<double>(),
                        endPt["y"].Value<double>(),
                        endPt["z"]?.Value<double>() ?? 0);
                    boundaryCurve = Line.CreateBound(startInternal, endInternal);
                }
            }

            if (boundaryCurve == null)
            {
                SetError("boundaryElementId or target (elementId or start/end) is required");
                return;
            }

            // action is read first, then mode, and "trim" is the default. Any value containing
            // "extend", in any case, selects extend, and everything else trims, so "ExtendToWall"
            // extends while "cut" trims.
            string action = _parameters["action"]?.Value<string>() ?? _parameters["mode"]?.Value<string>() ?? "trim";
            string mode = action.Contains("Extend", StringComparison.OrdinalIgnoreCase) ? "extend" : "trim";

            // Holds only elements whose curve was actually replaced, not everything that was
            // requested.
            List<long> trimmedIds = new List<long>();

            using (Transaction trans = new Transaction(doc, "Trim/Extend Elements"))
            {
                trans.Start();

                try
                {
                    // Missing elements and elements without a location curve are skipped silently
                    // and left out of the result.
                    foreach (ElementId elemId in elementsToProcess)
                    {
                        Element element = doc.GetElement(elemId);
                        if (element == null) continue;

                        LocationCurve elementLoc = element.Location as LocationCurve;
                        if (elementLoc == null || elementLoc.Curve == null) continue;

                        // Per-element failures are caught here, so one bad element does not roll
                        // back the others that were already changed.
                        try
                        {
                            Curve elementCurve = elementLoc.Curve;
                            IntersectionResultArray results;
                            Curve intersectCurve = elementCurve;
                            // For extend, an unbound clone lets the intersection be found beyond
                            // the element's current ends. The boundary stays bound, so the hit
                            // must still fall within the boundary's own extent.
                            if (mode.Equals("extend", StringComparison.OrdinalIgnoreCase))
                            {
                                intersectCurve = elementCurve.Clone();
                                intersectCurve.MakeUnbound();
                            }
                            SetComparisonResult result = intersectCurve.Intersect(boundaryCurve, out results);

                            // A Disjoint result or an empty result array means there is no
                            // contact, and the element is left unchanged.
                            if (result == SetComparisonResult.Disjoint || results == null || results.Size == 0)
                                continue;

                            // Only the first intersection is used, so where the boundary crosses
                            // several times, the rest are ignored.
                            IntersectionResult firstIntersection = results[0];
                            double intersectionParam = firstIntersection.Parameter;

                            Curve newCurve = null;

                            if (mode.Equals("extend", StringComparison.OrdinalIgnoreCase))
                            {
                                // Extend: move the end beyond which the intersection lies
                                double startParam = elementCurve.GetEndParameter(0);
                                double endParam = elementCurve.GetEndParameter(1);

                                // Only the end on the side of the hit moves. With ends at 0 and
                                // 10, a hit at 13 gives [0,13] and a hit at -2 gives [-2,10]. A
                                // hit inside [0,10] leaves newCurve null, so nothing changes.
                                if (intersectionParam < startParam)
                                {
                                    newCurve = elementCurve.Clone();
                                    newCurve.MakeBound(intersectionParam, endParam);
                                }
                                else if (intersectionParam > endParam)
                                {
                                    newCurve = elementCurve.Clone();
                                    newCurve.MakeBound(startParam, intersectionParam);
                                }
                            }
                            else
                            {
                                // Trim: keep the portion from the start point to the intersection
                                double startParam = elementCurve.GetEndParameter(0);
                                double endParam = elementCurve.GetEndParameter(1);

                                // The start end is always kept and the part past the hit is
                                // dropped. With ends at 0 and 10, a hit at 6 gives [0,6]. Hits on
                                // or outside the ends change nothing.
                                if (intersectionParam > startParam && intersectionParam < endParam)
                                {
                                    newCurve = elementCurve.Clone();
                                    newCurve.MakeBound(startParam, intersectionParam);
                                }
                            }

                            if (newCurve != null)
                            {
                                // The new curve is written back to the element's location inside
                                // the open transaction.
                                elementLoc.Curve = newCurve;
                                trimmedIds.Add(GetElementIdLong(elemId));
                            }
                        }
                        catch (Exception)
                        {
                            // Skip this element if curve intersection fails
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Only errors outside the per-element catch reach here, and rolling back
                    // discards every change made in this run.
                    trans.RollBack();
                    SetError($"Trim/Extend failed: {ex.Message}");
                    return;
                }
            }

            // Success is reported even when no element changed, in which case the count is 0 and
            // affectedElementIds is empty.
            SetSuccess($"Trimmed/Extended {trimmedIds.Count} element(s)", new
            {
                success = true,
                actionExecuted = "trim_extend_elements",
                affectedElementIds = trimmedIds
            });
        }

        /// <summary>
        /// Reads the id's 64-bit Value for the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
