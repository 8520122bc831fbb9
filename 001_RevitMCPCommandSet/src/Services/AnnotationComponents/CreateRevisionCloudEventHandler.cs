/*
 * Creates a revision cloud in a view from a list of millimetre points sent as JSON, tied to an
 * existing revision that has not been issued. ExecuteCore checks the points and the revision and
 * resolves the view, falling back to the active one. It joins consecutive points into straight
 * lines, with the last point joined back to the first. It then creates the cloud in one
 * transaction, which rolls back and reports the exception message on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateRevisionCloudEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Revision Cloud";
        private JObject _parameters;
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var points = _parameters["points"] as JArray;
            if (points == null || points.Count < 3) { SetError("points array required with at least 3 points {x,y,z} forming cloud boundary (in mm)"); return; }

            // A missing revisionId reads as 0 and is rejected on the next line.
            long revisionId = (long?)_parameters["revisionId"] ?? 0;
            if (revisionId == 0) { SetError("revisionId is required"); return; }

            var revision = doc.GetElement(CreateElementId(revisionId)) as Revision;
            if (revision == null) { SetError("Revision not found"); return; }
            // Issued revisions are refused here, before any transaction starts.
            if (revision.Issued) { SetError("Cannot add cloud to an issued revision"); return; }

            var viewId = (long?)_parameters["viewId"];
            View view = viewId.HasValue ? doc.GetElement(CreateElementId(viewId.Value)) as View : null;
            if (view == null) view = doc.ActiveView;

            // Build curve list from points
            var curves = new List<Curve>();
            for (int i = 0; i < points.Count; i++)
            {
                var p1 = points[i];
                // The modulo pairs the last point with the first, which closes the outline.
                var p2 = points[(i + 1) % points.Count];

                var xyz1 = XyzFromMm(
                    (double)(p1["x"] ?? 0.0),
                    (double)(p1["y"] ?? 0.0),
                    (double)(p1["z"] ?? 0.0));
                var xyz2 = XyzFromMm(
                    (double)(p2["x"] ?? 0.0),
                    (double)(p2["y"] ?? 0.0),
                    (double)(p2["z"] ?? 0.0));

                // Segments between nearly equal points are skipped. So a list that repeats its
                // first point at the end, such as four points for a triangle, gives three lines,
                // not four.
                if (xyz1.IsAlmostEqualTo(xyz2)) continue;
                curves.Add(Line.CreateBound(xyz1, xyz2));
            }

            using (var trans = new Transaction(doc, "Create Revision Cloud"))
            {
                trans.Start();
                try
                {
                    var cloud = RevisionCloud.Create(doc, view, revision.Id, curves);
                    trans.Commit();
                    SetSuccess("Revision cloud created", new { revisionCloudId = GetElementIdValue(cloud) });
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
