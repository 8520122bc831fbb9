/*
 * Handles manage_view_graphics. A ViewGraphicsRequestInfo built from the parameters, or a default
 * one when they are null, is handed to ManageViewGraphicsEventHandler and run on its ExternalEvent
 * with a 30-second default wait. Completion returns the handler's Result, a missed deadline
 * returns TimedOut's structured result, and exceptions are rethrown with the message prefixed.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Services.Views;
using RevitMCPSDK.API.Base;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Command for manage_view_graphics
    /// </summary>
    public class ManageViewGraphicsCommand : NudgingCommandBase
    {
        private ManageViewGraphicsEventHandler _handler => (ManageViewGraphicsEventHandler)Handler;

        public override string CommandName => "manage_view_graphics";

        public ManageViewGraphicsCommand(UIApplication uiApp)
            : base(new ManageViewGraphicsEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<ViewGraphicsRequestInfo>() ?? new ViewGraphicsRequestInfo();
                _handler.SetParameters(info);

                // 30000 is only the default passed to CommandTimeouts.Resolve; the wait uses
                // whatever value that returns.
                if (RaiseAndWaitForCompletion(30000))
                    return _handler.Result;

                return TimedOut("Manage view graphics operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to manage view graphics: " + ex.Message);
            }
        }
    }
}
