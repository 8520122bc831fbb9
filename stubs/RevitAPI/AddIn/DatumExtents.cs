// Stand-in for Revit's API: the datum extent enums the grid tools name.
namespace Autodesk.Revit.DB
{
    public enum DatumEnds { End0 = 0, End1 = 1 }

    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }
}
