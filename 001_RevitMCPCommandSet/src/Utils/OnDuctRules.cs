/*
 * Checks the move that seats an air terminal on a duct, in three stages. Project finds where a
 * point lies along a duct segment and how far it sits off the centreline. SpanProblem and Predict
 * use that before the move to say whether the join point can be seated at all. ReadbackProblem
 * then checks the joined connector, the duct's ends and the terminal's up direction after the
 * move. Each check returns a sentence naming the first failure it meets, or null when there is
 * none. The vector helpers below read the first three entries of millimetre arrays and are also
 * called by EndMoveRules and RiserTurnRules.
 */
using System;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Projection and readback rules for the move_air_terminal_on_duct path built on
    /// MechanicalUtils.ConnectAirTerminalOnDuct: the terminal is aimed at the point where
    /// its old duct connector met its duct, and the join is read back rather than trusted.
    /// Geometry only.
    /// </summary>
    public static class OnDuctRules
    {
        /// <summary>Tolerances, in millimetres, of the on-duct move's readback.</summary>
        public const double AxisToleranceMm = 1.0;
        public const double JoinPointToleranceMm = 1.0;
        /// <summary>How close the seated up direction must come to the original's.</summary>
        public const double UpTolerance = 1e-6;

        /// <summary>Evidence tag for the predicted join.</summary>
        public const string Predicted = "on-duct join predicted";
        /// <summary>Evidence tag naming the Revit verb the move is set by.</summary>
        public const string ApiName = "MechanicalUtils.ConnectAirTerminalOnDuct";

        /// <summary>
        /// Where a point lies on a finite segment: its distance along the unit axis
        /// from start (so on-span means 0 &lt;= along &lt;= length) and its distance off it.
        /// Returns false when there is nothing to project onto (degenerate segment, bad values).
        /// </summary>
        public static bool Project(double[] startMm, double[] endMm, double[] pointMm,
            out double alongMm, out double lengthMm, out double offAxisMm)
        {
            // All three outputs start as NaN, so a caller that ignores a false return gets NaN
            // rather than a stale number.
            alongMm = lengthMm = offAxisMm = double.NaN;
            if (!Finite3(startMm) || !Finite3(endMm) || !Finite3(pointMm)) return false;
            var axis = Sub(endMm, startMm);
            lengthMm = Len(axis);
            // Written as a negated comparison so that a NaN length fails as well as a zero one.
            if (!(lengthMm > 0.0)) return false;
            var unit = Scale(axis, 1.0 / lengthMm);
            var rel = Sub(pointMm, startMm);
            // Worked example: start (0,0,0), end (1000,0,0) and point (250,3,4) give unit axis
            // (1,0,0), along 250 and length 1000.
            alongMm = Dot(rel, unit);
            // The offset is what remains of rel after its along-axis part is removed; in the same
            // example that is (0,3,4), so the point is 5 mm off the axis.
            offAxisMm = Len(Sub(rel, Scale(unit, alongMm)));
            return true;
        }

        /// <summary>
        /// The reason a point does not lie strictly within a segment's span, or null when
        /// it does. <paramref name="what"/> names the point ("the on-duct join point
        /// (on_duct_at_mm)", "the duct connector's point (at_mm)").
        /// </summary>
        public static string SpanProblem(double[] startMm, double[] endMm, double[] pointMm, string what)
        {
            if (!Project(startMm, endMm, pointMm, out var along, out var len, out _))
                return what + " cannot be projected onto the duct (a value is missing or the duct has no length)";
            // The span is strict, with a 0.01 mm margin at each end, so a point exactly on a duct
            // end counts as outside. A point at along -20 reads "20 mm before the duct's start".
            if (along <= 0.01)
                return what + " projects " + Inv(-along) + " mm before the duct's start (at or outside its span), so "
                    + ApiName + " cannot seat the terminal on the duct";
            if (along >= len - 0.01)
                return what + " projects " + Inv(along - len) + " mm past the duct's end (at or outside its span), so "
                    + ApiName + " cannot seat the terminal on the duct";
            return null;
        }

        /// <summary>
        /// The predicted on-duct join for <paramref name="onDuctAtMm"/>: where it lies along
        /// the segment and off its centreline, and the reason the join cannot be made there,
        /// if any (outside the span, or more than <see cref="AxisToleranceMm"/> off the axis).
        /// </summary>
        public static OnDuctPrediction Predict(double[] segStartMm, double[] segEndMm, double[] onDuctAtMm)
        {
            // Only Problem is set on this early return; the numeric fields are left at whatever
            // OnDuctPrediction starts them at.
            if (!Project(segStartMm, segEndMm, onDuctAtMm, out var along, out var len, out var off))
                return new OnDuctPrediction
                {
                    Problem = "the on-duct join point cannot be projected onto the segment (a value is missing or the segment has no length)"
                };
            var prediction = new OnDuctPrediction { AlongMm = along, LengthMm = len, OffAxisMm = off };
            // This projects the same inputs a second time and gets the same result. The span check
            // runs before the off-axis check, so a point that fails both is reported as outside
            // the span.
            var span = SpanProblem(segStartMm, segEndMm, onDuctAtMm, "the on-duct join point (on_duct_at_mm)");
            if (span != null)
                prediction.Problem = span;
            else if (off > AxisToleranceMm)
                prediction.Problem = "the on-duct join point (on_duct_at_mm) is " + Inv(off) + " mm off the segment's centreline (over "
                    + Inv(AxisToleranceMm) + " mm), so the duct connector " + ApiName + " adds cannot be where the original's is";
            return prediction;
        }

        /// <summary>
        /// Why the on-duct result does not satisfy what the move asked for, or null when it
        /// does. Three things are checked: the terminal's duct connector is joined to the
        /// requested duct; the duct connector it joins is where the original's was; and the
        /// requested duct's two ends did not move. The up direction is checked too when one
        /// is wanted. A value that cannot be read is itself reported as a problem.
        /// </summary>
        public static string ReadbackProblem(bool joinedToDuct,
            double[] atMm, double[] joinedMm,
            double[] startBeforeMm, double[] endBeforeMm,
            double[] startAfterMm, double[] endAfterMm,
            double[] basisZ, double[] upWanted)
        {
            // The checks run in a fixed order and return at the first failure, so a later problem
            // is only reported once every earlier one passes.
            if (!joinedToDuct)
                return "after " + ApiName + " the terminal's duct connector is not joined to the requested duct";
            if (!Finite3(atMm) || !Finite3(joinedMm))
                return "the duct connector the terminal joins could not be read";
            // Straight-line distance between the two connector points. For example, at (0,0,0) and
            // joined (0,0,1.5) give 1.5 mm, which is over the 1 mm limit.
            var drift = Len(Sub(joinedMm, atMm));
            if (drift > JoinPointToleranceMm)
                return "the duct connector the terminal joins is " + Inv(drift) + " mm from the original's join point (over "
                    + Inv(JoinPointToleranceMm) + " mm)";
            // Both duct ends get the same test: each must be readable before and after, and
            // neither may move more than 0.01 mm.
            foreach (var (end, before, after) in new[]
            {
                ("start", startBeforeMm, startAfterMm),
                ("end", endBeforeMm, endAfterMm)
            })
            {
                if (!Finite3(before) || !Finite3(after))
                    return "the duct's " + end + " could not be read before and after the join";
                var moved = Len(Sub(after, before));
                if (moved > 0.01)
                    return "the join moved the duct's " + end + " " + Inv(moved) + " mm (" + Components(Sub(after, before))
                        + "); an on-duct join leaves the duct's ends where they are";
            }
            // A null upWanted skips the orientation check entirely; only a supplied direction is
            // compared.
            if (upWanted != null)
            {
                if (!Finite3(upWanted) || !Finite3(basisZ))
                    return "the terminal's up direction could not be compared with the original's";
                // Both directions are scaled to unit length first, so only the direction is
                // compared and not the magnitude.
                var seated = Unit(basisZ);
                var wanted = Unit(upWanted);
                if (seated == null || wanted == null)
                    return "the terminal's up direction or the original's has no length";
                // Distance between unit vectors. Parallel vectors give 0 and opposite ones give 2,
                // so anything above 1e-6 counts as a different face.
                if (Len(Sub(seated, wanted)) > UpTolerance)
                    return "Revit seated the terminal facing (" + Vec(seated) + "), not the original's (" + Vec(wanted)
                        + "): another face of the duct (orientation mismatch)";
            }
            return null;
        }

        /// <summary>
        /// Only the first three entries are tested, and any extra entries are ignored. The
        /// arithmetic helpers below index [0..2] without checking, so callers run this test first.
        /// </summary>
        internal static bool Finite3(double[] p) =>
            p != null && p.Length >= 3 && p.Take(3).All(v => !double.IsNaN(v) && !double.IsInfinity(v));

        internal static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        internal static double[] Scale(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };
        internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        internal static double Len(double[] a) => Math.Sqrt(Dot(a, a));

        internal static double[] Unit(double[] a)
        {
            var len = Len(a);
            // Returns null for a zero, NaN or infinite length instead of dividing by it.
            return len > 0.0 && !double.IsNaN(len) && !double.IsInfinity(len) ? Scale(a, 1.0 / len) : null;
        }

        internal static string Inv(double v) => EquipmentJoinRules.Invariant(v);
        /// <summary>
        /// Prints each component in invariant culture with at most six decimals, so the separator
        /// is always a dot.
        /// </summary>
        internal static string Vec(double[] a) => a[0].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + a[1].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ", "
            + a[2].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The per-component breakdown of a displacement, naming only the axes
        /// that moved more than 0.01 mm, so a sliding end points at the plane it
        /// slid in: "Δy 237, Δz 118".
        /// </summary>
        public static string Components(double[] d)
        {
            var delta = "Δ";
            var parts = new System.Collections.Generic.List<string>();
            var axes = new[] { "x", "y", "z" };
            for (int i = 0; i < 3; i++)
            {
                // Components of 0.01 mm or less are left out. A displacement of (0.005, 237, 118)
                // lists only y and z.
                if (Math.Abs(d[i]) > 0.01)
                    parts.Add(delta + axes[i] + " " + Inv(d[i]));
            }
            // When every component is within 0.01 mm, this fixed phrase is returned instead of an
            // empty string.
            return parts.Count > 0 ? string.Join(", ", parts) : "no component over 0.01 mm";
        }
    }
}
