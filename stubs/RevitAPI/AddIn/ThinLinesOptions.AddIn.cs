// Stand-in for Revit's API: the session-wide thin-lines switch (on, as a fresh Revit session starts).
namespace Autodesk.Revit.DB
{
    public static partial class ThinLinesOptions
    {
        public static bool AreThinLinesEnabled { get; set; } = true;
    }
}
