/*
 * Provides the plain arithmetic behind requested rotation and mirroring. ApplyToFamilyPoint maps a
 * family point forward, mirroring first and then turning. FacingTurnRad turns a read-back facing
 * vector into a turn angle, and Wrap and DeltaRad compare angles modulo a full turn. Problem
 * builds the refusal text from these comparisons; it checks the turn before mirroring and returns
 * only the first failure.
 */
using System;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// place_family_instance's rotationDeg and mirrored, as they are applied to family points and as they are
    /// read back from the facing vectors. No API types, so these compile without Revit.
    ///
    ///   * mirrored reflects the family's X coordinate; it is applied before the rotation.
    ///   * the rotation is a turn about Z, anticlockwise in plan as seen from above, about the family's origin.
    ///   * a facing direction with no horizontal component has no angle about Z to read.
    /// </summary>
    public static class OrientationRules
    {
        /// <summary>
        /// 1e-6 rad is about 5.7e-5 degrees; a turn differing by more is refused.
        /// </summary>
        public const double ToleranceRad = 1e-06;
        /// <summary>
        /// A horizontal length below this counts as no horizontal component at all.
        /// </summary>
        public const double HorizontalMinimum = 1e-09;
        public const string RotationField = "orientation.rotationDeg";
        public const string MirroredField = "orientation.mirrored";

        /// <summary>
        /// The turn about Z read from a facing direction (its angle minus 90 degrees, wrapped); null when it
        /// has no horizontal component to read.
        /// </summary>
        public static double? FacingTurnRad(double fx, double fy)
        {
            // NaN input and a near-vertical facing return null instead of an arbitrary Atan2
            // result.
            if (double.IsNaN(fx) || double.IsNaN(fy) || Math.Sqrt(fx * fx + fy * fy) < HorizontalMinimum)
                return null;
            // Subtracting 90 degrees makes a facing of +Y read as turn 0; facing (1, 0) reads as
            // -π/2, and facing (0, -1) gives -π, which Wrap turns into π.
            return Wrap(Math.Atan2(fy, fx) - Math.PI / 2.0);
        }

        public static double Wrap(double rad)
        {
            // IEEERemainder gives a value in [-π, π]; the two lines below fold it into (-π, π], so
            // 3π/2 becomes -π/2 and -π becomes π.
            double r = Math.IEEERemainder(rad, 2.0 * Math.PI);
            if (r <= -Math.PI) r += 2.0 * Math.PI;
            if (r > Math.PI) r -= 2.0 * Math.PI;
            return r;
        }

        /// <summary>
        /// Wrapping the difference makes 359 degrees against a request of -1 degree a zero
        /// difference.
        /// </summary>
        public static double DeltaRad(double actualRad, double requestedRad)
            => Wrap(actualRad - requestedRad);

        /// <summary>
        /// Fails when nothing could be read or the request is NaN, as well as when the turns differ
        /// by more than ToleranceRad.
        /// </summary>
        public static bool TurnMatches(double? actualRad, double requestedRad)
            => actualRad.HasValue && !double.IsNaN(requestedRad) && Math.Abs(DeltaRad(actualRad.Value, requestedRad)) <= ToleranceRad;

        /// <summary>
        /// True when either value is supplied, including mirrored = false.
        /// </summary>
        public static bool Asked(double? rotationDeg, bool? mirrored)
            => rotationDeg.HasValue || mirrored.HasValue;

        /// <summary>The family-space point (mirror first, then rotate about the origin by turnRad, anticlockwise in plan).</summary>
        public static void ApplyToFamilyPoint(double x, double y, double turnRad, bool mirrored, out double rx, out double ry)
        {
            // Mirroring negates x before the turn: (1, 0) turned π/2 gives (0, 1), but (0, -1)
            // when mirrored.
            double fx = mirrored ? -x : x;
            double c = Math.Cos(turnRad), s = Math.Sin(turnRad);
            rx = c * fx - s * y;
            ry = s * fx + c * y;
        }

        public static double MirrorX(double x, bool mirrored) => mirrored ? -x : x;

        /// <summary>Unit horizontal outward normal of a face whose horizontal component is (hx, hy); null if it has none.</summary>
        public static double[] MirrorNormal(double hx, double hy)
        {
            // Z is dropped and the horizontal part is scaled to unit length: (3, 4) gives (0.6,
            // 0.8, 0).
            double m = Math.Sqrt(hx * hx + hy * hy);
            if (double.IsNaN(m) || m < HorizontalMinimum) return null;
            return new[] { hx / m, hy / m, 0.0 };
        }

        /// <summary>The refusal a verification of a requested turn and/or mirroring has to carry, or null when it holds.</summary>
        public static string Problem(double? actualTurnRad, double? requestedTurnRad, bool actualMirrored, bool? requestedMirrored, double? actualDeg, double? requestedDeg)
        {
            // The turn is checked first, so when both turn and mirroring are wrong only the turn
            // is reported.
            if (requestedTurnRad.HasValue)
            {
                // The degree values serve only the message text; Inv prints "(unread)" for a null
                // one.
                if (!actualTurnRad.HasValue)
                    return "its facing has no angle about Z (the instance is tilted), so rotationDeg " + Inv(requestedDeg) + " cannot be read back";
                if (!TurnMatches(actualTurnRad, requestedTurnRad.Value))
                    return "it faces " + Inv(actualDeg) + " deg about Z (read from FacingOrientation), not the requested " + Inv(requestedDeg) + " deg";
            }
            // With no requested mirroring, the actual Mirrored value is not checked.
            if (requestedMirrored.HasValue && actualMirrored != requestedMirrored.Value)
                return "FamilyInstance.Mirrored reads " + (actualMirrored ? "true" : "false") + ", not the requested " + (requestedMirrored.Value ? "true" : "false");
            return null;
        }

        /// <summary>
        /// Up to six decimals, invariant culture, so messages read the same under any locale.
        /// </summary>
        private static string Inv(double? v) => v.HasValue ? v.Value.ToString("0.######", CultureInfo.InvariantCulture) : "(unread)";
    }
}
