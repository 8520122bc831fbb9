/*
 * Creates electrical circuits inside a single transaction, one per entry of the circuits array, or
 * one from a top-level elementIds array. Each entry is either a bare id array or an object with
 * elementIds and an optional electricalSystemType. A failing entry is recorded as an error row
 * while the remaining entries are still attempted. The transaction is committed at the end, so
 * every successfully created circuit is kept.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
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
    /// Creates electrical circuits from the given elements.
    /// </summary>
    public class CreateElectricalCircuitEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Electrical Circuit";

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
                int created = 0;
                var circuits = _parameters["circuits"] as JArray;
                // Wraps the top-level array as a one-entry circuits list so both request shapes
                // share the loop; circuits wins if both keys are present.
                if (circuits == null && _parameters["elementIds"] is JArray singleIds)
                    circuits = new JArray(new JObject { ["elementIds"] = singleIds });
                if (circuits == null)
                {
                    SetError("No circuits specified. Provide 'circuits' array with elementIds, or 'elementIds' for a single circuit.");
                    return;
                }

                // Used when an entry's type name does not parse.
                const ElectricalSystemType defaultType = ElectricalSystemType.PowerCircuit;
                using (var trans = new Transaction(doc, "Create Electrical Circuits"))
                {
                    trans.Start();
                    foreach (var circuitToken in circuits)
                    {
                        try
                        {
                            // Accepts either entry shape: a JArray entry is the id list itself,
                            // otherwise the entry's elementIds property is read.
                            JArray ids = circuitToken as JArray ?? circuitToken["elementIds"] as JArray;
                            if (ids == null)
                            {
                                results.Add(new { error = "elementIds array required" });
                                continue;
                            }
                            var elementIds = new List<ElementId>();
                            foreach (var id in ids)
                            {
                                long val = id.Value<long>();
                                // Non-positive ids are dropped; an entry whose ids are all dropped
                                // gets an error row and no circuit.
                                if (val > 0)
                                    elementIds.Add(CreateElementId(val));
                            }
                            if (elementIds.Count == 0)
                            {
                                results.Add(new { error = "No valid element IDs" });
                                continue;
                            }

                            // Bare array entries have no type field, so they always use
                            // PowerCircuit.
                            string systemTypeStr = (circuitToken as JObject)?["electricalSystemType"]?.Value<string>() ?? "PowerCircuit";
                            // Parsing ignores case; an unrecognised name such as "foo" falls back
                            // to PowerCircuit instead of failing the entry.
                            ElectricalSystemType systemType = Enum.TryParse(systemTypeStr, true, out ElectricalSystemType st) ? st : defaultType;

                            var circuit = ElectricalSystem.Create(doc, elementIds, systemType);
                            if (circuit != null)
                            {
                                created++;
                                results.Add(new
                                {
                                    elementId = GetElementIdValue(circuit),
                                    elementCount = elementIds.Count
                                });
                            }
                            else
                            {
                                results.Add(new { error = "Failed to create circuit" });
                            }
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    // Committed however many entries failed, keeping the circuits that were
                    // created.
                    trans.Commit();
                }

                // Reports success even when created is 0, so callers must inspect results for
                // error rows.
                SetSuccess($"Created {created} electrical circuit(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
