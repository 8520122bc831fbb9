using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Licensing;

namespace revit_mcp_plugin.BelviLin;

[Transaction(TransactionMode.Manual)]
public sealed class LicenseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        // Unlike BelviLinCommand, errors are reported to Revit as Failed with the message.
        try { LicenseAccess.Show(data.Application); return Result.Succeeded; }
        catch (System.Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
