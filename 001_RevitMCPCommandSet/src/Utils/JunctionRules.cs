/*
 * Checks planned duct junctions before anything is built. Each check returns a plain-text problem
 * sentence, or null when the junction passes. Points and vectors are three-element double arrays
 * in millimetres; Sub, Scale, Dot and Len do the vector maths, and Inv and Deg format the numbers
 * in the messages. Tee and cross checks take directions pointing away from the node, in the order
 * main, main, branch(, branch), while the takeoff checks project the branch onto the trunk axis.
 * The part-type checks treat an unreadable part type as null, so it counts neither for nor against
 * a kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    public static class JunctionRules
    {
        /// <summary>
        /// Largest deflection, in degrees, at which two segments still count as one straight line;
        /// Straight uses the same 0.1 as a literal.
        /// </summary>
        public const double StraightDeg = 0.1;

        /// <summary>
        /// Smallest absolute z component of the unit neck direction at which OrphanNeckProblem
        /// treats a neck as vertical; that check uses 0.99 as a literal.
        /// </summary>
        public const double VerticalNeck = 0.99;

        /// <summary>
        /// Length, in multiples of the largest duct size, below which NeedsTrimGuard asks for a
        /// guard; it uses 1.0 as a literal.
        /// </summary>
        public const double TrimGuardOneEnd = 1.0;

        /// <summary>
        /// Multiple that applies instead when the segment's other end is fitted too; NeedsTrimGuard
        /// uses 2.0 as a literal.
        /// </summary>
        public const double TrimGuardBothEnds = 2.0;

        /// <summary>
        /// Number of segments each junction kind joins, keyed case-sensitively by the lower-case
        /// kind name.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> SegmentCounts = new Dictionary<string, int>((IEqualityComparer<string>)StringComparer.Ordinal)
        {
            { "elbow", 2 },
            { "transition", 2 },
            { "union", 2 },
            { "tee", 3 },
            { "cross", 4 },
            { "takeoff", 2 }
        };

        /// <summary>
        /// Part type names that can make each kind. A kind missing here, such as elbow, is one
        /// whose part type PartTypeMatters ignores.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> PartTypesByKind = new Dictionary<string, string[]>((IEqualityComparer<string>)StringComparer.Ordinal)
        {
            { "tee", new string[4] { "Tee", "Wye", "LateralTee", "Pants" } },
            { "takeoff", new string[4] { "TapPerpendicular", "TapAdjustable", "SpudPerpendicular", "SpudAdjustable" } },
            { "cross", new string[2] { "Cross", "LateralCross" } }
        };

        /// <summary>
        /// Delegates to FittingProvenanceRules.GroupForKind; RoutingProblem treats a null result as
        /// a kind with no group.
        /// </summary>
        public static string GroupFor(string kind) => FittingProvenanceRules.GroupForKind(kind);

        /// <summary>
        /// Returns null when either vector is missing; otherwise it passes the first three
        /// components of both to ElbowRules.BendDeg, so each array needs at least three entries.
        /// </summary>
        public static double? Deflection(double[] a, double[] b)
        {
            if (a == null || b == null)
            {
                return new double?();
            }
            return ElbowRules.BendDeg(a[0], a[1], a[2], b[0], b[1], b[2]);
        }

        /// <summary>
        /// A null deflection counts as not straight, so a missing vector fails every straightness
        /// check.
        /// </summary>
        private static bool Straight(double[] a, double[] b)
        {
            double? nullable = JunctionRules.Deflection(a, b);
            return nullable.HasValue && nullable.Value <= 0.1;
        }

        /// <summary>
        /// Reports the first failing rule, in order: exactly three segments, then a straight main,
        /// then a branch that leaves the main.
        /// </summary>
        public static string TeeProblem(IReadOnlyList<double[]> awayFromNode)
        {
            if (awayFromNode == null || awayFromNode.Count != 3)
            {
                return "a tee joins exactly three segments ([main, main, branch]).";
            }
            if (!JunctionRules.Straight(awayFromNode[0], awayFromNode[1]))
            {
                return "its first two segments (the main) are not one straight line through the node (they deflect " + JunctionRules.Deg(JunctionRules.Deflection(awayFromNode[0], awayFromNode[1])) + " deg, over " + JunctionRules.Inv(0.1) + " deg): a tee's main is straight, and NewTeeFitting takes [main, main, branch].";
            }
            double? nullable1 = JunctionRules.Deflection(awayFromNode[0], awayFromNode[2]);
            double? nullable2 = JunctionRules.Deflection(awayFromNode[1], awayFromNode[2]);
            // The branch must deflect at least 2 degrees from both main segments. With deflections
            // of 1.5 and 90, the smaller one, 1.5, fails and is the figure reported.
            if (!nullable1.HasValue || !nullable2.HasValue || nullable1.Value < 2.0 || nullable2.Value < 2.0)
            {
                // The reported angle stays null, printed as an unknown number, whenever either
                // deflection is missing.
                double? nullable3;
                if (!nullable1.HasValue)
                {
                    nullable3 = new double?();
                }
                else
                {
                    double? nullable4 = nullable2;
                    if (!nullable4.HasValue)
                    {
                        nullable3 = new double?();
                    }
                    else
                    {
                        double val1 = nullable1.Value;
                        double val2 = nullable4.GetValueOrDefault();
                        nullable3 = new double?(Math.Min(val1, val2));
                    }
                }
                return "its branch (the third segment) runs along the main (it leaves it by " + JunctionRules.Deg(nullable3) + " deg, under " + JunctionRules.Inv(2.0) + " deg): a tee's branch leaves the main.";
            }
            return (string)null;
        }

        /// <summary>
        /// Same shape as TeeProblem for four segments: both pairs must be straight, and then the
        /// two lines must not coincide.
        /// </summary>
        public static string CrossProblem(IReadOnlyList<double[]> awayFromNode)
        {
            if (awayFromNode == null || awayFromNode.Count != 4)
            {
                return "a cross joins exactly four segments ([main, main, branch, branch]).";
            }
            if (!JunctionRules.Straight(awayFromNode[0], awayFromNode[1]))
            {
                return "its first two segments are not one straight line through the node (they deflect " + JunctionRules.Deg(JunctionRules.Deflection(awayFromNode[0], awayFromNode[1])) + " deg): a cross is two straight lines through one point, given [main, main, branch, branch].";
            }
            if (!JunctionRules.Straight(awayFromNode[2], awayFromNode[3]))
            {
                return "its last two segments are not one straight line through the node (they deflect " + JunctionRules.Deg(JunctionRules.Deflection(awayFromNode[2], awayFromNode[3])) + " deg): a cross is two straight lines through one point, given [main, main, branch, branch].";
            }
            // Only the first branch is compared with the main, because the previous check has
            // already tied the second branch to it as one straight line.
            double? nullable1 = JunctionRules.Deflection(awayFromNode[0], awayFromNode[2]);
            double? nullable2 = JunctionRules.Deflection(awayFromNode[1], awayFromNode[2]);
            if (!nullable1.HasValue || !nullable2.HasValue || Math.Min(nullable1.Value, nullable2.Value) < 2.0)
            {
                double? nullable3;
                if (!nullable1.HasValue || !nullable2.HasValue)
                {
                    nullable3 = new double?();
                }
                else
                {
                    double val1 = nullable1.Value;
                    double val2 = nullable2.Value;
                    nullable3 = new double?(Math.Min(val1, val2));
                }
                return "its two straight lines are one line (they cross at " + JunctionRules.Deg(nullable3) + " deg): four ducts on one line are not a cross.";
            }
            return (string)null;
        }

        /// <summary>
        /// Checks, in millimetres, that the branch's near end taps the trunk between its ends and
        /// inside its section, and that the branch leaves the trunk outward.
        /// </summary>
        public static string TakeoffProblem(double[] trunkStart, double[] trunkEnd, double trunkHalfWidthMm, double trunkHalfHeightMm, double[] branchNear, double[] branchFar)
        {
            if (trunkStart == null || trunkEnd == null || branchNear == null || branchFar == null)
            {
                return "the trunk or the branch has no drawn ends.";
            }
            double[] array1 = JunctionRules.Sub(trunkEnd, trunkStart);
            double num1 = JunctionRules.Len(array1);
            if (num1 <= 0.0)
            {
                return "the trunk has no length.";
            }
            // Unit trunk axis; the dot product below gives the station of the branch's near end,
            // measured from trunkStart.
            double[] array2 = JunctionRules.Scale(array1, 1.0 / num1);
            double[] a = JunctionRules.Sub(branchNear, trunkStart);
            double num2 = JunctionRules.Dot(a, array2);
            // Node tolerance in millimetres, reused for both the end margin and the section
            // margin.
            const double num3 = 1.0;
            // The station must lie more than 1 mm inside both ends. On a 3000 mm trunk, stations
            // 0.5 and 2999.5 are refused and 1500 passes.
            if (num2 <= num3 || num2 >= num1 - num3)
            {
                return "the branch's end is at station " + JunctionRules.Inv(num2) + " mm of a " + JunctionRules.Inv(num1) + " mm trunk: a takeoff taps the trunk between its ends, and a node at a trunk end takes a tee.";
            }
            // Perpendicular offset of the near end from the trunk axis.
            double[] array3 = JunctionRules.Sub(a, JunctionRules.Scale(array2, num2));
            double num4 = JunctionRules.Len(array3);
            // The reach limit is the section's half diagonal plus the tolerance: half sizes 200
            // and 150 give sqrt(40000 + 22500) = 250, so the limit is 251 mm.
            double num5 = Math.Sqrt(trunkHalfWidthMm * trunkHalfWidthMm + trunkHalfHeightMm * trunkHalfHeightMm) + num3;
            if (num4 > num5)
            {
                return "the branch's end is " + JunctionRules.Inv(num4) + " mm off the trunk's centreline, outside its section (" + JunctionRules.Inv(num5) + " mm with the " + JunctionRules.Inv(num3) + " mm node tolerance): it does not reach the trunk.";
            }
            double[] a1 = JunctionRules.Sub(branchFar, branchNear);
            if (JunctionRules.Len(a1) <= 0.0)
            {
                return "the branch has no length.";
            }
            // The value from TerminalFacingRules.AngleDeg for the branch direction and the trunk
            // axis must lie between 2 and 178; a null value, or one under 2 or over 178, is
            // refused.
            double? nullable = TerminalFacingRules.AngleDeg(a1[0], a1[1], a1[2], array2[0], array2[1], array2[2]);
            if (!nullable.HasValue || nullable.Value < 2.0 || nullable.Value > 178.0)
            {
                return "the branch runs along the trunk (" + JunctionRules.Deg(nullable) + " deg off its axis): a takeoff leaves the trunk.";
            }
            // Outward means the branch direction has a positive component along the offset from
            // the axis. When the near end sits within 1 mm of the axis, the offset has no usable
            // direction, so this check is skipped.
            if (num4 > num3 && JunctionRules.Dot(a1, array3) < 0.0)
            {
                return "the branch points back into the trunk from its end: a takeoff leaves the trunk outward.";
            }
            return (string)null;
        }

        /// <summary>
        /// Returns null when the kind's group has at least one rule; a count of zero or less gives
        /// the problem.
        /// </summary>
        public static string RoutingProblem(string kind, string ductTypeName, int rulesInGroup)
        {
            string str = JunctionRules.GroupFor(kind);
            if (str == null)
            {
                return "kind '" + kind + "' has no routing-preference group.";
            }
            if (rulesInGroup > 0)
            {
                return (string)null;
            }
            return "duct type '" + ductTypeName + "' holds no " + str + " rule in its routing preferences, so Revit has no part for a " + kind + " here: the node stays unfitted (R75), refused in the dry run rather than at commit.";
        }

        /// <summary>
        /// Three-valued. It returns null for a blank part type, which counts as unread. It returns
        /// true when the trimmed type is in the kind's list, compared case-sensitively, and false
        /// otherwise, including for a null or unlisted kind.
        /// </summary>
        public static bool? PartFits(string kind, string partType)
        {
            if (string.IsNullOrWhiteSpace(partType))
            {
                return new bool?();
            }
            string[] strArray;
            return new bool?(JunctionRules.PartTypesByKind.TryGetValue(kind ?? "", out strArray) && ((IEnumerable<string>)strArray).Contains<string>(partType.Trim(), (IEqualityComparer<string>)StringComparer.Ordinal));
        }

        /// <summary>
        /// Only tee, takeoff and cross have part type lists, so only those kinds are checked.
        /// </summary>
        public static bool PartTypeMatters(string kind) => kind != null && JunctionRules.PartTypesByKind.ContainsKey(kind);

        /// <summary>
        /// Reports only when every part type was read and none fits the kind; an empty list, any
        /// fitting type or any unread type returns null.
        /// </summary>
        public static string PartKindProblem(string kind, string ductTypeName, IReadOnlyList<string> partTypes)
        {
            if (!JunctionRules.PartTypeMatters(kind))
            {
                return (string)null;
            }
            List<string> list = ((partTypes != null ? ((IEnumerable<string>)partTypes).ToList<string>() : (List<string>)null) ?? new List<string>());
            if (list.Count == 0)
            {
                return (string)null;
            }
            // Unread types map to true here, so they keep this check from firing;
            // PartTypeUnreadNote speaks for them instead.
            if (list.Any<string>((Func<string, bool>)(t => JunctionRules.PartFits(kind, t) ?? true)))
            {
                return (string)null;
            }
            string[] strArray;
            string str = JunctionRules.PartTypesByKind.TryGetValue(kind ?? "", out strArray) ? string.Join(", ", (IEnumerable<string>)strArray) : "none";
            return "duct type '" + ductTypeName + "' holds " + JunctionRules.GroupFor(kind) + " parts of type " + string.Join(", ", ((IEnumerable<string>)list).Distinct<string>()) + " and none that makes a " + kind + " (" + str + "), so Revit has no part for it here: the node stays unfitted (R75), refused in the dry run rather than at commit.";
        }

        /// <summary>
        /// Complements PartKindProblem. It returns null when a part fits. Otherwise it gives a note
        /// counting the unread types, or null when all were read, which is the case PartKindProblem
        /// reports.
        /// </summary>
        public static string PartTypeUnreadNote(string kind, string ductTypeName, IReadOnlyList<string> partTypes)
        {
            if (!JunctionRules.PartTypeMatters(kind))
            {
                return (string)null;
            }
            List<string> list = ((partTypes != null ? ((IEnumerable<string>)partTypes).ToList<string>() : (List<string>)null) ?? new List<string>());
            if (list.Any<string>((Func<string, bool>)(t =>
            {
                bool? nullable = JunctionRules.PartFits(kind, t);
                // Unread types map to false here, so only a confirmed fit silences the note.
                return nullable.GetValueOrDefault();
            })))
            {
                return (string)null;
            }
            int num = list.Count<string>((Func<string, bool>)(t => !JunctionRules.PartFits(kind, t).HasValue));
            if (num == 0)
            {
                return (string)null;
            }
            return "duct type '" + ductTypeName + "': the part type of " + num.ToString() + " routing part(s) could not be read, so whether it holds a part for a " + kind + " is left to the run (Ring-2 line RJ-PLUG-15).";
        }

        /// <summary>
        /// Notes a mismatch between the plan's kind and the preferred junction: a tee where exactly
        /// Tap is preferred, or a takeoff where anything else is preferred. Other kinds and a null
        /// preference give null.
        /// </summary>
        public static string PreferredJunctionNote(string kind, string preferredJunctionType)
        {
            if (preferredJunctionType == null || !(kind == "tee") && !(kind == "takeoff"))
            {
                return (string)null;
            }
            bool flag1 = kind == "takeoff";
            bool flag2 = string.Equals(preferredJunctionType, "Tap", StringComparison.Ordinal);
            if (flag1 == flag2)
            {
                return (string)null;
            }
            return "the duct type's routing preferences prefer a " + preferredJunctionType + " junction and the plan asks for a " + kind + "; which part Revit inserts is not yet shown in Revit (Ring-2 line RJ-PLUG-02).";
        }

        /// <summary>
        /// Returns the keys of terminals whose segment is linked through fittings to no equipment
        /// segment, in ascending key order. It returns an empty list when there is no equipment.
        /// </summary>
        public static List<int> TerminalsOffEquipment(IReadOnlyList<string> segmentIds, IReadOnlyList<IReadOnlyList<string>> fittings, IReadOnlyList<string> equipmentSegments, IReadOnlyList<KeyValuePair<int, string>> terminalSegments)
        {
            List<int> intList = new List<int>();
            if (equipmentSegments == null || equipmentSegments.Count == 0 || terminalSegments == null)
            {
                return intList;
            }
            // Union-find over segment ids, each starting as its own root; a repeated id only
            // resets itself to its own root.
            Dictionary<string, string> parent = new Dictionary<string, string>((IEqualityComparer<string>)StringComparer.Ordinal);
            foreach (string segmentId in segmentIds ?? (IEnumerable<string>)new List<string>())
            {
                if (segmentId != null)
                {
                    parent[segmentId] = segmentId;
                }
            }
            // Walks parent links to the root without shortening them; callers pass only known ids,
            // which the lookup needs.
            Func<string, string> find = (Func<string, string>)(x =>
            {
                while (parent[x] != x)
                {
                    x = parent[x];
                }
                return x;
            });
            Action<string, string> union = (Action<string, string>)((a, b) =>
            {
                string x = find(a);
                string y = find(b);
                if (x != y)
                    parent[x] = y;
            });
            Func<string, bool> known = (Func<string, bool>)(s => s != null && parent.ContainsKey(s));
            foreach (IReadOnlyList<string> fitting in fittings ?? (IEnumerable<IReadOnlyList<string>>)new List<IReadOnlyList<string>>())
            {
                // Ids not among segmentIds are dropped, and the rest are joined to the first; a
                // fitting with fewer than two known ids joins nothing.
                List<string> list = ((IEnumerable<string>)(fitting ?? (IEnumerable<string>)new List<string>())).Where<string>(known).ToList<string>();
                for (int index = 1; index < list.Count; ++index)
                    union(list[0], list[index]);
            }
            // Roots of every group that holds an equipment segment.
            HashSet<string> stringSet = new HashSet<string>(equipmentSegments.Where<string>(known).Select<string, string>(find), (IEqualityComparer<string>)StringComparer.Ordinal);
            foreach (KeyValuePair<int, string> keyValuePair in ((IEnumerable<KeyValuePair<int, string>>)terminalSegments).OrderBy<KeyValuePair<int, string>, int>((Func<KeyValuePair<int, string>, int>)(t => t.Key)))
            {
                // Terminals with a null or unknown segment are skipped, not reported. Example:
                // segments A, B and C, fitting [A, B], equipment [A], terminal 1 on B and terminal
                // 2 on C give [2].
                if (keyValuePair.Value != null && parent.ContainsKey(keyValuePair.Value) && !stringSet.Contains(find(keyValuePair.Value)))
                    intList.Add(keyValuePair.Key);
            }
            return intList;
        }

        /// <summary>
        /// Judges only a near-vertical neck beside a horizontal segment; a null, zero-length or
        /// tilted facing returns null.
        /// </summary>
        public static string OrphanNeckProblem(double neckZMm, double[] neckFacing, double trunkCentreZMm, double minBranchMm, bool segmentHorizontal)
        {
            if (neckFacing == null || !segmentHorizontal)
            {
                return (string)null;
            }
            double num1 = JunctionRules.Len(neckFacing);
            if (num1 <= 0.0)
            {
                return (string)null;
            }
            double num2 = neckFacing[2] / num1;
            if (Math.Abs(num2) < 0.99)
            {
                return (string)null;
            }
            // Distance along the neck's own direction to the trunk's centre height. Dividing by
            // the signed z component makes it negative when the neck points away. A neck at z 2700
            // facing down with the trunk at 3000 gives 300 / -1 = -300, refused. A neck at 3300
            // facing down gives 300, refused only if under minBranchMm.
            double num3 = (trunkCentreZMm - neckZMm) / num2;
            if (num3 <= 0.0)
            {
                return "the terminal's neck " + (num2 > 0.0 ? "points up" : "points down") + " at z " + JunctionRules.Inv(neckZMm) + " mm and the trunk centreline is at z " + JunctionRules.Inv(trunkCentreZMm) + " mm, so no takeoff branch can leave the neck toward it, and a vertical neck cannot face a horizontal duct end: the run would commit it unconnected (an orphan) and roll the build back.";
            }
            if (num3 < minBranchMm)
            {
                return "the terminal's neck is " + JunctionRules.Inv(num3) + " mm from the trunk centreline along its own direction, under the " + JunctionRules.Inv(minBranchMm) + " mm a takeoff branch duct needs, and a vertical neck cannot face a horizontal duct end: the run would commit it unconnected (an orphan) and roll the build back.";
            }
            return (string)null;
        }

        /// <summary>
        /// True when the largest size is not positive or not a number, when the segment is shorter
        /// than one largest size, or, with the other end fitted, when it is shorter than two. Size
        /// 400 and length 600 need a guard if the other end is fitted (600 &lt; 800), and none
        /// otherwise.
        /// </summary>
        public static bool NeedsTrimGuard(
          double lengthMm,
          double largestSizeMm,
          bool otherEndFitted)
        {
            return !(largestSizeMm > 0.0) || !(lengthMm >= 1.0 * largestSizeMm) || otherEndFitted && !(lengthMm >= 2.0 * largestSizeMm);
        }

        /// <summary>
        /// Compares the drawn segment with the built one. It returns null when a point is missing
        /// or the drawn segment has no length. It reports a problem when the built length is 0.01
        /// mm or less, or when it points against the drawn direction.
        /// </summary>
        public static string ReversedByTrimProblem(
          double[] drawnStartMm,
          double[] drawnEndMm,
          double[] builtStartMm,
          double[] builtEndMm)
        {
            if (drawnStartMm == null || drawnEndMm == null || builtStartMm == null || builtEndMm == null)
            {
                return (string)null;
            }
            double[] a1 = JunctionRules.Sub(drawnEndMm, drawnStartMm);
            double[] a2 = JunctionRules.Sub(builtEndMm, builtStartMm);
            double num1 = JunctionRules.Len(a1);
            double num2 = JunctionRules.Len(a2);
            if (!(num1 > 0.0))
            {
                return (string)null;
            }
            if (num2 <= 0.01)
            {
                return "the fittings at its ends leave the " + JunctionRules.Inv(num1) + " mm segment no length, so Revit would turn the duct round (failure 1643aec9) and fail the build";
            }
            // A negative cosine between the drawn and built directions means the built duct runs
            // the other way.
            if (JunctionRules.Dot(a1, a2) / (num1 * num2) < 0.0)
            {
                return "the fittings at its ends need more than the " + JunctionRules.Inv(num1) + " mm segment, so Revit turns the duct round (failure 1643aec9, 'opposite direction') and fails the build";
            }
            return (string)null;
        }

        /// <summary>
        /// The branch top's station on the trunk axis must lie within the drawn ends, with 0.01 mm
        /// slack. Its offset from the axis must stay within the half width, but only when that
        /// width is positive.
        /// </summary>
        public static string TakeoffSpanProblem(
          double[] trunkStartMm,
          double[] trunkEndMm,
          double trunkHalfWidthMm,
          double[] branchTopMm)
        {
            if (trunkStartMm == null || trunkEndMm == null || branchTopMm == null)
            {
                return (string)null;
            }
            double[] a = JunctionRules.Sub(trunkEndMm, trunkStartMm);
            double num1 = JunctionRules.Len(a);
            if (!(num1 > 0.0))
            {
                return (string)null;
            }
            double[] array = JunctionRules.Scale(a, 1.0 / num1);
            double[] a1 = JunctionRules.Sub(branchTopMm, trunkStartMm);
            double num2 = JunctionRules.Dot(a1, array);
            // Perpendicular distance of the branch top from the trunk axis; only the half width is
            // compared, since height is not an input.
            double num3 = JunctionRules.Len(JunctionRules.Sub(a1, JunctionRules.Scale(array, num2)));
            if (num2 < -0.01)
            {
                return "the takeoff branch would meet the trunk " + JunctionRules.Inv(-num2) + " mm before its drawn start, outside the duct: a tap there moves the trunk's end (an element's own value), so no takeoff is made";
            }
            if (num2 > num1 + 0.01)
            {
                return "the takeoff branch would meet the trunk " + JunctionRules.Inv(num2 - num1) + " mm past its drawn end, outside the duct: a tap there moves the trunk's end (an element's own value), so no takeoff is made";
            }
            if (trunkHalfWidthMm > 0.0 && num3 > trunkHalfWidthMm + 0.01)
            {
                return "the takeoff branch would meet the trunk's centreline height " + JunctionRules.Inv(num3) + " mm off its axis, beyond its half width " + JunctionRules.Inv(trunkHalfWidthMm) + " mm: the branch misses the duct, so no takeoff is made";
            }
            return (string)null;
        }

        /// <summary>
        /// The vector helpers read only the first three entries and return new arrays.
        /// </summary>
        private static double[] Sub(double[] a, double[] b)
        {
            return new double[3] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        private static double[] Scale(double[] a, double k)
        {
            return new double[3] { a[0] * k, a[1] * k, a[2] * k };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double Len(double[] a)
        {
            return Math.Sqrt(JunctionRules.Dot(a, a));
        }

        /// <summary>
        /// Formats with up to three decimals in the invariant culture: 1234.5678 gives 1234.568,
        /// and 2.0 gives 2.
        /// </summary>
        public static string Inv(double v)
        {
            return v.ToString("0.###", (IFormatProvider)CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null angle reads as "an unknown number of", so the message sentences still read
        /// correctly.
        /// </summary>
        private static string Deg(double? v)
        {
            return !v.HasValue ? "an unknown number of" : JunctionRules.Inv(v.Value);
        }
    }
}
