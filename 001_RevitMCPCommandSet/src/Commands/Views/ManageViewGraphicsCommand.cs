/*
 * Converts a manage_view_graphics request into a ViewGraphicsRequestInfo, gives it to a
 * ManageViewGraphicsEventHandler and waits up to 30 seconds. A null request becomes a default
 * request object rather than an error. A timeout produces TimedOut's envelope, and any exception
 * is rethrown with the prefix "Failed to manage view graphics".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Views;
using System;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Manages view visual overrides by view, discipline, phase, or global.
    /// </summary>
    public class ManageViewGraphicsCommand : NudgingCommandBase
    {
        private ManageViewGraphicsEventHandler _handler => (ManageViewGraphicsEventHandler)Handler;
        public override string CommandName => "manage_view_graphics";

        public ManageViewGraphicsCommand(UIApplication uiApp)
            : base(new ManageViewGraphicsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request gives a fresh ViewGraphicsRequestInfo, so the handler always
                // receives an object.
                var request = parameters?.ToObject<ViewGraphicsRequestInfo>() ?? new ViewGraphicsRequestInfo();

                _handler.SetParameters(request);
                // The 30000 ms window is half that of the schedule and viewport commands.
                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }

                return TimedOut("Manage view graphics operation timed out");
            }
            catch (Exception ex)
            {
                // Only the message survives this rethrow; the original exception type and stack
                // are not attached.
                throw new Exception($"Failed to manage view graphics: {ex.Message}");
            }
        }
    }
}
