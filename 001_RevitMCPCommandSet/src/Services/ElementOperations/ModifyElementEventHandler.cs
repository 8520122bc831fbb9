/*
 * Applies a batch of edits to existing Revit elements, each named by an action such as move,
 * rotate, change_type, set_parameter, pin, unpin, flip or mirror. ExecuteCore runs every entry of
 * the modifications array inside one transaction and dispatches each entry to a private helper for
 * its action. The helpers return anonymous result objects describing missing input instead of
 * throwing. An exception in one entry is recorded and the loop continues, so the transaction still
 * commits the other entries. Results are returned through SetSuccess, and SetError is used only
 * when the transaction itself fails.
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
    /// Handler for modifying existing elements (move, rotate, change type, set parameter,
    /// pin/unpin, flip, mirror)
    /// </summary>
    public class ModifyElementEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request payload, replaced on every SetParameters call and read by ExecuteCore.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Modify Element";

        /// <summary>
        /// Stores the request and calls ResetEvent; it must run before the handler executes. The
        /// private SetParameters(Element, JToken) below is a different overload that writes element
        /// parameters.
        /// </summary>
        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            // The modifications array is required; an empty array is rejected the same as a
            // missing one.
            var modifications = _parameters["modifications"]?.ToObject<JArray>();
            if (modifications == null || modifications.Count == 0)
            {
                SetError("No modifications specified");
                return;
            }

            // The transaction name falls back to a fixed label when transactionName is absent.
            var txName = _parameters["transactionName"]?.Value<string>() ?? "AI Element Modification";
            var results = new List<object>();

            // All entries share this one transaction, so the accepted edits are committed
            // together, or all are rolled back if the outer catch runs.
            using (var trans = new Transaction(doc, txName))
            {
                trans.Start();
                try
                {
                    foreach (var mod in modifications)
                    {
                        // This inner try keeps one failing entry from aborting the batch; its
                        // result carries only the message, not the elementId.
                        try
                        {
                            // A missing elementId is read as 0 and then looked up like any other
                            // id.
                            var elementId = mod["elementId"]?.Value<long>() ?? 0;
                            var element = doc.GetElement(CreateElementId((long)elementId));
                            if (element == null)
                            {
                                results.Add(new { elementId, error = "Element not found" });
                                continue;
                            }

                            // Actions are matched case-insensitively by lowercasing; a missing
                            // action becomes an empty string and lands in the default branch.
                            var action = mod["action"]?.Value<string>()?.ToLower() ?? "";

                            switch (action)
                            {
                                case "move":
                                    results.Add(MoveElement(element, mod));
                                    break;
                                case "rotate":
                                    results.Add(RotateElement(element, mod));
                                    break;
                                case "change_type":
                                    results.Add(ChangeType(element, mod));
                                    break;
                                case "set_parameter":
                                    results.Add(SetParameters(element, mod));
                                    break;
                                // Pin and unpin need no helper, since each is a single property
                                // set on the element.
                                case "pin":
                                    element.Pinned = true;
                                    results.Add(new { elementId, action, success = true });
                                    break;
                                case "unpin":
                                    element.Pinned = false;
                                    results.Add(new { elementId, action, success = true });
                                    break;
                                case "flip":
                                    results.Add(FlipElement(element, mod));
                                    break;
                                case "mirror":
                                    results.Add(MirrorElement(element, mod));
                                    break;
                                default:
                                    results.Add(new { elementId, error = $"Unknown action: {action}" });
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"Modify element failed: {ex.Message}");
                    return;
                }
            }
            SetSuccess($"Processed {results.Count} modification(s)", new { results });
        }

        /// <summary>
        /// moveVector is a relative offset and takes precedence; moveToPoint is used only when
        /// moveVector is absent.
        /// </summary>
        private object MoveElement(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            var vectorToken = mod["moveVector"];

            if (vectorToken != null)
            {
                var dx = vectorToken["x"]?.Value<double>() ?? 0;
                var dy = vectorToken["y"]?.Value<double>() ?? 0;
                var dz = vectorToken["z"]?.Value<double>() ?? 0;
                var moveVec = XyzFromMm(dx, dy, dz);
                ElementTransformUtils.MoveElement(doc, element.Id, moveVec);
                return new { elementId, action = "move", success = true };
            }

            var moveToToken = mod["moveToPoint"];
            if (moveToToken != null)
            {
                // Omitted coordinates become 0, so a moveToPoint without z moves the reference
                // point to elevation 0.
                var tx = moveToToken["x"]?.Value<double>() ?? 0;
                var ty = moveToToken["y"]?.Value<double>() ?? 0;
                var tz = moveToToken["z"]?.Value<double>() ?? 0;
                var targetPt = XyzFromMm(tx, ty, tz);

                // For point-based elements the insertion point is moved onto the target; the move
                // is expressed as a vector because MoveElement takes an offset.
                if (element.Location is LocationPoint lp)
                {
                    var vector = targetPt - lp.Point;
                    ElementTransformUtils.MoveElement(doc, element.Id, vector);
                    return new { elementId, action = "move", success = true };
                }
                else if (element.Location is LocationCurve lc)
                {
                    // Curve-based elements are placed by the curve midpoint at normalized
                    // parameter 0.5. Example: a wall from (0,0) to (4000,0) mm has midpoint
                    // (2000,0), so the target (2000,1000) moves it by (0,1000).
                    var mid = lc.Curve.Evaluate(0.5, true);
                    var vector = targetPt - mid;
                    ElementTransformUtils.MoveElement(doc, element.Id, vector);
                    return new { elementId, action = "move", success = true };
                }
                return new { elementId, action = "move", error = "Cannot determine element location" };
            }
            return new { elementId, action = "move", error = "moveVector or moveToPoint required" };
        }

        private object RotateElement(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            // Read as a nullable double so that a missing angle is reported instead of defaulting
            // to 0.
            var angleDeg = mod["rotationAngleDeg"]?.Value<double?>();
            if (!angleDeg.HasValue)
                return new { elementId, action = "rotate", error = "rotationAngleDeg required" };

            // Degrees to radians: 90 gives π/2 ≈ 1.5708.
            var angleRad = angleDeg.Value * (System.Math.PI / 180.0);

            XYZ center;
            var centerToken = mod["rotationCenter"];
            // The center is an explicit rotationCenter, whose z is ignored and set to 0. Failing
            // that, it is the location point, then the location curve midpoint, then the model
            // origin.
            if (centerToken != null)
            {
                var cx = centerToken["x"]?.Value<double>() ?? 0;
                var cy = centerToken["y"]?.Value<double>() ?? 0;
                center = XyzFromMm(cx, cy, 0);
            }
            else if (element.Location is LocationPoint lp)
            {
                center = lp.Point;
            }
            else
            {
                center = (element.Location as LocationCurve)?.Curve.Evaluate(0.5, true) ?? XYZ.Zero;
            }

            // A unit-long line from the center straight up means the rotation is always about a
            // vertical axis, that is, in plan.
            var axis = Line.CreateBound(center, center + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, element.Id, axis, angleRad);
            return new { elementId, action = "rotate", success = true, angleDeg = angleDeg.Value };
        }

        private object ChangeType(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            var newTypeId = mod["newTypeId"]?.Value<long?>();
            if (!newTypeId.HasValue)
                return new { elementId, action = "change_type", error = "newTypeId required" };

            var typeId = CreateElementId(newTypeId.Value);
            // The id must resolve to an ElementType; any other element, or a missing one, gives
            // "Type not found" before ChangeTypeId is tried.
            var newType = doc.GetElement(typeId) as ElementType;
            if (newType == null)
                return new { elementId, action = "change_type", error = "Type not found" };

            element.ChangeTypeId(typeId);
            return new { elementId, action = "change_type", success = true, typeName = newType.Name };
        }

        /// <summary>
        /// Writes each property of the parameters object to the element parameter of the same name
        /// and records an outcome string per name. Success becomes false once any Set call returns
        /// false.
        /// </summary>
        private object SetParameters(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            var parameters = mod["parameters"] as JObject;
            if (parameters == null)
                return new { elementId, action = "set_parameter", error = "parameters object required" };

            var paramResults = new Dictionary<string, string>();
            var allSet = true;

            foreach (var prop in parameters.Properties())
            {
                // LookupParameter matches by name, so the JSON keys must be parameter names of
                // this element.
                var param = element.LookupParameter(prop.Name);
                if (param == null)
                {
                    paramResults[prop.Name] = "Not found";
                    continue;
                }

                if (param.IsReadOnly)
                {
                    paramResults[prop.Name] = "Read-only";
                    continue;
                }

                try
                {
                    var value = prop.Value;
                    bool ok;
                    // The JSON token type picks the Set overload: integers as int, floats as
                    // double, strings as string, booleans as 1 or 0, and anything else, such as
                    // null, arrays or objects, as its JSON text.
                    switch (value.Type)
                    {
                        case JTokenType.Integer:
                            ok = param.Set(value.Value<int>());
                            break;
                        case JTokenType.Float:
                            ok = param.Set(value.Value<double>());
                            break;
                        case JTokenType.String:
                            ok = param.Set(value.Value<string>());
                            break;
                        case JTokenType.Boolean:
                            ok = param.Set(value.Value<bool>() ? 1 : 0);
                            break;
                        default:
                            ok = param.Set(value.ToString());
                            break;
                    }
                    if (ok)
                    {
                        paramResults[prop.Name] = "Set";
                    }
                    else
                    {
                        paramResults[prop.Name] = "Value not accepted by parameter";
                        allSet = false;
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is stored as that name's result, and the loop moves on
                    // to the next property.
                    paramResults[prop.Name] = ex.Message;
                }
            }

            return new
            {
                elementId,
                action = "set_parameter",
                success = allSet,
                results = paramResults
            };
        }

        private object FlipElement(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            // Defaults to hand; an unrecognised direction also flips hand, though the response
            // echoes the text that was sent.
            var flipDir = mod["flipDirection"]?.Value<string>() ?? "hand";

            if (element is FamilyInstance fi)
            {
                switch (flipDir.ToLower())
                {
                    case "hand":
                        fi.flipHand();
                        break;
                    case "facing":
                        fi.flipFacing();
                        break;
                    default:
                        fi.flipHand();
                        break;
                }
                return new { elementId, action = "flip", success = true, flipDirection = flipDir };
            }

            // Walls have no hand or facing choice, so flipDirection is ignored for them.
            if (element is Wall wall)
            {
                wall.Flip();
                return new { elementId, action = "flip", success = true };
            }

            return new { elementId, action = "flip", error = "Element type does not support flip" };
        }

        private object MirrorElement(Element element, JToken mod)
        {
            var elementId = GetElementIdValue(element);
            // The axis is given in plan: only x and y are read, and both points are placed at z =
            // 0.
            var startToken = mod["mirrorAxisStart"];
            var endToken = mod["mirrorAxisEnd"];
            if (startToken == null || endToken == null)
                return new { elementId, action = "mirror", error = "mirrorAxisStart and mirrorAxisEnd required" };

            var sx = startToken["x"]?.Value<double>() ?? 0;
            var sy = startToken["y"]?.Value<double>() ?? 0;
            var start = XyzFromMm(sx, sy, 0);

            var ex = endToken["x"]?.Value<double>() ?? 0;
            var ey = endToken["y"]?.Value<double>() ?? 0;
            var end = XyzFromMm(ex, ey, 0);

            // Crossing the axis direction with Z gives a horizontal normal, so the plane is
            // vertical through the axis. Example: start (0,0) and end (1000,0) give (1,0,0) ×
            // (0,0,1) = (0,-1,0) and a plane through start.
            var normal = (end - start).CrossProduct(XYZ.BasisZ).Normalize();
            var plane = Plane.CreateByNormalAndOrigin(normal, start);

            // Unlike the MirrorElements handler, this action moves the original by default; copies
            // are made only when copyOnMirror is true.
            var copyOnMirror = mod["copyOnMirror"]?.Value<bool>() ?? false;
            if (copyOnMirror)
            {
                // In copy mode the new element ids are looked up and returned; in move mode the
                // response carries only the original id.
                var newIds = ElementTransformUtils.MirrorElements(
                    doc, new List<ElementId> { element.Id }, plane, true);
                return new
                {
                    elementId,
                    action = "mirror",
                    success = true,
                    newElementIds = newIds?.Select(id => GetElementIdValue(doc.GetElement(id))).ToList()
                };
            }

            ElementTransformUtils.MirrorElements(
                doc, new List<ElementId> { element.Id }, plane, false);
            return new { elementId, action = "mirror", success = true };
        }
    }
}
