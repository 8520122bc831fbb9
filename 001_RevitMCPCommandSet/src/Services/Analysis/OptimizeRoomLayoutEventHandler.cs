/*
 * Scores rooms with shape heuristics and attaches suggestions. It collects rooms with positive
 * area, optionally restricted to roomIds, and derives compactness and an estimated aspect ratio
 * from each room's area and perimeter. A score starting at 1 is multiplied by a penalty factor for
 * each target a room misses, and the reported scores are averaged. Area and perimeter are Revit
 * internal units, square feet and feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// Suggests room layout adjustments for better space utilization and circulation flow.
    /// </summary>
    public class OptimizeRoomLayoutEventHandler : BaseEventHandler<object>
    {
        private Newtonsoft.Json.Linq.JObject _parameters;

        // Optimization targets
        private const double TargetMinArea = 120.0; // sq ft minimum for bedroom
        private const double TargetAspectRatio = 2.5; // Ideal max width:length ratio
        private const double OptimalCompactness = 0.78;

        public override string HandlerName => "Optimize Room Layout";

        public void SetParameters(Newtonsoft.Json.Linq.JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();

                // Collect rooms
                var collector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0);

                // Filter to specific rooms if provided
                var roomIds = _parameters["roomIds"]?.ToObject<List<long>>();
                if (roomIds != null && roomIds.Count > 0)
                {
                    // Each room id is checked against the caller's list. Ids that match no room
                    // are simply absent from the results.
                    collector = collector.Where(r => roomIds.Contains(GetElementIdValue(r)));
                }

                var rooms = collector.ToList();

                double totalArea = 0;
                double totalOptimal = 0;

                foreach (var room in rooms)
                {
                    try
                    {
                        double area = room.Area;
                        double perimeter = room.Perimeter;
                        totalArea += area;

                        // Calculate compactness (1.0 = perfect circle, lower = more elongated)
                        double compactness = perimeter > 0 ? (4 * Math.PI * area) / (perimeter * perimeter) : 0;

                        // Estimate aspect ratio from area and perimeter
                        double halfPerimeter = perimeter / 2.0;
                        // Treats the room as a rectangle with sides a+b = P/2 and ab = A, so the
                        // ratio is (h+s)/(h−s). For a 10×20 ft room, h = 30 and s = √(900−800) =
                        // 10, giving 40/20 = 2. When h² < 4A, s is clamped to 0 and the ratio
                        // becomes 1.
                        double sideSpread = Math.Sqrt(Math.Max(0, halfPerimeter * halfPerimeter - 4.0 * area));
                        double aspectRatio = perimeter > 0 ? (halfPerimeter + sideSpread) / (halfPerimeter - sideSpread) : 0; // Approximation

                        var issues = new List<string>();
                        double optimal = 1.0;

                        // Check if area is below target
                        if (area < TargetMinArea)
                        {
                            issues.Add($"Consider increasing area (current {area:F0} sq ft, target ≥{TargetMinArea})");
                            // Penalties multiply. A room failing all three checks scores
                            // 0.85·0.90·0.88 ≈ 0.673.
                            optimal *= 0.85;
                        }

                        // Check compactness
                        if (compactness < OptimalCompactness * 0.9)
                        {
                            // The threshold is 0.78 × 0.9 = 0.702. A 10×10 ft square scores
                            // 4π·100/40² ≈ 0.785 and passes, while a 5×40 ft room scores about
                            // 0.31 and is flagged.
                            issues.Add($"Low compactness ({compactness:F2}) - consider more regular shape");
                            optimal *= 0.90;
                        }

                        // Check if room is too elongated
                        if (aspectRatio > TargetAspectRatio)
                        {
                            // The 5×40 ft room also gets h = 45 and s = 35, a ratio of 8, so it is
                            // flagged here as well.
                            issues.Add($"High aspect ratio ({aspectRatio:F1}) - consider splitting or reshaping");
                            optimal *= 0.88;
                        }

                        if (issues.Count == 0)
                        {
                            issues.Add("Layout meets optimization targets");
                        }

                        totalOptimal += optimal;

                        results.Add(new
                        {
                            roomId = GetElementIdValue(room),
                            roomName = room.Name ?? "",
                            roomNumber = room.Number ?? "",
                            area = area,
                            perimeter = perimeter,
                            compactness = Math.Round(compactness, 3),
                            aspectRatio = Math.Round(aspectRatio, 2),
                            optimizationScore = Math.Round(optimal, 3),
                            suggestions = issues
                        });
                    }
                    catch { }

                    // Stops after 100 reported rooms. Rooms whose processing threw are not counted
                    // toward this cap.
                    if (results.Count >= 100) break;
                }

                // Calculate overall average
                double avgScore = results.Count > 0 ? totalOptimal / results.Count : 0;

                var response = new
                {
                    success = true,
                    method = "optimize_room_layout",
                    roomCount = results.Count,
                    totalArea = totalArea,
                    averageOptimizationScore = Math.Round(avgScore, 3),
                    recommendations = results
                };
                SetSuccess($"Layout optimization: {results.Count} room(s), avg score {avgScore:F2}", response);
            }
            catch (Exception ex)
            {
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }
    }
}
