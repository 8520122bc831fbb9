/*
 * Creates a reference plane from two millimetre end points sent as JSON, with an optional cut
 * vector and name, in a given view or the active one. ExecuteCore reads and checks the end points
 * and settles the cut vector. That is the caller's vector, or one from ComputeCutVector when it is
 * absent or has zero length. It then creates and names the plane in one transaction, which rolls
 * back and reports the exception message on failure.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateReferencePlaneEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Reference Plane";
        private JObject _parameters;
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var bubbleEnd = _parameters["bubbleEnd"];
            var freeEnd = _parameters["freeEnd"];
            // Both end points must be present, but a coordinate missing inside a point reads as 0.
            if (bubbleEnd == null || freeEnd == null) { SetError("bubbleEnd and freeEnd {x,y,z} are required (in mm)"); return; }

            var bubblePt = XyzFromMm(
                (double)(bubbleEnd["x"] ?? 0.0),
                (double)(bubbleEnd["y"] ?? 0.0),
                (double)(bubbleEnd["z"] ?? 0.0));
            var freePt = XyzFromMm(
                (double)(freeEnd["x"] ?? 0.0),
                (double)(freeEnd["y"] ?? 0.0),
                (double)(freeEnd["z"] ?? 0.0));

            // Optional cut vector — defaults to perpendicular to bubbleEnd->freeEnd
            XYZ cutVector;
            var cutV = _parameters["cutVector"];
            if (cutV != null)
            {
                // The cut vector is read with the same helper as the points; a vector that comes
                // out zero length is replaced by the computed one.
                cutVector = XyzFromMm(
                    (double)(cutV["x"] ?? 0.0),
                    (double)(cutV["y"] ?? 0.0),
                    (double)(cutV["z"] ?? 0.0));
                if (cutVector.IsZeroLength())
                    cutVector = ComputeCutVector(bubblePt, freePt);
            }
            else
            {
                cutVector = ComputeCutVector(bubblePt, freePt);
            }

            var viewId = (long?)_parameters["viewId"];
            View view = viewId.HasValue ? doc.GetElement(CreateElementId(viewId.Value)) as View : null;
            if (view == null) view = doc.ActiveView;

            // A missing or empty name leaves the plane with the name Revit gives it.
            string name = _parameters["name"]?.ToString();

            using (var trans = new Transaction(doc, "Create Reference Plane"))
            {
                trans.Start();
                try
                {
                    // The name is set inside the same transaction, so if setting it throws, the
                    // new plane is rolled back as well.
                    var refPlane = doc.Create.NewReferencePlane(bubblePt, freePt, cutVector, view);
                    if (refPlane != null && !string.IsNullOrEmpty(name))
                    {
                        refPlane.Name = name;
                    }
                    trans.Commit();
                    SetSuccess("Reference plane created", new { referencePlaneId = GetElementIdValue(refPlane) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Compute a perpendicular cut vector from the bubble/free end direction.
        /// </summary>
        private XYZ ComputeCutVector(XYZ bubbleEnd, XYZ freeEnd)
        {
            // A direction whose Z component is 0.9 or more in magnitude counts as nearly vertical,
            // and direction × Z would then be short, so Y is used instead. For example, direction
            // (0,0,1) gives Y × direction = (1,0,0).
            var direction = (freeEnd - bubbleEnd).Normalize();
            // The cut vector lies in the plane: the horizontal normal (direction × Z) crossed
            // with the direction gives it, so the plane stands vertical through the line
            if (Math.Abs(direction.Z) < 0.9) // not nearly vertical
            {
                // Example: bubble (0,0,0) to free (1000,0,0) gives direction (1,0,0); direction ×
                // Z is (0,-1,0), and crossing that with the direction gives (0,0,1), an upward cut
                // vector.
                return direction.CrossProduct(XYZ.BasisZ).CrossProduct(direction).Normalize();
            }
            // For vertical lines, use Y
            return XYZ.BasisY.CrossProduct(direction).Normalize();
        }
    }
}
