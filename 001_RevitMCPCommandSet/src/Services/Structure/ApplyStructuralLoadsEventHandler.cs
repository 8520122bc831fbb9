/*
 * Creates structural point or line loads from a JSON list of load definitions, all of one kind
 * chosen by loadType. SetParameters stores the request. ExecuteCore accepts either a "loads" array
 * or a single "load" object, picks the first point and line load types found in the document, and
 * creates each load inside one transaction. Forces are read in kN (kN/m for line loads) and
 * moments in kN·m, then converted to Revit internal units, while positions pass through XyzFromMm.
 * A failure on one load becomes an error entry in the results and the loop goes on. An exception
 * outside that loop rolls everything back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Structure
{
    public class ApplyStructuralLoadsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Apply Structural Loads";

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

            // The type applies to every definition in the list. A value other than "point" or
            // "line" matches neither branch, so the loop creates nothing and the result reports 0
            // loads.
            string loadType = _parameters["loadType"]?.Value<string>() ?? "point";

            // "loads" is used when both keys are present.
            var loadsToken = _parameters["loads"] ?? _parameters["load"];
            if (loadsToken == null)
            {
                SetError("loads or load is required");
                return;
            }

            // A single object is wrapped in a one-element list so that both shapes share the loop
            // below. An empty array gives a count of 0 and is stopped by the next check.
            var loads = loadsToken is JArray arr 
                ? arr.Cast<JObject>().ToList() 
                : new List<JObject> { loadsToken as JObject };

            if (loads == null || loads.Count == 0)
            {
                SetError("At least one load definition required");
                return;
            }

            var results = new List<object>();

            using (var trans = new Transaction(doc, "Apply Structural Loads"))
            {
                trans.Start();
                try
                {
                    PointLoadType pointLoadType = null;
                    LineLoadType lineLoadType = null;

                    var pointLoadTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(PointLoadType))
                        .Cast<PointLoadType>();
                    
                    var lineLoadTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(LineLoadType))
                        .Cast<LineLoadType>();

                    // The first type found in each collector is used for every load. If the
                    // document has none, null is passed to the create call.
                    pointLoadType = pointLoadTypes.FirstOrDefault();
                    lineLoadType = lineLoadTypes.FirstOrDefault();

                    foreach (var loadObj in loads)
                    {
                        try
                        {
                            if (loadType.Equals("point", StringComparison.OrdinalIgnoreCase))
                            {
                                double x = loadObj["x"]?.Value<double>() ?? 0;
                                double y = loadObj["y"]?.Value<double>() ?? 0;
                                double z = loadObj["z"]?.Value<double>() ?? 0;
                                
                                double forceX = loadObj["forceX"]?.Value<double>() ?? 0;
                                double forceY = loadObj["forceY"]?.Value<double>() ?? 0;
                                // With no force given, the load defaults to 1 kN acting downward
                                // along Z.
                                double forceZ = loadObj["forceZ"]?.Value<double>() ?? -1;
                                
                                double momentX = loadObj["momentX"]?.Value<double>() ?? 0;
                                double momentY = loadObj["momentY"]?.Value<double>() ?? 0;
                                double momentZ = loadObj["momentZ"]?.Value<double>() ?? 0;

                                XYZ point = XyzFromMm(x, y, z);
                                XYZ force = new XYZ(UnitUtils.ConvertToInternalUnits(forceX, UnitTypeId.Kilonewtons), UnitUtils.ConvertToInternalUnits(forceY, UnitTypeId.Kilonewtons), UnitUtils.ConvertToInternalUnits(forceZ, UnitTypeId.Kilonewtons));
                                XYZ moment = new XYZ(UnitUtils.ConvertToInternalUnits(momentX, UnitTypeId.KilonewtonMeters), UnitUtils.ConvertToInternalUnits(momentY, UnitTypeId.KilonewtonMeters), UnitUtils.ConvertToInternalUnits(momentZ, UnitTypeId.KilonewtonMeters));

                                long? hostId = loadObj["hostElementId"]?.Value<long?>();
                                // A missing, null or non-positive hostElementId produces an error
                                // entry instead of a load, so the caller can see which definitions
                                // were rejected.
                                if (hostId.HasValue && hostId.Value > 0)
                                {
                                    var pl = PointLoad.Create(doc, CreateElementId(hostId.Value), force, moment, point, pointLoadType);
                                    if (pl != null)
                                        results.Add(new { type = "point", elementId = GetElementIdValue(pl) });
                                }
                                else
                                {
                                    results.Add(new { type = "point", error = "hostElementId required for point loads in Revit 2024+" });
                                }
                            }
                            else if (loadType.Equals("line", StringComparison.OrdinalIgnoreCase))
                            {
                                long hostId = loadObj["hostElementId"]?.Value<long>() ?? 0;
                                // Unlike point loads, a line load with no host id, or with a host
                                // that does not exist, is skipped without adding anything to the
                                // results.
                                if (hostId == 0) continue;

                                ElementId id = CreateElementId(hostId);
                                Element host = doc.GetElement(id);
                                if (host == null) continue;

                                double force1X = loadObj["force1X"]?.Value<double>() ?? 0;
                                double force1Y = loadObj["force1Y"]?.Value<double>() ?? 0;
                                double force1Z = loadObj["force1Z"]?.Value<double>() ?? -1;

                                XYZ force1 = new XYZ(UnitUtils.ConvertToInternalUnits(force1X, UnitTypeId.KilonewtonsPerMeter), UnitUtils.ConvertToInternalUnits(force1Y, UnitTypeId.KilonewtonsPerMeter), UnitUtils.ConvertToInternalUnits(force1Z, UnitTypeId.KilonewtonsPerMeter));

                                // Only one vector is read from each definition; the second vector
                                // argument is always XYZ.Zero.
                                var ll = LineLoad.Create(doc, CreateElementId(hostId), force1, XYZ.Zero, lineLoadType);
                                if (ll != null)
                                    results.Add(new { type = "line", elementId = GetElementIdValue(ll), hostId = hostId });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Error entries have no elementId property, which is how the count
                            // below tells them apart from created loads.
                            results.Add(new { error = ex.Message });
                        }
                    }

                    trans.Commit();
                    // Results hold anonymous objects of different shapes, so reflection checks
                    // each one for an elementId property. For three definitions where one throws,
                    // this gives 2.
                    int createdCount = results.Count(r => r.GetType().GetProperty("elementId") != null);
                    SetSuccess($"Applied {createdCount} structural load(s)", new
                    {
                        success = true,
                        action = "apply_structural_loads",
                        loads = results
                    });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError("Apply structural loads failed: " + ex.Message);
                }
            }
        }
    }
}
