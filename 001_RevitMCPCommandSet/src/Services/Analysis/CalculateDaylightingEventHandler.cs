/*
 * Estimates daylight for rooms from the windows that open onto them. The rooms are either the
 * listed ids or the first 50 rooms with positive area, and every window instance in the document
 * is tested against each room through its FromRoom and ToRoom. Window area comes from width and
 * height parameters or, failing that, from the largest solid face. Total window area over floor
 * area gives a window-to-floor ratio, which is scaled into a capped daylight factor, a lux
 * estimate and a rating, reported through SetSuccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    public class CalculateDaylightingEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Calculate Daylighting";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                // A missing roomIds gives an empty list, which selects the collector branch below.
                var roomIds = _parameters["roomIds"]?.ToObject<List<long>>() ?? new List<long>();

                var rooms = new List<Room>();

                if (roomIds != null && roomIds.Count > 0)
                {
                    foreach (var rid in roomIds)
                    {
                        var rm = doc.GetElement(CreateElementId(rid)) as Room;
                        // Ids that are not rooms, or rooms with no area, are dropped.
                        if (rm != null && rm.Area > 0) rooms.Add(rm);
                    }
                }
                else
                {
                    rooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .Cast<Room>()
                        .Where(r => r.Area > 0)
                        .Take(50)
                        .ToList();
                }

                // The windows are collected once and reused for every room, so the work grows with
                // rooms × windows.
                var windows = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Windows)
                    .WhereElementIsNotElementType()
                    .ToList();

                foreach (var room in rooms)
                {
                    try
                    {
                        double areaSqFt = room.Area;
                        double volumeCuFt = room.Volume;
                        double perimeterFt = room.Perimeter;

                        if (areaSqFt <= 0) continue;

                        double windowAreaSqFt = 0;
                        int windowCount = 0;

                        var boundaries = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
                        var bbox = room.get_BoundingBox(null);

                        foreach (var win in windows)
                        {
                            try
                            {
                                var fi = win as FamilyInstance;
                                if (fi == null) continue;

                                var fromRoom = fi.FromRoom;
                                var toRoom = fi.ToRoom;

                                // A window counts for a room when either of its sides faces that
                                // room, so a window between two selected rooms counts for both.
                                if (fromRoom?.Id != room.Id && toRoom?.Id != room.Id) continue;

                                double winArea = 0;
                                try
                                {
                                    // Reads the instance parameter first, then the type's; if
                                    // either dimension is missing, the product is 0.
                                    double winW = (fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ?? fi.Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH))?.AsDouble() ?? 0;
                                    double winH = (fi.get_Parameter(BuiltInParameter.WINDOW_HEIGHT) ?? fi.Symbol?.get_Parameter(BuiltInParameter.WINDOW_HEIGHT))?.AsDouble() ?? 0;
                                    winArea = winW * winH;
                                    // Geometry is read only when width × height is 0. Geometry
                                    // instances are expanded, and the largest face of any solid is
                                    // taken as the window area.
                                    var geom = winArea > 0 ? null : win.get_Geometry(new Options());
                                    if (geom != null)
                                    {
                                        foreach (GeometryObject go in geom)
                                        {
                                            var parts = go is GeometryInstance gi ? gi.GetInstanceGeometry().Cast<GeometryObject>() : new[] { go };
                                            foreach (GeometryObject part in parts)
                                            {
                                                if (part is Solid solid && solid.Faces.Size > 0)
                                                {
                                                    foreach (Face face in solid.Faces)
                                                    {
                                                        try { winArea = Math.Max(winArea, face.Area); } catch { }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }

                                // Only point-placed windows with a positive area are added.
                                if (win.Location is LocationPoint lp && winArea > 0)
                                {
                                    windowAreaSqFt += winArea;
                                    windowCount++;
                                }
                            }
                            catch { }
                        }

                        double windowToFloorRatio = areaSqFt > 0 ? windowAreaSqFt / areaSqFt : 0;

                        // The daylight factor is the ratio × 25, capped at 5. For example, 20 sq
                        // ft of windows in a 200 sq ft room gives 0.1 → 2.5 → 250 lux → "good"; 2
                        // or more rates good, 1 or more moderate, and anything lower is low.
                        double daylightFactor = Math.Min(5.0, windowToFloorRatio * 25.0);
                        double estimatedLuxLevel = daylightFactor * 100.0;

                        results.Add(new
                        {
                            roomId = GetElementIdValue(room),
                            roomName = room.Name ?? "",
                            roomNumber = room.Number ?? "",
                            areaSqFt = areaSqFt,
                            volumeCuFt = volumeCuFt,
                            perimeterFt = perimeterFt,
                            windowCount = windowCount,
                            totalWindowAreaSqFt = windowAreaSqFt,
                            windowToFloorRatio = Math.Round(windowToFloorRatio, 4),
                            daylightFactor = Math.Round(daylightFactor, 2),
                            estimatedLuxLevel = Math.Round(estimatedLuxLevel, 0),
                            lightingAdequacy = daylightFactor >= 2.0 ? "good" : daylightFactor >= 1.0 ? "moderate" : "low"
                        });
                    }
                    catch { }

                    // At most 50 room rows are produced, and a room that throws adds no row.
                    if (results.Count >= 50) break;
                }

                var payload = new
                {
                    success = true,
                    operation = "calculate_daylighting",
                    roomCount = results.Count,
                    rooms = results
                };

                SetSuccess($"Daylighting calculated for {results.Count} room(s)", payload);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
