using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Core;

namespace revit_mcp_plugin.Chat
{
    /// <summary>
    /// The "BelviLin Assistant" button: shows the pane, starts the local MCP service (whose port and
    /// session token the assistant's MCP server gets) and connects the pane's view to a runtime
    /// session. The pane's automatic-approval switch sets what the commands' CanAutoApprove reads.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class OpenChatCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                UIApplication app = data.Application;
                app.GetDockablePane(ChatPane.Id).Show();
                SocketService service = SocketService.Instance;
                service.Initialize(app);
                service.Start();
                var session = new RuntimeSession(RuntimeSession.FindRoot(typeof(OpenChatCommand).Assembly.Location),
                    service.Port, service.SessionToken);
                ChatPane.View.Connect(session, app.Application.VersionNumber, enabled => CommandExecutor.AutomaticApproval = enabled);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
