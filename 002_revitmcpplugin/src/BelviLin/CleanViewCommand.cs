using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.BelviLin;

/// <summary>
/// Print Preview: the first run in a view starts a temporary visibility preview, the next run
/// restores the view. No window opens; failures reach the user through BelviLinCommand.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CleanViewCommand : BelviLinCommand
{
    protected override void Run(UIApplication app) =>
        CleanViewSession.Toggle(app.ActiveUIDocument.Document, app.ActiveUIDocument.ActiveView);
}
