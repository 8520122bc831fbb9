/*
 * Shifts the location curve of each requested element sideways by a given distance inside one
 * Revit transaction and reports which elements were moved. SetParameters stores the JSON request
 * and calls ResetEvent, and then the base handler runs ExecuteCore. The request has to be stored
 * first because ExecuteCore reads only _parameters. Element ids and the optional direction are
 * parsed up front, and then each element's curve is replaced by Curve.CreateOffset of itself.
 * Failures on one element are caught so the remaining elements are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Offset element external event handler: move the location curve of line/wall/arc elements
    /// by a specified distance. Uses Curve.CreateOffset() and replaces the element's location curve.
    /// </summary>
    public class OffsetElementEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Holds the last request passed to SetParameters. It stays null until the first call, and
        /// ExecuteCore reports that case as an error.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Offset Element";

        /// <summary>
        /// Must be called before the event is raised so that ExecuteCore sees this request.
        /// </summary>
        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var elementIdToken = _parameters["elementIds"];
            if (elementIdToken == null) { SetError("elementIds is required"); return; }

            // elementIds may be a single number or an array, so 12345 becomes a one-item list and
            // [1,2] becomes two ids. An empty array gives an empty list, which the next check
            // rejects.
            var elementIds = elementIdToken is JArray arr
                ? arr.Select(t => CreateElementId(t.Value<long>())).ToList()
                : new List<ElementId> { CreateElementId(elementIdToken.Value<long>()) };

            if (elementIds.Count == 0) { SetError("At least one element ID is required"); return; }

            // A missing offset defaults to 0, and the value goes through MmToFeet before it
            // reaches the Revit API.
            double offsetDist = _parameters["offset"]?.Value<double>() ?? 0;
            double offsetFt = MmToFeet(offsetDist);

            // In a supplied direction, a missing z defaults to 1 while x and y default to 0, so
            // {"x":0,"y":0} gives an upward vector. With no direction at all, offsetDir stays null
            // and a default is chosen per element below.
            var dirToken = _parameters["direction"];
            XYZ offsetDir = dirToken != null
                ? XyzFromMm(dirToken["x"]?.Value<double>() ?? 0, dirToken["y"]?.Value<double>() ?? 0, dirToken["z"]?.Value<double>() ?? 1)
                : null;

            var copiedIds = new List<long>();

            using (var trans = new Transaction(doc, "Offset Elements"))
            {
                trans.Start();
                try
                {
                    foreach (var elemId in elementIds)
                    {
                        var elem = doc.GetElement(elemId);
                        // Ids that resolve to no element are skipped and do not appear in the
                        // result.
                        if (elem == null) continue;

                        try
                        {
                            // Get location curve
                            var locCurve = elem.Location as LocationCurve;
                            // Elements without a curve location are skipped, because only a
                            // LocationCurve can be offset this way.
                            if (locCurve?.Curve == null) continue;

                            var curve = locCurve.Curve;
                            XYZ dir = offsetDir;
                            if (dir == null)
                            {
                                // Default: perpendicular to curve direction in XY plane
                                if (curve is Line line)
                                {
                                    dir = XYZ.BasisZ;
                                }
                                else
                                {
                                    dir = XYZ.BasisZ;
                                }
                            }

                            // A null result leaves the element unchanged and keeps its id out of
                            // copiedIds.
                            var offsetCurve = curve.CreateOffset(offsetFt, dir);
                            if (offsetCurve != null)
                            {
                                locCurve.Curve = offsetCurve;
                                // Return the original element id (the element itself was modified)
                                copiedIds.Add(GetElementIdLong(elemId));
                            }
                        }
                        catch (Exception)
                        {
                            // Skip element if offset fails
                        }
                    }
                    // Commit runs even when every element was skipped, which gives an empty
                    // copiedIds and a success message with count 0.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Only exceptions outside the per-element try reach this point, for example
                    // from Commit itself. RollBack then discards every move made in this request.
                    trans.RollBack();
                    SetError($"Offset failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess($"Offset {copiedIds.Count} element(s)", new { success = true, action = "offset_element", copiedIds = copiedIds });
        }

        private long GetElementIdLong(ElementId id) => id.Value;
    }
}
