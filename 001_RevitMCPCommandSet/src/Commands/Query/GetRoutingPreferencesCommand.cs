/*
 * Converts a get_routing_preferences request into a RoutingPreferencesRequestInfo, hands it to a
 * GetRoutingPreferencesEventHandler and waits up to 20 seconds for its result. A missing request
 * becomes a default request object. A timeout returns TimedOut's envelope, and exceptions are
 * rethrown with the prefix "Failed to get routing preferences".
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
    /// Reports MEP routing preferences.
    /// </summary>
    public class GetRoutingPreferencesCommand : NudgingCommandBase
    {
        private GetRoutingPreferencesEventHandler _handler => (GetRoutingPreferencesEventHandler)Handler;
        public override string CommandName => "get_routing_preferences";

        public GetRoutingPreferencesCommand(UIApplication uiApp)
            : base(new GetRoutingPreferencesEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request is replaced by a new RoutingPreferencesRequestInfo, so the
                // handler always gets an object.
                var request = parameters?.ToObject<RoutingPreferencesRequestInfo>()
                              ?? new RoutingPreferencesRequestInfo();

                _handler.SetParameters(request);
                // A 20000 ms window, which no other command here uses.
                if (RaiseAndWaitForCompletion(20000))
                {
                    // Result is read only after the handler reports completion within the window.
                    return _handler.Result;
                }

                return TimedOut("Get routing preferences operation timed out");
            }
            catch (Exception ex)
            {
                // The rethrow keeps only the message and drops the original exception type.
                throw new Exception($"Failed to get routing preferences: {ex.Message}");
            }
        }
    }
}
