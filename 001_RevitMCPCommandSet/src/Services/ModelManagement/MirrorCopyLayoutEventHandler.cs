/*
 * Mirrors a set of elements across a plane, either moving them or keeping the originals and adding
 * mirrored copies. ExecuteCore reads the element ids and builds the plane from an origin in
 * millimetres and a unit normal. Inside a transaction it filters the ids through
 * ElementTransformUtils.CanMirrorElement, mirrors the ones that remain and returns the resulting
 * ids. Elements that cannot be mirrored are dropped without an error unless none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles mirror or mirror-copy of elements across a plane
    /// </summary>
    public class MirrorCopyLayoutEventHandler : BaseEventHandler<object> {
        private JObject _parameters;

        public override string HandlerName => "Mirror Copy Layout";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var idsToken = _parameters["elementIds"];
            if (idsToken == null) {
                SetError("elementIds is required"); return;
            }

            // Accepts an array or a single id; an empty array yields an empty list, which the next
            // check rejects.
            var elementIds = idsToken is JArray arr 
                ? arr.Select(t => CreateElementId(t.Value<long>())).ToList()
                : new List<ElementId> { CreateElementId(idsToken.Value<long>()) };

            if (elementIds.Count == 0) {
                SetError("At least one element ID is required"); return;
            }

            var planeToken = _parameters["plane"];
            if (planeToken == null) {
                SetError("plane is required (origin x,y,z and normal x,y,z in mm)"); return;
            }

            // Each coordinate comes from plane.origin if present, otherwise from x, y or z
            // directly on plane, otherwise 0. Only the origin goes through XyzFromMm.
            XYZ origin = XyzFromMm(
                planeToken["origin"]?["x"]?.Value<double>() ?? planeToken["x"]?.Value<double>() ?? 0,
                planeToken["origin"]?["y"]?.Value<double>() ?? planeToken["y"]?.Value<double>() ?? 0,
                planeToken["origin"]?["z"]?.Value<double>() ?? planeToken["z"]?.Value<double>() ?? 0);

            var normalToken = planeToken["normal"];
            // The normal is a direction, so it is used without conversion. No normal gives the Z
            // axis, and a normal object missing z gets z = 1, so {x:1} becomes (1,0,1).
            XYZ normal = normalToken == null ? XYZ.BasisZ
                : new XYZ(
                    normalToken["x"]?.Value<double>() ?? 0,
                    normalToken["y"]?.Value<double>() ?? 0,
                    normalToken["z"]?.Value<double>() ?? 1);
            // Vectors that are not already unit length are normalized: (1,0,1), with length 1.414,
            // becomes (0.707,0,0.707).
            if (Math.Abs(normal.GetLength() - 1) > 1e-6) normal = normal.Normalize();
            // A near-zero normal, such as an explicit {x:0,y:0,z:0}, falls back to Z so the plane
            // can still be built.
            if (normal.GetLength() < 1e-9) normal = XYZ.BasisZ;
            Plane plane = Plane.CreateByNormalAndOrigin(normal, origin);

            // Defaults to true, so the originals stay in place and copies are added unless
            // mirrorCopies is false.
            bool mirrorCopies = (_parameters["mirrorCopies"]?.Value<bool?>()) ?? true;
            var mirroredIds = new List<long>();

            using (var transaction = new Transaction(doc, "Mirror Copy Layout")) {
                transaction.Start();
                try {
                    // Ids that cannot be mirrored are dropped here without being reported
                    // individually.
                    var validIds = elementIds.Where(id => ElementTransformUtils.CanMirrorElement(doc, id)).ToList();
                    if (validIds.Count == 0) {
                        SetError("No elements can be mirrored");
                        transaction.RollBack();
                        return;
                    }
                    IList<ElementId> newIds = ElementTransformUtils.MirrorElements(doc, validIds, plane, mirrorCopies);
                    // When MirrorElements returns null, the valid input ids are reported instead,
                    // so mirroredIds may hold the originals rather than new copies.
                    if (newIds != null) {
                        foreach (var id in newIds) mirroredIds.Add(GetElementIdLong(id));
                    } else {
                        foreach (var id in validIds) mirroredIds.Add(GetElementIdLong(id));
                    }
                    transaction.Commit();
                    
                    SetSuccess(mirrorCopies ? $"Mirror-copied {mirroredIds.Count} element(s)" : $"Mirrored {mirroredIds.Count} element(s)", new {
                        success = true,
                        operation = "mirror_copy_layout",
                        mirrorCopies = mirrorCopies,
                        mirroredIds = mirroredIds
                    });
                }
                catch (Exception ex) {
                    transaction.RollBack();
                    SetError($"Mirror/copy layout failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the 64-bit ElementId.Value for the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id) {
            return id.Value;
        }
    }
}
