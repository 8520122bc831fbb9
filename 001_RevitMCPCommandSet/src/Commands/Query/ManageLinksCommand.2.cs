/*
 * Manages model links under the command name manage_links. A ManageLinksRequestInfo, defaulted
 * when parameters is null, is stored on the ManageLinksEventHandler from the constructor. That
 * handler is then raised while this call waits for its Result.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class ManageLinksCommand : NudgingCommandBase
    {
        private ManageLinksEventHandler _handler => (ManageLinksEventHandler)Handler;

        public override string CommandName => "manage_links";

        public ManageLinksCommand(UIApplication uiApp) : base(new ManageLinksEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var requestInfo = parameters?.ToObject<ManageLinksRequestInfo>() ?? new ManageLinksRequestInfo();
                _handler.SetParameters(requestInfo);

                // 300000 ms is five minutes, the longest wait of any command here, before a
                // timed-out reply replaces the handler's Result.
                if (RaiseAndWaitForCompletion(300000))
                {
                    return _handler.Result;
                }
                return TimedOut("Manage links operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to manage links: {ex.Message}");
            }
        }
    }
}
