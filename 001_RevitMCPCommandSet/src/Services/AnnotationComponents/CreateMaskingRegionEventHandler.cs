/*
 * Creates a masking region in a view from a list of millimetre points sent as JSON. It reports the
 * new element id, or an error, through the base handler's SetSuccess and SetError. ExecuteCore
 * checks the boundary, picks the view and a region type, and turns the points into one closed loop
 * of straight lines. It then creates the element in a single transaction, which is rolled back on
 * any exception.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateMaskingRegionEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Masking Region";
        private JObject _parameters;
        /// <summary>
        /// Stores the request JSON that ExecuteCore reads and calls ResetEvent from the base
        /// handler; each call replaces the stored request.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var boundary = _parameters["boundary"] as JArray;
            if (boundary == null || boundary.Count < 3) { SetError("boundary array required with at least 3 points {x,y,z} forming a closed loop (in mm)"); return; }

            var viewId = (long?)_parameters["viewId"];
            // If viewId is absent, unknown or not a view, the document's active view is used.
            View view = viewId.HasValue ? doc.GetElement(CreateElementId(viewId.Value)) as View : null;
            if (view == null) view = doc.ActiveView;

            // Get masking region type (use first available or specified)
            var maskingTypeId = (long?)_parameters["maskingRegionTypeId"];
            ElementId typeId = null;
            // Ids of zero or below count as not given.
            if (maskingTypeId.HasValue && maskingTypeId.Value > 0)
            {
                typeId = CreateElementId(maskingTypeId.Value);
            }
            else
            {
                // Find first masking region type
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .WhereElementIsElementType()
                    .Cast<FilledRegionType>()
                    .FirstOrDefault();
                // Without an id, the first FilledRegionType found only acts as a gate: if none
                // exists the request fails, and creation below uses CreateMaskingRegion, which
                // takes no type id.
                typeId = collector?.Id;
            }

            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                SetError("No MaskingRegionType found. Load a masking region type or specify maskingRegionTypeId.");
                return;
            }

            // Build curve loop from points
            var points = new System.Collections.Generic.List<XYZ>();
            foreach (var p in boundary)
            {
                points.Add(XyzFromMm(
                    (double)(p["x"] ?? 0.0),
                    (double)(p["y"] ?? 0.0),
                    (double)(p["z"] ?? 0.0)));
            }

            // A boundary that repeats its first point at the end loses that copy, so no
            // zero-length closing line is built. For example, (0,0),(1000,0),(0,1000),(0,0) keeps
            // three points and gives a triangle.
            if (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) <= doc.Application.ShortCurveTolerance)
                points.RemoveAt(points.Count - 1);

            // Checked again because dropping the repeated point can leave only two points.
            if (points.Count < 3) { SetError("At least 3 points required for boundary"); return; }

            // Close the loop if not closed
            var curves = new System.Collections.Generic.List<Curve>();
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo wraps the last point back to the first, so N points give N lines and
                // the loop always closes.
                int next = (i + 1) % points.Count;
                curves.Add(Line.CreateBound(points[i], points[next]));
            }

            var curveLoop = CurveLoop.Create(curves);
            var loops = new System.Collections.Generic.List<CurveLoop> { curveLoop };

            using (var trans = new Transaction(doc, "Create Masking Region"))
            {
                trans.Start();
                try
                {
                    // The same test as above picks the call: a positive maskingRegionTypeId
                    // creates a filled region of that type, otherwise a masking region is created.
                    var region = (maskingTypeId.HasValue && maskingTypeId.Value > 0)
                        ? FilledRegion.Create(doc, typeId, view.Id, loops)
                        : FilledRegion.CreateMaskingRegion(doc, view.Id, loops);
                    trans.Commit();
                    SetSuccess("Masking region created", new { maskingRegionId = GetElementIdValue(region) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError(ex.Message);
                }
            }
        }
    }
}
