/*
 * Creates conduit runs from a JSON list of start and end points. ExecuteCore first picks a default
 * conduit type, which is the first one the collector returns, and a default level, which is the
 * lowest by elevation. If either is missing, the whole call fails. Inside one transaction, each
 * entry gets its points, optional type and level overrides, and an optional diameter. Each entry
 * then yields either a result with the new element id or an error object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class RouteConduitEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Route Conduit";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                // "conduits" is tried first and "paths" second.
                var conduits = _parameters["conduits"] as JArray ?? _parameters["paths"] as JArray;
                if (conduits == null) { SetError("No conduits specified. Provide 'conduits' array with startPoint, endPoint, optional diameter."); return; }

                // Get conduit type
                var condType = new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().ToList().FirstOrDefault();
                if (condType == null) { SetError("No conduit type found in project."); return; }

                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                if (level == null) { SetError("No level found."); return; }

                using (var trans = new Transaction(doc, "Route Conduits"))
                {
                    trans.Start();
                    foreach (var c in conduits)
                    {
                        try
                        {
                            var start = c["startPoint"]; var end = c["endPoint"];
                            if (start == null || end == null) { results.Add(new { error = "startPoint and endPoint required" }); continue; }

                            // x and y are required on both points: a missing one throws into the
                            // per-entry catch. z defaults to 0.
                            double sx = start["x"].Value<double>(), sy = start["y"].Value<double>(), sz = start["z"]?.Value<double>() ?? 0;
                            double ex = end["x"].Value<double>(), ey = end["y"].Value<double>(), ez = end["z"]?.Value<double>() ?? 0;

                            var p1 = XyzFromMm(sx, sy, sz);
                            var p2 = XyzFromMm(ex, ey, ez);

                            long? typeId = c["conduitTypeId"]?.Value<long?>();
                            ElementId condTypeId = condType.Id;
                            // The override applies only to a positive id that resolves to a
                            // ConduitType; otherwise the default type is used without any error.
                            // The reported typeName reflects the type actually used.
                            if (typeId.HasValue && typeId.Value > 0)
                            {
                                var foundType = doc.GetElement(CreateElementId(typeId.Value)) as ConduitType;
                                if (foundType != null) condTypeId = foundType.Id;
                            }

                            long? levelId = c["levelId"]?.Value<long?>();
                            ElementId levId = level.Id;
                            // Same rule as the type: a positive id that is a Level overrides the
                            // lowest level; anything else keeps it.
                            if (levelId.HasValue && levelId.Value > 0)
                            {
                                var foundLevel = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                                if (foundLevel != null) levId = foundLevel.Id;
                            }

                            // If creation throws, the entry is recorded as an error and the batch
                            // continues within the same transaction.
                            var conduit = Conduit.Create(doc, condTypeId, p1, p2, levId);

                            double? diameter = c["diameter"]?.Value<double?>();
                            if (diameter.HasValue && conduit != null)
                            {
                                var diamParam = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                // The diameter goes through MmToFeet before it is set, and it is
                                // skipped without an error when the parameter is missing or
                                // read-only.
                                if (diamParam != null && !diamParam.IsReadOnly) diamParam.Set(MmToFeet(diameter.Value));
                            }

                            results.Add(new {
                                elementId = GetElementIdValue(conduit),
                                typeName = doc.GetElement(condTypeId).Name
                            });
                        }
                        catch (Exception ex) { results.Add(new { error = ex.Message }); }
                    }
                    // The transaction is committed even if some entries failed, so the conduits
                    // that were created are kept.
                    trans.Commit();
                }
                // Successes are counted by reflection on the "error" property, e.g. 4 entries with
                // 1 error report "Created 3 conduit(s)".
                SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} conduit(s)", results);
            }
            catch (Exception ex) { SetError(HandlerName + " failed: " + ex.Message); }
        }
    }
}
