/*
 * Decides how a terminal or accessory joins a duct run end by one of its own connectors, using
 * only plain numbers and strings so the rules run without Revit. Plan narrows the connectors to
 * the free duct ones, or to the one requested, and ranks each with Tier. It then uses TurnOnto to
 * find the turn about the vertical line through the placement point that would bring each
 * connector onto the end, and the lowest tier that reaches the end decides. BaseProblem checks the
 * chosen connector's direction, and the DryRun rules read the plan and that answer to decide what
 * the dry run refuses. Invariant formats every number in the reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The decisions behind connecting a terminal or accessory to a duct run by
    /// its own connector, kept apart from the Revit calls that read the connectors
    /// and move the part:
    ///   - <see cref="Plan"/> states which of the equipment's duct connectors
    ///     joins the duct end and which turn about the placement point brings it there,
    ///   - <see cref="BaseProblem"/> says whether the connector it joins can carry
    ///     the system's base,
    ///   - the DryRun* rules turn those answers into refusals for the dry run.
    /// </summary>
    public static class EquipmentJoinRules
    {
        /// <summary>How far, in mm, a connector may be from the duct end and still meet it.</summary>
        public const double JoinToleranceMm = 1.0;

        /// <summary>A turn below this, in degrees, reports as none.</summary>
        public const double MinTurnDeg = 0.01;

        /// <summary>
        /// The rule that picked the connector, stored in the plan's Basis and quoted in the
        /// ambiguity report; BasisOf maps a tier to one of these.
        /// </summary>
        public const string BasisClassAndDirection = "classification and direction";
        public const string BasisClass = "classification";
        public const string BasisGeneric = "unclassified connector";
        public const string BasisOther = "another classification";
        public const string BasisGeometry = "geometry only";

        /// <summary>The network's classification, trimmed; null when there is none.</summary>
        public static string NetworkClassification(string systemClassification)
        {
            // Blank or whitespace-only input gives null, so Tier and the other rules treat it the
            // same as no classification.
            if (!string.IsNullOrWhiteSpace(systemClassification))
                return systemClassification.Trim();
            return null;
        }

        /// <summary>The candidate's rank against the network: its class with the expected direction, its class, unclassified or generic, another class.</summary>
        public static int Tier(string networkClassification, JoinConnector c)
        {
            // With no network classification every connector ranks 2, so Plan decides on geometry
            // alone. Otherwise a connector with the network's class scores 0 only when
            // SystemBaseRules.ExpectedDirection gives a direction and the connector's Direction
            // equals it exactly (ordinal), and 1 otherwise. A null or generic class scores 2 and
            // any other class scores 3. Lower ranks better.
            if (string.IsNullOrEmpty(networkClassification))
                return 2;
            if (string.Equals(c.Classification, networkClassification, StringComparison.Ordinal))
            {
                string expected = SystemBaseRules.ExpectedDirection(networkClassification);
                return expected != null && string.Equals(c.Direction, expected, StringComparison.Ordinal) ? 0 : 1;
            }
            if (c.Classification == null || GenericClassifications.Contains(c.Classification))
                return 2;
            return 3;
        }

        /// <summary>The tier's rule, in words, for the report and the dry run.</summary>
        private static string BasisOf(int tier, bool classified)
        {
            // Without a network classification all tiers are 2, so the basis is reported as
            // geometry rather than as an unclassified connector.
            if (!classified)
                return BasisGeometry;
            switch (tier)
            {
                case 0:
                    return BasisClassAndDirection;
                case 1:
                    return BasisClass;
                case 2:
                    return BasisGeneric;
                default:
                    return BasisOther;
            }
        }

        /// <summary>
        /// The turn in degrees about the placement point that brings the connector
        /// onto the duct end. <paramref name="gapMm"/> is how far the connector stays
        /// from the end after that turn; the turn is 0 when the connector already
        /// meets the end or either point lies on the placement point.
        /// </summary>
        public static double TurnOnto(double px, double py, double cx, double cy, double cz,
                                      double ex, double ey, double ez, out double gapMm)
        {
            double cdx = cx - px, cdy = cy - py;   // connector offset from the placement point
            double edx = ex - px, edy = ey - py;   // the duct end's, same reference
            // cr and er are the horizontal radii of the connector and the end about the vertical
            // line through the placement point; a turn about that line keeps each radius and each
            // z.
            double cr = Math.Sqrt(cdx * cdx + cdy * cdy);
            double er = Math.Sqrt(edx * edx + edy * edy);
            double zDrop = cz - ez;
            double gap = Math.Sqrt((cx - ex) * (cx - ex) + (cy - ey) * (cy - ey) + zDrop * zDrop);
            // Turning cannot help when the connector already meets the end, or when either point
            // sits on the axis: a point on the axis does not move, and an end on the axis gives no
            // bearing to turn toward.
            if (gap <= JoinToleranceMm || cr <= JoinToleranceMm || er <= JoinToleranceMm)
            {
                gapMm = gap;   // already coincident: no turn worth making
                return 0;
            }
            // After the turn the connector lies on the end's bearing, so what remains is the
            // radius difference and the height difference. Example: placement at 0,0, connector at
            // 100,0,50 and end at 0,100,50 give cr = er = 100 and a remaining gap of 0; the next
            // line gives a turn of +90 deg.
            gapMm = Math.Sqrt((cr - er) * (cr - er) + zDrop * zDrop);
            // Atan2 of the cross and dot products of the two horizontal offsets gives the signed
            // angle from connector to end, positive counterclockwise as Turn applies it.
            double deg = Math.Atan2(cdx * edy - cdy * edx, cdx * edx + cdy * edy) * 180.0 / Math.PI;
            if (Math.Abs(deg) < MinTurnDeg)
                deg = 0;
            // Atan2 can give exactly -180 for opposite offsets; reporting that as 180 keeps every
            // result above -180 and at most 180.
            if (deg <= -180)
                return 180;
            return deg;
        }

        /// <summary>The point turned <paramref name="deg"/> counterclockwise about px,py.</summary>
        public static void Turn(double px, double py, double deg, double x, double y, out double tx, out double ty)
        {
            // Rotates the offset from px,py by the angle and adds it back; z is not touched,
            // matching TurnOnto. Example: 90 deg takes 1,0 about 0,0 to 0,1, within floating-point
            // error.
            double r = deg * Math.PI / 180.0;
            double cos = Math.Cos(r), sin = Math.Sin(r);
            double rx = x - px, ry = y - py;
            tx = px + rx * cos - ry * sin;
            ty = py + rx * sin + ry * cos;
        }

        /// <summary>The connector's index, id, classification and direction, for reports.</summary>
        private static string Describe(JoinConnector c)
        {
            // A null classification or direction is written out in words, so reports never show an
            // empty field.
            return $"connector {c.Index} (id {c.Id}, {c.Classification ?? "unclassified"} {c.Direction ?? "direction unreadable"})";
        }

        /// <summary>
        /// Which of the equipment's duct connectors meets the run end, and by which
        /// turn about the placement point. Candidates are ranked by <see cref="Tier"/>;
        /// within the best tier that reaches the end, a single connector wins, or the
        /// one already on the end; otherwise the join is ambiguous.
        /// <paramref name="turnAllowed"/> says the turn may be applied.
        /// </summary>
        public static EquipmentJoinPlan Plan(string networkClassification,
                                             IReadOnlyList<JoinConnector> connectors,
                                             int? requestedIndex,
                                             double px, double py, double ex, double ey, double ez,
                                             bool turnAllowed)
        {
            // Null entries are dropped first; the indices in reports come from the connectors' own
            // Index values, not from list positions.
            List<JoinConnector> all = (connectors ?? new List<JoinConnector>()).Where(c => c != null).ToList();
            List<JoinConnector> ducts = all.Where(c => c.Domain == "DomainHvac").ToList();
            if (ducts.Count == 0)
                return new EquipmentJoinPlan { Problem = "the equipment has no duct (HVAC) connector." };

            List<JoinConnector> candidates;
            if (requestedIndex.HasValue)
            {
                // The requested index is searched among all connectors, not only duct ones, so a
                // wrong domain or a taken connector gets its own message rather than a not-found
                // one.
                JoinConnector chosen = all.FirstOrDefault(c => c.Index == requestedIndex.Value);
                if (chosen == null)
                    return new EquipmentJoinPlan { Problem = $"connector_index {requestedIndex.Value} is not one of the equipment's connectors (0..{all.Count - 1})." };
                if (chosen.Domain != "DomainHvac")
                    return new EquipmentJoinPlan { Problem = $"connector_index {requestedIndex.Value} is a {chosen.Domain} connector, not a duct (HVAC) one." };
                if (chosen.Taken)
                    return new EquipmentJoinPlan { Problem = $"connector_index {requestedIndex.Value} is already connected or taken by another connection." };
                // A requested connector is the only candidate, so classification never overrides
                // the caller's choice; its tier below only names the basis.
                candidates = new List<JoinConnector> { chosen };
            }
            else
            {
                // Without a request every free duct connector competes; taken ones are left out,
                // but they are listed in the refusal when none is free.
                candidates = ducts.Where(c => !c.Taken).ToList();
                if (candidates.Count == 0)
                    return new EquipmentJoinPlan { Problem = "every duct (HVAC) connector of the equipment is already connected or taken: " + string.Join(", ", ducts.Select(Describe)) + "." };
            }
            bool classified = !string.IsNullOrEmpty(networkClassification);

            var results = new List<(JoinConnector connector, int tier, double turn, double gap, double off)>();
            foreach (JoinConnector c in candidates)
            {
                double turn = TurnOnto(px, py, c.X, c.Y, c.Z, ex, ey, ez, out double gap);
                // off is the straight distance from the connector to the end as placed, before any
                // turn; it tells whether a connector already sits on the end.
                double off = Math.Sqrt((c.X - ex) * (c.X - ex) + (c.Y - ey) * (c.Y - ey) + (c.Z - ez) * (c.Z - ez));
                results.Add((c, Tier(networkClassification, c), turn, gap, off));
            }
            // Tiers are tried from best to worst, and the first tier with any connector that
            // reaches the end decides; worse tiers are never examined once a better one reaches,
            // even if they reach too.
            foreach (int tier in results.Select(r => r.tier).Distinct().OrderBy(t => t))
            {
                List<(JoinConnector connector, int tier, double turn, double gap, double off)> close = results
                    .Where(r => r.tier == tier && r.gap <= JoinToleranceMm)
                    .ToList();
                if (close.Count == 0)
                    continue;
                // A single reaching connector in the tier wins outright; the default tuple is only
                // a placeholder, which the tie branch below replaces or abandons by returning.
                var chosen = close.Count == 1 ? close[0]
                    : (default((JoinConnector connector, int tier, double turn, double gap, double off)));
                if (close.Count > 1)
                {
                    // A tie is broken only by a single connector already sitting on the end; none
                    // or several on the end leave the join ambiguous. Reaching then lists every
                    // connector in any tier that can reach, which DryRunRefusesAmbiguous inspects.
                    List<(JoinConnector connector, int tier, double turn, double gap, double off)> onEnd = close.Where(r => r.off <= JoinToleranceMm).ToList();
                    if (onEnd.Count == 1)
                        chosen = onEnd[0];
                    else
                        return new EquipmentJoinPlan
                        {
                            Ambiguous = true,
                            Reaching = results.Where(r => r.gap <= JoinToleranceMm).Select(r => r.connector).ToList(),
                            Problem = $"{close.Count} connectors ({BasisOf(tier, classified)}) can be brought onto the duct end, "
                                      + $"so the join is ambiguous: "
                                      + string.Join(", ", close.Select(r => $"{Describe(r.connector)} with a turn of {Invariant(r.turn)} deg"))
                                      + ". Give connector_index."
                        };
                }
                // A turn counts only when it is at least MinTurnDeg and the connector is not
                // already on the end; otherwise the plan reports no turn and the gap as placed.
                bool turned = Math.Abs(chosen.turn) >= MinTurnDeg && chosen.off > JoinToleranceMm;
                // When a turn is needed but may not be applied, the plan refuses rather than join
                // at a distance, and gives both the turn and the current distance.
                if (turned && !turnAllowed)
                    return new EquipmentJoinPlan
                    {
                        Problem = $"{Describe(chosen.connector)} meets the duct end only if the equipment is turned {Invariant(chosen.turn)} deg about its placement point, "
                                  + "and the turn is not the plugin's to make here (the plan gave the rotation, or the equipment is already joined on another connector); "
                                  + $"it is {Invariant(chosen.off)} mm from the end as placed."
                    };
                return new EquipmentJoinPlan
                {
                    Chosen = chosen.connector,
                    TurnDeg = turned ? chosen.turn : 0,
                    GapMm = turned ? chosen.gap : chosen.off,
                    Basis = BasisOf(chosen.tier, classified)
                };
            }
            // Reached when no tier has a connector within JoinToleranceMm after its turn. The
            // report gives the end's and each connector's radius and height about the placement
            // point, since a turn changes neither and both must match for a join.
            double roundEnd = Math.Sqrt((ex - px) * (ex - px) + (ey - py) * (ey - py));
            return new EquipmentJoinPlan
            {
                Problem = $"no duct (HVAC) connector of the equipment can be brought onto the duct end by a turn about its placement point: the end is {Invariant(roundEnd)} mm from the axis at z {Invariant(ez)}; "
                          + string.Join(", ", results.Select(r => $"{Describe(r.connector)} is {Invariant(Math.Sqrt((r.connector.X - px) * (r.connector.X - px) + (r.connector.Y - py) * (r.connector.Y - py)))} mm from the axis at z {Invariant(r.connector.Z)}"))
                          + ". The segment end is not at an equipment connector (a fitting or a mounting height the plan does not carry)."
            };
        }

        /// <summary>
        /// Why the connector the plan picked cannot be the system's base: its
        /// direction is not the one the network's classification expects. Null when
        /// there is no expectation, no readable direction, or the direction matches.
        /// </summary>
        public static string BaseProblem(string networkClassification, JoinConnector chosen)
        {
            // A missing expectation from SystemBaseRules.ExpectedDirection, a null connector or an
            // unread direction all give null, so this refuses only on a known mismatch.
            string expected = SystemBaseRules.ExpectedDirection(networkClassification);
            if (expected == null || chosen?.Direction == null || string.Equals(chosen.Direction, expected, StringComparison.Ordinal))
                return null;
            return $"the connector it joins ({Describe(chosen)}) cannot be the {networkClassification} system's base, "
                   + $"which needs assigned flow direction {expected}; the run would join it and then refuse the system base.";
        }

        /// <summary>
        /// The dry run predicts a base refusal whenever BaseProblem gave a reason.
        /// </summary>
        public static bool DryRunPredictsBase(string baseProblem, bool hasNested) { return baseProblem != null; }

        /// <summary>
        /// The dry run refuses an ambiguous plan when nothing nested decides it and
        /// no reaching connector could change its tier.
        /// </summary>
        public static bool DryRunRefusesAmbiguous(string networkClassification, EquipmentJoinPlan plan, bool hasNested)
        {
            // Only an ambiguous plan with no nested elements and at least two reaching connectors
            // can be refused here.
            if (plan == null || plan.Problem == null || !plan.Ambiguous || hasNested || plan.Reaching == null || plan.Reaching.Count < 2)
                return false;
            // If any reaching connector could change tier once labeled, the ranking could still
            // change, so the dry run does not refuse; it refuses only when every reaching
            // connector's tier is settled.
            return !plan.Reaching.Any(c => CouldChangeTier(networkClassification, c));
        }

        /// <summary>The dry run refuses a plan that reports a problem other than ambiguity.</summary>
        public static bool DryRunRefusesUnreached(EquipmentJoinPlan plan)
        {
            // Ambiguous plans also carry a Problem, so they are excluded here and handled by
            // DryRunRefusesAmbiguous.
            return plan != null && plan.Problem != null && !plan.Ambiguous;
        }

        /// <summary>
        /// True when labeling this connector could change its tier: it has no
        /// classification, or it carries the network's classification without a
        /// direction while the network expects one.
        /// </summary>
        public static bool CouldChangeTier(string networkClassification, JoinConnector c)
        {
            // With no network classification every connector ranks 2 whatever its labels, so none
            // could change. A generic class such as Global already counts as a label and returns
            // false.
            if (string.IsNullOrEmpty(networkClassification))
                return false;
            if (c.Classification == null)
                return true;
            return string.Equals(c.Classification, networkClassification, StringComparison.Ordinal)
                   && c.Direction == null
                   && SystemBaseRules.ExpectedDirection(networkClassification) != null;
        }

        /// <summary>The value with up to three decimals, culture-invariant.</summary>
        public static string Invariant(double v)
        {
            // Example: 1.23456 gives 1.235 and 2.0 gives 2, always with a dot as the decimal
            // separator whatever the thread culture.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Revit's generic system classifications, ranked with unclassified connectors.</summary>
        public static readonly IReadOnlyList<string> GenericClassifications
            = new[] { "UndefinedSystemType", "Global", "Fitting", "OtherAir" };
    }
}
