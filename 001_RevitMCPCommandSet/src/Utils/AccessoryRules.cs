/*
 * Pure rule functions decide whether an in-line accessory may go into a duct or pipe host. Each
 * check returns null when the case passes, or an English refusal sentence; in the pipe lane the
 * sentence ends with a stable refusal code in parentheses. Placement normalises the requested
 * mode. PlannedHostProblem, PipeHostProblem, StationProblem, EndProblem and SetBackProblem test
 * the host and the pieces left on either side, and BreakPositionsMm gives the two cut points.
 * CopyPlan lists values for each piece, and CompareConnectorSize yields size rows.
 * AllowedWithMiddle and UnexpectedDeletions bound what deleting the middle piece may remove. The
 * methods take measured millimetres, names and ids as arguments, never elements.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>One value to copy onto one half of a split host.</summary>
    public sealed class CopyItem
    {
        /// <summary>
        /// Built by CopyPlan. Half runs from 0 to halves minus 1. When IsMark is true, Parameter is
        /// null and Name is "ALL_MODEL_MARK"; otherwise Parameter is set and Name is its Name.
        /// </summary>
        public CopyItem(int half, bool isMark, GardetecParameter parameter, string name, string value)
        {
            Half = half;
            IsMark = isMark;
            Parameter = parameter;
            Name = name;
            Value = value;
        }

        public int Half { get; }
        public bool IsMark { get; }
        public GardetecParameter Parameter { get; }
        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>A connector's shape and its measured sizes in millimetres.</summary>
    public sealed class ConnectorSize
    {
        /// <summary>
        /// CompareConnectorSize matches Shape ordinally, so spelling and case must agree. "round"
        /// reads only DiameterMm, while "rect" and "oval" read WidthMm and HeightMm; a null size
        /// fails its row.
        /// </summary>
        public ConnectorSize(string shape, double? widthMm, double? heightMm, double? diameterMm)
        {
            Shape = shape;
            WidthMm = widthMm;
            HeightMm = heightMm;
            DiameterMm = diameterMm;
        }

        public string Shape { get; }
        public double? WidthMm { get; }
        public double? HeightMm { get; }
        public double? DiameterMm { get; }
    }

    /// <summary>One compared dimension of a host and an accessory connector.</summary>
    public sealed class SizeCompare
    {
        /// <summary>
        /// With IsLength true, the two values are nullable millimetre sizes. With IsLength false,
        /// they hold shape text or the words "readable" and "unreadable".
        /// </summary>
        public SizeCompare(string field, object hostValue, object accessoryValue, bool match, bool isLength)
        {
            Field = field;
            HostValue = hostValue;
            AccessoryValue = accessoryValue;
            Match = match;
            IsLength = isLength;
        }

        public string Field { get; }
        public object HostValue { get; }
        public object AccessoryValue { get; }
        public bool Match { get; }
        public bool IsLength { get; }
    }

    /// <summary>
    /// Pure accessory-insertion invariants shared by validate and apply.
    /// </summary>
    public static class AccessoryRules
    {
        /// <summary>A host keeps at least this much length at each end of its run.</summary>
        public const double MinPieceMm = 10.0;

        /// <summary>
        /// Placement compares these ordinally after trimming, so they are exact, case-sensitive
        /// spellings.
        /// </summary>
        public const string PlacementStation = "station";
        public const string PlacementAtConnector = "at_connector";

        // Stable refusal codes for the pipe domain.
        public const string PipeRefusalPartType = "accessory_part_type_refused";
        /// <summary>
        /// These codes are appended in parentheses to refusal sentences, so a caller can match the
        /// code rather than the wording.
        /// </summary>
        public const string PipeRefusalPartTypeUnread = "accessory_part_type_unread";
        public const string PipeRefusalVertical = "host_vertical";
        public const string PipeRefusalWorkPlaneOnSlope = "accessory_work_plane_on_slope";
        public const string PipeRefusalNotOnAxis = "accessory_not_on_axis";

        /// <summary>
        /// BUILD refusal: the accessory's pipe connectors are not level along
        /// the run while the host's centreline is.
        /// </summary>
        public const string PipeRefusalTilt = "accessory_tilt_refused";

        /// <summary>
        /// BUILD refusal: a named size param does not exist, is read-only,
        /// or refused the value.
        /// </summary>
        public const string PipeRefusalSize = "accessory_size_not_settable";

        public const string PartTypeUnreadBeforePlacement = "unread before placement";

        /// <summary>
        /// Appended by PipeEndMoveProblem to each of its three refusal sentences.
        /// </summary>
        public const string PipeRefusalEndMove = "pipe_end_move_refused";

        /// <summary>
        /// Floor for PipeBreakRestoreLimitMm: a fitting span of 0.2 mm still allows a 0.5 mm move.
        /// </summary>
        public const double PipeEndMatchMm = 0.5;

        /// <summary>
        /// AllowedWithMiddle compares each dependent's category text to one of these, ordinally,
        /// depending on the domain.
        /// </summary>
        public const string PipeCenterLineBic = "OST_PipeCurvesCenterLine";
        public const string DuctCenterLineBic = "OST_DuctCurvesCenterLine";

        /// <summary>
        /// The part-type allow-list for the pipe lane: every in-line part type.
        /// </summary>
        public static readonly IReadOnlyList<string> PipeInlinePartTypes = new[]
        {
            "ValveBreaksInto", "ValveNormal", "BreaksInto", "Normal",
        };

        /// <summary>
        /// Part types catalogued as pipe accessories but refused here, with the
        /// structured reason.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> PipeRefusedPartTypes =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                {
                    "AttachesTo",
                    "an AttachesTo accessory attaches to the outside of a pipe; it does not break into it"
                },
                {
                    "EndCap",
                    "an end cap closes a pipe end; it cannot sit mid-run between two pieces"
                },
            };

        /// <summary>
        /// Pipe-domain tilt required when the host is sloped: the host's ends
        /// differ in z by more than 0.01 mm.
        /// </summary>
        public static bool PipeTiltRequired(double startZMm, double endZMm)
        {
            // Example: ends at 100.00 and 100.02 mm differ by 0.02, so the result is true; a
            // difference of exactly 0.01 gives false. A NaN z also gives false, because the
            // comparison fails.
            return Math.Abs(endZMm - startZMm) > 0.01;
        }

        /// <summary>
        /// Pipe-domain station check: the duct station rule, worded for a host pipe.
        /// </summary>
        public static string PipeStationProblem(double hostLengthMm, double stationMm, double accessoryLengthMm)
        {
            // Only StationProblem's first sentence says "host duct"; the others say just "host",
            // so only the no-usable-length refusal changes wording.
            var duct = StationProblem(hostLengthMm, stationMm, accessoryLengthMm);
            return duct == null ? null : duct.Replace("host duct", "host pipe");
        }

        /// <summary>
        /// Pipe-domain host check: horizontal run > 0.01 mm, station strictly
        /// inside the host's own two ends.
        /// </summary>
        public static string PipeHostProblem(double horizontalRunMm, double lengthMm, double stationMm, string hostName)
        {
            // The negated form !(> 0.01) refuses a zero, negative or NaN run as vertical. This
            // check runs before the station is looked at.
            if (double.IsNaN(horizontalRunMm) || !(horizontalRunMm > 0.01))
                return $"Host pipe {hostName} is vertical (no horizontal run); this tool inserts accessories in horizontal or sloped pipes only ({PipeRefusalVertical}).";

            // Both bounds are strict. For a 3000 mm pipe, 0 and 3000 are refused while 0.5 and
            // 2999.5 pass. A NaN length fails every station.
            if (double.IsNaN(stationMm) || double.IsInfinity(stationMm) || !(stationMm > 0) || !(stationMm < lengthMm))
                return $"stationMm {Fmt(stationMm)} is not inside the host: it is {Fmt(lengthMm)} mm long along its centreline (0 < station < length).";

            return null;
        }

        /// <summary>A pipe end further than 0.01 mm from where it must be needs moving.</summary>
        public static bool PipeEndNeedsMove(double gapMm)
        {
            // Negated so that a NaN gap counts as needing a move. A gap of exactly 0.01 mm does
            // not need one.
            return !(gapMm <= 0.01);
        }

        /// <summary>
        /// Refuses a pipe end move that cannot be measured or is farther than the limit.
        /// </summary>
        public static string PipeEndMoveProblem(double gapMm, double limitMm, string what)
        {
            // A negative gap is treated as unmeasured, the same as NaN or infinity.
            if (double.IsNaN(gapMm) || double.IsInfinity(gapMm) || gapMm < 0)
                return $"{what}: how far the pipe end is from where it must be could not be measured ({Fmt(gapMm)} mm) ({PipeRefusalEndMove}).";
            if (double.IsNaN(limitMm) || double.IsInfinity(limitMm) || limitMm < 0)
                return $"{what}: the farthest the pipe end may be moved could not be measured ({Fmt(limitMm)} mm) ({PipeRefusalEndMove}).";
            // A 0.01 mm slack over the limit: with a 5 mm limit, a gap of 5.005 passes and 5.02 is
            // refused.
            if (gapMm > limitMm + 0.01)
                return $"{what}: the pipe end is {Fmt(gapMm)} mm from where it must be, more than the {Fmt(limitMm)} mm this tool may move it ({PipeRefusalEndMove}).";
            return null;
        }

        /// <summary>The move limit at a restored break: the fitting's span, at least <see cref="PipeEndMatchMm"/>.</summary>
        public static double PipeBreakRestoreLimitMm(double fittingSpanMm)
        {
            // A NaN or negative span is returned unchanged. Given to PipeEndMoveProblem as
            // limitMm, it is refused there as unmeasured.
            if (double.IsNaN(fittingSpanMm) || fittingSpanMm < 0)
                return fittingSpanMm;
            // Example: a span of 12 stays 12, while a span of 0.2 becomes 0.5.
            return Math.Max(fittingSpanMm, PipeEndMatchMm);
        }

        /// <summary>
        /// Station floor: the host keeps at least <see cref="MinPieceMm"/> either
        /// side of the accessory's span.
        /// </summary>
        public static string StationProblem(double hostLengthMm, double stationMm, double accessoryLengthMm)
        {
            // The negated test also refuses a zero or negative host length.
            if (double.IsNaN(hostLengthMm) || double.IsInfinity(hostLengthMm) || !(hostLengthMm > 0))
                return $"the host duct has no usable length ({Fmt(hostLengthMm)} mm).";
            if (double.IsNaN(stationMm) || double.IsInfinity(stationMm))
                return "stationMm is not a finite number.";
            if (double.IsNaN(accessoryLengthMm) || double.IsInfinity(accessoryLengthMm) || !(accessoryLengthMm > 0))
                return $"the accessory's two connectors are {Fmt(accessoryLengthMm)} mm apart: it is not an in-line accessory this tool can insert.";

            // The accessory's span is centred on the station, as in BreakPositionsMm. Example:
            // host 1000, station 500, accessory 300 gives left 350 and right 650, leaving 350 mm
            // on each side, so it passes.
            var left = stationMm - accessoryLengthMm / 2.0;
            var right = stationMm + accessoryLengthMm / 2.0;
            // The comparison is strict, so exactly 10 mm left is allowed. Station 150 with a 300
            // mm accessory leaves 0 mm and is refused.
            if (left < MinPieceMm)
                return $"the accessory ({Fmt(accessoryLengthMm)} mm long) centred at {Fmt(stationMm)} mm would leave {Fmt(left)} mm of host before it; at least {Fmt(MinPieceMm)} mm must remain.";
            if (hostLengthMm - right < MinPieceMm)
                return $"the accessory ({Fmt(accessoryLengthMm)} mm long) centred at {Fmt(stationMm)} mm would leave {Fmt(hostLengthMm - right)} mm of host after it (host length {Fmt(hostLengthMm)} mm); at least {Fmt(MinPieceMm)} mm must remain.";
            return null;
        }

        /// <summary>
        /// The planning questions a placement asks the host: where the accessory
        /// must stand, and that the host runs horizontally.
        /// </summary>
        public static string PlannedHostProblem(string placement, double? stationMm, IReadOnlyList<double> atXyMm,
            double[] hostFromMm, double[] hostToMm, string hostName)
        {
            // The length is the full 3D distance between the ends. It is used only as the
            // station's upper bound.
            var dx = hostToMm[0] - hostFromMm[0];
            var dy = hostToMm[1] - hostFromMm[1];
            var dz = hostToMm[2] - hostFromMm[2];
            var length = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // In this mode the accessory is centred on a plan point rather than a distance.
            // stationMm must then be absent.
            if (placement == PlacementAtConnector)
            {
                // Requires exactly two finite values. Any other count, or a NaN or infinite entry,
                // is refused.
                if (atXyMm == null || atXyMm.Count != 2 || atXyMm.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                    return $"placement \"{PlacementAtConnector}\" needs atXyMm: [x, y] in millimetres, the node the accessory is centred on.";
                if (stationMm.HasValue)
                    return $"placement \"{PlacementAtConnector}\" takes no stationMm (the accessory is centred on atXyMm); send one or the other.";

                var inPlan = Math.Sqrt(dx * dx + dy * dy);
                // A plan length of zero means both ends share x and y, and the unit direction
                // below would divide by zero.
                if (inPlan <= 0)
                    return $"Host duct {hostName} is vertical in plan, so no node lies on its axis.";
                // This mode refuses sloped hosts through SlopeProblem, using the same 0.01 mm z
                // rule as the station branch.
                var slopeProblem0 = SlopeProblem(hostFromMm, hostToMm, $"Host duct {hostName}");
                if (slopeProblem0 != null)
                    return slopeProblem0;
                // Perpendicular distance in plan from the node to the host's infinite axis.
                var ux = dx / inPlan;
                var uy = dy / inPlan;
                var rx = atXyMm[0] - hostFromMm[0];
                var ry = atXyMm[1] - hostFromMm[1];
                // The 2D cross product of the offset with the unit axis gives the perpendicular
                // distance. Example: axis from (0,0) to (1000,0) and node (500, 0.8) give |500·0 −
                // 0.8·1| = 0.8, which is within 1 mm. A node beyond either end can still pass,
                // because the axis is infinite.
                var offsetMm = Math.Abs(rx * uy - ry * ux);
                if (offsetMm > 1.0)
                    return $"atXyMm is {Fmt(offsetMm)} mm off the host duct's axis (more than {Fmt(1)} mm): the accessory would not be in line with it.";
                return null;
            }

            // Station mode: first the station is required, then the host must be horizontal, then
            // the station must lie in range.
            if (!stationMm.HasValue || double.IsNaN(stationMm.Value) || double.IsInfinity(stationMm.Value))
                return "stationMm is required: the distance in millimetres from the host's start to the accessory's centre.";
            if (Math.Abs(dz) > 0.01)
                return $"Host duct {hostName} is not horizontal (its ends differ in z); this tool inserts accessories in horizontal ducts only.";
            // Strict on both sides, as in PipeHostProblem. Since dz is at most 0.01 mm here, the
            // 3D length equals the plan length for practical purposes.
            if (!(stationMm.Value > 0) || !(stationMm.Value < length))
                return $"stationMm {Fmt(stationMm.Value)} is not inside the host: it is {Fmt(length)} mm long (0 < station < length).";
            return null;
        }

        /// <summary>
        /// Horizontal-spine rule: every run whose ends agree in z within 0.01 mm passes.
        /// </summary>
        public static string SlopeProblem(double[] fromMm, double[] toMm, string what)
        {
            // Null or short coordinate arrays return null, so this rule raises no refusal for
            // them.
            if (fromMm == null || toMm == null || fromMm.Length < 3 || toMm.Length < 3)
                return null;
            // Passes when the z difference is not above 0.01 mm, which also covers a NaN z.
            return !(Math.Abs(toMm[2] - fromMm[2]) > 0.01)
                ? null
                : $"{what} is not horizontal (its ends differ in z); this tool places accessories on horizontal ducts only.";
        }

        /// <summary>Placement vocabulary; absent defaults to station (backward compatible).</summary>
        public static string Placement(string requested)
        {
            // Null, empty or blank input means station placement.
            if (string.IsNullOrWhiteSpace(requested))
                return PlacementStation;
            var p = requested.Trim();
            // Surrounding spaces are accepted, but case is not: " at_connector " passes while
            // "AT_CONNECTOR" throws.
            if (p == PlacementStation || p == PlacementAtConnector)
                return p;
            throw new ArgumentException($"placement '{requested}' is not \"{PlacementStation}\" or \"{PlacementAtConnector}\".");
        }

        /// <summary>Checks one duct end set back to the accessory connector on its side.</summary>
        public static string EndProblem(string which, double ductLengthMm, double alongMm, double offAxisMm)
        {
            // Checks run in a fixed order: unreadable position, then off-axis, then too short. An
            // offset of exactly 1.0 mm passes.
            if (double.IsNaN(alongMm) || double.IsInfinity(alongMm) || double.IsNaN(offAxisMm) || double.IsInfinity(offAxisMm))
                return $"{which}: the accessory connector's position along the duct could not be read.";
            if (offAxisMm > 1.0)
                return $"{which}: the accessory's connector is {Fmt(offAxisMm)} mm off the duct's axis (more than {Fmt(1)} mm), so the accessory is not in line with it.";
            // alongMm is the piece's length after the set-back; ductLengthMm appears only in the
            // message.
            if (alongMm < MinPieceMm)
                return $"{which}: set back to the accessory's connector the duct ({Fmt(ductLengthMm)} mm) would be {Fmt(alongMm)} mm long; at least {Fmt(MinPieceMm)} mm must remain.";
            return null;
        }

        /// <summary>
        /// A duct end may be set back only when it lies no farther from the node
        /// than the accessory connector on its side (plus 1 mm).
        /// </summary>
        public static string SetBackProblem(string which, double nearEndToNodeMm, double connectorToNodeMm)
        {
            if (double.IsNaN(nearEndToNodeMm) || double.IsInfinity(nearEndToNodeMm) || double.IsNaN(connectorToNodeMm) || double.IsInfinity(connectorToNodeMm))
                return $"{which}: the duct end's distance from the node could not be read.";
            // Example: a connector 150 mm from the node gives a reach of 151. An end at 151
            // passes; an end at 152 is refused, reporting a 2 mm change. The connector distance's
            // sign is ignored.
            var reachMm = Math.Abs(connectorToNodeMm) + 1.0;
            if (nearEndToNodeMm > reachMm)
                return $"{which}: its open end is {Fmt(nearEndToNodeMm)} mm from the node, farther than the accessory connector on its side ({Fmt(Math.Abs(connectorToNodeMm))} mm, plus {Fmt(1)} mm): setting it back would change the duct's drawn length by {Fmt(nearEndToNodeMm - Math.Abs(connectorToNodeMm))} mm, which the accessory does not explain. The end must lie at the node, inside the accessory or on its connector.";
            return null;
        }

        /// <summary>The accessory connector nearer the host's start: 0 unless connector 1 lies before it.</summary>
        public static int HostSideConnector(double along0Mm, double along1Mm)
        {
            // On a tie, connector 0 is chosen.
            return along0Mm <= along1Mm ? 0 : 1;
        }

        /// <summary>
        /// Normalises a "Family : Type" name to "Family: Type"; any other name is only trimmed.
        /// </summary>
        public static string FamilyTypeKey(string name)
        {
            if (name == null)
                return null;
            var trimmed = name.Trim();
            // Example: "Duct :  Standard" becomes "Duct: Standard". A name with a second " : ",
            // such as "A : B : C", or with none, is returned only trimmed.
            var separator = trimmed.IndexOf(" : ", StringComparison.Ordinal);
            if (separator <= 0 || trimmed.IndexOf(" : ", separator + 3, StringComparison.Ordinal) >= 0)
                return trimmed;
            return trimmed.Substring(0, separator).TrimEnd() + ": " + trimmed.Substring(separator + 3).TrimStart();
        }

        /// <summary>Where the host breaks: either end of the accessory's span around the station.</summary>
        public static double[] BreakPositionsMm(double stationMm, double accessoryLengthMm)
        {
            // The same two bounds StationProblem tests: station 500 with a 300 mm accessory gives
            // [350, 650].
            return new[] { stationMm - accessoryLengthMm / 2.0, stationMm + accessoryLengthMm / 2.0 };
        }

        /// <summary>Signed plan rotation from v to d; NaN when either is degenerate.</summary>
        public static double RotationRad(double vx, double vy, double dx, double dy)
        {
            // A vector shorter than 1e-9 has no usable plan direction.
            if (Math.Sqrt(vx * vx + vy * vy) < 1e-9 || Math.Sqrt(dx * dx + dy * dy) < 1e-9)
                return double.NaN;
            // atan2 of the cross product and dot product gives an angle in (−π, π], positive
            // counter-clockwise from v to d. Example: v = (1,0) and d = (0,1) give π/2.
            return Math.Atan2(vx * dy - vy * dx, vx * dx + vy * dy);
        }

        /// <summary>
        /// The values copied onto each half of a split host: its mark, then every
        /// non-blank Gardetec value it carries.
        /// </summary>
        public static IReadOnlyList<CopyItem> CopyPlan(string hostMark, IReadOnlyDictionary<string, string> hostGardetecValues, int halves)
        {
            var items = new List<CopyItem>();
            // Each half gets its mark first, then parameters in GardetecParameterGuids.All order.
            // With halves at 0 or below the list is empty, and with a null dictionary only marks
            // are listed.
            for (var half = 0; half < halves; half++)
            {
                if (!string.IsNullOrWhiteSpace(hostMark))
                    items.Add(new CopyItem(half, true, null, "ALL_MODEL_MARK", hostMark));
                foreach (GardetecParameter parameter in GardetecParameterGuids.All)
                {
                    // Lookup is by parameter.Name using the dictionary's own comparer. Blank
                    // values are skipped, not copied as empty.
                    if (hostGardetecValues != null && hostGardetecValues.TryGetValue(parameter.Name, out var value) && !string.IsNullOrWhiteSpace(value))
                        items.Add(new CopyItem(half, false, parameter, parameter.Name, value));
                }
            }
            return items;
        }

        /// <summary>
        /// Size comparator: round connectors compare diameter, rect and oval compare
        /// width and height; a shape mismatch or unreadable size is one failed row.
        /// </summary>
        public static IReadOnlyList<SizeCompare> CompareConnectorSize(ConnectorSize host, ConnectorSize accessory)
        {
            var rows = new List<SizeCompare>();
            // A single failed row whose two values say which side could not be read.
            if (host == null || accessory == null)
            {
                rows.Add(new SizeCompare("size", host == null ? "unreadable" : "readable",
                    accessory == null ? "unreadable" : "readable", false, false));
                return rows;
            }
            // The comparison is ordinal, so "Round" against "round" is a shape mismatch, and no
            // sizes are compared.
            if (!string.Equals(host.Shape, accessory.Shape, StringComparison.Ordinal))
            {
                rows.Add(new SizeCompare("shape", host.Shape, accessory.Shape, false, false));
                return rows;
            }
            switch (host.Shape)
            {
                case "round":
                    rows.Add(Dimension("diameter", host.DiameterMm, accessory.DiameterMm));
                    break;
                case "rect":
                case "oval":
                    rows.Add(Dimension("width", host.WidthMm, accessory.WidthMm));
                    rows.Add(Dimension("height", host.HeightMm, accessory.HeightMm));
                    break;
                // Equal but unrecognised shapes, including both null, give one failed shape row.
                default:
                    rows.Add(new SizeCompare("shape", host.Shape, accessory.Shape, false, false));
                    break;
            }
            return rows;
        }

        /// <summary>Whether a pipe accessory's part type may break into a pipe mid-run.</summary>
        public static string PipePartTypeProblem(string partTypeName)
        {
            // Checks run in a fixed order: a blank type is unread, then the allow-list passes,
            // then listed refusals give their reason, and any other name gets the generic refusal.
            if (string.IsNullOrWhiteSpace(partTypeName))
                return $"the accessory's part type could not be read from its family or from the placed instance, so whether it breaks into a pipe is unknown ({PipeRefusalPartTypeUnread}).";
            // Ordinal, so "valveNormal" is not allowed.
            if (PipeInlinePartTypes.Contains(partTypeName, StringComparer.Ordinal))
                return null;
            if (PipeRefusedPartTypes.TryGetValue(partTypeName, out var reason))
                return $"part type {partTypeName} is refused mid-run: {reason} ({PipeRefusalPartType}).";
            return $"part type {partTypeName} is not an in-line part type in this round (allowed: {string.Join(", ", PipeInlinePartTypes)}) ({PipeRefusalPartType}).";
        }

        /// <summary>
        /// Tilt between the host run d and the accessory run v, shortest signed;
        /// NaN when either is degenerate.
        /// </summary>
        public static double TiltRad(double vx, double vy, double vz, double dx, double dy, double dz)
        {
            // run is the host's plan length, and v is projected onto the host's plan direction.
            // The result is the host's pitch minus the accessory's pitch. A vertical host gives
            // NaN.
            var run = Math.Sqrt(dx * dx + dy * dy);
            if (run < 1e-9 || Math.Sqrt(vx * vx + vy * vy + vz * vz) < 1e-9)
                return double.NaN;
            var ux = dx / run;
            var uy = dy / run;
            var vr = vx * ux + vy * uy;
            // Example: host d = (1000, 0, 10) has a pitch of about 0.01 rad, and a level v = (1,
            // 0, 0) has 0, giving a tilt of about 0.01. A level v = (−1, 0, 0) has a pitch of π,
            // so the raw value −π wraps to π.
            var rotation = Math.Atan2(dz, run) - Math.Atan2(vz, vr);
            while (rotation > Math.PI) rotation -= 2.0 * Math.PI;
            while (rotation <= -Math.PI) rotation += 2.0 * Math.PI;
            return rotation;
        }

        /// <summary>
        /// Slope along a direction: dz over the horizontal run, lower-on-the-direction
        /// end first. NaN for an unread or vertical pair.
        /// </summary>
        public static double SlopeAlongMmPerM(double[] aMm, double[] bMm, double dirX, double dirY, double dirZ)
        {
            if (aMm == null || bMm == null || aMm.Length < 3 || bMm.Length < 3)
                return double.NaN;
            // lo is the end with the smaller projection on the direction. On a tie, a is taken as
            // lo.
            var forward = aMm[0] * dirX + aMm[1] * dirY + aMm[2] * dirZ
                          <= bMm[0] * dirX + bMm[1] * dirY + bMm[2] * dirZ;
            var lo = forward ? aMm : bMm;
            var hi = forward ? bMm : aMm;
            var hx = hi[0] - lo[0];
            var hy = hi[1] - lo[1];
            // Only the plan distance counts as run, so a pair sharing x and y returns NaN.
            var run = Math.Sqrt(hx * hx + hy * hy);
            return run > 0 ? WriteFidelity.SlopeMmPerM(lo[2], hi[2], run) : double.NaN;
        }

        /// <summary>
        /// The element ids a middle piece's deletion may take with it: the middle,
        /// pipe insulation, and its own centre-line dependents.
        /// </summary>
        public static ISet<string> AllowedWithMiddle(string middleId, IEnumerable<string> insulationIds,
            IEnumerable<KeyValuePair<string, string>> middleDependents, string domain)
        {
            if (string.IsNullOrWhiteSpace(middleId))
                throw new ArgumentException("middleId is required.");
            // The domain must match exactly; "Pipe" or null throws.
            string centerLineBic;
            if (domain == "pipe")
                centerLineBic = PipeCenterLineBic;
            else if (domain == "duct")
                centerLineBic = DuctCenterLineBic;
            else
                throw new ArgumentException($"domain must be \"pipe\" or \"duct\" (got '{domain}').");

            var allowed = new HashSet<string>(StringComparer.Ordinal) { middleId };
            // Insulation ids count only for pipe; for duct they are ignored. Blank ids are
            // skipped.
            if (domain == "pipe" && insulationIds != null)
            {
                foreach (var id in insulationIds)
                    if (!string.IsNullOrWhiteSpace(id))
                        allowed.Add(id);
            }
            if (middleDependents != null)
            {
                // Key is a dependent's id and Value is its category text. Only centre-line
                // dependents of the chosen domain are added, and the middle itself is already
                // present.
                foreach (var dependent in middleDependents)
                    if (dependent.Key != middleId && string.Equals(dependent.Value, centerLineBic, StringComparison.Ordinal))
                        allowed.Add(dependent.Key);
            }
            return allowed;
        }

        /// <summary>Deleted ids that the allowed set does not cover.</summary>
        public static IReadOnlyList<string> UnexpectedDeletions(IEnumerable<string> deleted, ISet<string> allowed)
        {
            // A null deleted list gives an empty result, and a null allowed set reports every
            // deleted id. Input order is kept.
            return (deleted ?? Enumerable.Empty<string>())
                .Where(id => allowed == null || !allowed.Contains(id))
                .ToList();
        }

        private static SizeCompare Dimension(string field, double? hostMm, double? accessoryMm)
        {
            // Both sizes must be present. The match is whatever WriteFidelity.Compare reports for
            // a Length pair, and the raw nullable values are kept in the row.
            var match = hostMm.HasValue && accessoryMm.HasValue
                        && WriteFidelity.Compare(FidelityQuantity.Length, hostMm.Value, accessoryMm.Value, null)
                        == CompareOutcome.Match;
            return new SizeCompare(field, hostMm, accessoryMm, match, true);
        }

        /// <summary>
        /// Up to four decimals, with the invariant culture: 12.34567 prints as "12.3457" and 10 as
        /// "10".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }
}
