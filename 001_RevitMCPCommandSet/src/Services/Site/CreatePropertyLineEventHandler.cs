/*
 * Builds a closed outline from a list of points and draws it as model curves on a horizontal
 * sketch plane, all inside one transaction. Each point is passed through XyzFromMm, and
 * consecutive pairs become lines, with the last point joined back to the first. The ids of the
 * created curves are returned, and nothing is committed unless at least one curve was made.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Site
{
    public class CreatePropertyLineEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Property Line";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var pts = _parameters["points"]?.ToObject<JArray>();
            if (pts == null || pts.Count < 2) { SetError("At least 2 points required for property line"); return; }

            var curves = new List<Curve>();
            var points = new List<XYZ>();

            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                // A missing x, y or z coordinate counts as 0.
                double x = p["x"]?.Value<double>() ?? 0;
                double y = p["y"]?.Value<double>() ?? 0;
                double z = p["z"]?.Value<double>() ?? 0;
                points.Add(XyzFromMm(x, y, z));
            }

            if (points.Count < 2) { SetError("Invalid points"); return; }

            for (int i = 0; i < points.Count; i++)
            {
                var pt1 = points[i];
                // The modulo wraps the last index to 0 and closes the loop: three points give
                // segments 0-1, 1-2 and 2-0. Pairs closer than 1e-9 are skipped, because a bound
                // line cannot have zero length.
                var pt2 = points[(i + 1) % points.Count];
                if (pt1.DistanceTo(pt2) > 1e-9)
                    curves.Add(Line.CreateBound(pt1, pt2));
            }

            if (curves.Count == 0) { SetError("No valid segments"); return; }

            var created = new List<object>();
            using (Transaction tr = new Transaction(doc, "Create Property Line"))
            {
                tr.Start();
                try
                {
                    // The plane has a vertical normal and passes through the first point.
                    var sketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, points[0]));
                    if (sketchPlane == null)
                    {
                        SetError("Could not create sketch plane");
                        tr.RollBack();
                        return;
                    }

                    var elementIds = new List<long>();
                    foreach (var curve in curves)
                    {
                        var modelCurve = doc.Create.NewModelCurve(curve, sketchPlane);
                        if (modelCurve != null)
                            elementIds.Add(GetElementIdValue(modelCurve));
                    }

                    // The commit happens only when some curve was created; otherwise the else
                    // branch rolls back.
                    if (elementIds.Count > 0)
                        tr.Commit();

                    if (elementIds.Count > 0)
                    {
                        created.Add(new { elementIds = elementIds, count = elementIds.Count });
                        SetSuccess($"Created property line with {elementIds.Count} segment(s) as model curves",
                            new { success = true, method = "create_property_line", data = created });
                    }
                    else
                    {
                        tr.RollBack();
                        SetError("Failed to create property line segments");
                    }
                }
                catch (Exception ex)
                {
                    // The status check avoids rolling back a transaction that was already
                    // committed or rolled back before the exception.
                    if (tr.GetStatus() == TransactionStatus.Started)
                        tr.RollBack();
                    SetError("Create property line failed: " + ex.Message);
                }
            }
        }
    }
}
