/*
 * Handles check_model_health. The parameters become a ModelHealthRequestInfo, or a default one
 * when null, which CheckModelHealthEventHandler receives before its ExternalEvent is raised with a
 * 45-second default wait. The handler's Result is returned on completion and the TimedOut result
 * when the wait fails. Any exception is rethrown with "Failed to check model health: " placed
 * before its message.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Base;

namespace RevitMCPCommandSet.Commands.Query
{
    /// <summary>
    /// Command for check_model_health
    /// </summary>
    public class CheckModelHealthCommand : NudgingCommandBase
    {
        private CheckModelHealthEventHandler _handler => (CheckModelHealthEventHandler)Handler;

        public override string CommandName => "check_model_health";

        public CheckModelHealthCommand(UIApplication uiApp)
            : base(new CheckModelHealthEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<ModelHealthRequestInfo>() ?? new ModelHealthRequestInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(45000))
                    return _handler.Result;

                return TimedOut("Check model health operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to check model health: " + ex.Message);
            }
        }
    }
}
