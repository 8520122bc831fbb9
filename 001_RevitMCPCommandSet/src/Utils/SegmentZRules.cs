/*
 * Heights of duct segments that carry their own per-end elevations. A segment's end takes its own
 * z when given, else the network offset. A point on the plan takes the z of the segment end
 * nearest to it. A fitting's node takes the z the segments meeting there agree on, and a
 * disagreement is refused. Problem checks a request's per-end heights; CheckOffAxis records how
 * far a built end drifted off its drawn axis.
 */
using System;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>The plan ends of one segment with their heights (millimetres above the level).</summary>
    public readonly struct ZEnds
    {
        public ZEnds(double fromX, double fromY, double zStartMm, double toX, double toY, double zEndMm)
        {
            FromX = fromX; FromY = fromY; ZStartMm = zStartMm;
            ToX = toX; ToY = toY; ZEndMm = zEndMm;
        }

        public double FromX { get; }
        public double FromY { get; }
        public double ZStartMm { get; }
        public double ToX { get; }
        public double ToY { get; }
        public double ZEndMm { get; }
    }

    /// <summary>The per-end height rules of duct segments.</summary>
    public static class SegmentZRules
    {
        /// <summary>The start height: the segment's own, else the network offset.</summary>
        public static double StartZ(double? zStartMm, double zOffsetMm) => zStartMm ?? zOffsetMm;

        /// <summary>The end height: the segment's own, else the network offset.</summary>
        public static double EndZ(double? zEndMm, double zOffsetMm) => zEndMm ?? zOffsetMm;

        /// <summary>The height of the segment end nearest the plan point (x, y).</summary>
        public static double NearestEndZ(ZEnds ends, double x, double y)
        {
            double toStart = Dist(ends.FromX, ends.FromY, x, y);
            double toEnd = Dist(ends.ToX, ends.ToY, x, y);
            return toStart <= toEnd ? ends.ZStartMm : ends.ZEndMm;
        }

        /// <summary>
        /// The height at the node (x, y) of the segment ends lying within
        /// <paramref name="tolMm"/> of it; null when none does. Ends that disagree by more than
        /// the tolerance give a problem and null.
        /// </summary>
        public static double? NodeZ(List<ZEnds> segments, double atX, double atY, double tolMm, out string problem)
        {
            problem = null;
            var found = new List<double>();
            foreach (var s in segments ?? new List<ZEnds>())
            {
                if (Dist(s.FromX, s.FromY, atX, atY) <= tolMm) found.Add(s.ZStartMm);
                if (Dist(s.ToX, s.ToY, atX, atY) <= tolMm) found.Add(s.ZEndMm);
            }
            if (found.Count == 0) return null;
            double min = double.MaxValue, max = double.MinValue;
            foreach (var z in found) { min = Math.Min(min, z); max = Math.Max(max, z); }
            if (max - min > tolMm)
            {
                problem = $"the segments meeting here end at different heights ({WriteFidelity.Invariant(min)} mm and "
                    + $"{WriteFidelity.Invariant(max)} mm); a fitting joins ends at one height.";
                return null;
            }
            return found[0];
        }

        /// <summary>
        /// Null when the per-end heights can be built: both given or neither, finite, and a
        /// segment whose plan ends coincide must rise or fall.
        /// </summary>
        public static string Problem(double? zStartMm, double? zEndMm, double fromX, double fromY,
            double toX, double toY, string at)
        {
            if (zStartMm.HasValue != zEndMm.HasValue)
                return $"{at}: give both z_start_mm and z_end_mm (wire: zStartMm, zEndMm) or neither.";
            if (!zStartMm.HasValue) return null;
            if (double.IsNaN(zStartMm.Value) || double.IsInfinity(zStartMm.Value)
                || double.IsNaN(zEndMm.Value) || double.IsInfinity(zEndMm.Value))
                return $"{at}: z_start_mm and z_end_mm must be finite numbers.";
            if (Dist(fromX, fromY, toX, toY) < 1e-6 && Math.Abs(zStartMm.Value - zEndMm.Value) < 1e-6)
                return $"{at}: the segment has no length (same plan point and the same height at both ends).";
            return null;
        }

        /// <summary>
        /// Records how far a built end lies off its drawn axis; more than
        /// <see cref="EndMoveRules.AxisToleranceMm"/> is a read-back mismatch.
        /// </summary>
        public static void CheckOffAxis(FidelityLedger ledger, string id, string field, double residualMm,
            double residualFt, string at)
        {
            bool ok = residualMm <= EndMoveRules.AxisToleranceMm;
            ledger.AddRow(id, field, 0.0, residualMm, "mm", residualFt, ok);
            if (!ok)
                ledger.Raise(FidelityCodes.ReadbackMismatch,
                    $"{at}: the built end lies {WriteFidelity.Invariant(residualMm)} mm off its drawn axis "
                    + $"(tolerance {WriteFidelity.Invariant(EndMoveRules.AxisToleranceMm)} mm).",
                    id, at, field, 0.0, residualMm, "mm", EndMoveRules.AxisToleranceMm);
        }

        private static double Dist(double ax, double ay, double bx, double by) =>
            Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
    }
}
