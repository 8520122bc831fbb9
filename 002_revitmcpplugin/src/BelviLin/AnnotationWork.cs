/*
 * Provides the building blocks for annotation work in Revit: transactions that roll back on
 * errors, and optionally on warnings; validated dimension offsets turned from millimetres into
 * feet; and pure helpers with no Revit calls. The helpers compute wall reference positions across
 * a wall's thickness, build length-prefixed ownership strings, and turn loose detail-line segments
 * into one validated closed ring. A point-in-ring test then uses that ring, and small text and
 * leader routines normalise text and snap points. Callers pair AnnotationTransactions.Start with
 * AnnotationTransactions.Commit, so that a rolled-back transaction surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
namespace revit_mcp_plugin.BelviLin
{
    internal static class AnnotationTransactions
    {
        /// <summary>
        /// The transaction is started before its failure options are read and replaced. The
        /// preprocessor decides which failures force a rollback, and errors are cleared after
        /// rollback instead of being shown in a modal dialog. The caller owns the returned
        /// transaction and is expected to finish it through Commit.
        /// </summary>
        internal static Transaction Start(Document doc, string name, bool rejectWarnings = false)
        {
            var t = new Transaction(doc, name);
            t.Start();
            var o = t.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(new RollbackErrors(rejectWarnings));
            o.SetClearAfterRollback(true);
            o.SetForcedModalHandling(false);
            t.SetFailureHandlingOptions(o);
            return t;
        }
        /// <summary>
        /// A status other than Committed, such as a rollback forced by RollbackErrors, becomes an
        /// exception, so a caller cannot carry on as if its changes were kept.
        /// </summary>
        internal static void Commit(Transaction t)
        {
            if (t.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rejected the operation. Its transaction was rolled back; no partial changes were kept.");
        }
        private sealed class RollbackErrors : IFailuresPreprocessor
        {
            private readonly bool rejectWarnings;
            internal RollbackErrors(bool rejectWarnings) { this.rejectWarnings = rejectWarnings; }
            /// <summary>
            /// Any error-severity message forces a rollback. With rejectWarnings set, any message
            /// at all does, warnings included. Otherwise Continue lets Revit keep the warnings and
            /// commit.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                return accessor.GetFailureMessages().Any(f => rejectWarnings || f.GetSeverity() == FailureSeverity.Error)
                    ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }
    }

    /// <summary>
    /// An immutable set of dimension options. The constructor rejects an undefined reference and
    /// distances outside the allowed range, so every instance holds usable values.
    /// </summary>
    internal sealed class DimensionSettings
    {
        internal WallDimensionReference Reference { get; private set; }
        internal double OffsetMm { get; private set; }
        internal double SpacingMm { get; private set; }
        internal bool ShowRoomNames { get; private set; }
        internal long DimensionTypeId { get; private set; }
        /// <summary>
        /// dimensionTypeId is stored as given. Only the reference and the two distances are
        /// checked.
        /// </summary>
        internal DimensionSettings(WallDimensionReference reference, double offsetMm, double spacingMm, bool showRoomNames, long dimensionTypeId = -1)
        {
            if (!Enum.IsDefined(typeof(WallDimensionReference), reference)) throw new ArgumentException("Choose a wall reference.");
            if (!ValidDistance(offsetMm) || !ValidDistance(spacingMm)) throw new ArgumentException("Enter distances from 1 to 100,000 mm.");
            Reference = reference; OffsetMm = offsetMm; SpacingMm = spacingMm; ShowRoomNames = showRoomNames; DimensionTypeId = dimensionTypeId;
        }
        /// <summary>
        /// NaN and infinity are rejected explicitly, and both bounds of 1 to 100,000 mm are
        /// inclusive.
        /// </summary>
        private static bool ValidDistance(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 1 && value <= 100000; }
        /// <summary>
        /// Row n sits at the base offset plus n spacings, divided by 304.8 mm per foot. For
        /// example, an offset of 300, a spacing of 200 and row 2 give 700 / 304.8 ≈ 2.297 ft.
        /// </summary>
        internal double RowOffset(int row)
        {
            if (row < 0) throw new ArgumentOutOfRangeException("row");
            return (OffsetMm + row * SpacingMm) / 304.8;
        }
    }

    internal static class AnnotationMath
    {
        /// <summary>
        /// Two points count as the same when both their X and their Y differ by less than this
        /// amount.
        /// </summary>
        private const double BoundaryTolerance = 0.01;
        internal readonly struct Point
        {
            public readonly double X, Y;
            public Point(double x, double y) { X = x; Y = y; }
        }
        internal readonly struct Segment
        {
            public readonly Point A, B;
            public Segment(double x, double y, double u, double v) { A = new Point(x, y); B = new Point(u, v); }
        }
        /// <summary>
        /// A null, NaN or infinite actual value never matches, whatever the tolerance.
        /// </summary>
        internal static bool MatchesDistance(double? actual, double expected, double tolerance = 0.000001)
        {
            return actual.HasValue && !double.IsNaN(actual.Value) && !double.IsInfinity(actual.Value) &&
                Math.Abs(actual.Value - expected) <= tolerance;
        }
        /// <summary>
        /// Returns coordinates along the wall's thickness axis. The layer widths are walked from
        /// the exterior face toward the interior face, so the result works in either axis
        /// direction. For example, with exterior 0, interior 1, widths [0.2, 0.5, 0.3] and a core
        /// of layer 1 alone, CoreFaces gives [0.2, 0.7] and CoreCenter gives [0.45].
        /// </summary>
        internal static double[] WallReferencePositions(double exterior, double interior, IList<double> widths, int firstCore, int lastCore, WallDimensionReference mode)
        {
            if (new[] { exterior, interior }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || Math.Abs(exterior - interior) < 1e-8)
                throw new ArgumentException("Wall faces do not define a usable width.");
            if (mode == WallDimensionReference.WallFaces) return new[] { exterior, interior };
            if (mode == WallDimensionReference.WallCenter) return new[] { (exterior + interior) / 2 };
            if (mode != WallDimensionReference.CoreCenter && mode != WallDimensionReference.CoreFaces)
                throw new ArgumentException("Unknown wall reference.");
            // The core indices must lie inside the layer list, and the layer widths must add up to
            // the face-to-face distance within 1e-5. Otherwise the walk below would place the core
            // faces outside the wall.
            if (widths == null || firstCore < 0 || lastCore < firstCore || lastCore >= widths.Count ||
                widths.Any(w => double.IsNaN(w) || double.IsInfinity(w) || w < 0) ||
                Math.Abs(widths.Sum() - Math.Abs(exterior - interior)) > 1e-5)
                throw new ArgumentException("The wall core does not match its physical faces.");
            // direction is -1 when interior < exterior, which makes the cumulative widths run
            // backward from the exterior face.
            double direction = Math.Sign(interior - exterior);
            double first = exterior + direction * widths.Take(firstCore).Sum();
            double last = exterior + direction * widths.Take(lastCore + 1).Sum();
            if (Math.Abs(last - first) < 1e-8) throw new ArgumentException("The wall has no measurable core.");
            return mode == WallDimensionReference.CoreCenter ? new[] { (first + last) / 2 } : new[] { first, last };
        }
        /// <summary>
        /// Each part is length-prefixed, so values that contain "|" cannot collide. For example,
        /// the scope "a|b" becomes "3:a|b".
        /// </summary>
        public static string DimensionOwnershipRecord(string scope, string createdDimensionId, string actualOwnerViewId)
        {
            if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(createdDimensionId) || string.IsNullOrEmpty(actualOwnerViewId))
                throw new ArgumentException("Dimension scope, creation identity and actual owner view are required.");
            return "v3|" + RecordPart(scope) + "|" + RecordPart(createdDimensionId) + "|" + RecordPart(actualOwnerViewId);
        }
        /// <summary>
        /// Rebuilds the expected record and compares it ordinally. An empty input returns false
        /// instead of throwing as DimensionOwnershipRecord would.
        /// </summary>
        public static bool CanReplaceDimension(string record, string scope, string dimensionId, string ownerViewId)
        {
            return !string.IsNullOrEmpty(scope) && !string.IsNullOrEmpty(dimensionId) && !string.IsNullOrEmpty(ownerViewId) &&
                string.Equals(record, DimensionOwnershipRecord(scope, dimensionId, ownerViewId), StringComparison.Ordinal);
        }
        /// <summary>
        /// Boundary ids are de-duplicated and sorted ordinally, so their order and any repeats do
        /// not change the key. For example, view "12" with boundaries ["7", "12", "7"] gives
        /// "v2|2:12|2:12|1:7".
        /// </summary>
        public static string OwnershipKey(string originatingViewId, IEnumerable<string> boundaryIds)
        {
            if (string.IsNullOrEmpty(originatingViewId)) throw new ArgumentException("An originating view identity is required.");
            return "v2|" + KeyPart(originatingViewId) + "|" + string.Join("|", boundaryIds.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).Select(KeyPart));
        }
        internal static string RecordPart(string value) { return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value; }
        internal static string KeyPart(string value) { return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value; }
        private static bool Close(Point a, Point b) { return Math.Abs(a.X - b.X) < BoundaryTolerance && Math.Abs(a.Y - b.Y) < BoundaryTolerance; }
        private static double Cross(Point a, Point b, Point c) { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }
        /// <summary>
        /// Collinearity is a cross-product test scaled by the segment length, with a minimum scale
        /// of 1. A bounding-box check with the same tolerance then keeps the point between the
        /// ends.
        /// </summary>
        private static bool OnSegment(Point a, Point b, Point p, double tolerance = 1e-8)
        {
            return Math.Abs(Cross(a, b, p)) <= tolerance * Math.Max(1, Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y))) &&
                p.X >= Math.Min(a.X, b.X) - tolerance && p.X <= Math.Max(a.X, b.X) + tolerance &&
                p.Y >= Math.Min(a.Y, b.Y) - tolerance && p.Y <= Math.Max(a.Y, b.Y) + tolerance;
        }
        /// <summary>
        /// The segments intersect if they cross properly, with each pair of endpoints straddling
        /// the other segment, or if any endpoint lies on the other segment.
        /// </summary>
        private static bool Intersects(Point a, Point b, Point c, Point d)
        {
            return (Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0) || OnSegment(a, b, c) || OnSegment(a, b, d) || OnSegment(c, d, a) || OnSegment(c, d, b);
        }
        /// <summary>
        /// An empty edge list returns null, which Contains treats as "no boundary". Any other input
        /// must be at least three finite, non-degenerate segments forming one simple loop, or the
        /// method throws.
        /// </summary>
        public static List<Point> Boundary(IList<Segment> edges)
        {
            string error = "The 'dimensionit' detail lines must form one simple closed loop of straight segments. Nothing was dimensioned.";
            if (edges.Count == 0) return null;
            if (edges.Count < 3 || edges.Any(e => new[] { e.A.X, e.A.Y, e.B.X, e.B.Y }.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || Close(e.A, e.B))) throw new ArgumentException(error);
            // Each endpoint must match exactly two endpoints across all edges: itself and one
            // neighbour. This rules out branches, open ends and overlapping joints before the
            // walk.
            foreach (Segment segment in edges)
            {
                Point[] ends = { segment.A, segment.B };
                foreach (Point end in ends)
                    if (edges.Sum(s => (Close(s.A, end) ? 1 : 0) + (Close(s.B, end) ? 1 : 0)) != 2)
                        throw new ArgumentException(error);
            }
            // Walks the loop from the first edge. Each step takes the remaining edge that touches
            // the current end and appends that edge's far point.
            List<Segment> remaining = edges.Skip(1).ToList();
            List<Point> ring = new List<Point> { edges[0].A, edges[0].B };
            while (remaining.Count > 0)
            {
                int index = remaining.FindIndex(e => Close(e.A, ring[ring.Count - 1]) || Close(e.B, ring[ring.Count - 1]));
                if (index < 0) throw new ArgumentException(error);
                Segment s = remaining[index];
                remaining.RemoveAt(index);
                ring.Add(Close(s.A, ring[ring.Count - 1]) ? s.B : s.A);
            }
            // The walk must come back to its start. The repeated start point is then dropped, so
            // the ring holds each vertex once.
            if (!Close(ring[0], ring[ring.Count - 1])) throw new ArgumentException(error);
            ring.RemoveAt(ring.Count - 1);
            // This loop gathers the shoelace sum, which is twice the signed area. It also tests
            // each edge against every edge that is not adjacent to it, with the first and last
            // edges counting as adjacent, to reject self-intersections.
            double area = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point p = ring[i], q = ring[(i + 1) % ring.Count];
                area += p.X * q.Y - q.X * p.Y;
                for (int j = i + 1; j < ring.Count; j++)
                    if (j != i + 1 && !(i == 0 && j == ring.Count - 1) && Intersects(p, q, ring[j], ring[(j + 1) % ring.Count])) throw new ArgumentException(error);
            }
            // The threshold applies to the doubled area, and it rejects loops that collapse to a
            // line.
            if (Math.Abs(area) < 0.0001) throw new ArgumentException(error);
            return ring;
        }
        /// <summary>
        /// Uses ray casting. A null or empty ring contains every point, and a point on an edge
        /// counts as inside.
        /// </summary>
        public static bool Contains(IList<Point> ring, Point p)
        {
            if (ring == null || ring.Count == 0) return true;
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Point a = ring[i], b = ring[j];
                if (OnSegment(a, b, p)) return true;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Values are rounded to two decimals, then de-duplicated and sorted. For example, [1.004,
        /// 0.5, 1.0] gives "0.50|1.00".
        /// </summary>
        public static string Signature(IEnumerable<double> values) { return string.Join("|", values.Select(v => Math.Round(v, 2)).Distinct().OrderBy(v => v).Select(v => v.ToString("F2", CultureInfo.InvariantCulture))); }
        public static string[] Words(string text) { return (text ?? "").Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries); }
        /// <summary>
        /// Returns null when nothing needs changing: empty text, whitespace-only text, text with no
        /// trailing whitespace, or text ending in exactly one "\r". Otherwise it returns the
        /// trimmed text plus one "\r". For example, "abc \n" becomes "abc\r".
        /// </summary>
        public static string TrimmedText(string text) { if (string.IsNullOrEmpty(text)) return null; string trimmed = text.TrimEnd('\r', '\n', '\t', ' '); return trimmed.Length == 0 || text == trimmed || text == trimmed + "\r" ? null : trimmed + "\r"; }
        public static bool IsBroken(double current, double widest, double noise) { return widest > current + noise; }
        /// <summary>
        /// The width never shrinks. It grows only to the widest value plus the margin.
        /// </summary>
        public static double NewWidth(double current, double widest, double margin) { return Math.Max(current, widest + margin); }
        /// <summary>
        /// Takes the angle from the horizontal, folded into 0 to 90 degrees. Within `degrees` of
        /// the horizontal, Y is snapped to the anchor; within `degrees` of the vertical, X is
        /// snapped. For example, anchor (0,0), end (10,0.5) and 5 degrees give an angle of about
        /// 2.86 and the result (10,0). Coincident points, ends that are already straight, and
        /// angles in between return null.
        /// </summary>
        public static Point? StraightenedEnd(Point anchor, Point end, double degrees)
        {
            double horizontal = end.X - anchor.X, vertical = end.Y - anchor.Y;
            if (horizontal == 0 && vertical == 0) return null;
            double angle = Math.Atan2(Math.Abs(vertical), Math.Abs(horizontal)) * 180 / Math.PI;
            if (angle <= degrees + 1e-10 && vertical != 0) return new Point(end.X, anchor.Y);
            if (angle >= 90 - degrees - 1e-10 && horizontal != 0) return new Point(anchor.X, end.Y);
            return null;
        }
    }
}
