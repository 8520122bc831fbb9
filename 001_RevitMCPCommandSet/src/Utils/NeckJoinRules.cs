/*
 * Decides whether a duct terminal's neck counts as joined to the requested duct, working from
 * plain records of what the neck reports joined to it. Decide accepts a direct join at once.
 * Otherwise it drops logical joins and demands a single physical duct fitting of an accepted kind,
 * not made by the running call, joined to the requested duct and to nothing else. Each refusal
 * names its reason and lists, through Describe, everything the neck reported. PredictsTransition
 * separately estimates whether the neck and duct shapes or sizes differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One of a duct terminal neck's reported connections, carried as
    /// data so the rule is testable off-Revit.
    /// </summary>
    public sealed class NeckJoin
    {
        /// <summary>The reporting element's id.</summary>
        public string OwnerId { get; set; }

        /// <summary>Its category, e.g. "OST_DuctFitting".</summary>
        public string Category { get; set; }

        /// <summary>A logical, not physical, join.</summary>
        public bool Logical { get; set; }

        /// <summary>The fitting's kind, e.g. "transition" or "elbow".</summary>
        public string FittingKind { get; set; }

        /// <summary>The type name.</summary>
        public string TypeName { get; set; }

        /// <summary>The element was made by a step of the running call, not inserted by Revit.</summary>
        public bool MadeByCall { get; set; }

        /// <summary>Whether the fitting is joined to the requested duct.</summary>
        public bool JoinsRequestedDuct { get; set; }

        /// <summary>The fitting's other joins.</summary>
        public int OtherJoins { get; set; }
    }

    /// <summary>
    /// The outcome of Decide: Joined with the fitting's id, kind and type name when a fitting
    /// carries the join, Joined with those left null for a direct join, or a Problem when not
    /// joined.
    /// </summary>
    public sealed class NeckVerdict
    {
        public bool Joined { get; set; }
        public string ViaFittingId { get; set; }
        public string ViaKind { get; set; }
        public string ViaTypeName { get; set; }
        /// <summary>Names the actual problem (the neck's own joins, or the
        /// one thing on it that is not a transition joined to the duct).</summary>
        public string Problem { get; set; }
    }

    /// <summary>
    /// Pure rule for a terminal's neck: unless it joins the duct directly, exactly
    /// one physical join must be on it, a transition or elbow fitting Revit
    /// inserted, joined to the requested duct and to nothing else.
    /// </summary>
    public static class NeckJoinRules
    {
        /// <summary>The fitting kinds accepted on the neck.</summary>
        public static readonly IReadOnlyList<string> AcceptedKinds
            = new[] { "transition", "elbow" };

        public const string AutoInsertedRule = "revit:auto-inserted-on-connect";
        public const string AutoInsertedProvenance = "REVIT_COMPUTED";

        /// <summary>The category an element on the neck must have.</summary>
        public const string FittingCategory = "OST_DuctFitting";

        /// <summary>
        /// The checks run in a fixed order and the first failure returns, so a neck with two
        /// physical joins is refused for the count even when neither is a fitting.
        /// </summary>
        public static NeckVerdict Decide(
            bool directToDuct,
            IReadOnlyList<NeckJoin> neckJoins,
            string segmentId,
            string ductId)
        {
            if (directToDuct)
                return new NeckVerdict { Joined = true };

            // Null records and logical joins are ignored by the rule, but seen is built from the
            // full list, so the report still shows the logical joins.
            List<NeckJoin> joins = (neckJoins ?? new List<NeckJoin>()).Where(j => j != null && !j.Logical).ToList();
            string seen = Describe(neckJoins);
            // Not wraps each reason with the segment, the duct and everything seen, so every
            // refusal reads the same way.
            string Not(string why) => $"its neck is not joined to segment '{segmentId}''s duct {ductId} (it is joined to {seen}): {why}";

            if (joins.Count == 0)
                return new NeckVerdict { Problem = Not("nothing physical joins it") };
            if (joins.Count > 1)
                return new NeckVerdict { Problem = Not($"{joins.Count} elements join it physically; "
                                                       + "R108 accepts exactly one fitting Revit inserted") };

            NeckJoin neck = joins[0];
            if (!string.Equals(neck.Category, FittingCategory, StringComparison.Ordinal))
                return new NeckVerdict { Problem = Not("the one element on it is not a duct fitting") };
            if (neck.MadeByCall)
                return new NeckVerdict { Problem = Not("the fitting on it was made by a step of this call, not inserted by Revit on connect") };
            // A null kind becomes an empty string, which is never accepted; matching is exact and
            // case-sensitive.
            if (!AcceptedKinds.Contains(neck.FittingKind ?? ""))
                return new NeckVerdict
                {
                    Problem = Not($"the fitting on it is a {neck.FittingKind ?? "fitting of unknown kind"}; "
                                   + "R108 accepts a transition or an elbow Revit inserted")
                };
            if (!neck.JoinsRequestedDuct)
                return new NeckVerdict { Problem = Not($"the fitting on it ({neck.OwnerId}) is not joined to that duct") };
            // Any other join on the fitting refuses the neck, even when the fitting is joined to
            // the requested duct.
            if (neck.OtherJoins > 0)
                return new NeckVerdict { Problem = Not($"the fitting on it ({neck.OwnerId}) also joins {neck.OtherJoins} other element(s)") };

            return new NeckVerdict { Joined = true, ViaFittingId = neck.OwnerId, ViaKind = neck.FittingKind, ViaTypeName = neck.TypeName };
        }

        /// <summary>The neck's reported joins, in words, for the report.</summary>
        public static string Describe(IReadOnlyList<NeckJoin> joins)
        {
            // Logical joins are listed and marked; only a physical duct fitting also gets its duct
            // and other-join details.
            List<NeckJoin> reported = (joins ?? new List<NeckJoin>()).Where(j => j != null).ToList();
            if (reported.Count == 0)
                return "nothing it reports";
            return string.Join("; ", reported.Select(j =>
                $"element {j.OwnerId} ({j.Category ?? "no category"}"
                + (j.TypeName == null ? "" : ", " + j.TypeName)
                + (j.Logical ? ", logical" : "")
                + (j.Category == FittingCategory && !j.Logical
                    ? ", " + (j.JoinsRequestedDuct ? "on the requested duct" : "not on the requested duct")
                      + (j.OtherJoins > 0 ? $", {j.OtherJoins} other join(s)" : "")
                    : "")
                + ")"));
        }

        /// <summary>
        /// Whether joining the neck to the duct implies a transition: differing
        /// shapes do, and equal shapes do when their sizes differ by more than
        /// 0.01; null when a required measurement cannot be read. Advisory only:
        /// <see cref="Decide"/> never consults this.
        /// </summary>
        public static bool? PredictsTransition(
            string neckShape,
            double? neckW, double? neckH, double? neckD,
            string ductShape,
            double? ductW, double? ductH, double? ductD)
        {
            // A missing shape on either side gives null, and different shape names always predict
            // a transition.
            if (string.IsNullOrEmpty(neckShape) || string.IsNullOrEmpty(ductShape))
                return null;
            if (!string.Equals(neckShape, ductShape, StringComparison.Ordinal))
                return true;
            if (neckShape == "round")
            {
                if (neckD == null || ductD == null)
                    return null;
                return Math.Abs(neckD.Value - ductD.Value) > 0.01;
            }
            if (neckW == null || neckH == null || ductW == null || ductH == null)
                return null;
            // Non-round sizes are compared as larger and smaller side, so 400 by 200 against 200
            // by 400 predicts no transition; either side differing by more than 0.01 predicts one.
            double majorNeck = Math.Max(neckW.Value, neckH.Value), minorNeck = Math.Min(neckW.Value, neckH.Value);
            double majorDuct = Math.Max(ductW.Value, ductH.Value), minorDuct = Math.Min(ductW.Value, ductH.Value);
            return Math.Abs(majorNeck - majorDuct) > 0.01
                   || Math.Abs(minorNeck - minorDuct) > 0.01;
        }
    }
}
