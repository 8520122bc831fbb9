/*
 * Moves a set of Revit elements along one axis so that their bounding boxes line up on a shared
 * edge or centre. SetParameters must be called before ExecuteCore, which reads the element ids,
 * the alignment mode and the axis from the stored JSON. ExecuteCore works out one target
 * coordinate from all the bounding boxes. It then shifts each element by its own offset inside a
 * single transaction and reports the ids that actually moved.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    public class AutoAlignElementsEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request JSON read by ExecuteCore; it stays null until SetParameters is called.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Auto Align Elements";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            var elementIds = _parameters["elementIds"];
            if (elementIds == null) { SetError("elementIds is required"); return; }

            // elementIds may be a JSON array or a single number, and both become a list, so only
            // an empty array reaches the count check below.
            var ids = (elementIds is JArray arr)
                ? arr.Select(t => CreateElementId(t.Value<long>())).ToList()
                : new List<ElementId> { CreateElementId(elementIds.Value<long>()) };
            if (ids.Count == 0) { SetError("At least one element ID is required"); return; }

            // Any alignTo other than min or max, compared case-insensitively, falls through to
            // center. Any axis other than x or y is treated as z.
            string alignTo = _parameters["alignTo"]?.Value<string>() ?? "center"; // "min", "max", "center"
            string axis = (_parameters["axis"]?.Value<string>() ?? "x").ToLowerInvariant(); // "x", "y", "z"

            // Ids that resolve to no element are dropped silently and do not fail the request.
            var elements = ids.Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            if (elements.Count == 0) { SetError("No valid elements found"); return; }

            // 计算对齐基准值
            double alignValue = 0;
            var locations = new List<(Element element, XYZ location, BoundingBoxXYZ bbox)>();
            foreach (var el in elements)
            {
                var loc = el.Location as LocationPoint;
                // The bounding box is taken with a null view. Elements without one are left out of
                // both the target calculation and the move.
                var bbox = el.get_BoundingBox(null);
                var p = loc?.Point ?? (bbox != null ? (bbox.Min + bbox.Max) / 2.0 : XYZ.Zero);
                if (bbox != null)
                    locations.Add((el, p, bbox));
            }

            if (locations.Count == 0) { SetError("Could not get element locations"); return; }

            if (alignTo.Equals("min", StringComparison.OrdinalIgnoreCase))
            {
                // With min, the target is the smallest lower edge across all elements; for
                // example, lower X edges at 2 and 5 give a target of 2.
                alignValue = axis == "x" ? locations.Min(t => t.bbox.Min.X) :
                             axis == "y" ? locations.Min(t => t.bbox.Min.Y) :
                             locations.Min(t => t.bbox.Min.Z);
            }
            else if (alignTo.Equals("max", StringComparison.OrdinalIgnoreCase))
            {
                alignValue = axis == "x" ? locations.Max(t => t.bbox.Max.X) :
                             axis == "y" ? locations.Max(t => t.bbox.Max.Y) :
                             locations.Max(t => t.bbox.Max.Z);
            }
            else
            {
                // With center, the target is the mean of the elements' bounding-box midpoints; for
                // example, midpoints 1 and 4 give a target of 2.5.
                alignValue = axis == "x" ? locations.Average(t => (t.bbox.Min.X + t.bbox.Max.X) / 2.0) :
                             axis == "y" ? locations.Average(t => (t.bbox.Min.Y + t.bbox.Max.Y) / 2.0) :
                             locations.Average(t => (t.bbox.Min.Z + t.bbox.Max.Z) / 2.0);
            }

            var alignedIds = new List<long>();

            using (var t = new Transaction(doc, "Auto Align Elements"))
            {
                t.Start();
                try
                {
                    foreach (var item in locations)
                    {
                        var element = item.element;
                        var bounds = item.bbox;

                        if (bounds == null) continue;

                        // 计算当前元素的参考值（最小边、最大边或中心点）
                        double currentValue = alignTo.Equals("min", StringComparison.OrdinalIgnoreCase) ? (axis == "x" ? bounds.Min.X : axis == "y" ? bounds.Min.Y : bounds.Min.Z) :
                                              alignTo.Equals("max", StringComparison.OrdinalIgnoreCase) ? (axis == "x" ? bounds.Max.X : axis == "y" ? bounds.Max.Y : bounds.Max.Z) :
                                              axis == "x" ? (bounds.Min.X + bounds.Max.X) / 2.0 :
                                              axis == "y" ? (bounds.Min.Y + bounds.Max.Y) / 2.0 :
                                              (bounds.Min.Z + bounds.Max.Z) / 2.0;

                        // In the min example, the element whose edge is at 5 gets a delta of -3
                        // and moves by (-3, 0, 0).
                        double delta = alignValue - currentValue;
                        XYZ move = axis == "x" ? new XYZ(delta, 0, 0) :
                                   axis == "y" ? new XYZ(0, delta, 0) :
                                   new XYZ(0, 0, delta);

                        // Elements already within 0.000001 of the target are not moved and are not
                        // listed in the result.
                        if (!(Math.Abs(delta) < 0.000001))
                        {
                            // If moving one element throws, the exception is swallowed so the rest
                            // still move, and that element is left out of alignedElementIds.
                            try
                            {
                                ElementTransformUtils.MoveElement(doc, element.Id, move);
                                alignedIds.Add(GetElementIdLong(element.Id));
                            }
                            catch (Exception)
                            {
                                // 跳过无法移动的元素
                            }
                        }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Any other exception undoes every move made so far in this transaction.
                    t.RollBack();
                    SetError($"Auto align failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess($"Aligned {alignedIds.Count} element(s)", new
            {
                success = true,
                operation = "auto_align_elements",
                alignedElementIds = alignedIds
            });
        }

        /// <summary>
        /// Returns the numeric value of the id for the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
