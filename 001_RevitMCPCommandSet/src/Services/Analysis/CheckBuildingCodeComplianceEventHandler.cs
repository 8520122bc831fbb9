/*
 * Runs simple rule checks on rooms and doors. Every room with positive area, optionally narrowed
 * to the given ids, is tested for minimum area, perimeter and ceiling height, and for an aspect
 * ratio taken from a rectangle with the same area and perimeter. Every door whose type has a Width
 * parameter is then tested for egress width. Each room is listed with its own violations, and
 * every violation, room or door, also goes into one flat list; both lists are reported through
 * SetSuccess.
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
    public class CheckBuildingCodeComplianceEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Check Building Code";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        /// <summary>
        /// Thresholds are in feet and square feet, the units of the Area, Perimeter and
        /// UnboundedHeight values they are compared with.
        /// </summary>
        private const double MinRoomAreaSqFt = 70.0;
        private const double MinRoomPerimeterFt = 20.0;
        private const double MaxAspectRatio = 4.0;
        private const double MinCeilingHeightFt = 7.5;
        private const double MinEgressWidthFt = 2.75;

        protected override void ExecuteCore()
        {
            try
            {
                var compliantSpaces = new List<object>();
                var violations = new List<object>();

                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();

                var roomIds = _parameters["roomIds"]?.ToObject<List<long>>();
                // The id filter runs after collection, so ids that are not rooms, or rooms with no
                // area, are simply absent from the result.
                if (roomIds != null && roomIds.Count > 0)
                {
                    rooms = rooms.Where(r => roomIds.Contains(GetElementIdValue(r))).ToList();
                }

                foreach (var room in rooms)
                {
                    try
                    {
                        double areaSqFt = room.Area;
                        double perimeterFt = room.Perimeter;
                        // An UnboundedHeight of 0 skips the ceiling check below.
                        double heightFt = room.UnboundedHeight;

                        var roomViolations = new List<string>();

                        if (areaSqFt < MinRoomAreaSqFt)
                            roomViolations.Add($"Area {areaSqFt:F0} sq ft below minimum {MinRoomAreaSqFt} sq ft");

                        if (perimeterFt < MinRoomPerimeterFt && areaSqFt > 0)
                            roomViolations.Add($"Perimeter {perimeterFt:F0} ft may indicate enclosure issues");

                        if (heightFt > 0 && heightFt < MinCeilingHeightFt)
                            roomViolations.Add($"Ceiling height {heightFt:F1} ft below minimum {MinCeilingHeightFt} ft");

                        double hydraulicRadius = perimeterFt > 0 ? (4.0 * areaSqFt) / perimeterFt : 0;
                        // Treats the room as a rectangle with sides P/4 ± √(P²/16 − A). For
                        // example, P = 40 and A = 64 give 10 ± 6, that is sides 16 and 4, a ratio
                        // of exactly 4, which passes. The Max clamp makes shapes more compact than
                        // a square come out at ratio 1.
                        double halfSpread = Math.Sqrt(Math.Max(0, perimeterFt * perimeterFt / 16.0 - areaSqFt));
                        double aspectRatio = (perimeterFt / 4.0 + halfSpread) / (perimeterFt / 4.0 - halfSpread);

                        if (aspectRatio > MaxAspectRatio && areaSqFt > 0)
                            roomViolations.Add($"Aspect ratio {aspectRatio:F1} exceeds maximum {MaxAspectRatio}");

                        bool compliant = roomViolations.Count == 0;

                        // Every checked room is added here, whether compliant or not; the
                        // compliant flag tells them apart.
                        compliantSpaces.Add(new
                        {
                            roomId = GetElementIdValue(room),
                            roomName = room.Name ?? "",
                            roomNumber = room.Number ?? "",
                            areaSqFt = areaSqFt,
                            perimeterFt = perimeterFt,
                            ceilingHeightFt = heightFt,
                            compliant = compliant,
                            violations = roomViolations
                        });

                        if (!compliant)
                        {
                            foreach (var v in roomViolations)
                            {
                                violations.Add(new
                                {
                                    elementId = GetElementIdValue(room),
                                    roomNumber = room.Number,
                                    violation = v
                                });
                            }
                        }
                    }
                    catch { }
                }

                // Width is looked up on the door type by name, so doors whose type has no
                // parameter named Width are not checked.
                var doors = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .Where(e => e is FamilyInstance fi && fi.Symbol?.LookupParameter("Width") != null)
                    .ToList();

                foreach (var door in doors)
                {
                    try
                    {
                        var fi = door as FamilyInstance;
                        var widthParam = fi?.Symbol?.LookupParameter("Width");
                        if (widthParam == null) continue;

                        // For example, a 2.5 ft door is under the 2.75 ft minimum and is flagged,
                        // while a width of 0 is ignored.
                        double widthFt = UnitUtils.ConvertFromInternalUnits(widthParam.AsDouble(), UnitTypeId.Feet);

                        if (widthFt > 0 && widthFt < MinEgressWidthFt)
                        {
                            violations.Add(new
                            {
                                elementId = GetElementIdValue(door),
                                violation = $"Door width {widthFt:F1} ft below egress minimum {MinEgressWidthFt} ft"
                            });
                        }
                    }
                    catch { }
                }

                var summary = new
                {
                    success = true,
                    operation = "check_building_code_compliance",
                    roomsChecked = compliantSpaces.Count,
                    violationCount = violations.Count,
                    compliantSpaces = compliantSpaces,
                    violations = violations
                };

                SetSuccess($"Compliance check: {compliantSpaces.Count} room(s), {violations.Count} violation(s)", summary);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
