/*
 * Checks whether a node where two runs meet can take an elbow, by turning the angle between the
 * two given directions into a bend and testing it against fixed limits.
 */
namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Pure rule for a two-run node joined by an elbow: the angle the runs bend
    /// through must lie between <see cref="MinBendDeg"/> and <see cref="MaxBendDeg"/>.
    /// </summary>
    public static class ElbowRules
    {
        /// <summary>
        /// The lower limit: below 2 deg the two runs bend less than Revit makes an
        /// elbow for.
        /// </summary>
        public const double MinBendDeg = 2.0;

        /// <summary>
        /// The upper limit: over 95 deg the bend is past the turn Revit makes an
        /// elbow for.
        /// </summary>
        public const double MaxBendDeg = 95.0;

        /// <summary>
        /// The angle a node's two runs bend through, degrees: 180 minus the angle
        /// <see cref="TerminalFacingRules.AngleDeg"/> measures between
        /// <paramref name="ax"/>,<paramref name="ay"/>,<paramref name="az"/> and
        /// <paramref name="bx"/>,<paramref name="by"/>,<paramref name="bz"/>. Null when
        /// that angle is unknown.
        /// </summary>
        public static double? BendDeg(
            double ax, double ay, double az,
            double bx, double by, double bz)
        {
            // Example: directions 90 deg apart give a bend of 90, and directions 180 deg apart
            // give 0, a straight node. A null angle stays null.
            double? angle = TerminalFacingRules.AngleDeg(ax, ay, az, bx, by, bz);
            return angle == null ? null : (double?)(180 - angle.Value);
        }

        /// <summary>
        /// Why these two runs' node will not join by an elbow fitting, naming the rule
        /// and the number; null when <see cref="BendDeg"/> is unknown or the bend lies
        /// between <see cref="MinBendDeg"/> and <see cref="MaxBendDeg"/>.
        /// </summary>
        public static string Problem(
            double ax, double ay, double az,
            double bx, double by, double bz)
        {
            double? bend = BendDeg(ax, ay, az, bx, by, bz);
            // Both limits are inclusive, so bends of exactly 2 and 95 deg pass, and an unknown
            // bend is not refused.
            if (bend == null || (bend.Value >= MinBendDeg && bend.Value <= MaxBendDeg))
                return null;
            // Below the minimum, the message also says what belongs at a straight node instead.
            if (bend.Value < MinBendDeg)
                return $"its two segments are collinear or nearly (they bend "
                       + $"{EquipmentJoinRules.Invariant(bend.Value)} deg, under "
                       + $"{EquipmentJoinRules.Invariant(MinBendDeg)} deg), and Revit makes no elbow below that. "
                       + "A straight node takes a union or a transition, or the element between the segments (an accessory) belongs at that node.";
            return $"its two segments bend {EquipmentJoinRules.Invariant(bend.Value)} deg, over "
                   + $"the {EquipmentJoinRules.Invariant(MaxBendDeg)} deg Revit makes an elbow for.";
        }
    }
}
