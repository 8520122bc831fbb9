/*
 * Handles modify_element by deserializing the parameters into a ModifyElementRequestInfo, storing
 * it on ModifyElementEventHandler and raising the event with a 60-second default wait. It returns
 * the handler's Result when the run completes, or the TimedOut result, which names any blocking
 * dialog, when it does not.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Command for modify_element
    /// </summary>
    public class ModifyElementCommand : NudgingCommandBase
    {
        private ModifyElementEventHandler _handler => (ModifyElementEventHandler)Handler;

        public override string CommandName => "modify_element";

        public ModifyElementCommand(UIApplication uiApp)
            : base(new ModifyElementEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<ModifyElementRequestInfo>() ?? new ModifyElementRequestInfo();
                // The request must be set before RaiseAndWaitForCompletion raises the event, and
                // Result is read only after the wait succeeds.
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(60000))
                    return _handler.Result;

                return TimedOut("Modify element operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to modify element: " + ex.Message);
            }
        }
    }
}
