/*
 * Reports calculated heating, cooling and supply airflow, plus lighting and power loads, for MEP
 * spaces. Ids come from spaceIds, elementIds or a single spaceId. When none of these is given, up
 * to 100 spaces from the document are reported instead. GetSpaceLoadData builds each space's row
 * and turns any unreadable value into zero. SetSuccess receives the list of rows itself rather
 * than a wrapper object.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Calculates HVAC load for spaces (heating, cooling, airflow).
    /// </summary>
    public class CalculateHvacLoadEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Calculate HVAC Load";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                // spaceIds takes precedence over elementIds when both are arrays; a non-array
                // value counts as absent.
                var ids = _parameters["spaceIds"] as JArray ?? _parameters["elementIds"] as JArray;
                if (ids == null)
                {
                    var single = (long?)_parameters["spaceId"];
                    if (single.HasValue)
                        ids = new JArray(single.Value);
                }
                // Only a missing id list reaches this branch; an empty array goes through the loop
                // below instead and fails with "No valid spaces found."
                if (ids == null)
                {
                    var spaces = new FilteredElementCollector(doc).OfClass(typeof(Space)).Cast<Space>().ToList();
                    foreach (var sp in spaces)
                    {
                        results.Add(GetSpaceLoadData(sp));
                        // Caps the report at 100 rows: with 250 spaces, only the first 100 the
                        // collector returns appear.
                        if (results.Count >= 100) break;
                    }
                    if (results.Count == 0)
                    {
                        SetError("No spaces in project. Provide spaceIds or ensure spaces exist.");
                        return;
                    }
                    SetSuccess($"Calculated HVAC load for {results.Count} space(s)", results);
                    return;
                }

                int measuredCount = 0;
                foreach (var idToken in ids)
                {
                    try
                    {
                        var elemId = idToken.Value<long>();
                        if (elemId <= 0) continue;
                        // Ids that resolve to an element that is not a Space are skipped without a
                        // row.
                        var space = doc.GetElement(CreateElementId(elemId)) as Space;
                        if (space == null) continue;
                        results.Add(GetSpaceLoadData(space));
                        measuredCount++;
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                // Error rows do not count, so a list made only of bad ids fails the whole call.
                if (measuredCount == 0)
                {
                    SetError("No valid spaces found.");
                    return;
                }

                SetSuccess($"Calculated HVAC load for {measuredCount} space(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one result row. Each Revit property read sits in its own try, so a property that
        /// throws yields 0 for that value alone and the other values are unaffected.
        /// </summary>
        private object GetSpaceLoadData(Space space)
        {
            double heating = 0, cooling = 0, airflow = 0;
            try { heating = space.CalculatedHeatingLoad; } catch { }
            try { cooling = space.CalculatedCoolingLoad; } catch { }
            try { airflow = space.CalculatedSupplyAirflow; } catch { }

            double lighting = 0, power = 0;
            try { lighting = space.ActualLightingLoad; } catch { }
            try { power = space.ActualPowerLoad; } catch { }

            // Loads convert from internal units to watts and airflow to cubic feet per minute.
            return new
            {
                elementId = GetElementIdValue(space),
                name = space.Name,
                number = space.Number,
                heatingLoad = UnitUtils.ConvertFromInternalUnits(heating, UnitTypeId.Watts),
                coolingLoad = UnitUtils.ConvertFromInternalUnits(cooling, UnitTypeId.Watts),
                airflow = UnitUtils.ConvertFromInternalUnits(airflow, UnitTypeId.CubicFeetPerMinute),
                lightingLoad = UnitUtils.ConvertFromInternalUnits(lighting, UnitTypeId.Watts),
                powerLoad = UnitUtils.ConvertFromInternalUnits(power, UnitTypeId.Watts)
            };
        }
    }
}
