/*
 * Ranks candidate view or sheet names against a wanted name and returns the indices of the
 * acceptable ones, best first. Rank normalises both sides with Normalise and splits them on
 * spaces. Score then takes the best of three measures: a substring measure, a token-overlap
 * measure built on TokenMatch, and a whole-string edit-distance measure from Levenshtein. Names
 * scoring under MinScore are dropped before ordering and truncation to max.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Forgiving name matching for views and sheets (docs/48 section 1.2, P3). Without this a
    /// misspelt name either creates a duplicate view or fails.
    /// </summary>
    public static class ViewNameMatch
    {
        /// <summary>
        /// A hit below this score is not a hit: silently returning "close enough" is a wrong
        /// destination, not a convenience (docs/48 Section 1.2).
        /// </summary>
        public const double MinScore = 0.5;

        /// <summary>
        /// Every name in <paramref name="names"/> that scores at least <see cref="MinScore"/>
        /// against <paramref name="want"/>, best first, ties broken by name length and then by name.
        /// Deliberately scores on the whole name only: affixes are not stripped, because stripping
        /// a suffix makes "... - Copy" indistinguishable from its original.
        /// </summary>
        public static List<int> Rank(IList<string> names, string want, int max)
        {
            // An empty or all-punctuation wanted name yields no candidates rather than matching
            // everything.
            string w = Normalise(want);
            if (w.Length == 0 || names == null || max <= 0) return new List<int>();
            string[] wt = w.Split(' ');

            var scored = new List<(int Index, double Score, string Name)>();
            for (int i = 0; i < names.Count; i++)
            {
                string n = Normalise(names[i]);
                if (n.Length == 0) continue;
                // Example: name "level 1" against want "level 1 copy": substring gives 0.6 + 0.3 ×
                // 7/12 = 0.775, tokens give 0.85 × 2/3 ≈ 0.57, edit distance 5 gives 1 − 5/12 ≈
                // 0.58, so the score is 0.775.
                double s = Score(n, n.Split(' '), w, wt);
                // The index into the caller's list is what is returned, so duplicate names stay
                // distinct; the raw name, with null as empty, is kept only for the tie-breaks.
                if (s >= MinScore) scored.Add((i, s, names[i] ?? ""));
            }
            return scored
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Name.Length)
                .ThenBy(x => x.Name, StringComparer.Ordinal)
                .Take(max)
                .Select(x => x.Index)
                .ToList();
        }

        public static double Score(string name, string[] nameTokens, string want, string[] wantTokens)
        {
            // Both strings are expected already normalised, so they are non-null and trimmed; an
            // exact match short-circuits to 1.
            if (name == want) return 1.0;
            double s = 0;
            if (name.Contains(want) || want.Contains(name))
            {
                // A substring hit, but a long name that merely contains a short word must not
                // outrank a near-exact one: scale by how much of the name the hit covers.
                s = 0.6 + 0.3 * Math.Min(name.Length, want.Length) / (double)Math.Max(name.Length, want.Length);
            }
            // Common words blunt this on phrases such as "... - Working Copy"; the character
            // similarity below keeps a near-miss reachable where that happens.
            int hit = wantTokens.Count(t => nameTokens.Any(nt => TokenMatch(t, nt)));
            // Dividing by the larger token count penalises extra words on either side, and the
            // 0.85 cap keeps a full token overlap below an exact match.
            s = Math.Max(s, 0.85 * hit / Math.Max(wantTokens.Length, nameTokens.Length));
            int d = Levenshtein(name, want);
            // Edit distance counts only when the digits agree, so "level 1" never scores near "level 2".
            if (name.Where(c => char.IsDigit(c)).SequenceEqual(want.Where(c => char.IsDigit(c))))
                s = Math.Max(s, 1.0 - d / (double)Math.Max(name.Length, want.Length));
            return s;
        }

        private static bool TokenMatch(string a, string b)
        {
            if (a == b) return true;
            int min = Math.Min(a.Length, b.Length);
            // Tokens under four characters must be equal, so "1" never matches "2"; longer tokens
            // allow one edit, and eight or more allow two, with the length check skipping
            // Levenshtein when lengths already differ too much.
            if (min < 4) return false;
            int allow = min >= 8 ? 2 : 1;
            return Math.Abs(a.Length - b.Length) <= allow && Levenshtein(a, b) <= allow;
        }

        /// <summary>
        /// Lower case, with every run of punctuation, dashes and spaces collapsed to one space:
        /// "01-SOUTH - GENERAL ARRANGEMENT" becomes "01 south general arrangement".
        /// </summary>
        public static string Normalise(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                // A non-letter, non-digit only marks a pending separator, so leading and trailing
                // punctuation vanish and Split(' ') never yields an empty token.
                if (!char.IsLetterOrDigit(c)) { space = true; continue; }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        public static int Levenshtein(string a, string b)
        {
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            // Two rolling rows keep memory proportional to b's length; after the final swap prev
            // holds the last computed row, which is why the result is read from prev.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int c = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + c);
                }
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }
    }
}
