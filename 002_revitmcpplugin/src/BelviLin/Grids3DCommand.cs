using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Grids 3D: both ends of the selected grids, or of every grid visible in the active view,
    /// return to model extents.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class Grids3DCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app) =>
            ToolUi.Info(app, "Grids 3D", Grids2DCommand.Switch(app.ActiveUIDocument, DatumExtentType.Model));
    }
}
