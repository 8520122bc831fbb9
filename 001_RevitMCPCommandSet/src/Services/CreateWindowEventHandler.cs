/*
 * Places windows hosted in walls. Each request gives a point in millimetres; the window goes into
 * the wall whose location line passes nearest the point (within half the wall's width plus a
 * small tolerance) on the requested or nearest level, with the requested or first window type, the
 * sill height in millimetres and the facing flipped when asked. Every window is placed in one
 * transaction; a request that finds no wall is reported and skipped. Result lists the new ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services
{
    public class CreateWindowEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private const double MmToFeet = 1.0 / 304.8;
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private List<WindowElement> _windows;

        public AIResult<List<int>> Result { get; private set; }

        public void SetParameters(List<WindowElement> windows)
        {
            _windows = windows;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            var doc = uiapp.ActiveUIDocument.Document;
            try
            {
                if (_windows == null || _windows.Count == 0)
                    throw new Exception("No windows provided.");

                var created = new List<int>();
                var errors = new List<string>();
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();

                using (var t = new Transaction(doc, "Create Windows"))
                {
                    t.Start();
                    for (int i = 0; i < _windows.Count; i++)
                    {
                        var w = _windows[i];
                        if (w?.LocationPoint == null) { errors.Add($"Window {i}: locationPoint is required."); continue; }
                        var point = new XYZ(w.LocationPoint.X * MmToFeet, w.LocationPoint.Y * MmToFeet, w.LocationPoint.Z * MmToFeet);

                        FamilySymbol symbol = w.TypeId != -1
                            ? doc.GetElement(new ElementId(w.TypeId)) as FamilySymbol
                            : new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Windows).Cast<FamilySymbol>().FirstOrDefault();
                        if (symbol == null || symbol.Category?.BuiltInCategory != BuiltInCategory.OST_Windows)
                        { errors.Add($"Window {i}: no window type {(w.TypeId != -1 ? w.TypeId.ToString() : "in the model")}."); continue; }

                        Level level = w.BaseLevelId != -1
                            ? doc.GetElement(new ElementId(w.BaseLevelId)) as Level
                            : levels.LastOrDefault(l => l.Elevation <= point.Z + 1e-6) ?? levels.FirstOrDefault();
                        if (level == null) { errors.Add($"Window {i}: level {w.BaseLevelId} not found."); continue; }

                        Wall host = NearestWall(walls, point, level);
                        if (host == null) { errors.Add($"Window {i}: no wall passes through the point on level '{level.Name}'."); continue; }

                        // The point is moved onto the wall's location line so the window sits in the wall.
                        var onWall = ClosestOnLine((host.Location as LocationCurve).Curve, point);
                        var at = new XYZ(onWall.X, onWall.Y, level.Elevation);

                        if (!symbol.IsActive) symbol.Activate();
                        var instance = doc.Create.NewFamilyInstance(at, symbol, host, level, StructuralType.NonStructural);
                        if (w.SillHeight >= 0)
                            instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(w.SillHeight * MmToFeet);
                        if (w.FacingFlipped != instance.FacingFlipped) instance.flipFacing();
                        created.Add((int)instance.Id.Value);
                    }
                    if (created.Count > 0) t.Commit(); else t.RollBack();
                }

                Result = new AIResult<List<int>>
                {
                    Success = created.Count > 0,
                    Message = created.Count > 0
                        ? $"Created {created.Count} window(s)." + (errors.Count > 0 ? " Skipped: " + string.Join(" ", errors) : "")
                        : "No window was created. " + string.Join(" ", errors),
                    Response = created
                };
            }
            catch (Exception ex)
            {
                Result = new AIResult<List<int>> { Success = false, Message = "Error: " + ex.Message };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>The wall on the level whose location line passes within half its width (plus 50 mm) of the point.</summary>
        private static Wall NearestWall(List<Wall> walls, XYZ point, Level level)
        {
            Wall best = null;
            double bestDistance = double.MaxValue;
            foreach (var wall in walls)
            {
                if (wall.LevelId != level.Id || !(wall.Location is LocationCurve lc)) continue;
                var flat = new XYZ(point.X, point.Y, lc.Curve.GetEndPoint(0).Z);
                double d = ClosestOnLine(lc.Curve, flat).DistanceTo(flat);
                if (d <= wall.Width / 2 + 50 * MmToFeet && d < bestDistance) { best = wall; bestDistance = d; }
            }
            return best;
        }

        /// <summary>The point of the curve's chord nearest to the given point.</summary>
        private static XYZ ClosestOnLine(Curve curve, XYZ point)
        {
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1), ab = b - a;
            double len2 = ab.DotProduct(ab);
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (point - a).DotProduct(ab) / len2));
            return a + ab * t;
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Window";
        }
    }
}
