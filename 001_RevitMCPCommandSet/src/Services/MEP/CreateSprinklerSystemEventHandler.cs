/*
 * Creates straight pipe segments, one per entry in a JSON "pipes" array, all with the same piping
 * system type, pipe type and level. ExecuteCore resolves those three defaults once and fails the
 * whole command if any is missing. It then creates every pipe inside a single transaction. Each
 * entry's endpoints go through XyzFromMm and an optional diameter goes through MmToFeet. An entry
 * that fails adds an error item instead of stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class CreateSprinklerSystemEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Sprinkler System";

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
                int createdCount = 0;
                // "ducts" is read only when "pipes" is not an array.
                var pipes = _parameters["pipes"] as JArray ?? _parameters["ducts"] as JArray;
                if (pipes == null)
                {
                    SetError("No pipes specified. Provide 'pipes' array with startPoint, endPoint.");
                    return;
                }

                var pipingSystemTypes = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
                // A system type whose name contains "Sprinkler" in any case, such as "Wet
                // Sprinkler", is preferred. Otherwise the first collected type is used.
                var defaultPst = pipingSystemTypes.FirstOrDefault(p => p.Name.IndexOf("Sprinkler", StringComparison.OrdinalIgnoreCase) >= 0) ?? pipingSystemTypes.FirstOrDefault();
                if (defaultPst == null)
                {
                    SetError("No piping system type found.");
                    return;
                }

                var pipeTypes = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().ToList();
                // The first collected pipe type is used for every pipe; entries cannot choose
                // their own.
                var defaultPipeType = pipeTypes.FirstOrDefault();
                if (defaultPipeType == null)
                {
                    SetError("No pipe type found.");
                    return;
                }

                // Ordering by elevation makes the chosen level the lowest one. A level at
                // elevation 0 wins over one at 3000 mm, wherever the points lie.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation);
                var level = levels.FirstOrDefault();
                if (level == null)
                {
                    SetError("No level found.");
                    return;
                }

                using (var trans = new Transaction(doc, "Create Sprinkler Pipes"))
                {
                    trans.Start();
                    foreach (var pipe in pipes)
                    {
                        try
                        {
                            var startPt = pipe["startPoint"];
                            var endPt = pipe["endPoint"];
                            if (startPt == null || endPt == null)
                            {
                                results.Add(new { error = "startPoint and endPoint required" });
                                continue;
                            }

                            // A missing x, y or z makes this throw, and the catch turns it into an
                            // error for that entry.
                            var p1 = XyzFromMm(startPt["x"].Value<double>(), startPt["y"].Value<double>(), startPt["z"].Value<double>());
                            var p2 = XyzFromMm(endPt["x"].Value<double>(), endPt["y"].Value<double>(), endPt["z"].Value<double>());

                            var newPipe = Pipe.Create(doc, defaultPst.Id, defaultPipeType.Id, level.Id, p1, p2);
                            var diameter = pipe["diameter"]?.Value<double?>();
                            if (diameter.HasValue)
                            {
                                // The diameter is set only when the parameter exists and is
                                // writable. Otherwise the pipe keeps its default size and still
                                // counts as created.
                                var param = newPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                                if (param != null && !param.IsReadOnly)
                                    param.Set(MmToFeet(diameter.Value));
                            }
                            results.Add(new { id = GetElementIdValue(newPipe), pipingSystem = defaultPst.Name, type = "Sprinkler" });
                            createdCount++;
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    // The transaction is committed even if some entries failed, so pipes from the
                    // other entries remain.
                    trans.Commit();
                }
                // This is reported as a success even when createdCount is 0; the per-entry errors
                // are in results.
                SetSuccess($"Created {createdCount} sprinkler pipe(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
