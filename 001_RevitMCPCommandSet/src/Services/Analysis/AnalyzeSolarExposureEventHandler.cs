/*
 * Gives walls and window instances a 0–1 sun exposure score from the horizontal direction their
 * face points. The site latitude decides whether the sun side is south or north. Each element's
 * facing vector becomes a compass azimuth, then its angle to that side, then a cosine score and a
 * high/moderate/low label, with a count per compass point. SetParameters stores the request for
 * ExecuteCore to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// Rates how much sun the outward faces of walls and windows receive from the way they face:
    /// the compass direction of each face (project north = +Y) against the sun's side of the sky at
    /// the site's latitude (south in the northern hemisphere, north in the southern).
    /// Params: { elementIds?, includeWalls? (default true), includeWindows? (default true), limit? (default 200) }
    /// </summary>
    public class AnalyzeSolarExposureEventHandler : BaseEventHandler<object>
    {
        private Newtonsoft.Json.Linq.JObject _parameters;

        public override string HandlerName => "Analyze Solar Exposure";

        public void SetParameters(Newtonsoft.Json.Linq.JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var elementIds = _parameters?["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
                bool includeWalls = _parameters?["includeWalls"]?.ToObject<bool?>() ?? true;
                bool includeWindows = _parameters?["includeWindows"]?.ToObject<bool?>() ?? true;
                // Clamped to 1–2000: a limit of 5000 becomes 2000 and 0 becomes 1.
                int limit = Math.Max(1, Math.Min(_parameters?["limit"]?.ToObject<int?>() ?? 200, 2000));

                double latitudeDeg = 0;
                var site = doc.SiteLocation;
                // SiteLocation.Latitude is in radians; with no site the latitude stays 0, which
                // counts as northern.
                if (site != null) latitudeDeg = site.Latitude * 180.0 / Math.PI;
                bool north = latitudeDeg >= 0;

                var elements = new List<Element>();
                if (elementIds.Count > 0)
                {
                    var missing = new List<long>();
                    foreach (var id in elementIds)
                    {
                        var e = doc.GetElement(CreateElementId(id));
                        // Any family instance passes, not just windows, and
                        // includeWalls/includeWindows are ignored when ids are given.
                        if (e is Wall || e is FamilyInstance) elements.Add(e); else missing.Add(id);
                    }
                    // Unlike a room list, one bad id fails the whole request.
                    if (missing.Count > 0)
                    {
                        SetError("Not a wall or window: elementIds [" + string.Join(", ", missing) + "]");
                        return;
                    }
                }
                else
                {
                    if (includeWalls) elements.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElements());
                    if (includeWindows) elements.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().ToElements());
                }

                var results = new List<object>();
                var byDirection = new Dictionary<string, int>();
                // The limit applies before the facing check, so skipped elements still use up the
                // limit.
                foreach (var e in elements.Take(limit))
                {
                    XYZ facing = e is Wall w ? w.Orientation : (e as FamilyInstance)?.FacingOrientation;
                    // A facing with no horizontal part has no compass direction and is left out.
                    if (facing == null || (Math.Abs(facing.X) < 1e-9 && Math.Abs(facing.Y) < 1e-9)) continue;

                    // Azimuth clockwise from north (+Y): east = 90, south = 180, west = 270.
                    double azimuth = (Math.Atan2(facing.X, facing.Y) * 180.0 / Math.PI + 360.0) % 360.0;
                    // Azimuth of the midday sun side: 180 (south) in the northern hemisphere, 0
                    // (north) in the southern.
                    double toSun = north ? 180.0 : 0.0;
                    // Smallest angle between face and sun side, 0–180; adding 540 keeps the modulo
                    // operand positive. Example: west face 270 with sun side 180 gives 90.
                    double offSun = Math.Abs(((azimuth - toSun) + 540.0) % 360.0 - 180.0);
                    // 1 when the face looks straight at the midday sun, 0 when it turns its back on it.
                    double exposure = Math.Round((1 + Math.Cos(offSun * Math.PI / 180.0)) / 2, 3);
                    // An offSun of 90 scores 0.5, which is moderate; low starts past about 101.5
                    // degrees, high below about 60.
                    string direction = Compass(azimuth);
                    // Counts elements per compass label; labels with no elements are absent from
                    // countByFacing.
                    byDirection[direction] = byDirection.TryGetValue(direction, out int c) ? c + 1 : 1;

                    results.Add(new
                    {
                        elementId = GetElementIdValue(e),
                        kind = e is Wall ? "wall" : "window",
                        name = e.Name ?? "",
                        azimuthDeg = Math.Round(azimuth, 1),
                        facing = direction,
                        exposureIndex = exposure,
                        exposure = exposure >= 0.75 ? "high" : exposure >= 0.4 ? "moderate" : "low"
                    });
                }

                var response = new
                {
                    success = true,
                    operation = "analyze_solar_exposure",
                    latitudeDeg = Math.Round(latitudeDeg, 4),
                    hemisphere = north ? "northern" : "southern",
                    elementCount = results.Count,
                    countByFacing = byDirection,
                    elements = results
                };
                SetSuccess($"Solar exposure rated for {results.Count} element(s)", response);
            }
            catch (Exception ex)
            {
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps an azimuth in [0, 360) to the nearest of eight 45-degree compass points.
        /// </summary>
        private static string Compass(double azimuth)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Example: 350/45 rounds to 8, and % 8 wraps it to N; Math.Round rounds halves to
            // even, so 22.5 gives N and 67.5 gives E.
            return names[(int)Math.Round(azimuth / 45.0) % 8];
        }
    }
}
