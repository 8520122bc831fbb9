/*
 * Mirrors a list of Revit elements across a plane built from request JSON, either as mirrored
 * copies or by moving the originals. SetParameters stores the request and calls ResetEvent, and
 * ExecuteCore reads it later. ExecuteCore resolves the element ids, builds the plane from
 * mirrorAxis or else from plane, and checks every element with CanMirrorElement. Only then does it
 * open one transaction for the mirror call. Errors found before the transaction leave the model
 * unchanged, errors inside it roll back, and success reports the resulting element ids.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Handler: mirror model elements across a plane or axis.
    /// mirrorAxis: { startPoint: {x,y,z}, endPoint: {x,y,z} } in mm.
    /// plane: { origin: {x,y,z}, normal: {x,y,z} } optional alternative.
    /// copyInsteadOfMove: if true (default), creates mirrored copies; else moves originals.
    /// </summary>
    public class MirrorElementsEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request payload held between SetParameters and ExecuteCore; ExecuteCore reports an error
        /// if it is still null.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Mirror Elements";

        /// <summary>
        /// Must be called before the handler runs; it replaces the previous request and calls
        /// ResetEvent.
        /// </summary>
        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            var idsToken = _parameters["elementIds"];
            if (idsToken == null)
            {
                SetError("elementIds is required");
                return;
            }

            List<ElementId> ids;
            // elementIds may be a JSON array or a single number; either way each value is read as
            // a long and wrapped with CreateElementId.
            if (idsToken is JArray arr)
            {
                ids = arr.Select(t => CreateElementId(t.Value<long>())).ToList();
            }
            else
            {
                ids = new List<ElementId> { CreateElementId(idsToken.Value<long>()) };
            }

            // Only an empty array reaches this branch, since a single value always yields one id.
            if (ids.Count == 0)
            {
                SetError("At least one element ID is required");
                return;
            }

            // Parse mirror axis / plane
            Plane mirrorPlane = null;
            var mirrorAxisToken = _parameters["mirrorAxis"];
            var planeToken = _parameters["plane"];

            // mirrorAxis takes precedence over plane; if it lacks startPoint or endPoint,
            // mirrorPlane stays null and the plane branch below is tried.
            if (mirrorAxisToken != null)
            {
                var startToken = mirrorAxisToken["startPoint"];
                var endToken = mirrorAxisToken["endPoint"];
                if (startToken != null && endToken != null)
                {
                    // Missing coordinates default to 0; values go through XyzFromMm, as the
                    // summary gives them in mm.
                    var ox = startToken["x"]?.Value<double>() ?? 0;
                    var oy = startToken["y"]?.Value<double>() ?? 0;
                    var oz = startToken["z"]?.Value<double>() ?? 0;
                    var origin = XyzFromMm(ox, oy, oz);

                    var ex = endToken["x"]?.Value<double>() ?? 0;
                    var ey = endToken["y"]?.Value<double>() ?? 0;
                    var ez = endToken["z"]?.Value<double>() ?? 0;
                    var end = XyzFromMm(ex, ey, ez);

                    // Vertical plane through the axis midpoint, containing the axis in plan view.
                    var midPoint = (origin + end) / 2.0;
                    var axisDir = (end - origin).Normalize();
                    // Plane normal perpendicular to both Z-up and the axis direction
                    var normal = new XYZ(-axisDir.Y, axisDir.X, 0);
                    // A purely vertical axis has direction (0,0,1), which makes the normal
                    // (0,0,0); the plane then falls back to a normal along Y.
                    if (normal.GetLength() < 1e-9)
                        normal = XYZ.BasisY;
                    mirrorPlane = Plane.CreateByNormalAndOrigin(normal.Normalize(), midPoint);
                }
            }

            if (mirrorPlane == null && planeToken != null)
            {
                // The origin is read from a nested origin object first, then from x/y/z placed
                // directly on the plane object, then 0.
                var ox = planeToken["origin"]?["x"]?.Value<double>() ?? planeToken["x"]?.Value<double>() ?? 0;
                var oy = planeToken["origin"]?["y"]?.Value<double>() ?? planeToken["y"]?.Value<double>() ?? 0;
                var oz = planeToken["origin"]?["z"]?.Value<double>() ?? planeToken["z"]?.Value<double>() ?? 0;
                var origin = XyzFromMm(ox, oy, oz);

                var normToken = planeToken["normal"];
                var nx = normToken?["x"]?.Value<double>() ?? 0;
                var ny = normToken?["y"]?.Value<double>() ?? 0;
                // With no normal given, nz defaults to 1, so the plane is horizontal through the
                // origin; an all-zero normal is replaced the same way below.
                var nz = normToken?["z"]?.Value<double>() ?? 1;
                var normal = new XYZ(nx, ny, nz);
                if (normal.GetLength() < 1e-9)
                    normal = XYZ.BasisZ;
                normal = normal.Normalize();

                mirrorPlane = Plane.CreateByNormalAndOrigin(normal, origin);
            }

            if (mirrorPlane == null)
            {
                SetError("mirrorAxis (startPoint/endPoint) or plane (origin/normal) is required");
                return;
            }

            // Copies are the default when the flag is absent.
            var copyToken = _parameters["copyInsteadOfMove"];
            var copyInsteadOfMove = copyToken == null ? true : copyToken.Value<bool>();

            // Validate elements exist and are mirrorable
            var invalidIds = new List<long>();
            // Every id is checked before any change, so one bad id aborts the whole request. An
            // exception from the lookup counts that id as invalid rather than ending the loop.
            foreach (var id in ids)
            {
                try
                {
                    var el = doc.GetElement(id);
                    if (el == null || !ElementTransformUtils.CanMirrorElement(doc, id))
                    {
                        invalidIds.Add(GetElementIdLong(id));
                    }
                }
                catch (Exception)
                {
                    invalidIds.Add(GetElementIdLong(id));
                }
            }
            // Repeated ids in the request would otherwise appear several times in the error
            // message.
            invalidIds = invalidIds.Distinct().ToList();

            if (invalidIds.Count > 0)
            {
                SetError($"Invalid or non-mirrorable element IDs: {string.Join(", ", invalidIds)}");
                return;
            }

            var newElementIds = new List<long>();

            using (var trans = new Transaction(doc, "Mirror Elements"))
            {
                trans.Start();
                try
                {
                    // In copy mode the returned ids are the new mirrored elements; in move mode
                    // the originals are mirrored in place, so their own ids are reported.
                    if (copyInsteadOfMove)
                    {
                        // MirrorElements with copyInsteadOfMove = true returns mirrored copies
                        var mirroredIds = ElementTransformUtils.MirrorElements(doc, ids, mirrorPlane, true);
                        if (mirroredIds != null)
                        {
                            foreach (var mid in mirroredIds)
                                newElementIds.Add(GetElementIdLong(mid));
                        }
                    }
                    else
                    {
                        ElementTransformUtils.MirrorElements(doc, ids, mirrorPlane, false);
                        foreach (var id in ids)
                        {
                            newElementIds.Add(GetElementIdLong(id));
                        }
                    }

                    // An empty id list, such as when the copy call returned null or nothing,
                    // counts as failure, and the rollback keeps nothing.
                    if (newElementIds.Count == 0)
                    {
                        trans.RollBack();
                        SetError("No elements were mirrored");
                        return;
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception from the mirror call or the commit discards all changes of
                    // this run.
                    trans.RollBack();
                    SetError($"Mirror failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess(
                $"Mirrored {newElementIds.Count} element(s)",
                new { success = true, action = "mirror_elements", elementIds = newElementIds }
            );
        }

        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
