/*
 * Handles match_element_properties. The JSON parameters become a MatchPropertiesRequestInfo, or a
 * default one when null, which is passed to MatchPropertiesEventHandler before its ExternalEvent
 * is raised with a 60-second default wait.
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
    /// Command for match_element_properties
    /// </summary>
    public class MatchPropertiesCommand : NudgingCommandBase
    {
        private MatchPropertiesEventHandler _handler => (MatchPropertiesEventHandler)Handler;

        public override string CommandName => "match_element_properties";

        public MatchPropertiesCommand(UIApplication uiApp)
            : base(new MatchPropertiesEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<MatchPropertiesRequestInfo>() ?? new MatchPropertiesRequestInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(60000))
                    return _handler.Result;

                return TimedOut("Match element properties operation timed out");
            }
            catch (Exception ex)
            {
                // Errors from the bounded wait, such as a failed command or a rolled-back
                // transaction, also land here, so the message reads "Failed to match element
                // properties: Command failed: ..."; the original exception is not attached as
                // inner.
                throw new Exception("Failed to match element properties: " + ex.Message);
            }
        }
    }
}
