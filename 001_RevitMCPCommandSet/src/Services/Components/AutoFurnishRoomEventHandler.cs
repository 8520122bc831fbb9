/*
 * Places furniture family instances into Revit rooms described by a JSON request, which holds
 * either a 'rooms' array or a single top-level roomId. ExecuteCore opens one transaction. For each
 * room it finds a center point, takes a width and depth from the first boundary loop, gathers
 * usable furniture symbols (falling back to generic models) and dispatches on roomType to a layout
 * method. Each layout method picks symbols by substring matches on family names and places them at
 * offsets from the center through PlaceFurniture, which returns 0 on failure. Per-room outcomes,
 * errors included, are collected and reported through SetSuccess after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Auto-furnishes rooms based on room type or detected boundaries.
    /// Automatically places appropriate furniture based on room function.
    /// </summary>
    public class AutoFurnishRoomEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request payload read by ExecuteCore; it is set only through SetParameters, which must be
        /// called before the handler runs.
        /// </summary>
        private JObject _parameters;
        public override string HandlerName => "Auto Furnish Room";

        /// <summary>
        /// Stores the request and then calls ResetEvent, so each new request replaces the previous
        /// payload wholesale.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        /// <summary>
        /// Loops over the requested rooms inside a single transaction. Each room is wrapped in its
        /// own try/catch, so one bad room adds an error entry instead of aborting the others or the
        /// commit.
        /// </summary>
        protected override void ExecuteCore()
        {
            var results = new List<object>();

            // Can process a list of rooms
            var roomsParams = _parameters["rooms"]?.ToObject<JArray>();
            // Without a 'rooms' array, the whole payload becomes the only entry, so roomId,
            // roomType and spacing are then read from the top level.
            if (roomsParams == null)
            {
                // Single room mode
                var singleRoom = _parameters["roomId"]?.Value<long>();
                if (singleRoom.HasValue)
                {
                    roomsParams = new JArray();
                    roomsParams.Add(_parameters);
                }
                else
                {
                    SetError("No rooms specified. Provide either 'rooms' array or 'roomId' parameter.");
                    return;
                }
            }

            // All rooms share one transaction, so everything placed is committed together.
            // Instances placed for a room before an exception in that room still remain.
            using (var t = new Transaction(doc, "Auto Furnish Rooms"))
            {
                t.Start();

                foreach (var roomParams in roomsParams)
                {
                    try
                    {
                        // A missing roomId becomes 0, which resolves to no Room and yields a "Room
                        // not found" entry.
                        long roomId = roomParams["roomId"]?.Value<long>() ?? 0;
                        var room = doc.GetElement(CreateElementId(roomId)) as Room;
                        if (room == null)
                        {
                            results.Add(new { error = "Room not found" });
                            continue;
                        }

                        // Defaults to the office layout when roomType is omitted.
                        string roomType = roomParams["roomType"]?.Value<string>() ?? "office";
                        // Only the generic layout uses spacing. The default of 1500 mm converts to
                        // about 4.92 ft, since Revit coordinates are in feet.
                        double spacing = MmToFeet(roomParams["spacing"]?.Value<double>() ?? 1500); // mm between furniture

                        // Get room bounds
                        var spatialOptions = new SpatialElementBoundaryOptions();
                        var boundaries = room.GetBoundarySegments(spatialOptions);

                        // Rooms without boundaries are skipped without adding any result entry, so
                        // they appear neither as successes nor as errors.
                        if (boundaries == null || boundaries.Count == 0)
                            continue;

                        // Get room center
                        XYZ center = GetRoomCenter(room);
                        // Width and depth span only the outer boundary loop, which is
                        // boundaries[0].
                        double width = 0, depth = 0;

                        // Calculate room dimensions from boundary
                        GetRoomDimensions(boundaries[0], out width, out depth);

                        // Find appropriate furniture families
                        var furnitureFamilies = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Furniture)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .Where(fs => fs.IsActive || CanActivateSymbol(fs))
                            .ToList();

                        // Also check furniture systems
                        var furnitureSystemSymbols = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_FurnitureSystems)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .Where(fs => fs.IsActive || CanActivateSymbol(fs))
                            .ToList();

                        // Furniture and furniture-system symbols form one candidate list, in
                        // collector order. Each layout method takes the first name match from this
                        // list, so order decides which family wins.
                        furnitureFamilies.AddRange(furnitureSystemSymbols);

                        // Generic models are considered only when neither furniture category
                        // yields a usable symbol.
                        if (furnitureFamilies.Count == 0)
                        {
                            // Try generic models
                            var genericSymbols = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_GenericModel)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .Where(fs => fs.IsActive || CanActivateSymbol(fs))
                                .ToList();
                            furnitureFamilies.AddRange(genericSymbols);
                        }

                        if (furnitureFamilies.Count == 0)
                        {
                            results.Add(new { error = $"No furniture families available for room {room.Name}" });
                            continue;
                        }

                        // Select furniture based on room type
                        var placedFurniture = new List<long>();

                        // The comparison is case-insensitive. Any value other than the listed
                        // names, for example "bathroom", falls through to the grid layout.
                        switch (roomType.ToLower())
                        {
                            case "bedroom":
                                placedFurniture.AddRange(FurnishBedroom(room, center, width, depth, furnitureFamilies));
                                break;

                            case "office":
                                placedFurniture.AddRange(FurnishOffice(room, center, width, depth, furnitureFamilies));
                                break;

                            case "kitchen":
                                placedFurniture.AddRange(FurnishKitchen(room, center, width, depth, furnitureFamilies));
                                break;

                            case "living":
                            case "livingroom":
                                placedFurniture.AddRange(FurnishLivingRoom(room, center, width, depth, furnitureFamilies));
                                break;

                            default:
                                placedFurniture.AddRange(FurnishGeneric(room, center, width, depth, furnitureFamilies, spacing));
                                break;
                        }

                        // Zero ids mark failed placements from PlaceFurniture and are dropped
                        // before counting.
                        placedFurniture.RemoveAll(id => id == 0);

                        results.Add(new
                        {
                            roomId = roomId,
                            roomName = room.Name,
                            furnitureCount = placedFurniture.Count,
                            furnitureIds = placedFurniture
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                t.Commit();
            }

            // Counts only entries whose anonymous type has no 'error' property, while the full
            // results list, errors included, is still returned.
            SetSuccess($"Auto-furnished {results.Count(r => r.GetType().GetProperty("error") == null)} room(s)", results);
        }

        /// <summary>
        /// Used as a collector filter, so it activates inactive symbols as a side effect. This
        /// works because the filter runs inside the open transaction. Symbols whose activation
        /// throws are excluded.
        /// </summary>
        private bool CanActivateSymbol(FamilySymbol symbol)
        {
            try
            {
                if (!symbol.IsActive)
                    symbol.Activate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the room's location point, which is its placement point and not necessarily the
        /// geometric middle of the room.
        /// </summary>
        private XYZ GetRoomCenter(Room room)
        {
            var locPoint = room.Location as LocationPoint;
            if (locPoint != null)
                return locPoint.Point;

            // Calculate from boundary
            var spatialOptions = new SpatialElementBoundaryOptions();
            var boundaries = room.GetBoundarySegments(spatialOptions);
            // The fallback averages the start points of the outer loop's segments. A 12 x 9
            // rectangle with corners (0,0), (12,0), (12,9), (0,9) gives (6, 4.5) at the level
            // elevation.
            if (boundaries != null && boundaries.Count > 0)
            {
                double cx = 0, cy = 0, n = 0;
                foreach (var segment in boundaries[0])
                {
                    var pt = segment.GetCurve().GetEndPoint(0);
                    cx += pt.X;
                    cy += pt.Y;
                    n++;
                }
                return new XYZ(cx / n, cy / n, room.Level.Elevation);
            }

            // Reached only when the room has neither a location point nor boundaries.
            return XYZ.Zero;
        }

        /// <summary>
        /// Computes an axis-aligned bounding box from segment start points. Each closed loop's
        /// segment ends equal the next segment's starts, so every vertex is covered. The corners
        /// (0,0), (12,0), (12,9), (0,9) give width 12 and depth 9. Rotated rooms get their larger
        /// enclosing box.
        /// </summary>
        private void GetRoomDimensions(IList<BoundarySegment> boundary, out double width, out double depth)
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;

            foreach (var segment in boundary)
            {
                var pt = segment.GetCurve().GetEndPoint(0);
                minX = Math.Min(minX, pt.X);
                maxX = Math.Max(maxX, pt.X);
                minY = Math.Min(minY, pt.Y);
                maxY = Math.Max(maxY, pt.Y);
            }

            width = maxX - minX;
            depth = maxY - minY;
        }

        /// <summary>
        /// Lays out a bed toward the -Y side, nightstands beside it and a dresser at the +Y/-X
        /// corner, rotated 90 degrees. Each item is skipped when no family name matches.
        /// </summary>
        private List<long> FurnishBedroom(Room room, XYZ center, double width, double depth, List<FamilySymbol> symbols)
        {
            var placed = new List<long>();

            // Find bed
            var bed = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("bed") || name.Contains("cot") || name.Contains("bunk");
            });

            if (bed != null)
            {
                // Place bed against back wall
                var bedLoc = new XYZ(center.X, center.Y - depth * 0.3, room.Level.Elevation);
                placed.Add(PlaceFurniture(bed, bedLoc, room.Level, 0));
            }

            // Find nightstands
            var nightstand = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("nightstand") || name.Contains("night stand") ||
                       name.Contains("side table") || name.Contains("end table") ||
                       name.Contains("bedside");
            });

            // Falls back to any family whose name contains "table" when no nightstand-like name
            // matches.
            if (nightstand == null)
            {
                // Fallback: any small table
                nightstand = symbols.FirstOrDefault(s => s.FamilyName.ToLower().Contains("table"));
            }

            if (nightstand != null)
            {
                // Place nightstands on either side of bed
                placed.Add(PlaceFurniture(nightstand, new XYZ(center.X - 3, center.Y - depth * 0.3, room.Level.Elevation), room.Level, 0));
                placed.Add(PlaceFurniture(nightstand, new XYZ(center.X + 3, center.Y - depth * 0.3, room.Level.Elevation), room.Level, 0));
            }

            // Find dresser/wardrobe
            var dresser = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("dresser") || name.Contains("cabinet") ||
                       name.Contains("wardrobe") || name.Contains("closet") ||
                       name.Contains("chest") || name.Contains("drawer") ||
                       name.Contains("armoire") || name.Contains("storage");
            });

            if (dresser != null)
            {
                // Place dresser against a side wall
                var dresserLoc = new XYZ(center.X - width * 0.3, center.Y + depth * 0.3, room.Level.Elevation);
                placed.Add(PlaceFurniture(dresser, dresserLoc, room.Level, 90));
            }

            // If no furniture found by type, place generic furniture
            if (placed.Count == 0 && symbols.Count > 0)
            {
                var count = Math.Min(3, symbols.Count);
                for (int i = 0; i < count; i++)
                {
                    // For i = 0, 1, 2 the offset is -0.25, 0 and +0.25 of the width, so a 12 ft
                    // wide room gets X offsets of -3, 0 and 3 from center. The first up to three
                    // symbols in list order are used.
                    var offset = (i - 1) * width * 0.25;
                    var loc = new XYZ(center.X + offset, center.Y, room.Level.Elevation);
                    placed.Add(PlaceFurniture(symbols[i], loc, room.Level, 0));
                }
            }

            return placed;
        }

        /// <summary>
        /// Places a desk 0.2 of the depth below center, a chair at center turned 180 degrees, and a
        /// shelf or bookcase at the +Y/-X corner turned 90 degrees.
        /// </summary>
        private List<long> FurnishOffice(Room room, XYZ center, double width, double depth, List<FamilySymbol> symbols)
        {
            var placed = new List<long>();

            // Find desk
            var desk = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("desk");
            });

            if (desk != null)
            {
                var deskLoc = new XYZ(center.X, center.Y - depth * 0.2, room.Level.Elevation);
                placed.Add(PlaceFurniture(desk, deskLoc, room.Level, 0));
            }

            // Find chair
            var chair = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("chair");
            });

            if (chair != null)
            {
                var chairLoc = new XYZ(center.X, center.Y, room.Level.Elevation);
                placed.Add(PlaceFurniture(chair, chairLoc, room.Level, 180));
            }

            // Find bookshelf/cabinet
            var shelf = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("shelf") || name.Contains("bookcase");
            });

            if (shelf != null)
            {
                var shelfLoc = new XYZ(center.X - width * 0.3, center.Y + depth * 0.3, room.Level.Elevation);
                placed.Add(PlaceFurniture(shelf, shelfLoc, room.Level, 90));
            }

            return placed;
        }

        /// <summary>
        /// Puts a table at the room center, then four copies of the first chair-named symbol 2 ft
        /// from center on each axis, each rotated to face inward.
        /// </summary>
        private List<long> FurnishKitchen(Room room, XYZ center, double width, double depth, List<FamilySymbol> symbols)
        {
            var placed = new List<long>();

            // Kitchen tables and chairs
            var table = symbols.FirstOrDefault(s => s.FamilyName.ToLower().Contains("table"));
            if (table != null)
            {
                // The center point is passed as-is, so the table keeps the center's Z, unlike the
                // chairs, which use the level elevation.
                placed.Add(PlaceFurniture(table, center, room.Level, 0));
            }

            var chair = symbols.FirstOrDefault(s => s.FamilyName.ToLower().Contains("chair"));
            if (chair != null)
            {
                // Place chairs around table
                placed.Add(PlaceFurniture(chair, new XYZ(center.X, center.Y + 2, room.Level.Elevation), room.Level, 0));
                placed.Add(PlaceFurniture(chair, new XYZ(center.X, center.Y - 2, room.Level.Elevation), room.Level, 180));
                placed.Add(PlaceFurniture(chair, new XYZ(center.X + 2, center.Y, room.Level.Elevation), room.Level, 270));
                placed.Add(PlaceFurniture(chair, new XYZ(center.X - 2, center.Y, room.Level.Elevation), room.Level, 90));
            }

            return placed;
        }

        /// <summary>
        /// Places a sofa above center turned 180 degrees, a coffee table at center, and two
        /// armchairs 0.2 of the width to either side, turned to face each other.
        /// </summary>
        private List<long> FurnishLivingRoom(Room room, XYZ center, double width, double depth, List<FamilySymbol> symbols)
        {
            var placed = new List<long>();

            // Sofa
            var sofa = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("sofa") || name.Contains("couch");
            });

            if (sofa != null)
            {
                placed.Add(PlaceFurniture(sofa, new XYZ(center.X, center.Y + depth * 0.2, room.Level.Elevation), room.Level, 180));
            }

            // Coffee table
            var coffeeTable = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                return name.Contains("table") && name.Contains("coffee");
            });

            // Without a name containing both "coffee" and "table", the first table of any kind is
            // used.
            if (coffeeTable == null)
            {
                coffeeTable = symbols.FirstOrDefault(s => s.FamilyName.ToLower().Contains("table"));
            }

            if (coffeeTable != null)
            {
                placed.Add(PlaceFurniture(coffeeTable, center, room.Level, 0));
            }

            // Chairs/armchairs
            var armchair = symbols.FirstOrDefault(s =>
            {
                var name = s.FamilyName.ToLower();
                // The "armchair" check is already covered by "chair", so any chair-named family
                // matches.
                return name.Contains("chair") || name.Contains("armchair");
            });

            if (armchair != null)
            {
                placed.Add(PlaceFurniture(armchair, new XYZ(center.X + width * 0.2, center.Y, room.Level.Elevation), room.Level, 270));
                placed.Add(PlaceFurniture(armchair, new XYZ(center.X - width * 0.2, center.Y, room.Level.Elevation), room.Level, 90));
            }

            return placed;
        }

        /// <summary>
        /// Fills a grid over the middle two-thirds of the room, stepping by spacing on both axes
        /// and stopping after six items. A 12 x 9 ft room with 4.92 ft spacing gives X at -4 and
        /// 0.92 and Y at -3 and 1.92, so four items.
        /// </summary>
        private List<long> FurnishGeneric(Room room, XYZ center, double width, double depth, List<FamilySymbol> symbols, double spacing)
        {
            var placed = new List<long>();

            // Place items in a grid pattern
            if (symbols.Count > 0)
            {
                int index = 0;
                // The index < 6 check in the outer loop ends the X sweep once six items are placed
                // in the inner loop.
                for (double x = -width / 3; x <= width / 3 && index < 6; x += spacing)
                {
                    for (double y = -depth / 3; y <= depth / 3 && index < 6; y += spacing, index++)
                    {
                        // Cycles through the candidate symbols, so fewer than six symbols repeat.
                        // With two symbols, the items alternate between the first and the second.
                        var symbol = symbols[index % symbols.Count];
                        var loc = new XYZ(center.X + x, center.Y + y, room.Level.Elevation);
                        placed.Add(PlaceFurniture(symbol, loc, room.Level, 0));
                    }
                }
            }

            return placed;
        }

        /// <summary>
        /// Creates a non-structural instance on the given level and returns its id value, or 0 when
        /// creation throws or returns null. Callers rely on the 0 to filter failures.
        /// </summary>
        private long PlaceFurniture(FamilySymbol symbol, XYZ location, Level level, double rotationDegrees)
        {
            try
            {
                // Activation is repeated here because a symbol must be active before an instance
                // of it can be created, whichever list the symbol came from.
                if (!symbol.IsActive)
                    symbol.Activate();

                var instance = doc.Create.NewFamilyInstance(
                    location,
                    symbol,
                    level,
                    StructuralType.NonStructural);

                // Rotation is skipped at 0 degrees. Otherwise the instance turns about a vertical
                // axis through its insertion point, so it stays in place. For example, 90 degrees
                // becomes pi/2 radians, counterclockwise seen from above.
                if (rotationDegrees != 0 && instance != null)
                {
                    var locPoint = instance.Location as LocationPoint;
                    if (locPoint != null)
                    {
                        var rotationRadians = rotationDegrees * Math.PI / 180.0;
                        locPoint.Rotate(Line.CreateBound(location, location + XYZ.BasisZ), rotationRadians);
                    }
                }

                return instance != null ? GetElementIdValue(instance) : 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
