/*
 * Draws straight detail curves in one view from an array of start/end point pairs, optionally
 * applies a line style, and returns the new element ids. All lines are created in one transaction,
 * so any exception rolls back every line made in that call.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateDetailLinesEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Detail Lines";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var lines = _parameters["lines"] as JArray;
            if (lines == null || lines.Count == 0) { SetError("lines array required. Each: { start: {x,y,z}, end: {x,y,z} } or { start, end } in mm"); return; }
            // A missing viewId, or one that does not resolve to a View, falls back to the active
            // view.
            var viewIdVal = (long?)_parameters["viewId"];
            View view = null;
            if (viewIdVal.HasValue) view = doc.GetElement(CreateElementId(viewIdVal.Value)) as View;
            if (view == null) view = doc.ActiveView;
            var lineStyleIdVal = (long?)_parameters["lineStyleId"];
            // An absent or non-positive lineStyleId leaves lineStyleId null, and the curves keep
            // whatever style NewDetailCurve gives them.
            ElementId lineStyleId = (lineStyleIdVal.HasValue && lineStyleIdVal.Value > 0) ? CreateElementId(lineStyleIdVal.Value) : null;
            var ids = new List<long>();
            using (var t = new Transaction(doc, "Create Detail Lines"))
            {
                t.Start();
                try
                {
                    foreach (var lineToken in lines)
                    {
                        var start = lineToken["start"];
                        var end = lineToken["end"];
                        // Entries lacking start or end are skipped silently, so the reported count
                        // can be lower than the array length.
                        if (start == null || end == null) continue;
                        double x1 = (double?)start["x"] ?? 0, y1 = (double?)start["y"] ?? 0, z1 = (double?)start["z"] ?? 0;
                        double x2 = (double?)end["x"] ?? 0, y2 = (double?)end["y"] ?? 0, z2 = (double?)end["z"] ?? 0;
                        var p1 = XyzFromMm(x1, y1, z1);
                        var p2 = XyzFromMm(x2, y2, z2);
                        // Line.CreateBound throws when the two points are too close together,
                        // which aborts the whole batch through the outer catch.
                        Curve crv = Line.CreateBound(p1, p2);
                        var dc = doc.Create.NewDetailCurve(view, crv);
                        if (dc != null)
                        {
                            if (lineStyleId != null && lineStyleId != ElementId.InvalidElementId)
                            {
                                try
                                {
                                    // An id that is not a GraphicsStyle is ignored. A failure
                                    // while assigning the style is rethrown, so the whole batch is
                                    // rolled back.
                                    var gs = doc.GetElement(lineStyleId) as GraphicsStyle;
                                    if (gs != null) { var cel = dc as CurveElement; if (cel != null) cel.LineStyle = gs; }
                                }
                                catch (Exception ex) { throw new InvalidOperationException($"Line style could not be applied: {ex.Message}", ex); }
                            }
                            ids.Add(GetElementIdValue(dc));
                        }
                    }
                    t.Commit();
                    // With three entries where one has no end, the message reads "Created 2 detail
                    // line(s)".
                    SetSuccess($"Created {ids.Count} detail line(s)", new { elementIds = ids, count = ids.Count });
                }
                catch (Exception ex) { t.RollBack(); SetError(ex.Message); }
            }
        }
    }
}
