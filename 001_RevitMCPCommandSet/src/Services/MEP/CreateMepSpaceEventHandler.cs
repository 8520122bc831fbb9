/*
 * Places MEP spaces at plan points on levels, one per entry of spaces (or locations), within one
 * transaction. Each entry picks its level and phase from optional ids, falling back to the lowest
 * level and the first phase found. Its point comes from either a nested location object or flat x
 * and y values in millimetres. Failing entries become error rows and the others are committed. The
 * call reports success whatever the created count.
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
    /// Creates MEP spaces at specified locations.
    /// </summary>
    public class CreateMepSpaceEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create MEP Space";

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
                // spaces takes precedence over locations when both are arrays.
                var spaces = _parameters["spaces"] as JArray ?? _parameters["locations"] as JArray;
                if (spaces == null)
                {
                    SetError("No spaces specified. Provide 'spaces' array with levelId, location (x, y in mm).");
                    return;
                }

                // Levels and phases are gathered once before the loop to supply the defaults for
                // every entry.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                var phases = new FilteredElementCollector(doc).OfClass(typeof(Phase)).Cast<Phase>().ToList();
                var defaultLevel = levels.OrderBy(l => l.Elevation).FirstOrDefault();
                // First phase the collector returns; null only when the document has no phases,
                // which switches creation to the level-only overload below.
                var defaultPhase = phases.FirstOrDefault();

                using (var trans = new Transaction(doc, "Create MEP Spaces"))
                {
                    trans.Start();
                    foreach (var sp in spaces)
                    {
                        try
                        {
                            // A missing, non-positive or non-level levelId falls back to the
                            // lowest level; only a document with no levels produces the error row.
                            long levelId = (long?)sp["levelId"] ?? 0;
                            Level level = null;
                            if (levelId > 0)
                                level = doc.GetElement(CreateElementId(levelId)) as Level;
                            if (level == null)
                                level = defaultLevel;
                            if (level == null)
                            {
                                results.Add(new { error = "No level found" });
                                continue;
                            }

                            var locationToken = sp["location"];
                            double x = 0, y = 0;
                            // A location object takes precedence over top-level x and y. Missing
                            // coordinates default to 0, so an entry with neither is placed at plan
                            // point (0, 0).
                            if (locationToken != null)
                            {
                                x = MmToFeet((double?)locationToken["x"] ?? 0);
                                y = MmToFeet((double?)locationToken["y"] ?? 0);
                            }
                            else
                            {
                                x = MmToFeet((double?)sp["x"] ?? 0);
                                y = MmToFeet((double?)sp["y"] ?? 0);
                            }

                            // The level elevation fills Z, but only X and Y reach NewSpace, as a
                            // UV point.
                            XYZ location = new XYZ(x, y, level.Elevation);

                            long? phaseId = (long?)sp["phaseId"];
                            Phase phase = defaultPhase;
                            // An unknown phaseId, or one that is not a Phase, keeps the default
                            // phase rather than failing the entry.
                            if (phaseId.HasValue)
                            {
                                var ph = doc.GetElement(CreateElementId(phaseId.Value)) as Phase;
                                if (ph != null) phase = ph;
                            }

                            Space newSpace = null;
                            if (phase != null)
                                newSpace = doc.Create.NewSpace(level, phase, new UV(location.X, location.Y));
                            else
                                newSpace = doc.Create.NewSpace(level, new UV(location.X, location.Y));

                            if (newSpace != null)
                            {
                                results.Add(new { elementId = GetElementIdValue(newSpace), levelId = GetElementIdValue(level) });
                                createdCount++;
                            }
                            else
                            {
                                results.Add(new { error = "Failed to create space (room boundary may be required)" });
                            }
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    trans.Commit();
                }

                // Succeeds even with createdCount 0; error rows in results show which entries
                // failed.
                SetSuccess($"Created {createdCount} MEP space(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
