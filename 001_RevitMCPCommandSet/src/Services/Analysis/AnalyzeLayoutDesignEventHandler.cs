/*
 * Reviews rooms for furniture density, door access and free floor. SetParameters stores the JSON
 * request and ExecuteCore reads it on its next run. ExecuteCore picks the rooms, collects
 * furniture and doors once for the whole model, then scores each room against them and reports
 * through SetSuccess or SetError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// Reviews the layout of rooms: how much of each room its furniture takes, how many items and
    /// doors serve it, and whether the free floor left is enough to move through.
    /// Params: { roomIds?, minCirculationRatio? (default 0.4) }
    /// </summary>
    public class AnalyzeLayoutDesignEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request read by ExecuteCore; null counts as an empty request, so every default applies.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject _parameters;

        public override string HandlerName => "Analyze Layout Design";

        public void SetParameters(Newtonsoft.Json.Linq.JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                // An absent or null roomIds gives an empty list, which selects the whole-model
                // branch below.
                var roomIds = _parameters?["roomIds"]?.ToObject<List<long>>() ?? new List<long>();
                double minCirculation = _parameters?["minCirculationRatio"]?.ToObject<double?>() ?? 0.4;

                var rooms = new List<Room>();
                var missing = new List<long>();
                if (roomIds.Count > 0)
                {
                    foreach (var id in roomIds)
                    {
                        // Anything that is not a Room, or is a Room with zero area, is listed as
                        // missing rather than failing the call.
                        if (doc.GetElement(CreateElementId(id)) is Room r && r.Area > 0) rooms.Add(r);
                        else missing.Add(id);
                    }
                    // The request fails only when none of the ids resolve; a partial match goes
                    // ahead and returns the rest in missingRoomIds.
                    if (rooms.Count == 0)
                    {
                        SetError("No placed room found for roomIds [" + string.Join(", ", missing) + "]");
                        return;
                    }
                }
                else
                {
                    // Without ids, takes up to 100 rooms with area, and missing stays empty.
                    rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType().Cast<Room>().Where(r => r.Area > 0).Take(100).ToList();
                }

                // Collected once and reused for every room, so the room loop costs rooms ×
                // furniture point tests.
                var furniture = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(fi => fi.Category != null &&
                        (fi.Category.BuiltInCategory == BuiltInCategory.OST_Furniture ||
                         fi.Category.BuiltInCategory == BuiltInCategory.OST_Casework ||
                         fi.Category.BuiltInCategory == BuiltInCategory.OST_FurnitureSystems))
                    .ToList();
                var doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();

                var results = new List<object>();
                int withIssues = 0;
                foreach (var room in rooms)
                {
                    double area = room.Area;
                    double footprint = 0;
                    int items = 0;
                    foreach (var fi in furniture)
                    {
                        // Only point-placed instances count, placed in a room by their insertion
                        // point alone.
                        if (!(fi.Location is LocationPoint lp) || !room.IsPointInRoom(lp.Point)) continue;
                        items++;
                        var bb = fi.get_BoundingBox(null);
                        // Adds the plan area of the model-space bounding box, so footprints are
                        // box sizes summed per item, not true outlines.
                        if (bb != null) footprint += Math.Max(0, bb.Max.X - bb.Min.X) * Math.Max(0, bb.Max.Y - bb.Min.Y);
                    }
                    // A door serves the room if either side of it is this room.
                    int doorCount = doors.Count(d => d.FromRoom?.Id == room.Id || d.ToRoom?.Id == room.Id);
                    // Example: area 200 with footprint 130 gives occupied 0.65 and circulation
                    // 0.35, below the 0.4 default, so the room gets an issue.
                    double occupied = area > 0 ? footprint / area : 0;
                    double circulation = 1 - occupied;

                    var issues = new List<string>();
                    if (doorCount == 0) issues.Add("No door opens into this room");
                    if (circulation < minCirculation)
                        issues.Add($"Free floor {circulation:P0} is below the {minCirculation:P0} needed to move through");
                    if (items == 0) issues.Add("No furniture placed");
                    // Counts rooms, not issues: a room with three issues adds one.
                    if (issues.Count > 0) withIssues++;

                    // Area and footprint are in the model's internal square feet, matching the
                    // SqFt field names.
                    results.Add(new
                    {
                        roomId = GetElementIdValue(room),
                        roomName = room.Name ?? "",
                        roomNumber = room.Number ?? "",
                        areaSqFt = Math.Round(area, 2),
                        furnitureCount = items,
                        furnitureFootprintSqFt = Math.Round(footprint, 2),
                        occupiedRatio = Math.Round(occupied, 3),
                        circulationRatio = Math.Round(circulation, 3),
                        doorCount = doorCount,
                        issues = issues,
                        layoutOk = issues.Count == 0
                    });
                }

                var response = new
                {
                    success = true,
                    operation = "analyze_layout_design",
                    roomCount = results.Count,
                    roomsWithIssues = withIssues,
                    missingRoomIds = missing,
                    rooms = results
                };
                SetSuccess($"Layout analyzed for {results.Count} room(s)", response);
            }
            catch (Exception ex)
            {
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }
    }
}
