/*
 * Converts a check_model_health request into a ModelHealthRequestInfo, runs a
 * CheckModelHealthEventHandler with it and waits up to 45 seconds for its result. A null request
 * is replaced by a default request object, so a request with no parameters still runs. A timeout
 * returns TimedOut's envelope, and exceptions are rethrown with the prefix "Failed to check model
 * health".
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
    /// Reports model health checks for the active document.
    /// </summary>
    public class CheckModelHealthCommand : NudgingCommandBase
    {
        private CheckModelHealthEventHandler _handler => (CheckModelHealthEventHandler)Handler;
        public override string CommandName => "check_model_health";

        public CheckModelHealthCommand(UIApplication uiApp)
            : base(new CheckModelHealthEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // With no parameters, the handler gets a new ModelHealthRequestInfo; which checks
                // that default request selects is up to the handler.
                var request = parameters?.ToObject<ModelHealthRequestInfo>()
                    ?? new ModelHealthRequestInfo();

                _handler.SetParameters(request);
                // A 45000 ms window, between the 30 s and 60 s windows used by other commands.
                if (RaiseAndWaitForCompletion(45000))
                {
                    return _handler.Result;
                }

                return TimedOut("Check model health operation timed out");
            }
            catch (Exception ex)
            {
                // The rethrow keeps only ex.Message.
                throw new Exception($"Failed to check model health: {ex.Message}");
            }
        }
    }
}
