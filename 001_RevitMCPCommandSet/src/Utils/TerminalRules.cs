/*
 * Rules for air terminals that need no Revit types. TerminalNeckRules reads a requested neck size
 * (a diameter for a round neck, width and height for a flat one) and refuses a request that
 * cannot be built. TerminalFacingRules measures the angle between two connector directions,
 * decides whether two connectors face each other, how far a terminal must turn to face a duct,
 * and whether a vertical neck risks meeting a horizontal duct end.
 */
using System;
using RevitMCPCommandSet.Models.MEP;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The requested neck of an air terminal: which sizes make a neck, which shape they mean, and
    /// when a request is refused before anything is placed.
    /// </summary>
    public static class TerminalNeckRules
    {
        /// <summary>True when any neck size was asked for.</summary>
        public static bool Given(double? widthMm, double? heightMm, double? diameterMm) =>
            widthMm.HasValue || heightMm.HasValue || diameterMm.HasValue;

        /// <summary>
        /// "round" when a diameter is given, "rect" for a width and a height, null for anything
        /// else (nothing, or only one of width and height).
        /// </summary>
        public static string Shape(double? widthMm, double? heightMm, double? diameterMm)
        {
            if (diameterMm.HasValue) return "round";
            if (widthMm.HasValue && heightMm.HasValue) return "rect";
            return null;
        }

        /// <summary>
        /// Null when the family's neck shape can take the requested size; otherwise the reason,
        /// in English.
        /// </summary>
        public static string ShapeProblem(string requested, string have)
        {
            if (requested == null)
                return "the neck size asks for no shape (give a diameter, or a width and a height).";
            if (string.Equals(requested, have, StringComparison.OrdinalIgnoreCase)) return null;
            return "the family's neck is " + (have ?? "of no known shape") + ", so a " + requested
                + " neck size cannot be written to it.";
        }

        /// <summary>
        /// Null when the neck and face sizes can be built; otherwise a refusal naming
        /// <paramref name="at"/>. A size must be finite and positive, a round size needs its
        /// diameter alone, a flat one its width and height.
        /// </summary>
        public static string RequestProblem(TerminalSizeInfo neck, TerminalSizeInfo face, string at)
        {
            return SizeProblem(neck, at + ".neckSize") ?? SizeProblem(face, at + ".faceSize");
        }

        private static string SizeProblem(TerminalSizeInfo size, string at)
        {
            if (size == null) return null;
            foreach (var (name, v) in new[] { ("widthMm", size.WidthMm), ("heightMm", size.HeightMm), ("diameterMm", size.DiameterMm) })
                if (v.HasValue && (double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value <= 0))
                    return $"{at}.{name} must be a finite number greater than 0 (got {v.Value}).";
            string shape = (size.Shape ?? string.Empty).Trim().ToLowerInvariant();
            bool round = size.DiameterMm.HasValue;
            bool flat = size.WidthMm.HasValue || size.HeightMm.HasValue;
            if (round && flat)
                return $"{at}: give either diameterMm (round) or widthMm and heightMm (rectangular), not both.";
            if (!round && !flat)
                return $"{at}: no size given (diameterMm, or widthMm and heightMm).";
            if (flat && !(size.WidthMm.HasValue && size.HeightMm.HasValue))
                return $"{at}: a rectangular size needs both widthMm and heightMm.";
            if (shape.Length > 0)
            {
                bool shapeRound = shape == "round";
                if (shapeRound != round)
                    return $"{at}.shape '{size.Shape}' does not match the sizes given ("
                        + (round ? "a diameter" : "a width and a height") + ").";
            }
            return null;
        }
    }

    /// <summary>
    /// Angles between connector directions, for deciding whether a terminal faces its duct.
    /// </summary>
    public static class TerminalFacingRules
    {
        /// <summary>How far from 180 degrees two connectors may point and still face each other.</summary>
        public const double FaceToleranceDeg = 10.0;

        /// <summary>
        /// The angle between two directions in degrees, 0..180; null when either has no length.
        /// </summary>
        public static double? AngleDeg(double ax, double ay, double az, double bx, double by, double bz)
        {
            double la = Math.Sqrt(ax * ax + ay * ay + az * az);
            double lb = Math.Sqrt(bx * bx + by * by + bz * bz);
            if (!(la > 1e-12) || !(lb > 1e-12)) return null;
            double cos = (ax * bx + ay * by + az * bz) / (la * lb);
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            return Math.Acos(cos) * 180.0 / Math.PI;
        }

        /// <summary>True when the two directions are opposed within <see cref="FaceToleranceDeg"/>.</summary>
        public static bool FaceToFace(double ax, double ay, double az, double bx, double by, double bz)
        {
            double? angle = AngleDeg(ax, ay, az, bx, by, bz);
            return angle.HasValue && angle.Value >= 180.0 - FaceToleranceDeg;
        }

        /// <summary>
        /// The turn about the vertical, in degrees (counter-clockwise positive), that makes the
        /// first direction face the second in plan; null when either has no horizontal part.
        /// </summary>
        public static double? TurnToFaceDeg(double ax, double ay, double az, double bx, double by, double bz)
        {
            if (Math.Sqrt(ax * ax + ay * ay) < 1e-9 || Math.Sqrt(bx * bx + by * by) < 1e-9) return null;
            double from = Math.Atan2(ay, ax);
            double to = Math.Atan2(-by, -bx);
            double deg = (to - from) * 180.0 / Math.PI;
            while (deg > 180.0) deg -= 360.0;
            while (deg <= -180.0) deg += 360.0;
            return deg;
        }

        /// <summary>
        /// True when a terminal placed on a face or work plane (whose neck points up or down)
        /// joins a run that is horizontal: the vertical neck cannot face the duct end.
        /// </summary>
        public static bool VerticalNeckRisk(string familyPlacementType, double runX, double runY, double runZ)
        {
            double len = Math.Sqrt(runX * runX + runY * runY + runZ * runZ);
            if (!(len > 1e-9)) return false;
            bool horizontal = Math.Abs(runZ) / len < 0.01;
            // A work-plane or face-based terminal sits on a ceiling plane with its neck up.
            bool verticalNeck = familyPlacementType != null
                && (familyPlacementType.IndexOf("WorkPlane", StringComparison.OrdinalIgnoreCase) >= 0
                    || familyPlacementType.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0);
            return horizontal && verticalNeck;
        }
    }
}
