/*
 * Base class for the plugin's external commands. Execute refuses to run without an active document
 * or when LicenseAccess.Ensure returns false, and otherwise calls the subclass's Run. Both Revit
 * and .NET cancellation exceptions become Result.Cancelled, and any other exception is shown
 * through ToolUi.Info before also returning Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace revit_mcp_plugin.BelviLin;

public abstract class BelviLinCommand : IExternalCommand
{
    protected abstract void Run(UIApplication app);
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            if (data.Application.ActiveUIDocument == null)
            {
                ToolUi.Info(data.Application, "Open a project", "Open a Revit project before running this tool.");
                return Result.Cancelled;
            }
            if (!revit_mcp_plugin.Licensing.LicenseAccess.Ensure(data.Application)) return Result.Cancelled;
            // Succeeded is reported only when Run returns without throwing.
            Run(data.Application); return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { ToolUi.Info(data.Application, "Tool could not finish", ex.Message + "\n\nReview the model before retrying. Use Undo for any previously completed operation."); return Result.Cancelled; }
    }
}
