/*
 * Converts a manage_links request into a ManageLinksRequestInfo, runs a ManageLinksEventHandler
 * and waits up to five minutes for its result. A null request becomes a default request object
 * rather than an error. A timeout returns TimedOut's envelope, and exceptions are rethrown with
 * the prefix "Failed to manage links".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Query;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    /// <summary>
    /// Manages Revit file links.
    /// </summary>
    public class ManageLinksCommand : NudgingCommandBase
    {
        private ManageLinksEventHandler _handler => (ManageLinksEventHandler)Handler;
        public override string CommandName => "manage_links";

        public ManageLinksCommand(UIApplication uiApp)
            : base(new ManageLinksEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request gives a new ManageLinksRequestInfo; the handler decides which
                // action that default request means.
                var request = parameters?.ToObject<ManageLinksRequestInfo>() ?? new ManageLinksRequestInfo();

                _handler.SetParameters(request);
                // 300000 ms is five minutes, the second-longest wait among these commands.
                if (RaiseAndWaitForCompletion(300000)) // links can be slow to (re)load
                {
                    return _handler.Result;
                }

                return TimedOut("Manage links operation timed out");
            }
            catch (Exception ex)
            {
                // Only ex.Message is carried into the new exception.
                throw new Exception($"Failed to manage links: {ex.Message}");
            }
        }
    }
}
