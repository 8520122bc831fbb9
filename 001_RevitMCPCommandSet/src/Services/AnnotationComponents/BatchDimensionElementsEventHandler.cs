/*
 * Creates dimension annotations in a view for a set of elements inside one transaction. Elements
 * come either from explicit ids or from a category picked by the mode, optionally narrowed to one
 * level. In "wall_lengths" mode, each element with a location curve gets its own dimension: two
 * face references come from CollectReferences, and the dimension is drawn parallel to the curve
 * and offset sideways using GetPerpendicularDirection. "wall_to_wall" and "element_spacing" build
 * a single dimension from one face reference per element, spanning their bounding boxes along X.
 * Any other mode builds one dimension from whole-element references between the first and last
 * element. Per-element failures are swallowed, while an exception outside those handlers rolls
 * back the whole transaction and reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class BatchDimensionElementsEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Batch Dimension Elements";
        /// <summary>
        /// Set by SetParameters and read by ExecuteCore, which reports an error and does nothing
        /// when it is still null.
        /// </summary>
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var dimensionMode = _parameters["dimensionMode"]?.Value<string>() ?? "wall_lengths";
            var viewId = _parameters["viewId"]?.Value<long?>();
            var levelId = _parameters["levelId"]?.Value<long?>();
            var elementIds = _parameters["elementIds"]?.ToObject<JArray>();
            var offsetMm = _parameters["offsetFromElementMm"]?.Value<double>() ?? 500.0;
            // Offsets arrive in millimetres and are divided by 304.8 to get Revit's internal feet,
            // so the default 500 mm becomes about 1.64 ft.
            var offset = offsetMm / 304.8;

            // A viewId that does not resolve to a View yields null and an error here; the active
            // view is used only when no viewId is given.
            View targetView = viewId.HasValue ? doc.GetElement(CreateElementId(viewId.Value)) as View : doc.ActiveView;
            if (targetView == null) { SetError("No view found"); return; }

            var dimensionIds = new List<long>();

            using (Transaction trans = new Transaction(doc, "Batch Dimension Elements"))
            {
                trans.Start();
                try
                {
                    List<Element> targetElements = null;

                    // Explicit ids take priority over the mode's category and the level filter;
                    // ids that resolve to no element are dropped silently.
                    if (elementIds != null && elementIds.Count > 0)
                        targetElements = elementIds.Select(t => doc.GetElement(CreateElementId(t.Value<long>()))).Where(e => e != null).ToList();
                    else
                    {
                        // The mode only picks which category to collect; "element_spacing" and
                        // unrecognised modes fall through to walls.
                        var bic = dimensionMode switch
                        {
                            "wall_lengths" or "wall_to_wall" => BuiltInCategory.OST_Walls,
                            "door_positions" => BuiltInCategory.OST_Doors,
                            "window_positions" => BuiltInCategory.OST_Windows,
                            "grid_spacing" => BuiltInCategory.OST_Grids,
                            _ => BuiltInCategory.OST_Walls
                        };

                        // Scoped to targetView, so only elements visible in that view are
                        // collected, and element types are excluded.
                        var collector = new FilteredElementCollector(doc, targetView.Id).OfCategory(bic).WhereElementIsNotElementType();
                        if (levelId.HasValue)
                        {
                            var lvlId = CreateElementId(levelId.Value);
                            // Keeps only elements whose LevelId equals the requested level.
                            targetElements = collector.Where(e => e.LevelId == lvlId).ToList();
                        }
                        else
                            targetElements = collector.ToList();
                    }

                    // A per-wall length dimension needs only one element, while every other mode
                    // measures between elements and so needs at least two.
                    int minCount = dimensionMode == "wall_lengths" ? 1 : 2;
                    if (targetElements == null || targetElements.Count < minCount)
                    { trans.RollBack(); SetError($"At least {minCount} element(s) needed for dimensioning"); return; }

                    if (dimensionMode == "wall_lengths")
                    {
                        foreach (var el in targetElements)
                        {
                            var lc = el.Location as LocationCurve;
                            if (lc != null)
                            {
                                try
                                {
                                    Options opt = new Options { ComputeReferences = true, View = targetView };
                                    GeometryElement geom = el.get_Geometry(opt);
                                    // Two face references are enough to define the dimension;
                                    // walls yielding fewer are skipped without error.
                                    ReferenceArray refs = CollectReferences(geom);
                                    if (refs.Size >= 2)
                                    {
                                        var p0 = lc.Curve.GetEndPoint(0);
                                        var p1 = lc.Curve.GetEndPoint(1);
                                        // The dimension line is the curve's end-to-end chord
                                        // shifted by offset along its left-hand perpendicular; for
                                        // a wall from (0,0,0) to (10,0,0) with the default 500 mm,
                                        // the line runs along y ≈ 1.64.
                                        var perp = GetPerpendicularDirection(lc.Curve);
                                        var dimLine = Line.CreateBound(p0 + perp * offset, p1 + perp * offset);
                                        var dim = doc.Create.NewDimension(targetView, dimLine, refs);
                                        // A null result is not counted; an exception from this
                                        // wall is swallowed below and the loop moves on to the
                                        // next one.
                                        if (dim != null) dimensionIds.Add(GetElementIdValue(dim));
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    else if (dimensionMode == "wall_to_wall" || dimensionMode == "element_spacing")
                    {
                        // Collects one reference per element, the first face of its first
                        // positive-volume solid, while tracking the bounding-box corners with the
                        // smallest minimum X and the largest maximum X.
                        ReferenceArray refs = new ReferenceArray();
                        XYZ minPoint = null, maxPoint = null;
                        foreach (var el in targetElements)
                        {
                            try
                            {
                                Options opt = new Options { ComputeReferences = true, View = targetView };
                                GeometryElement geom = el.get_Geometry(opt);
                                if (geom != null)
                                {
                                    foreach (GeometryObject go in geom)
                                    {
                                        var solid = go as Solid;
                                        if (solid != null && solid.Volume > 0)
                                        {
                                            foreach (Face f in solid.Faces)
                                            {
                                                refs.Append(f.Reference);
                                                break;
                                            }
                                            break;
                                        }
                                    }
                                }
                                var bb = el.get_BoundingBox(targetView);
                                if (bb != null)
                                {
                                    // minPoint and maxPoint are whole corners that may come from
                                    // different elements; only their X values are compared.
                                    if (minPoint == null || bb.Min.X < minPoint.X) minPoint = bb.Min;
                                    if (maxPoint == null || bb.Max.X > maxPoint.X) maxPoint = bb.Max;
                                }
                            }
                            catch { }
                        }
                        if (refs.Size >= 2 && minPoint != null && maxPoint != null)
                        {
                            // The line is horizontal in X and placed offset below minPoint's Y;
                            // e.g. minPoint (0,10,0) with a 1.64 ft offset gives a line at y ≈
                            // 8.36 from minPoint.X to maxPoint.X.
                            var dimLoc = new XYZ(minPoint.X, minPoint.Y - offset, minPoint.Z);
                            var endLoc = new XYZ(maxPoint.X, minPoint.Y - offset, minPoint.Z);
                            var dimLine = Line.CreateBound(dimLoc, endLoc);
                            var dim = doc.Create.NewDimension(targetView, dimLine, refs);
                            if (dim != null) dimensionIds.Add(GetElementIdValue(dim));
                        }
                    }
                    else
                    {
                        // Uses references to whole elements rather than faces, here for doors,
                        // windows, grids or explicitly listed elements in other modes.
                        ReferenceArray refs = new ReferenceArray();
                        foreach (var el in targetElements)
                        {
                            try { refs.Append(new Reference(el)); } catch { }
                        }
                        if (refs.Size >= 2)
                        {
                            // The span runs from the first element's bounding-box minimum X to the
                            // last element's maximum X in list order, at Z = 0. The two Y values
                            // come from different boxes, so the line slopes when their minima
                            // differ.
                            var first = targetElements[0].get_BoundingBox(targetView);
                            var last = targetElements[targetElements.Count - 1].get_BoundingBox(targetView);
                            if (first != null && last != null)
                            {
                                var dimLoc = new XYZ(first.Min.X, first.Min.Y - offset, 0);
                                var endLoc = new XYZ(last.Max.X, last.Min.Y - offset, 0);
                                var dimLine = Line.CreateBound(dimLoc, endLoc);
                                var dim = doc.Create.NewDimension(targetView, dimLine, refs);
                                if (dim != null) dimensionIds.Add(GetElementIdValue(dim));
                            }
                        }
                    }

                    trans.Commit();
                    // elementsProcessed reports how many elements were gathered, not how many were
                    // dimensioned.
                    SetSuccess($"Created {dimensionIds.Count} dimension(s) in '{dimensionMode}' mode", new { createdDimensionIds = dimensionIds, mode = dimensionMode, elementsProcessed = targetElements.Count });
                }
                catch (Exception ex) { trans.RollBack(); SetError($"Batch dimension failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Returns at most two references: face references from positive-volume solids in traversal
        /// order, recursing into instance geometry. It stops as soon as two are found and can
        /// return zero or one.
        /// </summary>
        private ReferenceArray CollectReferences(GeometryElement geom)
        {
            ReferenceArray arr = new ReferenceArray();
            if (geom == null) return arr;
            foreach (var obj in geom)
            {
                var solid = obj as Solid;
                if (solid != null && solid.Volume > 0)
                {
                    foreach (Face f in solid.Faces)
                    {
                        if (f.Reference != null) { arr.Append(f.Reference); if (arr.Size >= 2) return arr; }
                    }
                    // A solid that supplied fewer than two references moves on to the next
                    // geometry object, so the pair may come from different solids.
                    continue;
                }
                var ginst = obj as GeometryInstance;
                if (ginst != null)
                {
                    var inst = ginst.GetInstanceGeometry();
                    foreach (Reference r in CollectReferences(inst))
                    {
                        arr.Append(r);
                        if (arr.Size >= 2) return arr;
                    }
                }
            }
            return arr;
        }

        /// <summary>
        /// Rotates the normalized end-to-end direction 90° counter-clockwise in the XY plane:
        /// (1,0,0) gives (0,1,0) and (0,1,0) gives (-1,0,0), with Z set to 0.
        /// </summary>
        private XYZ GetPerpendicularDirection(Curve curve)
        {
            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            var dir = (p1 - p0).Normalize();
            return new XYZ(-dir.Y, dir.X, 0);
        }
    }
}
