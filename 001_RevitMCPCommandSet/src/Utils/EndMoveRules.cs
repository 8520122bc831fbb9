/*
 * Decides whether each end of one duct moved only as far as its join allows. Each end's
 * displacement is split into a part along the drawn axis and a part off it. Only an end joined to
 * a fitting may move, and then only inward along that axis. The start is judged before the end,
 * and only the first problem is returned.
 */
namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The rules that decide whether a built end deviates from its drawn line.
    /// An end may move only if its join permits: an end joined to a fitting may
    /// be set back along its own drawn axis and inward only; a free end, and one
    /// joined to anything that is not a fitting, must stay where it was drawn.
    /// </summary>
    public static class EndMoveRules
    {
        /// <summary>
        /// How far a built end may move off the drawn axis and still be on it.
        /// </summary>
        public const double AxisToleranceMm = 1.0;

        /// <summary>
        /// The reason each end that moved deviated from its drawn line, or
        /// null when every end stayed where it was drawn or moved where its
        /// join permits. Coordinates in millimetres.
        /// </summary>
        public static string Problem(double[] drawnStartMm, double[] drawnEndMm,
            double[] builtStartMm, double[] builtEndMm,
            EndJoinKind startJoin, EndJoinKind endJoin)
        {
            // Any unreadable coordinate makes this return null, so such input yields no deviation
            // message from this method.
            if (!OnDuctRules.Finite3(drawnStartMm) || !OnDuctRules.Finite3(drawnEndMm) ||
                !OnDuctRules.Finite3(builtStartMm) || !OnDuctRules.Finite3(builtEndMm))
                return null;
            // The start's problem short-circuits the call, so the end is only examined when the
            // start passed.
            var startProblem = EndProblem("start", true, drawnStartMm, drawnEndMm, builtStartMm, startJoin);
            if (startProblem != null) return startProblem;
            return EndProblem("end", false, drawnStartMm, drawnEndMm, builtEndMm, endJoin);
        }

        private static string EndProblem(string which, bool isStart, double[] drawnStartMm, double[] drawnEndMm,
            double[] builtMm, EndJoinKind join)
        {
            // The drawn axis always runs from start to end, whichever end is being judged; only
            // the built point and its drawn counterpart change.
            var drawn = isStart ? drawnStartMm : drawnEndMm;
            var delta = OnDuctRules.Sub(builtMm, drawn);
            var moved = OnDuctRules.Len(delta);
            if (moved <= 0.01) return null;  // stayed where it was drawn
            var axis = OnDuctRules.Sub(drawnEndMm, drawnStartMm);
            var length = OnDuctRules.Len(axis);
            // The component of the move along the drawn axis, and how far it
            // strayed off that axis.
            double alongInward = 0.0, offAxis = moved;
            // With a zero-length drawn line there is no axis, so the whole move counts as
            // off-axis.
            if (length > 0.0)
            {
                var unit = OnDuctRules.Scale(axis, 1.0 / length);
                alongInward = OnDuctRules.Dot(delta, unit);
                offAxis = OnDuctRules.Len(OnDuctRules.Sub(delta, OnDuctRules.Scale(unit, alongInward)));
            }
            // The axis points from start to end, so a positive component moves the start inward
            // but the end outward; negating it for the end makes positive mean inward for both.
            // For drawn (0,0,0)–(1000,0,0), a built start at (50,0,0) or a built end at (950,0,0)
            // each give +50.
            var along = isStart ? alongInward : -alongInward;  // + = inward
            var head = which + " moved " + OnDuctRules.Inv(moved) + " mm (" + OnDuctRules.Components(delta) + "): ";
            var off = offAxis <= AxisToleranceMm
                ? (along > 0 ? "inward along its axis" : "outward along its axis")
                : OnDuctRules.Inv(offAxis) + " mm off its drawn axis";
            if (join == EndJoinKind.Fitting)
            {
                // An accepted fitting set-back must stay within 1 mm of the axis and move between
                // 0 and the drawn length inward, each bound widened by 0.01 mm.
                if (offAxis <= AxisToleranceMm && along >= -0.01 && along <= length + 0.01)
                    return null;  // a legal fitting push: back along its axis only
                return head + off + "; a fitting sets a duct end back along its axis and inward only, so the join is not kept";
            }
            // Every join kind other than Fitting and Free gets the "not a fitting" wording.
            var what = join == EndJoinKind.Free
                ? "free"
                : "joined to an element that is not a fitting";
            return head + off + "; it is " + what + ", so it must stay where it was drawn (0.01 mm) and the join is not kept";
        }
    }
}
