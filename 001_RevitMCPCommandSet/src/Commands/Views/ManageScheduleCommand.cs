/*
 * Converts a manage_schedule request into a ScheduleRequestInfo, passes it to a
 * ManageScheduleEventHandler and waits up to 60 seconds for its result. A missing request is not
 * an error here: the handler gets a default request object instead. A timeout returns TimedOut's
 * envelope, and any exception is rethrown with a "Failed to manage schedule" prefix.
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
    /// Handles listing, reading, creating, modifying, and deleting schedules.
    /// </summary>
    public class ManageScheduleCommand : NudgingCommandBase
    {
        private ManageScheduleEventHandler _handler => (ManageScheduleEventHandler)Handler;
        public override string CommandName => "manage_schedule";

        public ManageScheduleCommand(UIApplication uiApp)
            : base(new ManageScheduleEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // With a null request the handler gets a new ScheduleRequestInfo, so it never
                // receives null; the handler decides what that default request does.
                var request = parameters?.ToObject<ScheduleRequestInfo>() ?? new ScheduleRequestInfo();

                // This must come before the raise so the handler runs with this request.
                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(60000)) // 60s timeout
                {
                    return _handler.Result;
                }

                return TimedOut("Manage schedule operation timed out");
            }
            catch (Exception ex)
            {
                // The exception is rethrown as a plain Exception with only the message text, so
                // the original exception type is not passed on.
                throw new Exception($"Failed to manage schedule: {ex.Message}");
            }
        }
    }
}
