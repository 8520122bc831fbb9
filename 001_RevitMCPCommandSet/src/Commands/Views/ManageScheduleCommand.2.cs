/*
 * Handles manage_schedule by turning the JSON parameters into a ScheduleRequestInfo, or a default
 * one when none are given, storing it on ManageScheduleEventHandler and raising its ExternalEvent
 * with a 60-second default wait.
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
    /// Command for manage_schedule
    /// </summary>
    public class ManageScheduleCommand : NudgingCommandBase
    {
        private ManageScheduleEventHandler _handler => (ManageScheduleEventHandler)Handler;

        public override string CommandName => "manage_schedule";

        public ManageScheduleCommand(UIApplication uiApp)
            : base(new ManageScheduleEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<ScheduleRequestInfo>() ?? new ScheduleRequestInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(60000))
                    return _handler.Result;

                // Reached when the raise is rejected or the deadline passes; the response reports
                // the resolved timeout recorded by the wait.
                return TimedOut("Manage schedule operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to manage schedule: " + ex.Message);
            }
        }
    }
}
