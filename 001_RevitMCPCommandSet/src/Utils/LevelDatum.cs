/*
 * Converts level-relative millimetre inputs to project feet by adding the level's
 * ProjectElevation. A null level adds nothing, so points and offsets are then taken as project
 * values.
 */
using Autodesk.Revit.DB;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    public static class LevelDatum
    {
        public static double LevelFeet(Level level) => level == null ? 0.0 : level.ProjectElevation;

        public static XYZ ToProjectFeet(JZPoint mmPoint, Level level)
        {
            XYZ xyz = JZPoint.ToXYZ(mmPoint);
            return level == null ? xyz : new XYZ(xyz.X, xyz.Y, xyz.Z + LevelDatum.LevelFeet(level));
        }

        public static double OffsetMmToProjectFeet(double offsetMm, Level level)
        {
            return ParameterUnitHelper.MillimetersToFeet(offsetMm) + LevelDatum.LevelFeet(level);
        }
    }
}
