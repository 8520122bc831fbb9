/*
 * Creates floor elements from a JSON "pads" array, where each entry gives a closed boundary
 * polygon in millimetres plus an optional level and floor type. SetParameters stores the request,
 * and ExecuteCore later reads it inside one Revit transaction. Each pad is handled on its own, so
 * a bad entry adds an error object to the results and the loop moves on to the next one. The
 * transaction is committed once at the end, and the success message reports how many pads were
 * created alongside every per-pad result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateBuildingPadEventHandler : BaseEventHandler<List<object>>
    {
        /// <summary>
        /// Request JSON stored by SetParameters; ExecuteCore indexes it directly, so it must be set
        /// before execution.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Building Pad";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            // The request is stored before ResetEvent is called, so it is in place when the
            // handler is reset for the next run.
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            int createdCount = 0;
            var pads = _parameters["pads"]?.ToObject<JArray>();

            // A missing or empty array fails the whole request before any transaction is opened.
            if (pads == null || pads.Count == 0)
            {
                SetError("No building pads specified");
                return;
            }

            // One transaction covers all pads and is committed even if every entry failed, so
            // created pads persist next to the error entries.
            using (var trans = new Transaction(doc, "Create Building Pads"))
            {
                trans.Start();

                foreach (var padInfo in pads)
                {
                    try
                    {
                        // A missing levelId becomes 0; when the id does not resolve to a Level,
                        // the first Level the collector returns is used instead.
                        var levelId = padInfo["levelId"]?.Value<long>() ?? 0;
                        var level = doc.GetElement(CreateElementId(levelId)) as Level 
                            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        
                        if (level == null)
                        {
                            results.Add(new { error = "No level found" });
                            continue;
                        }

                        var boundary = padInfo["boundary"]?.ToObject<JArray>();
                        
                        // Fewer than three points cannot enclose an area, so the entry is rejected
                        // without creating anything.
                        if (boundary == null || boundary.Count < 3)
                        {
                            results.Add(new { error = "boundary with 3+ points required" });
                            continue;
                        }

                        var curveLoop = new CurveLoop();
                        // Each point is joined to the next, and the modulo closes the loop: with 4
                        // points, i = 3 pairs point 3 with point 0, giving 4 lines.
                        for (int i = 0; i < boundary.Count; i++)
                        {
                            var p1 = boundary[i];
                            var p2 = boundary[(i + 1) % boundary.Count];
                            
                            // x and y are required, so a missing one throws and is recorded by the
                            // catch below; z defaults to 0.
                            var pt1 = XyzFromMm(
                                p1["x"].Value<double>(),
                                p1["y"].Value<double>(),
                                p1["z"]?.Value<double>() ?? 0);
                            var pt2 = XyzFromMm(
                                p2["x"].Value<double>(),
                                p2["y"].Value<double>(),
                                p2["z"]?.Value<double>() ?? 0);
                            
                            curveLoop.Append(Line.CreateBound(pt1, pt2));
                        }

                        var padType = (FloorType)null;
                        // An explicit padTypeId is tried first; if it is absent or is not a
                        // FloorType, the first FloorType in the document is used.
                        var padTypeId = padInfo["padTypeId"]?.Value<long?>();
                        if (padTypeId.HasValue)
                        {
                            padType = doc.GetElement(CreateElementId(padTypeId.Value)) as FloorType;
                        }
                        if (padType == null)
                        {
                            padType = new FilteredElementCollector(doc)
                                .OfClass(typeof(FloorType))
                                .Cast<FloorType>()
                                .FirstOrDefault();
                        }

                        if (padType == null)
                        {
                            results.Add(new { error = "No floor/building pad type found" });
                            continue;
                        }

                        // The pad is created as a Floor using the single closed loop as its
                        // boundary.
                        var floor = Floor.Create(doc, new List<CurveLoop> { curveLoop }, padType.Id, level.Id);
                        
                        // Only a non-null floor is counted and reported, so createdCount can be
                        // lower than the number of entries.
                        if (floor != null)
                        {
                            results.Add(new { elementId = GetElementIdValue(floor), padType = padType.Name });
                            createdCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, such as missing coordinates or two identical consecutive
                        // points that Line.CreateBound cannot join, become per-pad error entries.
                        results.Add(new { error = ex.Message });
                    }
                }

                trans.Commit();
            }

            SetSuccess($"Created {createdCount} building pad(s)", results);
        }
    }
}
