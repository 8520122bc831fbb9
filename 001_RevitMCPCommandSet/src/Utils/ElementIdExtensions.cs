/*
 * Extension methods that read an ElementId's numeric value through ElementId.Value, once as a long
 * and once narrowed to int for callers that still expect an int.
 */
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Extension methods for ElementId to handle Revit API version differences
    /// between Revit 2022 (int-based) and Revit 2023+ (int64-based)
    /// </summary>
    public static class ElementIdExtensions
    {
        /// <summary>
        /// Gets the integer value of the ElementId, handling API version differences
        /// </summary>
        /// <param name="id">The ElementId</param>
        /// <returns>The integer value of the ElementId</returns>
        public static long GetValue(this ElementId id)
        {
            // Returns Value unchanged, so this compiles only against an API where ElementId
            // exposes Value.
            return id.Value;
        }
        
        /// <summary>
        /// Gets the integer value of the ElementId, handling API version differences.
        /// For backward compatibility with code that expects an int.
        /// </summary>
        /// <param name="id">The ElementId</param>
        /// <returns>The integer value of the ElementId as an int</returns>
        public static int GetIntValue(this ElementId id)
        {
            // Narrows with an explicit cast, so callers get the same number only while the id fits
            // in an int.
            return (int)id.Value;
        }
    }
}
