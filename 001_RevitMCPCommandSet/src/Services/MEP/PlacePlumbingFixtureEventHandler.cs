/*
 * Places a batch of plumbing fixtures described by a JSON request, with the same entry handling as
 * mechanical equipment but with host-aware placement. ExecuteCore reads the fixture array,
 * resolves each entry to an active family symbol, a point and a level, and creates all instances
 * in one transaction. For one-level-based hosted families it asks FindNearestHost for a ceiling or
 * wall on that level. When no host fits, it falls back to plain level placement. A running success
 * count turns a batch where nothing was placed into an error instead of a success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class PlacePlumbingFixtureEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Place Plumbing Fixture";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                int placed = 0;
                // "fixtures" is tried first and "equipment" second; a value that is not an array
                // counts as absent.
                var fixtures = _parameters["fixtures"] as JArray ?? _parameters["equipment"] as JArray;
                if (fixtures == null) { SetError("No fixtures specified. Provide 'fixtures' array."); return; }

                using (var trans = new Transaction(doc, "Place Plumbing Fixtures"))
                {
                    trans.Start();
                    foreach (var f in fixtures)
                    {
                        try
                        {
                            // A missing familySymbolId becomes 0 and is looked up like any other
                            // id; anything that is not a FamilySymbol is reported as not found.
                            long typeId = f["familySymbolId"]?.Value<long>() ?? 0;
                            var symType = doc.GetElement(CreateElementId(typeId)) as FamilySymbol;
                            if (symType == null) { results.Add(new { error = "Family symbol not found" }); continue; }
                            // Activation happens inside the open transaction, before any
                            // NewFamilyInstance call uses the symbol.
                            if (!symType.IsActive) symType.Activate();

                            var loc = f["location"];
                            if (loc == null) { results.Add(new { error = "location (x, y, z) required" }); continue; }
                            // x and y are required: a missing one throws into the per-entry catch.
                            // z defaults to 0.
                            double x = loc["x"].Value<double>(), y = loc["y"].Value<double>(), z = loc["z"]?.Value<double>() ?? 0;
                            var xyz = XyzFromMm(x, y, z);

                            long? levelId = f["levelId"]?.Value<long?>();
                            Level level = null;
                            if (levelId.HasValue) level = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                            // The level is the given levelId if it names a Level, otherwise the
                            // active view's level, otherwise the first Level the collector
                            // returns.
                            if (level == null) level = doc.ActiveView?.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                            if (level == null) { results.Add(new { error = "No level found" }); continue; }

                            FamilyInstance inst = null;
                            // Only OneLevelBasedHosted families try a host; every other placement
                            // type goes straight to level-based placement.
                            if (symType.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                            {
                                // Try host-based placement
                                var hostRef = FindNearestHost(xyz, level);
                                if (hostRef != null)
                                {
                                    if (hostRef is Wall wall)
                                        inst = doc.Create.NewFamilyInstance(xyz, symType, wall, level, StructuralType.NonStructural);
                                    else if (hostRef is Ceiling ceiling)
                                        inst = doc.Create.NewFamilyInstance(xyz, symType, ceiling, StructuralType.NonStructural);
                                    else if (hostRef is Floor floor)
                                        inst = doc.Create.NewFamilyInstance(xyz, symType, floor, StructuralType.NonStructural);
                                }
                                // Used when no host was found or the host was of another kind. An
                                // exception from a hosted call does not reach this line; it goes
                                // to the per-entry catch instead.
                                if (inst == null) inst = doc.Create.NewFamilyInstance(xyz, symType, level, StructuralType.NonStructural);
                            }
                            else
                            {
                                inst = doc.Create.NewFamilyInstance(xyz, symType, level, StructuralType.NonStructural);
                            }

                            double? rotation = f["rotation"]?.Value<double?>();
                            if (rotation.HasValue && inst != null)
                            {
                                var locCurve = inst.Location as LocationPoint;
                                // Degrees become radians about a vertical axis through the
                                // insertion point, e.g. 180 becomes π.
                                if (locCurve != null) locCurve.Rotate(Line.CreateBound(xyz, xyz + XYZ.BasisZ), rotation.Value * Math.PI / 180.0);
                            }

                            results.Add(new {
                                elementId = GetElementIdValue(inst),
                                familyName = symType.FamilyName,
                                typeName = symType.Name,
                                categoryName = symType.Category?.Name ?? "Plumbing Fixture"
                            });
                            // This is incremented only after the result is added, so it counts
                            // entries that got through placement without throwing.
                            placed++;
                        }
                        catch (Exception ex) { results.Add(new { error = ex.Message }); }
                    }
                    trans.Commit();
                }
                // If the input was non-empty and every entry failed, the whole call becomes an
                // error that carries the serialized per-entry messages. An empty array skips this
                // and reports "Placed 0 plumbing fixture(s), 0 failed".
                if (placed == 0 && results.Count > 0) { SetError("No plumbing fixtures placed: " + JArray.FromObject(results).ToString()); return; }
                // Failures are the entries minus the successes, e.g. 5 entries with 2 placed gives
                // "Placed 2 plumbing fixture(s), 3 failed".
                SetSuccess($"Placed {placed} plumbing fixture(s), {results.Count - placed} failed", results);
            }
            catch (Exception ex) { SetError(HandlerName + " failed: " + ex.Message); }
        }

        /// <summary>
        /// Ceilings take priority. The first ceiling on the level whose bounding box covers the
        /// point in plan, using X and Y only, is returned without checking walls. Otherwise the
        /// nearest wall on the level within 1.0 internal length unit is returned, or null.
        /// </summary>
        private Element FindNearestHost(XYZ point, Level level)
        {
            // Check ceilings using bounding box
            foreach (var c in new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().Where(c => c.LevelId == level.Id).ToList())
            {
                var bb = c.get_BoundingBox(null);
                if (bb != null && point.X >= bb.Min.X && point.X <= bb.Max.X &&
                    point.Y >= bb.Min.Y && point.Y <= bb.Max.Y)
                    return c;
            }
            // Check walls
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.LevelId == level.Id).ToList();
            Wall closest = null;
            double minDist = double.MaxValue;
            foreach (var w in walls)
            {
                if (w.Location is LocationCurve lc)
                {
                    // The point is moved to the height of the wall curve's start, so the measured
                    // distance ignores the difference in Z.
                    var flat = new XYZ(point.X, point.Y, lc.Curve.GetEndPoint(0).Z);
                    double dist = flat.DistanceTo(lc.Curve.Project(flat).XYZPoint);
                    // Both tests are strict: a wall exactly 1.0 away is not chosen, and on a tie
                    // the wall seen first in collector order is kept.
                    if (dist < minDist && dist < 1.0) { minDist = dist; closest = w; }
                }
            }
            return closest;
        }
    }
}
