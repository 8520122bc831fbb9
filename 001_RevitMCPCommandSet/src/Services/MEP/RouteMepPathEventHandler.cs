/*
 * Creates chains of ducts or pipes from JSON point lists, one straight segment for each pair of
 * consecutive points. SetParameters stores the request. ExecuteCore then picks the lowest level
 * and the first duct, pipe and system types in the document, and builds every path inside one
 * transaction. Each path runs in its own try block, so a bad path adds an error entry to the
 * results while the remaining paths still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class RouteMepPathEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Route MEP Path";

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
                // Accepts the list under paths or, failing that, routes.
                var paths = _parameters["paths"] as JArray ?? _parameters["routes"] as JArray;
                if (paths == null) { SetError("No paths specified. Provide 'paths' array with type (duct|pipe), points, and optional dimensions."); return; }

                // Every segment is placed on the level with the lowest elevation.
                var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                if (level == null) { SetError("No level found."); return; }

                // Types are collected once before the loop, and only the first item of each list
                // is used for all segments.
                var ductTypes   = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().ToList();
                var ductSysType = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();
                var pipeTypes   = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().ToList();
                var pipeSysType = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();

                using var txn = new Transaction(doc, HandlerName);
                txn.Start();

                foreach (var path in paths)
                {
                    try
                    {
                        var type = path["type"]?.Value<string>() ?? "duct";
                        var pointsArr = path["points"] as JArray;
                        // A path with fewer than two points adds an error entry and is skipped.
                        if (pointsArr == null || pointsArr.Count < 2)
                        { results.Add(new { error = "points array with at least 2 points required" }); continue; }

                        var pts = new List<XYZ>();
                        foreach (var p in pointsArr)
                            pts.Add(XyzFromMm(p["x"]?.Value<double>() ?? 0, p["y"]?.Value<double>() ?? 0, p["z"]?.Value<double>() ?? 0));

                        // Only "pipe" in any case selects pipes; any other or missing type is
                        // treated as a duct.
                        if (type.Equals("pipe", StringComparison.OrdinalIgnoreCase) && pipeTypes.Any() && pipeSysType.Any())
                        {
                            // N points give N-1 segments, e.g. 4 points create 3 segments numbered
                            // 1 to 3.
                            for (int i = 0; i < pts.Count - 1; i++)
                            {
                                var pipe = Pipe.Create(doc, pipeSysType[0].Id ?? ElementId.InvalidElementId, pipeTypes[0].Id, level.Id, pts[i], pts[i+1]);
                                // Diameter is read in millimetres and set on each segment only
                                // when the parameter exists and is writable.
                                var diam = path["diameter"]?.Value<double?>();
                                if (diam.HasValue)
                                { var dp = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM); if (dp != null && !dp.IsReadOnly) dp.Set(MmToFeet(diam.Value)); }
                                results.Add(new { elementId = GetElementIdValue(pipe), type = "pipe", segment = i+1 });
                            }
                        }
                        else if (!type.Equals("pipe", StringComparison.OrdinalIgnoreCase) && ductTypes.Any() && ductSysType.Any())
                        {
                            for (int i = 0; i < pts.Count - 1; i++)
                            {
                                var duct = Duct.Create(doc, ductSysType[0].Id ?? ElementId.InvalidElementId, ductTypes[0].Id, level.Id, pts[i], pts[i+1]);
                                var w = path["width"]?.Value<double?>(); var h = path["height"]?.Value<double?>();
                                // Width and height are applied only when both are given; one alone
                                // is ignored.
                                if (w.HasValue && h.HasValue)
                                {
                                    var wp = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                                    var hp = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                                    if (wp != null && !wp.IsReadOnly) wp.Set(MmToFeet(w.Value));
                                    if (hp != null && !hp.IsReadOnly) hp.Set(MmToFeet(h.Value));
                                }
                                results.Add(new { elementId = GetElementIdValue(duct), type = "duct", segment = i+1 });
                            }
                        }
                        else { results.Add(new { error = $"No {(type.Equals("pipe", StringComparison.OrdinalIgnoreCase) ? "pipe type or system type" : "duct type or system type")} found" }); continue; }
                    }
                    catch (Exception ex) { results.Add(new { error = ex.Message }); }
                }
                // The commit runs even if some paths failed, so segments created before an error
                // inside a path remain in the model.
                txn.Commit();
                // The count leaves out result objects that have an error property, while the
                // returned results list still includes those error entries.
                SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} MEP path segment(s)", results);
            }
            catch (Exception ex) { SetError(HandlerName + " failed: " + ex.Message); }
        }
    }
}
