/*
 * Matches requested nested entries to the actual nested children of a placed instance, with no
 * Revit API use. Key normalises each request's and each child's type name to "Family: Type".
 * Children with the same key are ranked by straight-line distance to the request's point, and only
 * those within ToleranceMm are candidates. Requests are handled in their given order, and a shared
 * set of used child ids keeps one child from going to two entries. Every request yields a
 * NestedMatch with either a ChildId or a Problem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>A nested instance of the placed family, with its type and point.</summary>
    public sealed class NestedChild
    {
        public string Id { get; set; }
        public string TypeKey { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>One nestedMarks entry, as the caller gave it: the expected nested type and a point.</summary>
    public sealed class NestedRequest
    {
        public int Index { get; set; }
        public string TypeKey { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Match sets exactly one of ChildId (with DistanceMm) and Problem on each result; Index echoes
    /// the request's Index.
    /// </summary>
    public sealed class NestedMatch
    {
        public int Index { get; set; }
        public string ChildId { get; set; }
        public double DistanceMm { get; set; }
        public string Problem { get; set; }
    }

    /// <summary>The nestedMarks matching rule, free of the API.</summary>
    public static class NestedMarkRules
    {
        /// <summary>5 mm: far above any float noise, still far below a deliberate offset.</summary>
        public static double ToleranceMm => 5.0;

        /// <summary>"Family: Type" is the form both the catalog's TypeKey and a nested child's Family/Type pair produce.</summary>
        public static string Key(string typeName)
        {
            // A null name stays null, so a request with a null TypeKey compares equal only to
            // children whose key is also null.
            if (typeName == null) return null;
            var t = typeName.Trim();
            int i = t.IndexOf(':');
            if (i < 0) return t;
            // Only the first colon splits: "  Pipe Fitting :Elbow " becomes "Pipe Fitting: Elbow",
            // and "A:B:C" becomes "A: B:C".
            return t.Substring(0, i).Trim() + ": " + t.Substring(i + 1).Trim();
        }

        /// <summary>
        /// Match each nestedMarks entry to a child of its exact type whose point is within ToleranceMm.
        /// A child is used by at most one entry. Nothing whose match is ambiguous gets a match.
        /// </summary>
        public static List<NestedMatch> Match(IReadOnlyList<NestedRequest> requests, IReadOnlyList<NestedChild> children)
        {
            var matches = new List<NestedMatch>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Null lists and null children are dropped up front, so the lambdas below read
            // c.TypeKey without null checks.
            var all = (children ?? new List<NestedChild>()).Where(c => c != null).ToList();
            // Order matters: an earlier request claims a child before a later one can.
            foreach (var r in requests ?? new List<NestedRequest>())
            {
                if (r == null) continue;
                var key = Key(r.TypeKey);
                // Ordinal comparison, so keys that differ only in case do not match; the ascending
                // sort makes same[0] the nearest child, which the no-match message uses.
                var same = all.Where(c => string.Equals(Key(c.TypeKey), key, StringComparison.Ordinal))
                              .Select(c => new { Child = c, Dist = Dist(c, r) })
                              .OrderBy(x => x.Dist)
                              .ToList();
                // The cut-off is inclusive: a child exactly 5 mm away is a candidate.
                var close = same.Where(x => x.Dist <= ToleranceMm).ToList();
                var m = new NestedMatch { Index = r.Index };
                // A child is claimed only when it is the single candidate; when two or more are
                // close, none is marked used, so a later request can still claim one of them.
                if (close.Count == 1 && !used.Contains(close[0].Child.Id))
                {
                    m.ChildId = close[0].Child.Id;
                    m.DistanceMm = close[0].Dist;
                    used.Add(m.ChildId);
                }
                else if (close.Count > 1)
                {
                    m.Problem = "nestedMarks[" + r.Index + "]: " + close.Count + " nested '" + key + "' children are within "
                                + Inv(ToleranceMm) + " mm of its point (" + string.Join(", ", close.Select(x => x.Child.Id + " at " + Inv(x.Dist) + " mm")) + "), so the Mark is not written to either.";
                }
                else if (close.Count == 1)
                {
                    m.Problem = "nestedMarks[" + r.Index + "]: the nested child at its point (" + close[0].Child.Id + ") already takes another nestedMarks entry.";
                }
                else
                {
                    m.Problem = "nestedMarks[" + r.Index + "]: no nested '" + key + "' child of the placed instance is within "
                                + Inv(ToleranceMm) + " mm of its point; " + (same.Count == 0
                                    ? "the instance has " + (all.Count == 0 ? "no nested children" : "nested children of " + string.Join(", ", all.Select(c => "'" + Key(c.TypeKey) + "'").Distinct()))
                                    : "the nearest of that type is " + same[0].Child.Id + " at " + Inv(same[0].Dist) + " mm") + ".";
                }
                matches.Add(m);
            }
            return matches;
        }

        private static double Dist(NestedChild c, NestedRequest r)
        {
            // Euclidean distance in the units of X, Y and Z, compared directly with ToleranceMm,
            // so the coordinates are treated as millimetres.
            return Math.Sqrt((c.X - r.X) * (c.X - r.X) + (c.Y - r.Y) * (c.Y - r.Y) + (c.Z - r.Z) * (c.Z - r.Z));
        }

        /// <summary>
        /// Up to three decimals, invariant culture: 4.20001 prints as "4.2".
        /// </summary>
        private static string Inv(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
