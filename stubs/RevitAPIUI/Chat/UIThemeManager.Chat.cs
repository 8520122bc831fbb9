// Stand-in for Revit's API: the UI theme (light or dark) the Gardetec bridge reads.
namespace Autodesk.Revit.UI
{
    public enum UITheme
    {
        Light,
        Dark
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }
}
