/*
 * Decides whether and how a work-plane-based terminal is hosted at the end of the horizontal run
 * it joins, so that its one duct connector faces back along the run. HostsOnRunEnd chooses this
 * path and FamilyProblem screens the family's connector directions. Align computes either a flip
 * or the shift along and across the mount axis that brings the connector onto the end, and
 * AlreadyOnEnd reads that result. PlaneReusable, PlaneName and MayDeleteOldPlane govern which work
 * plane is used, how it is named and when it is removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>The frame a placement's run-end join moves in; <see cref="Problem"/> says why not (null otherwise).</summary>
    public sealed class RunEndAlignment
    {
        /// <summary>
        /// When Problem is set, Align fills in nothing else.
        /// </summary>
        public string Problem { get; set; }
        /// <summary>
        /// A flip result carries zero shifts, because Align stops before measuring the move.
        /// </summary>
        public bool Flip { get; set; }
        /// <summary>
        /// The move along the unit mount axis; the three InPlane values are the remainder across
        /// it, and together they make up the full offset from connector to end.
        /// </summary>
        public double PlaneShiftMm { get; set; }
        public double InPlaneX { get; set; }
        public double InPlaneY { get; set; }
        public double InPlaneZ { get; set; }
    }

    /// <summary>
    /// Pure rules for a terminal that joins its own segment by its connector: it is
    /// hosted on a work plane at that segment's end, facing back along the
    /// horizontal run.
    /// </summary>
    public static class RunEndRules
    {
        /// <summary>
        /// How far from the family's own z the connector's axis may lie and still
        /// face the duct end from the host plane.
        /// </summary>
        public const double AxisTolerance = 0.001;

        /// <summary>
        /// How much of a run's direction may point up or down and still count as
        /// horizontal.
        /// </summary>
        public const double HorizontalTolerance = 0.05;

        /// <summary>
        /// Whether a work-plane-based placement hosts on its segment's run end: it
        /// joins the segment, names no z of its own, and the run end's direction
        /// is horizontal.
        /// </summary>
        public static bool HostsOnRunEnd(string placementType, bool joinsSegment, bool hasOwnZ,
                                         double endDirX, double endDirY, double endDirZ)
        {
            // Only a work-plane-based placement that joins its segment and gives no z of its own
            // qualifies; a direction of zero, NaN or infinite length never counts as horizontal.
            if (placementType != "WorkPlaneBased" || !joinsSegment || hasOwnZ)
                return false;
            double mag = Math.Sqrt(endDirX * endDirX + endDirY * endDirY + endDirZ * endDirZ);
            if (!(mag > 0) || double.IsNaN(mag) || double.IsInfinity(mag))
                return false;
            // The vertical share of the unit direction may be at most 0.05, which is about 2.9 deg
            // above or below horizontal.
            if (Math.Abs(endDirZ / mag) > HorizontalTolerance)
                return false;
            return true;
        }

        /// <summary>
        /// The move that brings the join connector onto the run end: a shift along
        /// the mount axis <paramref name="mx"/>/<paramref name="my"/>/<paramref name="mz"/>
        /// and a shift in the plane across it. <paramref name="cx"/>/<paramref name="cy"/>/<paramref name="cz"/>
        /// is the connector's origin, <paramref name="tx"/>/<paramref name="ty"/>/<paramref name="tz"/>
        /// its axis, <paramref name="dx"/>/<paramref name="dy"/>/<paramref name="dz"/> the run end
        /// and <paramref name="nx"/>/<paramref name="ny"/>/<paramref name="nz"/> the run's direction
        /// away from it. The connector's axis must lie along the mount axis; when it does
        /// not point back along the run the placement must be flipped.
        /// </summary>
        public static RunEndAlignment Align(
            double mx, double my, double mz,
            double cx, double cy, double cz,
            double tx, double ty, double tz,
            double dx, double dy, double dz,
            double nx, double ny, double nz)
        {
            // The three directions are normalized in place; they are value parameters, so the
            // caller's values do not change. The end point and connector origin are used as given.
            if (!Unit(ref mx, ref my, ref mz) || !Unit(ref tx, ref ty, ref tz) || !Unit(ref nx, ref ny, ref nz))
                return new RunEndAlignment { Problem = "a direction could not be read (zero length)." };

            // axisZ is the cosine between the connector axis and the mount axis and must be 1 or
            // -1 within AxisTolerance, so the axis may point either way along the mount axis but
            // not across it. The reported angle clamps to -1..1 before Acos to absorb rounding.
            double axisZ = tx * mx + ty * my + tz * mz;   // the join connector's axis, up the mount axis
            if (Math.Abs(Math.Abs(axisZ) - 1) > AxisTolerance)
                return new RunEndAlignment
                {
                    Problem = $"the terminal's duct connector does not lie along the family's own z "
                              + $"({EquipmentJoinRules.Invariant(Math.Acos(Math.Max(-1d, Math.Min(1d, Math.Abs(axisZ)))) * 180 / Math.PI)} deg off), "
                              + "so no host plane makes it face a horizontal duct end."
                };

            // A connector axis within about 2.6 deg of straight back along the run passes;
            // anything else asks for a flip and no move is computed.
            if (tx * nx + ty * ny + tz * nz > -0.999)  // the axis does not point back along the run
                return new RunEndAlignment { Flip = true };

            // The connector-to-end offset is split into its part along the mount axis and the
            // rest. Example: mount axis 1,0,0, connector at 0,0,0 and end at 10,3,0 give a plane
            // shift of 10 and an in-plane move of 0,3,0.
            double ex = dx - cx, ey = dy - cy, ez = dz - cz;
            double planeShift = ex * mx + ey * my + ez * mz;
            return new RunEndAlignment
            {
                PlaneShiftMm = planeShift,
                InPlaneX = ex - planeShift * mx,
                InPlaneY = ey - planeShift * my,
                InPlaneZ = ez - planeShift * mz
            };
        }

        /// <summary>
        /// Whether the placement already sits on the run end: the alignment could be
        /// read, needs no flip, and moves it by no more than 0.01.
        /// </summary>
        public static bool AlreadyOnEnd(RunEndAlignment a)
        {
            // A null alignment, a problem or a flip is never on the end; otherwise the full move
            // length must be at most 0.01, and NaN fails.
            if (a == null || a.Problem != null || a.Flip)
                return false;
            double off = Math.Sqrt(
                a.PlaneShiftMm * a.PlaneShiftMm + a.InPlaneX * a.InPlaneX
                + a.InPlaneY * a.InPlaneY + a.InPlaneZ * a.InPlaneZ);
            return !double.IsNaN(off) && off <= 0.01;
        }

        /// <summary>
        /// Whether a plane may be deleted: only one made by this call that neither
        /// the new nor another placement sits on.
        /// </summary>
        public static bool MayDeleteOldPlane(bool madeNow, bool newPlacementOnIt, bool otherPlacementOnIt)
        {
            // A plane that existed before this call is never deleted, and a plane made now is kept
            // while any placement sits on it.
            return madeNow && !newPlacementOnIt && !otherPlacementOnIt;
        }

        /// <summary>
        /// Whether an existing plane may be re-used for a new frame: the normals
        /// must agree as directions and the frame's point must lie on the plane.
        /// </summary>
        public static bool PlaneReusable(double bubbleXMm, double bubbleYMm, double bubbleZMm,
                                         double pnx, double pny, double pnz,
                                         double atXMm, double atYMm, double atZMm,
                                         double nx, double ny, double nz)
        {
            // Normals shorter than 1e-9 or NaN make the plane unusable. Normals are compared by
            // the cosine of their angle, which must be at least 0.999 (about 2.6 deg), so opposite
            // normals fail.
            double pmag = Math.Sqrt(pnx * pnx + pny * pny + pnz * pnz);
            double nmag = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (double.IsNaN(pmag) || double.IsNaN(nmag) || pmag < 1e-9 || nmag < 1e-9)
                return false;
            if ((pnx * nx + pny * ny + pnz * nz) / (pmag * nmag) < 0.999)
                return false;
            // The signed distance of the frame's point from the plane through the bubble point,
            // measured along the unit plane normal, must be within 0.01. Example: bubble 0,0,0,
            // normal 0,0,2 and point 5,5,0.005 give 0.005, so the plane is reused.
            double gap = ((atXMm - bubbleXMm) * pnx + (atYMm - bubbleYMm) * pny + (atZMm - bubbleZMm) * pnz) / pmag;
            return Math.Abs(gap) <= 0.01;
        }

        /// <summary>
        /// The name of the work plane made at a run end: the end point in mm and
        /// the normal it faces.
        /// </summary>
        public static string PlaneName(double dxMm, double dyMm, double dzMm, double nx, double ny, double nz)
        {
            // The point goes through EquipmentJoinRules.Invariant and the normal through the same
            // three-decimal invariant format, so the same point and normal always give the same
            // name.
            return $"Gardetec work plane run end ({EquipmentJoinRules.Invariant(dxMm)}, {EquipmentJoinRules.Invariant(dyMm)}, "
                   + $"{EquipmentJoinRules.Invariant(dzMm)}) facing ({nx.ToString("0.###", CultureInfo.InvariantCulture)}, "
                   + $"{ny.ToString("0.###", CultureInfo.InvariantCulture)}, {nz.ToString("0.###", CultureInfo.InvariantCulture)})";
        }

        /// <summary>
        /// Why the family's duct connectors cannot face a horizontal duct end from a
        /// run-end plane, or null. <paramref name="unknown"/> is set when no
        /// connector direction was read.
        /// </summary>
        public static string FamilyProblem(IReadOnlyList<double[]> hvacConnectorDirections, out bool unknown)
        {
            // A null or empty list is not reported as a problem: it sets unknown and returns null,
            // leaving the decision to the caller.
            unknown = false;
            if (hvacConnectorDirections == null || hvacConnectorDirections.Count == 0)
            {
                unknown = true;
                return null;
            }
            // Several duct connectors are refused outright, since a run-end join does not choose
            // between them.
            if (hvacConnectorDirections.Count > 1)
                return $"the family has {hvacConnectorDirections.Count} duct connectors, so which one meets the duct "
                       + "end is not decided by a run-end join.";
            // Each entry is read as x, y, z, so an array shorter than three throws. The single
            // connector must lie along the family's z within AxisTolerance, pointing either way.
            double[] v = hvacConnectorDirections[0];
            double cx = v[0], cy = v[1], cz = v[2];
            if (!Unit(ref cx, ref cy, ref cz))
                return "the family's duct connector has no direction.";
            if (Math.Abs(Math.Abs(cz) - 1) > AxisTolerance)
                return "the family's duct connector does not lie along the family's own z, so no host plane makes it face a horizontal duct end.";
            return null;
        }

        /// <summary>
        /// On failure the values are left as they were; on success they are scaled to length 1.
        /// </summary>
        private static bool Unit(ref double x, ref double y, ref double z)
        {
            double m = Math.Sqrt(x * x + y * y + z * z);
            if (!(m > 0) || double.IsNaN(m) || double.IsInfinity(m))
                return false;
            x /= m; y /= m; z /= m;
            return true;
        }
    }
}
