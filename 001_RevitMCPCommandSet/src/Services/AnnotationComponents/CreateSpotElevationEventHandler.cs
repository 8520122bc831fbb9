/*
 * Creates a spot elevation on an element in a view, placed from millimetre points sent as JSON.
 * ExecuteCore checks the element and origin, resolves the view, and gets a geometry reference near
 * the origin from GetSpotElevationReference. It fills the leader points from the request or from
 * defaults. It then creates the annotation in one transaction, which rolls back and reports the
 * exception message on failure. GetSpotElevationReference searches the element's geometry in that
 * view for the face nearest the origin and falls back to a reference to the whole element.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateSpotElevationEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Spot Elevation";
        private JObject _parameters;
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }

            long elementId = (long?)_parameters["elementId"] ?? 0;
            // A missing elementId reads as 0 and is rejected.
            if (elementId == 0) { SetError("elementId is required (element to measure)"); return; }

            var element = doc.GetElement(CreateElementId(elementId));
            if (element == null) { SetError($"Element {elementId} not found"); return; }

            var origin = _parameters["origin"];
            if (origin == null) { SetError("origin {x, y, z} is required"); return; }
            var originPt = XyzFromMm(
                (double)(origin["x"] ?? 0.0),
                (double)(origin["y"] ?? 0.0),
                (double)(origin["z"] ?? 0.0));

            var viewId = (long?)_parameters["viewId"];
            View view = viewId.HasValue ? doc.GetElement(CreateElementId(viewId.Value)) as View : null;
            // If viewId is absent, unknown or not a view, the active view is used; its geometry is
            // the geometry searched for a reference.
            if (view == null) view = doc.ActiveView;

            // Without hasLeader in the request, the spot elevation gets a leader.
            bool hasLeader = (bool?)_parameters["hasLeader"] ?? true;

            // Get a reference for the spot elevation — use a face of the element
            var reference = GetSpotElevationReference(element, view, originPt);
            if (reference == null) { SetError("Could not obtain reference for spot elevation"); return; }

            // Leader bend, leader end and reference point default to the origin
            XYZ bendPoint = originPt;
            // Unlike the JSON points, this offset is in internal feet: 2 ft is 609.6 mm, whatever
            // the origin.
            XYZ endPoint = originPt + new XYZ(0, 2.0, 0); // 2 ft along +Y by default
            // No request field overrides refPoint, so it always equals the origin.
            XYZ refPoint = originPt;

            var bend = _parameters["bend"];
            // bend and end each replace their default on their own; a coordinate missing inside
            // them reads as 0.
            if (bend != null)
            {
                bendPoint = XyzFromMm(
                    (double)(bend["x"] ?? 0.0),
                    (double)(bend["y"] ?? 0.0),
                    (double)(bend["z"] ?? 0.0));
            }

            var end = _parameters["end"];
            if (end != null)
            {
                endPoint = XyzFromMm(
                    (double)(end["x"] ?? 0.0),
                    (double)(end["y"] ?? 0.0),
                    (double)(end["z"] ?? 0.0));
            }

            using (var trans = new Transaction(doc, "Create Spot Elevation"))
            {
                trans.Start();
                try
                {
                    var spotElev = doc.Create.NewSpotElevation(view, reference, originPt, bendPoint, endPoint, refPoint, hasLeader);
                    trans.Commit();
                    SetSuccess("Spot elevation created", new { spotElevationId = GetElementIdValue(spotElev) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Attempt to find a surface reference on the element for spot elevation.
        /// Uses nearest point on element surface or falls back to element reference.
        /// </summary>
        private Reference GetSpotElevationReference(Element element, View view, XYZ nearPoint)
        {
            try
            {
                // Setting View gives the geometry as it appears in that view. ComputeReferences
                // makes faces carry references, which the spot elevation is attached to.
                var options = new Options { View = view, ComputeReferences = true };
                var geom = element.get_Geometry(options);
                if (geom != null)
                {
                    Reference closestRef = null;
                    // One closestDist is shared by every solid and instance, so the result is the
                    // nearest face over all the geometry.
                    double closestDist = double.MaxValue;

                    foreach (var obj in geom)
                    {
                        if (obj is Solid solid)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                // Project returns null when the point does not project onto the
                                // face, and such faces are skipped.
                                var result = face.Project(nearPoint);
                                if (result != null)
                                {
                                    double dist = result.XYZPoint.DistanceTo(nearPoint);
                                    if (dist < closestDist)
                                    {
                                        closestDist = dist;
                                        closestRef = face.Reference;
                                    }
                                }
                            }
                        }
                        else if (obj is GeometryInstance gi)
                        {
                            // Instance geometry is in the symbol's own coordinates, so the point
                            // is moved into that space with the inverse transform; projection and
                            // distance are then measured there.
                            var localPt = gi.Transform.Inverse.OfPoint(nearPoint);
                            foreach (var sub in gi.GetSymbolGeometry())
                            {
                                if (sub is Solid subSolid)
                                {
                                    foreach (Face subFace in subSolid.Faces)
                                    {
                                        var subResult = subFace.Project(localPt);
                                        // Faces without a reference are not considered in this
                                        // branch.
                                        if (subResult != null && subFace.Reference != null)
                                        {
                                            double subDist = subResult.XYZPoint.DistanceTo(localPt);
                                            if (subDist < closestDist)
                                            {
                                                closestDist = subDist;
                                                closestRef = subFace.Reference;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (obj is PlanarFace pf)
                        {
                            // A planar face met directly in the geometry returns its reference at
                            // once, whatever its distance and whatever faces were compared before
                            // it.
                            return pf.Reference;
                        }
                    }

                    if (closestRef != null) return closestRef;
                }

                // Reached when the element has no geometry in the view or no face produced a
                // reference; the element itself is then referenced.
                return new Reference(element);
            }
            catch
            {
                // Any exception while reading geometry falls back to the element reference in the
                // same way.
                return new Reference(element);
            }
        }
    }
}
