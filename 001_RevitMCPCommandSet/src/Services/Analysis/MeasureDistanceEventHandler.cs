/*
 * Measures the distance either between two elements or between two points given in millimetres,
 * and reports it in both feet and millimetres. When elementIds has at least two entries, only the
 * first two are used. ComputeDistance compares their bounding-box centers and the gap between the
 * boxes, falling back to GetCenterOrLocation when a box is unavailable. Otherwise fromPoint and
 * toPoint are read. An optional viewId is passed to every bounding-box call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// Measures distance between two elements or between two points.
    /// </summary>
    public class MeasureDistanceEventHandler : BaseEventHandler<object>
    {
        private Newtonsoft.Json.Linq.JObject _parameters;

        public override string HandlerName => "Measure Distance";

        public void SetParameters(Newtonsoft.Json.Linq.JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();

                long? viewId = _parameters["viewId"]?.Value<long?>();
                // A missing or non-positive viewId, or an id that is not a view, leaves view null,
                // and the bounding-box calls then use model extents.
                ElementId viewElementId = viewId.HasValue && viewId.Value > 0 ? CreateElementId(viewId.Value) : null;
                View view = viewElementId != null ? doc.GetElement(viewElementId) as View : null;

                // Get element IDs
                var elementIds = _parameters["elementIds"]?.ToObject<List<long>>();

                // A single id does not count as an element request, so it falls through to the
                // point branch. Ids beyond the second are ignored.
                if (elementIds != null && elementIds.Count >= 2)
                {
                    var elemA = doc.GetElement(CreateElementId(elementIds[0]));
                    var elemB = doc.GetElement(CreateElementId(elementIds[1]));

                    if (elemA == null || elemB == null)
                    {
                        SetError("Both elements must be valid. Provide elementIds [id1, id2].");
                        return;
                    }

                    // A null result, where neither element has a usable position, still reports
                    // success with zero results.
                    var distance = ComputeDistance(elemA, elemB, view);
                    if (distance != null)
                        results.Add(distance);
                }
                else
                {
                    // Try points
                    var fromPointToken = _parameters["fromPoint"];
                    var toPointToken = _parameters["toPoint"];

                    if (fromPointToken != null && toPointToken != null)
                    {
                        // Any missing coordinate defaults to 0.
                        double fromX = fromPointToken["x"]?.Value<double>() ?? 0;
                        double fromY = fromPointToken["y"]?.Value<double>() ?? 0;
                        double fromZ = fromPointToken["z"]?.Value<double>() ?? 0;
                        double toX = toPointToken["x"]?.Value<double>() ?? 0;
                        double toY = toPointToken["y"]?.Value<double>() ?? 0;
                        double toZ = toPointToken["z"]?.Value<double>() ?? 0;

                        // Inputs are converted to feet for XYZ and converted back for output. For
                        // example, (0,0,0) to (3000,4000,0) mm gives 5000 mm.
                        var fromPt = new XYZ(MmToFeet(fromX), MmToFeet(fromY), MmToFeet(fromZ));
                        var toPt = new XYZ(MmToFeet(toX), MmToFeet(toY), MmToFeet(toZ));
                        double dist = fromPt.DistanceTo(toPt);

                        results.Add(new
                        {
                            distanceFeet = dist,
                            distanceMm = FeetToMm(dist),
                            fromPoint = new { x = fromX, y = fromY, z = fromZ },
                            toPoint = new { x = toX, y = toY, z = toZ }
                        });
                    }
                    else
                    {
                        SetError("Provide elementIds [id1, id2] or fromPoint/toPoint {x,y,z} in mm.");
                        return;
                    }
                }

                var summary = new { success = true, method = "measure_distance", results };
                SetSuccess($"Measured {results.Count} distance(s)", summary);
            }
            catch (Exception ex)
            {
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the center-to-center distance of the two bounding boxes plus the smallest gap
        /// between the boxes. It returns null only when a box is missing and no fallback position
        /// can be found for both elements.
        /// </summary>
        private object ComputeDistance(Element elemA, Element elemB, View view)
        {
            // Get bounding box centers
            BoundingBoxXYZ bbA = null, bbB = null;
            try { bbA = elemA.get_BoundingBox(view); } catch { }
            try { bbB = elemB.get_BoundingBox(view); } catch { }

            // GetCenterOrLocation asks for the box again, so this fallback is reached whenever
            // either box is missing.
            if (bbA == null || bbB == null)
            {
                // Fall back to location point
                var locA = GetCenterOrLocation(elemA, view);
                var locB = GetCenterOrLocation(elemB, view);
                if (locA != null && locB != null)
                {
                    double d = locA.DistanceTo(locB);
                    return new
                    {
                        element1Id = GetElementIdValue(elemA),
                        element2Id = GetElementIdValue(elemB),
                        distanceFeet = d,
                        distanceMm = FeetToMm(d),
                        measureMethod = "location_center"
                    };
                }
                return null;
            }

            // Center-to-center distance
            var centerA = new XYZ((bbA.Min.X + bbA.Max.X) / 2, (bbA.Min.Y + bbA.Max.Y) / 2, (bbA.Min.Z + bbA.Max.Z) / 2);
            var centerB = new XYZ((bbB.Min.X + bbB.Max.X) / 2, (bbB.Min.Y + bbB.Max.Y) / 2, (bbB.Min.Z + bbB.Max.Z) / 2);
            double centerDist = centerA.DistanceTo(centerB);

            // Minimum distance between bounding boxes
            double gapX = Math.Max(0, Math.Max(bbB.Min.X - bbA.Max.X, bbA.Min.X - bbB.Max.X));
            double gapY = Math.Max(0, Math.Max(bbB.Min.Y - bbA.Max.Y, bbA.Min.Y - bbB.Max.Y));
            double gapZ = Math.Max(0, Math.Max(bbB.Min.Z - bbA.Max.Z, bbA.Min.Z - bbB.Max.Z));
            double minDist = Math.Sqrt(gapX * gapX + gapY * gapY + gapZ * gapZ);

            return new
            {
                element1Id = GetElementIdValue(elemA),
                element2Id = GetElementIdValue(elemB),
                distanceFeet = centerDist,
                distanceMm = FeetToMm(centerDist),
                minDistanceFeet = minDist < double.MaxValue ? minDist : (double?)null,
                measureMethod = "bounding_box_center"
            };
        }

        /// <summary>
        /// Returns the bounding-box center when one exists, else the location point. For a curve
        /// location it returns the start point, not the midpoint.
        /// </summary>
        private XYZ GetCenterOrLocation(Element elem, View view)
        {
            BoundingBoxXYZ bb = null;
            try { bb = elem.get_BoundingBox(view); } catch { }
            if (bb != null)
                return new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, (bb.Min.Z + bb.Max.Z) / 2);

            if (elem.Location is LocationPoint lp) return lp.Point;
            if (elem.Location is LocationCurve lc) return lc.Curve?.GetEndPoint(0);
            return null;
        }
    }
}
