/*
 * Creates a linear or radial array of existing Revit elements from JSON parameters, without
 * keeping the array association. SetParameters must run first to store the request. ExecuteCore
 * then reads the element IDs, the instance count, the spacing or rotation and the anchor member,
 * picks a view, and builds the copies inside one transaction. Lengths and points arrive in
 * millimetres and are converted to feet before any Revit call. Each validation failure or
 * exception ends in SetError, and a transaction that was started is rolled back on those paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    public class ArrayElementsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Array Elements";

        /// <summary>
        /// Replaces the stored request and only then calls ResetEvent, so the new parameters are in
        /// place before the handler runs again.
        /// </summary>
        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var elemIds = _parameters["elementIds"];
            if (elemIds == null) { SetError("elementIds is required"); return; }

            List<ElementId> elemIdList;
            // elementIds may be a JSON array or a single number; a single value becomes a one-item
            // list.
            if (elemIds is JArray arr)
                elemIdList = arr.Select(t => CreateElementId(t.Value<long>())).ToList();
            else
                elemIdList = new List<ElementId> { CreateElementId(elemIds.Value<long>()) };

            // Only an empty JSON array can reach this check.
            if (elemIdList.Count == 0) { SetError("At least one element ID is required"); return; }

            // numberOfInstances wins over count; with neither present it defaults to 2, the lowest
            // allowed value, and anything outside 2 to 200 stops the run.
            int numberOfInstances = _parameters["numberOfInstances"]?.Value<int?>() ?? _parameters["count"]?.Value<int?>() ?? 2;
            if (numberOfInstances < 2 || numberOfInstances > 200) { SetError("numberOfInstances/count must be between 2 and 200"); return; }

            string arrayType = _parameters["arrayType"]?.Value<string>() ?? "Linear";
            XYZ arrayDirection = XYZ.Zero;

            var linear = _parameters["linear"];
            var translation = _parameters["translation"];

            // A linear block takes priority over translation; inside it spacing defaults to 1000
            // mm, but without a direction the vector stays zero and the linear branch later
            // reports an error.
            if (linear != null)
            {
                var dir = linear["direction"];
                double spacing = linear["spacing"]?.Value<double>() ?? 1000.0;
                if (dir != null)
                {
                    double dx = dir["x"]?.Value<double>() ?? 0;
                    double dy = dir["y"]?.Value<double>() ?? 0;
                    double dz = dir["z"]?.Value<double>() ?? 0;
                    var direction = new XYZ(dx, dy, dz);
                    // A near-zero direction falls back to the X axis. Example: direction (3,4,0)
                    // with spacing 1000 normalizes to (0.6,0.8,0), and dividing by 304.8 mm per
                    // foot gives about (1.97, 2.62, 0) feet.
                    if (direction.GetLength() > 1e-9) direction = direction.Normalize();
                    else direction = XYZ.BasisX;
                    arrayDirection = new XYZ(direction.X * spacing / 304.8, direction.Y * spacing / 304.8, direction.Z * spacing / 304.8);
                }
            }
            else if (translation != null)
            {
                double tx = translation["x"]?.Value<double>() ?? 0;
                double ty = translation["y"]?.Value<double>() ?? 0;
                double tz = translation["z"]?.Value<double>() ?? 0;
                // Translation is used as a whole millimetre offset and is not normalized or scaled
                // by a spacing.
                arrayDirection = XyzFromMm(tx, ty, tz);
            }

            string anchorMember = _parameters["anchorMember"]?.Value<string>() ?? "last";
            bool moveToLast = linear?["moveToLast"]?.Value<bool?>() ?? false;
            // Second is chosen only when anchorMember is "second" in any case and
            // linear.moveToLast is not true; every other input gives Last.
            ArrayAnchorMember anchor = anchorMember.Equals("second", StringComparison.OrdinalIgnoreCase) && !moveToLast
                ? ArrayAnchorMember.Second : ArrayAnchorMember.Last;

            // Falls back to the first non-template view when the document has no active view.
            var view = doc.ActiveView ?? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);

            if (view == null) { SetError("No active view available for array operation"); return; }

            using var trans = new Transaction(doc, HandlerName);
            trans.Start();

            try
            {
                System.Collections.Generic.ICollection<ElementId> arrayedIds = null;
                if (arrayType.Equals("Radial", StringComparison.OrdinalIgnoreCase) || arrayType.Equals("radial", StringComparison.OrdinalIgnoreCase))
                {
                    var radial = _parameters["radial"];
                    var axisParam = _parameters["axis"];
                    // The centre is taken from radial.centerPoint, then origin, then center; if
                    // all three are absent it is the model origin.
                    var origin = radial?["centerPoint"] ?? _parameters["origin"] ?? _parameters["center"];
                    double totalAngle = radial?["totalAngle"]?.Value<double?>() ?? _parameters["angle"]?.Value<double>() ?? 360.0;
                    XYZ center = origin != null
                        ? XyzFromMm(origin["x"]?.Value<double>() ?? 0, origin["y"]?.Value<double>() ?? 0, origin["z"]?.Value<double>() ?? 0)
                        : XYZ.Zero;
                    // The axis is converted as if in millimetres but normalized below, so only its
                    // direction matters; the default is vertical Z.
                    XYZ axis = axisParam != null
                        ? XyzFromMm(axisParam["x"]?.Value<double>() ?? 0, axisParam["y"]?.Value<double>() ?? 0, axisParam["z"]?.Value<double>() ?? 1)
                        : XYZ.BasisZ;
                    Line axisLine = Line.CreateBound(center, center + axis.Normalize());
                    // Degrees to radians, e.g. 90 becomes π/2, about 1.571.
                    double angRad = totalAngle * Math.PI / 180.0;
                    arrayedIds = RadialArray.ArrayElementsWithoutAssociation(doc, view, elemIdList, numberOfInstances, axisLine, angRad, anchor);
                }
                else
                {
                    // The transaction is already started here, so it must be rolled back
                    // explicitly before returning.
                    if (arrayDirection.GetLength() < 1e-9)
                    {
                        trans.RollBack();
                        SetError("Linear array requires direction/spacing or translation");
                        return;
                    }
                    arrayedIds = LinearArray.ArrayElementsWithoutAssociation(doc, view, elemIdList, numberOfInstances, arrayDirection, anchor);
                }

                // The new IDs are converted and reported only after a successful commit.
                trans.Commit();
                var newIds = arrayedIds.Select(id => GetElementIdLong(id)).ToList();
                SetSuccess($"Arrayed {elemIdList.Count} element(s), created {newIds.Count} new element(s)", new
                {
                    success = true,
                    operation = "array_elements",
                    originalIds = newIds
                });
            }
            catch (Exception ex)
            {
                trans.RollBack();
                SetError("Array failed: " + ex.Message);
            }
        }

        private long GetElementIdLong(ElementId id) => id.Value;
    }
}
