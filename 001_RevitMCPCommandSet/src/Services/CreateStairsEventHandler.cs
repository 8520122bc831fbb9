/*
 * Builds straight stairs. Each request gives the run's start and end in millimetres, its width, and
 * optionally the base and top levels and the stair type; the run climbs from the base level to the
 * top level (by default the lowest level and the next one above). Each stair is made in its own
 * stairs edit scope, so one failing request leaves the others standing. Result lists the new
 * stairs ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Each request is validated and built independently. Failures are collected per index, and the
    /// overall call succeeds when at least one stair was made.
    /// </summary>
    public class CreateStairsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        /// <summary>
        /// There are 304.8 mm in a foot, so a width of 1200 mm becomes about 3.937 ft.
        /// </summary>
        private const double MmToFeet = 1.0 / 304.8;
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Until SetParameters is called this stays null, which Execute reports as "No stairs
        /// provided."
        /// </summary>
        private List<StairsElement> _stairs;

        public AIResult<List<int>> Result { get; private set; }

        public void SetParameters(List<StairsElement> stairs)
        {
            _stairs = stairs;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            var doc = uiapp.ActiveUIDocument.Document;
            try
            {
                if (_stairs == null || _stairs.Count == 0)
                    throw new Exception("No stairs provided.");

                var created = new List<int>();
                var errors = new List<string>();
                // Levels are sorted by ascending elevation, so FirstOrDefault gives the lowest
                // level and the next match gives the level directly above.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

                for (int i = 0; i < _stairs.Count; i++)
                {
                    var s = _stairs[i];
                    // Each stair has its own try, so one failure adds a message for its index and
                    // the loop continues.
                    try
                    {
                        if (s?.StartPoint == null || s.EndPoint == null) throw new Exception("startPoint and endPoint are required.");
                        if (s.Width <= 0) throw new Exception("width must be greater than 0.");

                        // An id of -1 picks the lowest level. A given id that is not a Level
                        // yields null and the not-found error.
                        Level baseLevel = s.BaseLevelId != -1 ? doc.GetElement(new ElementId(s.BaseLevelId)) as Level : levels.FirstOrDefault();
                        if (baseLevel == null) throw new Exception($"base level {s.BaseLevelId} not found.");
                        // The default top level is the first one more than 1e-6 ft above the base.
                        // With levels at 0, 0 and 12 ft and the base at 0, the top is 12.
                        Level topLevel = s.TopLevelId != -1
                            ? doc.GetElement(new ElementId(s.TopLevelId)) as Level
                            : levels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation + 1e-6);
                        if (topLevel == null) throw new Exception($"top level {(s.TopLevelId != -1 ? s.TopLevelId.ToString() : "above the base level")} not found.");
                        // This check also catches explicitly given ids where the top level is not
                        // above the base.
                        if (topLevel.Elevation <= baseLevel.Elevation) throw new Exception("the top level must be above the base level.");

                        // Both ends take the base level's elevation as Z, so any Z in the request
                        // is ignored.
                        var start = new XYZ(s.StartPoint.X * MmToFeet, s.StartPoint.Y * MmToFeet, baseLevel.Elevation);
                        var end = new XYZ(s.EndPoint.X * MmToFeet, s.EndPoint.Y * MmToFeet, baseLevel.Elevation);
                        // The threshold of 1e-3 ft is about 0.3 mm.
                        if (start.DistanceTo(end) < 1e-3) throw new Exception("startPoint and endPoint are the same point.");

                        ElementId stairsId;
                        using (var scope = new StairsEditScope(doc, "Create Stairs"))
                        {
                            // The edit scope must be started before a run can be created; it
                            // returns the id of the new stairs element that the run belongs to.
                            stairsId = scope.Start(baseLevel.Id, topLevel.Id);
                            using (var t = new Transaction(doc, "Create Stairs Run"))
                            {
                                t.Start();
                                var run = StairsRun.CreateStraightRun(doc, stairsId, Line.CreateBound(start, end), StairsRunJustification.Center);
                                run.ActualRunWidth = s.Width * MmToFeet;
                                // A TypeId of -1 keeps the default type. An unknown id throws
                                // before either Commit is reached, and the error is recorded for
                                // this index.
                                if (s.TypeId != -1)
                                {
                                    var type = doc.GetElement(new ElementId(s.TypeId)) as StairsType;
                                    if (type == null) throw new Exception($"stair type {s.TypeId} not found.");
                                    doc.GetElement(stairsId).ChangeTypeId(type.Id);
                                }
                                t.Commit();
                            }
                            scope.Commit(new StairsEditScopeFailuresPreprocessor());
                        }
                        // The id is added only after the scope commits; its long Value is cast to
                        // int.
                        created.Add((int)stairsId.Value);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Stairs {i}: {ex.Message}");
                    }
                }

                // With 3 requests where request 1 fails, the message reads "Created 2 stairs.
                // Skipped: Stairs 1: …".
                Result = new AIResult<List<int>>
                {
                    Success = created.Count > 0,
                    Message = created.Count > 0
                        ? $"Created {created.Count} stairs." + (errors.Count > 0 ? " Skipped: " + string.Join(" ", errors) : "")
                        : "No stairs were created. " + string.Join(" ", errors),
                    Response = created
                };
            }
            catch (Exception ex)
            {
                // This catch handles an empty input or failures outside the per-stair tries;
                // Response is left null.
                Result = new AIResult<List<int>> { Success = false, Message = "Error: " + ex.Message };
            }
            finally
            {
                // Setting the signal in finally releases the waiting caller once the try block has
                // finished, whether it succeeded or failed.
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Stairs";
        }
    }
}
