/*
 * Pure decision rules for element reads. LocationKind names which location form to report from
 * three flags, and PickLevel walks a fixed source order over candidate level ids, returning the
 * first usable one together with the source it came from. Callers gather the raw values; nothing
 * here touches the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Which structure an element read reports - the structural twin of
    /// <see cref="DisciplineRules"/>: pure translation with no Revit types, so
    /// the rules are testable without a host and the two bindings cannot drift.
    /// </summary>
    public static class ElementReadRules
    {
        public const string LocationPoint = "point";
        public const string LocationCurve = "curve";
        public const string LocationGridCurve = "grid_curve";

        public const string LevelFromLevelId = "level_id";
        public const string LevelFromHostLevel = "host_level";
        public const string LevelFromScheduleLevel = "schedule_level";
        public const string LevelFromHostElement = "host_element_level";

        /// <summary>
        /// The LocationPoint, then the LocationCurve, then the GridCurve (a Grid's
        /// location is its datum line, and only a Grid is a LocationCurve-less curve
        /// host). Null when there is no location at all - that is reported, not guessed.
        /// </summary>
        public static string LocationKind(bool hasLocationPoint, bool hasLocationCurve, bool isGrid)
        {
            // Precedence is fixed: an element with both a point and a curve reports point, isGrid
            // matters only when neither is present, and all three false gives null.
            if (hasLocationPoint) return LocationPoint;
            if (hasLocationCurve) return LocationCurve;
            if (isGrid) return LocationGridCurve;
            return null;
        }

        /// <summary>
        /// The read order, most direct first: the element's own `level_id`, then the
        /// host's level, then the schedule level, then the host element's level. A
        /// source is taken only when it holds a positive integer id; the first such
        /// source short-circuits the rest.
        /// </summary>
        public static readonly IReadOnlyList<string> LevelSourceOrder = new[]
        {
            LevelFromLevelId,
            LevelFromHostLevel,
            LevelFromScheduleLevel,
            LevelFromHostElement
        };

        /// <summary>
        /// The chosen level and the SOURCE that produced it - the source is the contract,
        /// since `level_id` and `host_level` can be the same number and saying which one
        /// was taken is the whole point.
        /// Candidates are positive integer ids; whatever fails to read is skipped, never
        /// zeroed, and null means no source had one.
        /// </summary>
        public static KeyValuePair<string, string>? PickLevel(IReadOnlyDictionary<string, string> candidates)
        {
            // Null candidates are treated the same as an empty dictionary: no source.
            if (candidates == null) return null;
            // Dictionary order is ignored; LevelSourceOrder alone sets the priority, and keys
            // outside it are never read.
            foreach (var source in LevelSourceOrder)
            {
                if (!candidates.TryGetValue(source, out var text)) continue;
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Accepts a leading sign and surrounding whitespace but no decimal point or
                // thousands separator. Example: with level_id "0" and host_level " +0042 ",
                // level_id is skipped as not positive, and host_level parses to 42 and is returned
                // as (host_level, "42"), re-rendered without the sign or leading zeros.
                if (long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    && id > 0)
                {
                    return new KeyValuePair<string, string>(
                        source, id.ToString(CultureInfo.InvariantCulture));
                }
            }
            // Reached when every source is missing, blank, unparsable or not above zero.
            return null;
        }
    }
}
