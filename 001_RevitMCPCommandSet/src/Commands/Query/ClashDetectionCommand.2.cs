/*
 * Runs clash detection for remote callers under the command name clash_detection. Execute converts
 * the JSON parameters into a ClashRequestInfo and stores it on the ClashDetectionEventHandler
 * created in the constructor. It then raises that handler and waits, returning the handler's
 * Result on completion or a timed-out reply otherwise.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class ClashDetectionCommand : NudgingCommandBase
    {
        private ClashDetectionEventHandler _handler => (ClashDetectionEventHandler)Handler;

        public override string CommandName => "clash_detection";

        public ClashDetectionCommand(UIApplication uiApp) : base(new ClashDetectionEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var requestInfo = parameters?.ToObject<ClashRequestInfo>() ?? new ClashRequestInfo();
                _handler.SetParameters(requestInfo);

                // 120000 ms is two minutes, a longer wait than the other query commands use.
                if (RaiseAndWaitForCompletion(120000))
                {
                    return _handler.Result;
                }
                return TimedOut("Clash detection operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to run clash detection: {ex.Message}");
            }
        }
    }
}
