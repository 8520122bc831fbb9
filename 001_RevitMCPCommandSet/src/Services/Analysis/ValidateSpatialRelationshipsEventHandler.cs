/*
 * Checks rooms for signs that they are unplaced or unbounded and checks doors for missing room
 * links, returning per-room results and a flat list of issues. Rooms come from the rooms category
 * and can be narrowed to the ids in roomIds. A room counts as enclosed when both its area and
 * perimeter are positive, and as bounded when boundary segments are returned. Each issue is tagged
 * with a type: unenclosed, no_boundary, error, or a single combined orphan_doors entry. A failure
 * on one room or door is recorded or skipped without stopping the scan, while any other failure
 * becomes an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// ValidateSpatial event: validate spatial relationships of rooms.
    /// Params: { roomIds?: long[] }
    /// Returns issues: unenclosed rooms, rooms without boundaries, orphan doors.
    /// </summary>
    public class ValidateSpatialRelationshipsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Validate Spatial";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var issues = new List<object>();
                var validated = new List<object>();

                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r != null)
                    .ToList();

                var roomIds = _parameters["roomIds"]?.ToObject<List<long>>();
                // An absent or empty roomIds validates every room; ids that belong to no room
                // simply match nothing.
                if (roomIds != null && roomIds.Count > 0)
                    rooms = rooms.Where(r => roomIds.Contains(GetElementIdValue(r)))
                                 .ToList();

                foreach (var room in rooms)
                {
                    try
                    {
                        var area = room.Area;
                        var perimeter = room.Perimeter;
                        // Both values must be positive. For example, area 120 with perimeter 0
                        // counts as not enclosed.
                        var enclosed = area > 0 && perimeter > 0;

                        bool hasBoundaries = false;
                        try
                        {
                            // Default boundary options are used, and an exception here leaves
                            // hasBoundaries false.
                            var boundaries = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
                            hasBoundaries = boundaries != null && boundaries.Count > 0;
                        }
                        catch { }

                        var item = new
                        {
                            id = GetElementIdValue(room),
                            name = room.Name ?? "",
                            number = room.Number ?? "",
                            areaSqFt = area,
                            perimeterFt = perimeter,
                            isEnclosed = enclosed,
                            hasBoundaries,
                            valid = enclosed && hasBoundaries
                        };
                        validated.Add(item);

                        // A zero-area room gets only the unenclosed issue, because no_boundary
                        // also requires a positive area. A room with area 50, perimeter 0 and no
                        // segments gets both issues.
                        if (!enclosed)
                            issues.Add(new { type = "unenclosed", roomId = GetElementIdValue(room), roomNumber = room.Number, message = "Room has zero area or perimeter" });
                        if (!hasBoundaries && area > 0)
                            issues.Add(new { type = "no_boundary", roomId = GetElementIdValue(room), roomNumber = room.Number, message = "Room has no boundary segments" });
                    }
                    catch (Exception ex)
                    {
                        // The error entry for a room that threw carries its id but no room number.
                        issues.Add(new { type = "error", roomId = GetElementIdValue(room), message = ex.Message });
                    }
                }

                var orphanDoors = new List<long>();
                // Only the first 50 doors the collector yields are checked, so orphans beyond them
                // go unreported.
                var doors = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .Take(50)
                    .ToList();
                foreach (var d in doors)
                {
                    try
                    {
                        // A door counts as orphaned when neither FromRoom nor ToRoom is set. Door
                        // elements that are not FamilyInstance are skipped.
                        if (d is FamilyInstance fi)
                        {
                            var fromRoom = fi.FromRoom;
                            var toRoom = fi.ToRoom;
                            if (fromRoom == null && toRoom == null)
                                orphanDoors.Add(GetElementIdValue(d));
                        }
                    }
                    catch { }
                }
                if (orphanDoors.Count > 0)
                    issues.Add(new { type = "orphan_doors", count = orphanDoors.Count, ids = orphanDoors.Take(10) });

                // issuesFound counts issue entries, so all orphan doors together add just one.
                var result = new
                {
                    success = true,
                    action = "validate_spatial_relationships",
                    roomsValidated = validated.Count,
                    issuesFound = issues.Count,
                    rooms = validated,
                    issues
                };
                SetSuccess($"Spatial validation: {validated.Count} room(s), {issues.Count} issue(s)", result);
            }
            catch (Exception ex)
            {
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }
    }
}
