/*
 * Lets code that holds only an Application run a UIApplication-based delegate by wrapping the
 * application in a new UIApplication. A null delegate is silently ignored.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lightweight bridge for ExternalCommand tools that only receive UIApplication from TryExecute.
    /// </summary>
    public static class ApplicationExtensions
    {
        public delegate void CommandDelegate(UIApplication uiApp);

        public static void ExecuteCommand(this Application app, CommandDelegate command)
        {
            if (command == null) return;
            command(new UIApplication(app));
        }
    }
}
