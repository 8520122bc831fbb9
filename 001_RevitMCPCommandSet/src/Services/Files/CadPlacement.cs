/*
 * Decides where an inserted file lands vertically, working from plain level data. Choose prefers
 * the level named by the view and leaves the offset alone; failing that, and only for the "origin"
 * placement, it takes NearestToZero's level with an offset that cancels its elevation. Near
 * compares two elevations within ToleranceFt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Which level an inserted CAD file is placed on and at what height within it. Pure, so the
    /// decision is testable without Revit.
    /// </summary>
    public static class CadPlacement
    {
        /// <summary>Elevation tolerance: half a millimetre, in feet.</summary>
        public const double ToleranceFt = 0.0016404199475065617;

        /// <summary>The level nearest project Z = 0, by absolute elevation, ties broken by the lower level.</summary>
        public static LevelInfo NearestToZero(IList<LevelInfo> levels)
        {
            // With no levels there is nothing to choose, and the result is null.
            if (levels == null || levels.Count == 0)
            {
                return null;
            }
            // Example: levels at -3 ft and 3 ft tie on absolute elevation, and ThenBy picks -3 ft;
            // Id breaks ties between levels at the same elevation.
            return levels
                .OrderBy(l => Math.Abs(l.ElevationFt))
                .ThenBy(l => l.ElevationFt)
                .ThenBy(l => l.Id)
                .First();
        }

        /// <summary>
        /// The level and offset an insert belongs on, or null for a view-specific insert, when there are
        /// no levels, or when the view names no level and <paramref name="placement"/> is not "origin".
        /// A view that names a level keeps it and the current offset; otherwise the level nearest project
        /// Z = 0 is chosen with the offset that puts the file's origin at Z = 0.
        /// </summary>
        public static Target Choose(IList<LevelInfo> levels, long? viewLevelId, bool viewSpecific, string placement)
        {
            // A view-specific insert returns null before any level is considered.
            if (viewSpecific || levels == null || levels.Count == 0)
            {
                return null;
            }
            if (viewLevelId.HasValue)
            {
                // A view level id that is not in the list falls through to the origin rule.
                LevelInfo viewLevel = levels.FirstOrDefault(l => l.Id == viewLevelId.Value);
                if (viewLevel != null)
                {
                    // OriginZFt is the level's elevation, which is where the file's origin sits
                    // with a zero offset.
                    return new Target
                    {
                        Level = viewLevel,
                        OffsetFt = 0,
                        Apply = false,
                        OriginZFt = viewLevel.ElevationFt,
                        Reason = "the view's level; to host it on another level, pass that level's levelId (or the viewId of its plan)"
                    };
                }
            }
            // Any other placement string, null included, returns null.
            if (!string.Equals(placement, "origin", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // levels is non-empty here, so NearestToZero returns a level.
            LevelInfo level = NearestToZero(levels);
            // Example: nearest level at 10 ft gives OffsetFt -10, putting the origin at 10 + (-10)
            // = 0.
            return new Target
            {
                Level = level,
                OffsetFt = -level.ElevationFt,
                Apply = true,
                OriginZFt = 0,
                Reason = "the view has no level, so the level nearest project Z = 0, offset to put the file's origin at Z = 0; "
                    + "to host it on another level, pass that level's levelId (or the viewId of its plan)"
            };
        }

        /// <summary>True when two elevations agree within tolerance.</summary>
        public static bool Near(double zFt, double targetFt)
        {
            // Example: 10.001 and 10.0 differ by 0.001 ft, which is within tolerance, so they are
            // near.
            return Math.Abs(zFt - targetFt) <= ToleranceFt;
        }

        /// <summary>A level's identity and elevation, for selection; kept separate from <see cref="Autodesk.Revit.DB.Level"/> so the logic runs without Revit.</summary>
        public sealed class LevelInfo
        {
            /// <summary>
            /// Compared with viewLevelId in Choose and used as the last tie-breaker in
            /// NearestToZero.
            /// </summary>
            public long Id;
            public string Name;
            public double ElevationFt;
        }

        /// <summary>The chosen landing and how it was chosen; <see cref="Apply"/> false means the current level and offset stand.</summary>
        public sealed class Target
        {
            public LevelInfo Level;
            public double OffsetFt;
            public bool Apply;
            /// <summary>
            /// Project Z of the file's origin under this target: 0 for the origin rule, the level's
            /// elevation for the view's level.
            /// </summary>
            public double OriginZFt;
            public string Reason;
        }
    }
}
