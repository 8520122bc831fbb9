/*
 * Works out how far to turn a vertical rectangular riser about its length axis so its section
 * lines up with the horizontal runs that meet it, and checks the riser after the turn. Turn
 * reduces each usable run to a plan angle and requires all runs to agree modulo 90 degrees. It
 * then picks the smallest turn onto the first run's angle. ReadbackProblem folds the read angle
 * against the wanted one in the same way. Mod and Signed carry all the angle folding, so
 * directions 90 degrees apart count as the same alignment in both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// A horizontal rectangular run that meets a vertical riser, as stated by the caller:
    /// its direction in plan and its section.
    /// </summary>
    public sealed class RiserRun
    {
        /// <summary>The connecting run's id, carried into the explanation.</summary>
        public string Id { get; set; }
        /// <summary>The run's direction in plan (X east, Y north), in atan2's terms.</summary>
        public double DirX { get; set; }
        public double DirY { get; set; }
        /// <summary>The run's section, in millimetres.</summary>
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
    }

    /// <summary>
    /// The turn about the riser's length axis and what it turns to, or the reason there is none.
    /// </summary>
    public sealed class RiserTurn
    {
        /// <summary>Degrees to turn about the riser's length axis, counterclockwise from +X.</summary>
        public double TurnDeg { get; set; }
        /// <summary>The angle the riser's side axis lies at afterwards (0 east, 90 north); null when
        /// the turn could not be settled.</summary>
        public double? WidthAxisDeg { get; set; }
        /// <summary>How the section axes were read, in <see cref="RiserTurnRules"/>' terms (0 east,
        /// 90 north), for the explanation to mirror.</summary>
        public string Basis { get; set; }
        /// <summary>Why there is no turn (null when there is one or none was settled): the runs are
        /// neither parallel nor square to one another.</summary>
        public string Problem { get; set; }
    }

    /// <summary>
    /// How much to turn a vertical riser about its own length axis so that its section's side axis
    /// runs parallel or square to the horizontal rectangular runs that meet it.
    /// </summary>
    public static class RiserTurnRules
    {
        /// <summary>How close two run axes have to be, modulo 90deg, to call the runs agreeing, and
        /// how small a turn to report as a turn of none.</summary>
        public const double AgreeToleranceDeg = 0.5;
        public const double MinTurnDeg = 0.01;

        /// <summary>
        /// The smallest turn, signed in (-45, 45], that makes the riser's side axis parallel or
        /// square to the first run's. <paramref name="axisX"/> and <paramref name="axisY"/> read
        /// the riser's section axis in 0deg = east, 90deg = north.
        /// </summary>
        public static RiserTurn Turn(double riserWidthMm, double riserHeightMm,
            double axisX, double axisY, IReadOnlyList<RiserRun> runs)
        {
            // With no readable axis, the result carries only a Basis: TurnDeg stays 0 and
            // WidthAxisDeg stays null.
            if (Math.Abs(axisX) < 1e-12 && Math.Abs(axisY) < 1e-12)
                return new RiserTurn { Basis = "the riser's section axis was not read" };

            // Each usable run with its direction in degrees, [0, 360).
            var q = new List<(RiserRun r, double axis)>();
            foreach (var r in runs ?? new List<RiserRun>())
            {
                // Runs that are null or have a non-positive or NaN width or height are skipped,
                // not reported.
                if (r == null || !(r.WidthMm > 0.0) || !(r.HeightMm > 0.0)) continue;
                if (Math.Abs(r.DirX) < 1e-12 && Math.Abs(r.DirY) < 1e-12) continue;
                // Atan2 gives (-180, 180]; Mod moves it into [0, 360), so a run pointing (0,-1)
                // reads 270.
                q.Add((r, Mod(Math.Atan2(r.DirY, r.DirX) * 180.0 / Math.PI, 360.0)));
            }
            if (q.Count == 0)
                return new RiserTurn { Basis = "no horizontal rectangular run meets it" };
            // Lists every usable run for the explanation, including the first, whether or not the
            // runs agree.
            var basis = string.Join("; ", q.Select(d =>
                (d.r.Id ?? "a run") + " at " + OnDuctRules.Inv(d.axis) + " deg: " + SideOf(riserWidthMm, riserHeightMm, d.r)));

            // Only the first usable run sets the target angle; the others are only checked against
            // it.
            var a = q[0].axis;
            foreach (var (_, axis) in q.Skip(1))
                if (Math.Abs(Signed(axis - a, 90.0)) > AgreeToleranceDeg)
                    return new RiserTurn
                    {
                        Basis = basis,
                        Problem = "the runs that meet the riser are neither parallel nor at 90 deg to each "
                            + "other (" + basis + "), so no turn meets them all and the riser is not turned"
                    };

            var have = Math.Atan2(axisY, axisX) * 180.0 / Math.PI;
            // Example: have 100 and a 30 give -70, which folds to 20, leaving the side axis at
            // 120, square to the run. Example: have 0 and a 60 give -30, leaving the axis at 150.
            var turn = Signed(a - have, 90.0);           // in (-45, 45]
            // Turns smaller than 0.01 degrees are reported as no turn.
            if (Math.Abs(turn) < MinTurnDeg)
                turn = 0.0;
            return new RiserTurn
            {
                TurnDeg = turn,
                WidthAxisDeg = Mod(have + turn, 180.0),
                Basis = basis
            };
        }

        private static string SideOf(double riserWidthMm, double riserHeightMm, RiserRun r)
        {
            // Compares the run's height with the riser's two sides within 0.01, checking the
            // riser's width first.
            if (Math.Abs(r.HeightMm - riserWidthMm) <= MinTurnDeg) return "its height is the riser's width";
            if (Math.Abs(r.HeightMm - riserHeightMm) <= MinTurnDeg) return "its height is the riser's height";
            return "its height matches neither side of the riser";
        }

        /// <summary>
        /// Why the readback of a turned riser is not what was asked (null when it is): the section
        /// axis has to agree with the wanted angle, modulo 90deg, within <see cref="MinTurnDeg"/>.
        /// </summary>
        public static string ReadbackProblem(double axisX, double axisY, double wantedAxisDeg)
        {
            if (Math.Abs(axisX) < 1e-12 && Math.Abs(axisY) < 1e-12)
                return "the riser's section axis could not be read after the turn";
            var have = Math.Atan2(axisY, axisX) * 180.0 / Math.PI;
            // With a wanted 30 and a reading of 120.005, the difference of 90.005 folds to 0.005,
            // which passes. A NaN error fails through the negated test.
            var err = Math.Abs(Signed(have - wantedAxisDeg, 90.0));
            if (!(err < MinTurnDeg))
                return "the riser's section axis now lies " + OnDuctRules.Inv(Mod(have, 180.0))
                    + " deg from +X, " + OnDuctRules.Inv(err) + " deg off the wanted " + OnDuctRules.Inv(wantedAxisDeg) + " deg";
            return null;
        }

        private static double Mod(double deg, double period)
        {
            // C#'s % keeps the sign of the dividend, so -30 % 180 is -30; adding the period gives
            // 150.
            var m = deg % period;
            return m < 0 ? m + period : m;
        }

        private static double Signed(double deg, double period)
        {
            var m = Mod(deg, period);
            // Maps into (-period/2, period/2]; with period 90, 60 becomes -30 and exactly 45 stays
            // 45.
            return m <= period / 2.0 ? m : m - period;
        }
    }
}
