/*
 * Places electrical fixture family instances from a JSON "fixtures" array inside one transaction,
 * with an optional rotation for each fixture. ExecuteCore resolves each fixture's symbol, point
 * and level. For hosted families it asks FindNearestHost for a ceiling or wall on that level and
 * uses the matching NewFamilyInstance overload. When no host is found it falls back to plain level
 * placement. A fixture that fails becomes an error entry while the rest continue, and the
 * transaction is committed either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class PlaceElectricalFixtureEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Place Electrical Fixture";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var placed = 0;
            var fixtures = _parameters["fixtures"]?.ToObject<JArray>();
            if (fixtures == null)
            {
                SetError("No fixtures specified");
                return;
            }

            using (var trans = new Transaction(doc, "Place Electrical Fixtures"))
            {
                trans.Start();
                foreach (var fix in fixtures)
                {
                    try
                    {
                        var ftId = fix["familySymbolId"]?.Value<long>() ?? 0;
                        var ft = doc.GetElement(CreateElementId(ftId)) as FamilySymbol;
                        if (ft == null) { results.Add(new { error = "Family symbol not found" }); continue; }
                        // Inactive symbols are activated before placement.
                        if (!ft.IsActive) ft.Activate();
                        var location = fix["location"];
                        // z defaults to 0 when absent. A missing location, x or y throws and is
                        // recorded as this fixture's error.
                        var p = XyzFromMm(location["x"].Value<double>(), location["y"].Value<double>(), location["z"]?.Value<double>() ?? 0);
                        var levelId = fix["levelId"]?.Value<long?>();
                        Level level = null;
                        if (levelId.HasValue) level = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                        // Falls back to the active view's level, then to the first level
                        // collected.
                        if (level == null) level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        FamilyInstance inst = null;
                        var family = ft.Family;
                        // Only OneLevelBasedHosted families look for a host. Every other placement
                        // type goes straight to level-based placement.
                        if (family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                        {
                            var host = FindNearestHost(p, level);
                            if (host != null)
                            {
                                // The wall overload also takes the level; the ceiling and floor
                                // overloads take only the host.
                                if (host is Wall w) inst = doc.Create.NewFamilyInstance(p, ft, w, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                else if (host is Ceiling c) inst = doc.Create.NewFamilyInstance(p, ft, c, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                else if (host is Floor f) inst = doc.Create.NewFamilyInstance(p, ft, f, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            }
                            else
                                inst = doc.Create.NewFamilyInstance(p, ft, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        }
                        else
                        {
                            inst = doc.Create.NewFamilyInstance(p, ft, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        }
                        var rotation = fix["rotation"]?.Value<double?>();
                        if (rotation.HasValue && inst != null)
                        {
                            var loc = inst.Location as LocationPoint;
                            if (loc != null)
                            {
                                // Degrees become radians, so 45 gives π/4 ≈ 0.785. The rotation is
                                // about a vertical line through p.
                                var angle = rotation.Value * Math.PI / 180.0;
                                loc.Rotate(Line.CreateBound(p, p + XYZ.BasisZ), angle);
                            }
                        }
                        // The category name falls back to "Electrical Fixture" when the symbol has
                        // no category.
                        results.Add(new { id = GetElementIdValue(inst), type = ft.FamilyName, name = ft.Name, category = ft.Category?.Name ?? "Electrical Fixture" });
                        placed++;
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }
                trans.Commit();
            }
            // Success is reported even if placed is 0; the errors are in results.
            SetSuccess($"Placed {placed} electrical fixture(s)", results);
        }

        /// <summary>
        /// Ceilings are checked first. The first ceiling on the level whose bounding box contains
        /// the point in plan is returned, ignoring Z and without comparing ceilings by distance.
        /// Otherwise, walls on the level are compared by plan distance from the point to their
        /// location curve.
        /// </summary>
        private Element FindNearestHost(XYZ point, Level level)
        {
            var ceilings = new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().Where(c => c.LevelId == level.Id).ToList();
            foreach (var c in ceilings)
            {
                var bbox = c.get_BoundingBox(null);
                if (bbox != null && point.X >= bbox.Min.X && point.X <= bbox.Max.X && point.Y >= bbox.Min.Y && point.Y <= bbox.Max.Y)
                    return c;
            }
            var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.LevelId == level.Id).ToList();
            Wall best = null;
            var minDist = double.MaxValue;
            foreach (var w in walls)
            {
                var curve = w.Location as LocationCurve;
                if (curve != null)
                {
                    // The point is moved to the height of the wall curve's start, so the measured
                    // distance is horizontal only.
                    var flat = new XYZ(point.X, point.Y, curve.Curve.GetEndPoint(0).Z);
                    var proj = curve.Curve.Project(flat).XYZPoint;
                    var d = flat.DistanceTo(proj);
                    // A wall must be closer than one foot in internal units and closer than any
                    // earlier wall. With walls 0.4 ft and 0.7 ft away, the first wins. If the only
                    // wall is 1.2 ft away, the method returns null.
                    if (d < minDist && d < UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Feet)) { minDist = d; best = w; }
                }
            }
            return best;
        }
    }
}
