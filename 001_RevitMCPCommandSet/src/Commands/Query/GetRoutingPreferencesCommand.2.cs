/*
 * Reads routing preferences under the command name get_routing_preferences. Execute stores a
 * RoutingPreferencesRequestInfo on the GetRoutingPreferencesEventHandler made in the constructor,
 * raises it, and returns its Result once it completes.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class GetRoutingPreferencesCommand : NudgingCommandBase
    {
        private GetRoutingPreferencesEventHandler _handler => (GetRoutingPreferencesEventHandler)Handler;

        public override string CommandName => "get_routing_preferences";

        public GetRoutingPreferencesCommand(UIApplication uiApp) : base(new GetRoutingPreferencesEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // When parameters is null, a default RoutingPreferencesRequestInfo is used rather
                // than rejecting the call.
                var requestInfo = parameters?.ToObject<RoutingPreferencesRequestInfo>() ?? new RoutingPreferencesRequestInfo();
                _handler.SetParameters(requestInfo);

                // 20000 ms gives the handler 20 seconds before a timed-out reply is returned
                // instead of its Result.
                if (RaiseAndWaitForCompletion(20000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get routing preferences operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get routing preferences: {ex.Message}");
            }
        }
    }
}
