/*
 * Reports, for each requested element, its bounding box, one location point and its level id,
 * passing every coordinate and length through FeetToMm. An optional viewId selects the view whose
 * bounding box is requested; without it, get_BoundingBox is called with a null view and returns
 * the model box. Each requested id yields one entry in request order. Ids with no element get an
 * error entry, and boundingBox or location is null where it cannot be obtained. The list is
 * wrapped with success = true under data for SetSuccess.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetElementSpatialData event: Returns bounding box and location for each element.
    /// Params: { elementIds: long[], viewId?: long }
    /// </summary>
    public class GetElementSpatialDataEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Get Element Spatial Data";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            // The null-conditional on _parameters means a missing request produces an empty id
            // list and then the error below, rather than an exception.
            var elementIds = _parameters?["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
            var viewIdVal = _parameters?["viewId"]?.Value<long?>();
            ElementId viewElementId = null;
            // A viewId of 0 is treated the same as no viewId.
            if (viewIdVal.HasValue && viewIdVal.Value != 0)
                viewElementId = CreateElementId(viewIdVal.Value);

            if (elementIds == null || elementIds.Count == 0)
            {
                SetError("elementIds array is required");
                return;
            }

            var results = new List<object>();
            foreach (var id in elementIds)
            {
                var el = doc.GetElement(CreateElementId(id));
                if (el == null)
                {
                    results.Add(new { elementId = id, error = "Element not found" });
                    continue;
                }

                BoundingBoxXYZ bbox = null;
                try
                {
                    // If viewId names an element that is not a View, the cast yields null and the
                    // model box is used. Any exception while fetching the box leaves bbox null
                    // instead of failing the element.
                    var view = viewElementId != null ? doc.GetElement(viewElementId) as Autodesk.Revit.DB.View : null;
                    bbox = el.get_BoundingBox(view);
                }
                catch { }

                object boundingBox = null;
                if (bbox != null)
                {
                    boundingBox = new
                    {
                        min = new { x = FeetToMm(bbox.Min.X), y = FeetToMm(bbox.Min.Y), z = FeetToMm(bbox.Min.Z) },
                        max = new { x = FeetToMm(bbox.Max.X), y = FeetToMm(bbox.Max.Y), z = FeetToMm(bbox.Max.Z) },
                        center = new {
                            x = FeetToMm((bbox.Min.X + bbox.Max.X) / 2),
                            y = FeetToMm((bbox.Min.Y + bbox.Max.Y) / 2),
                            z = FeetToMm((bbox.Min.Z + bbox.Max.Z) / 2)
                        },
                        dimensions = new
                        {
                            width  = FeetToMm(bbox.Max.X - bbox.Min.X),
                            depth  = FeetToMm(bbox.Max.Y - bbox.Min.Y),
                            height = FeetToMm(bbox.Max.Z - bbox.Min.Z)
                        }
                    };
                }

                XYZ location = null;
                // Point-based elements report their point, and curve-based ones report the curve's
                // start (end index 0). Any other location kind leaves location null.
                var locPoint = el.Location as LocationPoint;
                if (locPoint != null)
                    location = locPoint.Point;
                else
                {
                    var locCurve = el.Location as LocationCurve;
                    if (locCurve?.Curve != null)
                        location = locCurve.Curve.GetEndPoint(0);
                }

                object locObj = null;
                if (location != null)
                    locObj = new { x = FeetToMm(location.X), y = FeetToMm(location.Y), z = FeetToMm(location.Z) };

                results.Add(new {
                    elementId = id,
                    name = el.Name,
                    category = el.Category?.Name ?? "",
                    boundingBox,
                    location = locObj,
                    levelId = (el.LevelId != null && el.LevelId != ElementId.InvalidElementId)
                              ? (long?)GetElementIdValue(doc.GetElement(el.LevelId)) : null
                });
            }

            var successResultSpatial = new { success = true, data = results };
            SetSuccess($"Retrieved spatial data for {results.Count} element(s)", successResultSpatial);
        }
    }
}
