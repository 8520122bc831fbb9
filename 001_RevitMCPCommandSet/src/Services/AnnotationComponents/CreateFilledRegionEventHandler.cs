/*
 * Builds one closed polygon from boundary points and creates a filled region from it in a view. It
 * uses the given filled-region type, or else the first element type from a fixed category. Points
 * become straight edges joined end to start, and only the element creation runs inside a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateFilledRegionEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Filled Region";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var pointsToken = _parameters["boundary"] as JArray;
            if (pointsToken == null || pointsToken.Count < 3) { SetError("boundary array required with at least 3 points {x,y,z} forming a closed loop (in mm)"); return; }
            var viewIdVal = (long?)_parameters["viewId"];
            View view = null;
            if (viewIdVal.HasValue) view = doc.GetElement(CreateElementId(viewIdVal.Value)) as View;
            if (view == null) view = doc.ActiveView;
            var filledRegionTypeIdVal = (long?)_parameters["filledRegionTypeId"];
            ElementId typeId = null;
            // An absent or non-positive filledRegionTypeId selects the first type found in the
            // document.
            if (filledRegionTypeIdVal.HasValue && filledRegionTypeIdVal.Value > 0)
                typeId = CreateElementId(filledRegionTypeIdVal.Value);
            else
            {
                var firstType = new FilteredElementCollector(doc).OfCategory((BuiltInCategory)(-2000190)).WhereElementIsElementType().Cast<FilledRegionType>().FirstOrDefault();
                typeId = firstType?.Id;
            }
            if (typeId == null || typeId == ElementId.InvalidElementId) { SetError("No FilledRegionType found"); return; }
            List<XYZ> points = new List<XYZ>();
            foreach (var pt in pointsToken)
            {
                points.Add(XyzFromMm((double?)pt["x"] ?? 0, (double?)pt["y"] ?? 0, (double?)pt["z"] ?? 0));
            }
            // A repeated first point at the end is dropped so the closing edge is not zero length.
            // A square given as A,B,C,D,A becomes A,B,C,D.
            if (points.Count > 1 && points[points.Count - 1].IsAlmostEqualTo(points[0])) points.RemoveAt(points.Count - 1);
            // Checked again after the drop, so [A, B, A] shrinks to two points and is rejected.
            if (points.Count < 3) { SetError("At least 3 points required for boundary"); return; }
            List<Curve> curves = new List<Curve>();
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo wraps the last index back to 0. With four points, i = 3 links D back
                // to A and closes the loop.
                int next = (i + 1) % points.Count;
                // Consecutive points must be distinct, since each edge is a bounded line, and this
                // runs outside the try block.
                curves.Add(Line.CreateBound(points[i], points[next]));
            }
            CurveLoop loop = CurveLoop.Create(curves);
            var loops = new List<CurveLoop>() { loop };
            using (var t = new Transaction(doc, "Create Filled Region"))
            {
                t.Start();
                try
                {
                    var fr = FilledRegion.Create(doc, typeId, view.Id, loops);
                    t.Commit();
                    SetSuccess("Filled region created", new { elementId = GetElementIdValue(fr) });
                }
                catch (Exception ex) { t.RollBack(); SetError(ex.Message); }
            }
        }
    }
}
