/*
 * These are pure geometry helpers for a sun-shadow study. They read a list of clock times and work
 * out the sun's azimuth and altitude for a site and date. They turn those angles into a direction
 * vector in project axes, size a sample grid around a footprint stretched by the shadow length,
 * and check the sample load against limits. They then turn caller-supplied boolean shadow masks
 * into outline loops by marching squares, endpoint chaining, simplification and area filtering.
 * The only shared state is the read-only marching-squares case table, so every method can be
 * called on its own, with no setup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace revit_mcp_plugin.BelviLin {
    public static class ShadowGeometry {
        /// <summary>
        /// Holds hour and minute with no range check; ParseTimes is where 0–23 and 0–59 are
        /// enforced. ToString pads both parts, so hour 9 and minute 5 print as 09:05.
        /// </summary>
        public readonly struct TimeOfDay {
            public int Hour { get; }
            public int Minute { get; }
            public TimeOfDay(int hour, int minute) { Hour = hour; Minute = minute; }
            public override string ToString() => Hour.ToString("00", CultureInfo.InvariantCulture) + ":" + Minute.ToString("00", CultureInfo.InvariantCulture);
        }
        public readonly struct Point2 { public double X { get; } public double Y { get; } public Point2(double x, double y) { X = x; Y = y; } }
        public readonly struct Vector3 { public double X { get; } public double Y { get; } public double Z { get; } public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; } }
        public readonly struct SolarAngles { public double AzimuthDegrees { get; } public double AltitudeDegrees { get; } public SolarAngles(double azimuthDegrees, double altitudeDegrees) { AzimuthDegrees = azimuthDegrees; AltitudeDegrees = altitudeDegrees; } }
        public readonly struct Extent { public double MinX { get; } public double MinY { get; } public double MaxX { get; } public double MaxY { get; } public Extent(double minX, double minY, double maxX, double maxY) { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; } }
        /// <summary>
        /// Sample (x, y) sits at X0 + x·Cell, Y0 + y·Cell. Masks used with a grid are indexed [y,
        /// x], with Height rows and Width columns. The constructor is internal, so callers get
        /// grids from CreateGrid.
        /// </summary>
        public sealed class Grid {
            public double X0 { get; } public double Y0 { get; } public double Cell { get; } public int Width { get; } public int Height { get; }
            /// <summary>
            /// The product is taken in long because Width and Height are each ints, and 50,000 ×
            /// 50,000 already exceeds int range.
            /// </summary>
            public long SampleCount => (long)Width * Height;
            internal Grid(double x0, double y0, double cell, int width, int height) { X0 = x0; Y0 = y0; Cell = cell; Width = width; Height = height; }
            public Point2 Point(int x, int y) => new Point2(X0 + x * Cell, Y0 + y * Cell);
        }

        /// <summary>
        /// Entries are split on commas, and blank entries are skipped. NumberStyles.None rejects
        /// signs and inner spaces, so "9 :00" throws while " 9:00 " is accepted after trimming. The
        /// count check runs before each add, so a valid entry beyond maxTimes throws. Empty or null
        /// text reaches the final check and throws.
        /// </summary>
        public static IReadOnlyList<TimeOfDay> ParseTimes(string text, int maxTimes = 24) {
            if (maxTimes < 1) throw new ArgumentOutOfRangeException(nameof(maxTimes));
            var values = new List<TimeOfDay>();
            foreach (string raw in (text ?? string.Empty).Split(','))
            {
                string part = raw.Trim(); if (part.Length == 0) continue;
                var bits = part.Split(':'); int h, m;
                if (bits.Length != 2 || !int.TryParse(bits[0], NumberStyles.None, CultureInfo.InvariantCulture, out h) ||
                    !int.TryParse(bits[1], NumberStyles.None, CultureInfo.InvariantCulture, out m) ||
                    h < 0 || h > 23 || m < 0 || m > 59) throw new ArgumentException("Could not read time '" + part + "'. Use HH:MM, for example 9:00 or 14:30.");
                if (values.Count == maxTimes) throw new ArgumentException("Enter no more than " + maxTimes + " times.");
                values.Add(new TimeOfDay(h, m));
            }
            if (values.Count == 0) throw new ArgumentException("Enter at least one time.");
            return values;
        }

        /// <summary>
        /// Longitude is positive east, and timezoneHours is the offset of local clock time from
        /// UTC. The returned azimuth is clockwise from north. Altitude is negative when the sun is
        /// below the horizon and is not clamped.
        /// </summary>
        public static SolarAngles SolarPosition(double latitudeDegrees, double longitudeDegrees, double timezoneHours, int year, int month, int day, int hour, int minute) {
            if (!Finite(latitudeDegrees) || !Finite(longitudeDegrees) || !Finite(timezoneHours) || latitudeDegrees < -90 || latitudeDegrees > 90 || longitudeDegrees < -180 || longitudeDegrees > 180) throw new ArgumentException("Site coordinates and time zone must be finite and valid.");
            // The DateTime constructor throws for impossible dates such as February 30, before the
            // hour and minute are checked.
            var date = new DateTime(year, month, day); // validates the calendar date
            if (hour < 0 || hour > 23 || minute < 0 || minute > 59) throw new ArgumentOutOfRangeException(nameof(hour));
            int dayOfYear = date.DayOfYear;
            // Fractional-year angle in radians. It uses the hour but not the minute, and divides
            // by 365 even in leap years.
            double g = 2 * Math.PI / 365.0 * (dayOfYear - 1 + (hour - 12) / 24.0);
            // Equation of time, in minutes.
            double eqTime = 229.18 * (0.000075 + .001868 * Math.Cos(g) - .032077 * Math.Sin(g) - .014615 * Math.Cos(2 * g) - .040849 * Math.Sin(2 * g));
            // Solar declination, in radians, so it is passed straight to the trig calls below.
            double decl = .006918 - .399912 * Math.Cos(g) + .070257 * Math.Sin(g) - .006758 * Math.Cos(2 * g) + .000907 * Math.Sin(2 * g) - .002697 * Math.Cos(3 * g) + .00148 * Math.Sin(3 * g);
            // True solar time in minutes, with 4 minutes per degree of longitude. For example,
            // longitude 15, time zone 1, clock 12:00 and a zero equation of time give 720 + 60 −
            // 60 = 720, which is solar noon.
            double solarTime = hour * 60 + minute + eqTime + 4 * longitudeDegrees - 60 * timezoneHours;
            // Hour angle is zero at solar noon (720 / 4 − 180) and positive in the afternoon.
            double hourAngle = Radians(solarTime / 4 - 180);
            double lat = Radians(latitudeDegrees);
            double sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            // Clamping keeps Asin from returning NaN when rounding pushes sinAlt just past ±1.
            double altitude = Degrees(Math.Asin(Math.Max(-1, Math.Min(1, sinAlt))));
            // Atan2 gives an angle measured from south, turning positive toward the west. At noon
            // at latitude 45° with zero declination, it is atan2(0, positive) = 0, which the next
            // line turns into 180 (due south).
            double azimuth = Degrees(Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)));
            // Adding 180 moves the zero to north. The extra 360 keeps the operand of % positive
            // for Atan2's range of −180 to 180.
            return new SolarAngles((azimuth + 180 + 360) % 360, altitude);
        }

        /// <summary>
        /// Returns a unit vector pointing toward the sun, with the project north angle subtracted
        /// from the azimuth. For example, azimuth 90, altitude 0 and angle 0 give (1, 0, 0).
        /// </summary>
        public static Vector3 ProjectDirection(double azimuthDegrees, double altitudeDegrees, double projectNorthAngleRadians) {
            if (!Finite(azimuthDegrees) || !Finite(altitudeDegrees) || !Finite(projectNorthAngleRadians)) throw new ArgumentException("Sun and project angles must be finite.");
            double a = Radians(azimuthDegrees) - projectNorthAngleRadians;
            double alt = Radians(altitudeDegrees);
            double c = Math.Cos(alt);
            return new Vector3(Math.Sin(a) * c, Math.Cos(a) * c, Math.Sin(alt));
        }

        /// <summary>
        /// Rotates the true-north horizontal direction by the matrix [cos sin; −sin cos], which
        /// works out to sin(az + θ) and cos(az + θ). The angle therefore enters with the opposite
        /// sign to ProjectDirection: azimuth 0 and θ = π/2 give (1, 0, 0) here, but (−1, 0, 0)
        /// there.
        /// </summary>
        public static Vector3 SunViewDirection(double azimuthDegrees, double altitudeDegrees, double projectNorthAngleRadians) {
            if (!Finite(azimuthDegrees) || !Finite(altitudeDegrees) || !Finite(projectNorthAngleRadians)) throw new ArgumentException("Sun and project angles must be finite.");
            double azimuth = Radians(azimuthDegrees);
            double altitude = Radians(altitudeDegrees);
            double horizontalCosine = Math.Cos(altitude);
            double eastingFromNorth = Math.Sin(azimuth) * horizontalCosine;
            double northing = Math.Cos(azimuth) * horizontalCosine;
            double cos = Math.Cos(projectNorthAngleRadians);
            double sin = Math.Sin(projectNorthAngleRadians);
            return new Vector3(cos * eastingFromNorth + sin * northing,
                -sin * eastingFromNorth + cos * northing,
                Math.Sin(altitude));
        }

        /// <summary>
        /// Splits the circle into eight 45° sectors centred on the labels. For example, 350 gives
        /// 7.78 + 0.5, floored to 8, and 8 % 8 = 0, so "N". The value 22.5 lands exactly on the
        /// boundary and gives "NE". Negative input is first wrapped into the range 0 to 360.
        /// </summary>
        public static string CompassPoint(double azimuthDegrees) {
            if (!Finite(azimuthDegrees)) throw new ArgumentException("Azimuth must be finite.");
            string[] labels = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            double normalized = ((azimuthDegrees % 360) + 360) % 360;
            return labels[(int)Math.Floor(normalized / 45 + .5) % labels.Length];
        }

        /// <summary>
        /// The comparison is strict, so a difference exactly equal to the tolerance is not a
        /// mismatch.
        /// </summary>
        public static bool AltitudeMismatch(double computedDegrees, double revitDegrees, double toleranceDegrees = 3) {
            if (!Finite(computedDegrees) || !Finite(revitDegrees) || !Finite(toleranceDegrees) || toleranceDegrees < 0) throw new ArgumentException("Altitude values and tolerance must be finite and valid.");
            return Math.Abs(computedDegrees - revitDegrees) > toleranceDegrees;
        }

        /// <summary>
        /// The bounding box of the footprint is stretched toward where the shadow falls, opposite
        /// the sun. The shadow length is maxHeight / tan(altitude), computed as maxHeight ·
        /// horizontal / Z. For example, direction (0, 0.5, 0.866) with height 10 gives a length of
        /// about 5.77, so minY drops by 5.77.
        /// </summary>
        public static Extent ComputeExtent(IReadOnlyList<Point2> polygon, double maxHeight, Vector3 sunDirection, double margin) {
            ValidatePolygon(polygon);
            if (!Finite(maxHeight) || maxHeight < 0 || !Finite(margin) || margin < 0 || !Finite(sunDirection.X) || !Finite(sunDirection.Y) || !Finite(sunDirection.Z)) throw new ArgumentException("Shadow extent inputs must be finite and non-negative.");
            double minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X), minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
            double horizontal = Math.Sqrt(sunDirection.X * sunDirection.X + sunDirection.Y * sunDirection.Y);
            // If the sun is at or below the horizon, or straight overhead, the box is not
            // stretched; only the margin is added.
            if (sunDirection.Z > 1e-9 && horizontal > 1e-9) {
                double length = maxHeight * horizontal / sunDirection.Z;
                double dx = -sunDirection.X / horizontal * length, dy = -sunDirection.Y / horizontal * length;
                minX += Math.Min(dx, 0); maxX += Math.Max(dx, 0); minY += Math.Min(dy, 0); maxY += Math.Max(dy, 0);
            }
            return new Extent(minX - margin, minY - margin, maxX + margin, maxY + margin);
        }

        /// <summary>
        /// The input is enumerated once. An empty sequence throws instead of returning a degenerate
        /// box.
        /// </summary>
        public static Extent UnionExtents(IEnumerable<Extent> extents) { var list = extents.ToList(); if (list.Count == 0) throw new ArgumentException("At least one extent is required."); return new Extent(list.Min(x => x.MinX), list.Min(x => x.MinY), list.Max(x => x.MaxX), list.Max(x => x.MaxY)); }

        /// <summary>
        /// The +1 places samples at both ends. For example, a span of 0 to 10 with cell 3 gives
        /// ceil(3.33) + 1 = 5 samples, at 0, 3, 6, 9 and 12, so the last one may lie past MaxX. A
        /// zero-size extent yields a 1×1 grid.
        /// </summary>
        public static Grid CreateGrid(Extent extent, double cell) {
            if (!Finite(extent.MinX) || !Finite(extent.MinY) || !Finite(extent.MaxX) || !Finite(extent.MaxY) || !Finite(cell) || cell <= 0 || extent.MaxX < extent.MinX || extent.MaxY < extent.MinY) throw new ArgumentException("Grid extent and resolution must be finite and valid.");
            double width = Math.Ceiling((extent.MaxX - extent.MinX) / cell) + 1;
            double height = Math.Ceiling((extent.MaxY - extent.MinY) / cell) + 1;
            // The limit is checked on the doubles before casting, because casting an out-of-range
            // value to int would not give a usable size.
            if (width > int.MaxValue || height > int.MaxValue) throw new ArgumentException("Grid dimensions are too large.");
            return new Grid(extent.MinX, extent.MinY, cell, (int)width, (int)height);
        }

        /// <summary>
        /// The load is one sample per point plus two per time. The check divides maxRaycasts rather
        /// than multiplying, so the long cannot overflow, and with integer division it is exactly
        /// equivalent to SampleCount·perTime &gt; maxRaycasts. For example, 4 times give perTime 9,
        /// so a limit of 9,000,000 allows 1,000,000 points.
        /// </summary>
        public static void ValidateWorkload(Grid grid, int timeCount, long maxSamples, long maxRaycasts) {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            if (timeCount < 1) throw new ArgumentOutOfRangeException(nameof(timeCount));
            if (grid.SampleCount > maxSamples) throw new ArgumentException("The grid needs " + grid.SampleCount.ToString("N0", CultureInfo.InvariantCulture) + " samples; increase the resolution to stay at or below " + maxSamples.ToString("N0", CultureInfo.InvariantCulture) + ".");
            long perTime = 1 + 2L * timeCount;
            if (grid.SampleCount > maxRaycasts / perTime) throw new ArgumentException("The requested times need more than " + maxRaycasts.ToString("N0", CultureInfo.InvariantCulture) + " terrain and shadow samples; use fewer times or a coarser resolution.");
        }

        /// <summary>
        /// Uses an even-odd ray cast toward +X, and the polygon closes implicitly through the
        /// wrapped index.
        /// </summary>
        public static bool PointInPolygon(Point2 point, IReadOnlyList<Point2> polygon) {
            ValidatePolygon(polygon);
            bool inside = false;
            for (int i = 0; i < polygon.Count; i++) {
                var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
                // The half-open test (Y > point.Y) counts a vertex on the ray only once. The
                // straddle condition guarantees a.Y ≠ b.Y, so the division never divides by zero.
                if (((a.Y > point.Y) != (b.Y > point.Y)) && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Uses the shoelace sum. The absolute value makes the result independent of winding
        /// direction.
        /// </summary>
        public static double PolygonArea(IReadOnlyList<Point2> polygon) {
            ValidatePolygon(polygon);
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++) {
                var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(sum) / 2;
        }

        /// <summary>
        /// A cell is set only if it is shadowed in proposed, not shadowed in existing, and not
        /// flagged in inside. All three arrays are indexed [row, column].
        /// </summary>
        public static bool[,] AdditionalMask(bool[,] existing, bool[,] proposed, bool[,] inside) {
            int h = existing.GetLength(0), w = existing.GetLength(1);
            if (proposed.GetLength(0) != h || proposed.GetLength(1) != w || inside.GetLength(0) != h || inside.GetLength(1) != w) throw new ArgumentException("Shadow masks must have matching dimensions.");
            var result = new bool[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) result[y, x] = proposed[y, x] && !existing[y, x] && !inside[y, x];
            return result;
        }

        /// <summary>
        /// Each set cell counts as one cell², so 12 set cells at cell size 0.5 give 3.
        /// </summary>
        public static double MaskArea(bool[,] mask, double cell) { long n = 0; foreach (bool b in mask) if (b) n++; return n * cell * cell; }

        /// <summary>
        /// Each endpoint is indexed to the segments that touch it. From each unused segment, the
        /// walk greedily follows the first unused segment sharing the current end, flipping that
        /// segment's orientation as needed. With tolerance 0, keys are exact coordinates; otherwise
        /// coordinates are rounded to multiples of tolerance. Only chains that return to their
        /// start are kept; open chains are dropped.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<Point2>> ChainSegments(IEnumerable<Tuple<Point2, Point2>> source, double tolerance = 0) {
            if (!Finite(tolerance) || tolerance < 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
            var segments = source.ToList();
            var map = new Dictionary<PointKey, List<int>>();
            for (int i = 0; i < segments.Count; i++) { Add(map, Key(segments[i].Item1, tolerance), i); Add(map, Key(segments[i].Item2, tolerance), i); }
            var used = new bool[segments.Count];
            var loops = new List<IReadOnlyList<Point2>>();
            for (int i = 0; i < segments.Count; i++) {
                if (used[i]) continue;
                used[i] = true;
                var pts = new List<Point2> { segments[i].Item1, segments[i].Item2 };
                while (true) {
                    List<int> candidates;
                    if (!map.TryGetValue(Key(pts[pts.Count - 1], tolerance), out candidates)) break;
                    // FirstOrDefault returns 0 when no candidate is free. Segment 0 is already
                    // marked used by then, so the check on the next line ends the walk.
                    int next = candidates.FirstOrDefault(idx => !used[idx]);
                    if (used[next]) break;
                    used[next] = true;
                    var s = segments[next];
                    pts.Add(Key(s.Item1, tolerance).Equals(Key(pts[pts.Count - 1], tolerance)) ? s.Item2 : s.Item1);
                }
                // A closed chain repeats its start point, so more than 3 points means at least
                // three distinct vertices once the repeat is removed.
                if (pts.Count > 3 && Key(pts[0], tolerance).Equals(Key(pts[pts.Count - 1], tolerance))) { pts.RemoveAt(pts.Count - 1); loops.Add(pts); }
            }
            return loops;
        }

        /// <summary>
        /// The loop starts at −1 and Value treats out-of-range cells as empty, so shapes touching
        /// the grid edge still close. For example, a single true sample yields a diamond with
        /// vertices half a cell away from it and an area of 0.5 cell².
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<Point2>> MarchingSquares(Grid grid, bool[,] mask) {
            if (mask.GetLength(0) != grid.Height || mask.GetLength(1) != grid.Width) throw new ArgumentException("Mask dimensions must match the grid.");
            var table = SegmentTable;
            var segments = new List<Tuple<Point2, Point2>>();
            for (int y = -1; y < grid.Height; y++)
                for (int x = -1; x < grid.Width; x++) {
                    // Corner bits are 1 for (x, y), 2 for (x+1, y), 4 for (x+1, y+1) and 8 for (x,
                    // y+1).
                    int value = Value(mask, x, y) + 2 * Value(mask, x + 1, y) + 4 * Value(mask, x + 1, y + 1) + 8 * Value(mask, x, y + 1);
                    Tuple<string, string>[] pairs;
                    // Cases 0 and 15 are not in the table, so fully empty and fully filled cells
                    // produce no edges.
                    if (!table.TryGetValue(value, out pairs)) continue;
                    foreach (var pair in pairs) {
                        var a = EdgePoint(pair.Item1, x, y); var b = EdgePoint(pair.Item2, x, y);
                        // Edge midpoints in cell units are scaled into grid coordinates the same
                        // way as Grid.Point.
                        segments.Add(Tuple.Create(new Point2(grid.X0 + a.X * grid.Cell, grid.Y0 + a.Y * grid.Cell), new Point2(grid.X0 + b.X * grid.Cell, grid.Y0 + b.Y * grid.Cell)));
                    }
                }
            return ChainSegments(segments);
        }

        /// <summary>
        /// Loops of four or fewer points come back as copies.
        /// </summary>
        public static IReadOnlyList<Point2> SimplifyLoop(IReadOnlyList<Point2> loop, double tolerance) {
            if (loop.Count <= 4) return loop.ToList();
            // Split at the point farthest from the first point so both remain anchors.
            var first = loop[0];
            int split = 0; double best = -1;
            for (int i = 0; i < loop.Count; i++) { double dx = loop[i].X - first.X, dy = loop[i].Y - first.Y, d = dx * dx + dy * dy; if (d > best) { split = i; best = d; } }
            // Split index 0 means every point coincides with the first, so there is nothing to
            // simplify.
            if (split == 0) return loop.ToList();
            var part1 = SimplifyOpen(loop.Take(split + 1).ToList(), tolerance);
            // The second half is closed back to the start point so both halves have fixed
            // endpoints.
            var part2 = loop.Skip(split).ToList(); part2.Add(loop[0]);
            var part2Simplified = SimplifyOpen(part2, tolerance);
            // Each half's last point repeats the next half's first, so those points are dropped
            // when merging.
            var merged = part1.Take(part1.Count - 1).Concat(part2Simplified.Take(part2Simplified.Count - 1)).ToList();
            // If simplification leaves fewer than three points, the unsimplified loop is returned.
            return merged.Count >= 3 ? merged : loop.ToList();
        }

        /// <summary>
        /// PolygonArea throws on any loop with fewer than three points, so such loops make the
        /// whole call fail rather than being filtered out.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<Point2>> CleanLoops(IEnumerable<IReadOnlyList<Point2>> loops, double minimumArea) => loops.Where(loop => PolygonArea(loop) >= minimumArea).ToList();

        /// <summary>
        /// An iterative Ramer–Douglas–Peucker pass using an explicit stack. Both endpoints are
        /// always kept. A point survives only if its distance is strictly greater than tolerance.
        /// Callers pass at least two points.
        /// </summary>
        private static List<Point2> SimplifyOpen(IReadOnlyList<Point2> points, double tolerance) {
            var keep = new bool[points.Count]; keep[0] = keep[points.Count - 1] = true;
            var stack = new Stack<Tuple<int, int>>(); stack.Push(Tuple.Create(0, points.Count - 1));
            while (stack.Count > 0) {
                var range = stack.Pop(); var a = points[range.Item1]; var b = points[range.Item2];
                double dx = b.X - a.X, dy = b.Y - a.Y, d = dx * dx + dy * dy; int far = -1; double max = -1;
                for (int i = range.Item1 + 1; i < range.Item2; i++) {
                    double distance;
                    // When the chord has zero length, distance is measured from point a.
                    if (d < 1e-18) { double px = points[i].X - a.X, py = points[i].Y - a.Y; distance = Math.Sqrt(px * px + py * py); }
                    else { double t = Math.Max(0, Math.Min(1, ((points[i].X - a.X) * dx + (points[i].Y - a.Y) * dy) / d)); double px = points[i].X - (a.X + t * dx), py = points[i].Y - (a.Y + t * dy); distance = Math.Sqrt(px * px + py * py); }
                    if (distance > max) { max = distance; far = i; }
                }
                if (far >= 0 && max > tolerance) { keep[far] = true; stack.Push(Tuple.Create(range.Item1, far)); stack.Push(Tuple.Create(far, range.Item2)); }
            }
            return points.Where((_, i) => keep[i]).ToList();
        }

        private static void ValidatePolygon(IReadOnlyList<Point2> polygon) { if (polygon == null || polygon.Count < 3 || polygon.Any(p => !Finite(p.X) || !Finite(p.Y))) throw new ArgumentException("A boundary needs at least three finite points."); }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static double Radians(double degrees) => degrees * Math.PI / 180;
        private static double Degrees(double radians) => radians * 180 / Math.PI;
        private static int Value(bool[,] mask, int x, int y) => x >= 0 && y >= 0 && y < mask.GetLength(0) && x < mask.GetLength(1) && mask[y, x] ? 1 : 0;
        private static void Add(Dictionary<PointKey, List<int>> map, PointKey key, int index) { List<int> list; if (!map.TryGetValue(key, out list)) map[key] = list = new List<int>(); list.Add(index); }
        /// <summary>
        /// Points that round to the same bucket share a key. For example, with tolerance 0.01, both
        /// 0.996 and 1.004 round to 100.
        /// </summary>
        private static PointKey Key(Point2 point, double tolerance) => tolerance <= 0 ? new PointKey(point.X, point.Y) : new PointKey(Math.Round(point.X / tolerance), Math.Round(point.Y / tolerance));
        /// <summary>
        /// Returns midpoints in cell units: B is the bottom edge, R the right, T the top, and any
        /// other label the left.
        /// </summary>
        private static Point2 EdgePoint(string edge, int x, int y) => edge == "B" ? new Point2(x + .5, y) : edge == "R" ? new Point2(x + 1, y + .5) : edge == "T" ? new Point2(x + .5, y + 1) : new Point2(x, y + .5);

        /// <summary>
        /// Case 5 and case 10 each map to two segments, one per corner pair.
        /// </summary>
        private static readonly Dictionary<int, Tuple<string, string>[]> SegmentTable = new Dictionary<int, Tuple<string, string>[]> {
            {1, P("L","B")},{2, P("B","R")},{3, P("L","R")},{4, P("R","T")},{5, P("L","B","R","T") },{6, P("B","T")},
            {7, P("L","T")},{8, P("T","L")},{9, P("B","T")},{10, P("B","R","T","L")},{11, P("R","T")},{12, P("L","R")},{13, P("B","R")},{14, P("L","B")}
        };
        /// <summary>
        /// Pairs consecutive arguments, so four labels make two segments.
        /// </summary>
        private static Tuple<string, string>[] P(params string[] edges) { var result = new Tuple<string, string>[edges.Length / 2]; for (int i = 0; i < result.Length; i++) result[i] = Tuple.Create(edges[i * 2], edges[i * 2 + 1]); return result; }
        private readonly struct PointKey : IEquatable<PointKey> {
            private readonly double x, y; public PointKey(double x, double y) { this.x = x; this.y = y; }
            public bool Equals(PointKey other) => x.Equals(other.x) && y.Equals(other.y);
            public override bool Equals(object obj) => obj is PointKey && Equals((PointKey)obj);
            /// <summary>
            /// Mixes both coordinate hashes, so keys with swapped x and y do not hash alike.
            /// </summary>
            public override int GetHashCode() => unchecked(x.GetHashCode() * 397 ^ y.GetHashCode());
        }
    }
}
