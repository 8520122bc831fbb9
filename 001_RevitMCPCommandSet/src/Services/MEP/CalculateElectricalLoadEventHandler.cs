/*
 * Reads circuit or panel ids from the request JSON, sums the apparent load and the "True Load"
 * parameter for each, and reports one row per id plus grand totals in watts. A circuit contributes
 * its own load. Any other family instance contributes the summed loads of the electrical systems
 * assigned to its MEP model. SetParameters must run before ExecuteCore, which reads the stored
 * JSON. A failure on one id becomes an error row and the remaining ids are still processed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Calculates apparent and true load for electrical circuits.
    /// </summary>
    public class CalculateElectricalLoadEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request JSON kept by SetParameters for the next ExecuteCore run; ExecuteCore
        /// dereferences it without a null check, so a null here ends in the outer catch and an
        /// error result.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Calculate Electrical Load";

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
                // Key order decides which list wins: if circuitIds is an array, panelIds and
                // elementIds are ignored. A key holding a non-array value counts as absent.
                var ids = _parameters["circuitIds"] as JArray ?? _parameters["panelIds"] as JArray ?? _parameters["elementIds"] as JArray;
                if (ids == null)
                {
                    // Single-id fallback, circuitId before panelId, wrapped into a one-item array
                    // so the loop below handles both request shapes alike.
                    var single = (long?)_parameters["circuitId"] ?? (long?)_parameters["panelId"];
                    if (single.HasValue)
                        ids = new JArray(single.Value);
                }
                if (ids == null)
                {
                    SetError("No circuits/panels specified. Provide circuitIds, panelIds, or elementIds array.");
                    return;
                }

                double totalLoad = 0;
                double totalTrueLoad = 0;
                // Counts only ids that produced a load row; error rows and skipped ids do not
                // raise it.
                int measuredCount = 0;
                foreach (var idToken in ids)
                {
                    try
                    {
                        var elemId = idToken.Value<long>();
                        // Non-positive ids and ids that resolve to no element are dropped
                        // silently, with no row.
                        if (elemId <= 0) continue;
                        var element = doc.GetElement(CreateElementId(elemId));
                        if (element == null) continue;

                        ElectricalSystem circuit = element as ElectricalSystem;
                        // A panel stands for the circuits it feeds: one row with their summed loads.
                        ICollection<ElectricalSystem> circuits = circuit != null ? new List<ElectricalSystem> { circuit }
                            : (element as FamilyInstance)?.MEPModel?.GetAssignedElectricalSystems();
                        // An element that is neither a circuit nor a family instance with assigned
                        // systems, or a panel feeding no circuits, gets no row.
                        if (circuits != null && circuits.Count > 0)
                        {
                            double apparentLoad = 0;
                            double trueLoad = 0;
                            foreach (var c in circuits)
                            {
                                apparentLoad += c.ApparentLoad;
                                // Looked up by parameter name, so a circuit without a valued "True
                                // Load" parameter adds nothing to trueLoad. For a panel feeding
                                // one circuit with a true load of 1200 and one without the
                                // parameter, trueLoad is 1200 while both apparent loads are
                                // summed.
                                var trueLoadParam = c.LookupParameter("True Load");
                                if (trueLoadParam != null && trueLoadParam.HasValue)
                                    trueLoad += trueLoadParam.AsDouble();
                            }

                            // Totals accumulate in Revit internal units and are converted to watts
                            // only once, when the result is built.
                            totalLoad += apparentLoad;
                            totalTrueLoad += trueLoad;
                            measuredCount++;

                            results.Add(new
                            {
                                elementId = GetElementIdValue(element),
                                apparentLoad = UnitUtils.ConvertFromInternalUnits(apparentLoad, UnitTypeId.Watts),
                                trueLoad = UnitUtils.ConvertFromInternalUnits(trueLoad, UnitTypeId.Watts),
                                name = element.Name
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error rows carry no elementId; this per-id catch stops one bad token,
                        // such as a non-numeric id, from aborting the rest of the list.
                        results.Add(new { error = ex.Message });
                    }
                }

                // With ids [5, -1, 7] where only 5 is a circuit, measuredCount is 1 and the call
                // succeeds. If no id yields a row, the whole call fails even though results may
                // hold error rows.
                if (measuredCount == 0)
                {
                    SetError("No valid electrical circuits or panels found.");
                    return;
                }

                SetSuccess($"Calculated load for {measuredCount} element(s)", new
                {
                    results,
                    totalApparentLoad = UnitUtils.ConvertFromInternalUnits(totalLoad, UnitTypeId.Watts),
                    totalTrueLoad = UnitUtils.ConvertFromInternalUnits(totalTrueLoad, UnitTypeId.Watts)
                });
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
