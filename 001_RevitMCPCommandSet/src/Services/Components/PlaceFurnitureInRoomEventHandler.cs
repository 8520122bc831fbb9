/*
 * Places furniture family instances either inside a given room or at explicit points, one instance
 * per entry of the furniture (or placements) array. With a roomId, each instance takes the room's
 * level and, unless the entry gives its own point, the room's location point. Without a room,
 * every entry must carry a location and may name a level. All placements share one transaction, an
 * optional rotation in degrees is applied after creation, and failures for an entry become error
 * objects. placedCount tracks only successful placements for the success message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Components
{
    public class PlaceFurnitureInRoomEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Place Furniture In Room";
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            // placements is read only when the furniture key is absent.
            JArray items = _parameters["furniture"]?.ToObject<JArray>() ?? _parameters["placements"]?.ToObject<JArray>();
            long? roomId = _parameters["roomId"]?.Value<long?>();

            if (items == null || items.Count == 0)
            {
                SetError("placements array is required. Each item: { familySymbolId, x?, y?, z? } or use roomId with optional locations.");
                return;
            }

            Room room = null;
            // A roomId of 0 is treated the same as no roomId. A nonzero id that is not a Room
            // stops the whole request before any transaction starts.
            if (roomId.HasValue && roomId.Value != 0)
            {
                room = doc.GetElement(CreateElementId(roomId.Value)) as Room;
                if (room == null) { SetError("Room not found"); return; }
            }

            var results = new List<object>();
            int placedCount = 0;

            using (Transaction trans = new Transaction(doc, "Place Furniture In Room"))
            {
                trans.Start();

                foreach (var jItem in items)
                {
                    try
                    {
                        // The symbol id comes from the first present key among familySymbolId,
                        // typeId and familyTypeId. When none is present it stays 0 and the entry
                        // is rejected.
                        long fsId = jItem["familySymbolId"]?.Value<long>() ?? jItem["typeId"]?.Value<long>() ?? jItem["familyTypeId"]?.Value<long>() ?? 0;
                        if (fsId == 0) { results.Add(new { error = "familySymbolId required" }); continue; }

                        FamilySymbol fs = doc.GetElement(CreateElementId(fsId)) as FamilySymbol;
                        if (fs == null) { results.Add(new { error = "Family symbol not found" }); continue; }
                        if (!fs.IsActive) fs.Activate();

                        XYZ location;
                        Level level;
                        if (room != null)
                        {
                            level = room.Level;
                            var locObj = jItem["locationPoint"] ?? jItem["location"];
                            if (locObj != null)
                            {
                                // Each coordinate missing from the location object defaults to 0,
                                // so an empty object places the item at the origin after
                                // XyzFromMm.
                                double x = locObj["x"]?.Value<double>() ?? 0, y = locObj["y"]?.Value<double>() ?? 0, z = locObj["z"]?.Value<double>() ?? 0;
                                location = XyzFromMm(x, y, z);
                            }
                            else
                            {
                                // The room's own point is already a model coordinate and is used
                                // without XyzFromMm. A room with no LocationPoint puts the item at
                                // plan origin, at the level's elevation.
                                var locPoint = room.Location as LocationPoint;
                                location = locPoint != null ? locPoint.Point : new XYZ(0, 0, room.Level.Elevation);
                            }
                        }
                        else
                        {
                            var locObj = jItem["locationPoint"] ?? jItem["location"];
                            if (locObj == null) { results.Add(new { error = "location or roomId required" }); continue; }
                            double x = locObj["x"]?.Value<double>() ?? 0, y = locObj["y"]?.Value<double>() ?? 0, z = locObj["z"]?.Value<double>() ?? 0;
                            location = XyzFromMm(x, y, z);
                            long? levelId = jItem["levelId"]?.Value<long?>();
                            level = levelId.HasValue ? doc.GetElement(CreateElementId(levelId.Value)) as Level : null;
                            // Covers both an absent levelId and one that does not resolve to a
                            // Level.
                            if (level == null) level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        }

                        // NonStructural places a point-based instance. Its level comes either from
                        // the room or from the lookup above.
                        FamilyInstance inst = doc.Create.NewFamilyInstance(location, fs, level, StructuralType.NonStructural);

                        var rot = jItem["rotation"]?.Value<double?>();
                        if (rot.HasValue && inst != null)
                        {
                            var loc = inst.Location as LocationPoint;
                            if (loc != null)
                            {
                                // Degrees become radians; for example, 90 gives π/2 ≈ 1.5708. The
                                // axis is a vertical line through the requested point, so the item
                                // turns about where it was placed.
                                double rad = rot.Value * Math.PI / 180.0;
                                loc.Rotate(Line.CreateBound(location, location + XYZ.BasisZ), rad);
                            }
                        }

                        // roomId is a nullable long, so entries placed without a room report null.
                        results.Add(new { placedId = GetElementIdValue(inst), typeName = fs.FamilyName, symbolName = fs.Name, roomId = room != null ? (long?)GetElementIdValue(room) : (long?)null });
                        // Incremented only after a successful placement, so entries that hit
                        // continue or the catch are not counted.
                        placedCount++;
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                // One commit saves every instance placed by this request, including those from
                // entries before and after a failed one.
                trans.Commit();
            }

            SetSuccess($"Placed {placedCount} furniture item(s)", results);
        }
    }
}
