/*
 * Converts Revit points (internal feet) to the millimetre points the query answers report.
 */
using Autodesk.Revit.DB;
using RevitMCPCommandSet.Models.Common;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    public static class GeometryUtils
    {
        /// <summary>A point in feet as a JZPoint in millimetres; null stays null.</summary>
        public static JZPoint ConvertToJZPoint(XYZ point)
        {
            if (point == null) return null;
            return new JZPoint(point.X * 304.8, point.Y * 304.8, point.Z * 304.8);
        }
    }
}
