/*
 * Fetches element details under the command name get_element_details. Execute requires a
 * parameters object and deserialises it into an ElementDetailsRequestInfo for the
 * GetElementDetailsEventHandler built in the constructor. It waits up to 15 seconds for that
 * handler, then returns its Result or a timed-out reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class GetElementDetailsCommand : NudgingCommandBase
    {
        private GetElementDetailsEventHandler _handler => (GetElementDetailsEventHandler)Handler;

        public override string CommandName => "get_element_details";

        public GetElementDetailsCommand(UIApplication uiApp) : base(new GetElementDetailsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Unlike the other query commands, null parameters are refused instead of
                // defaulted. The throw is caught below, so the caller sees 'Failed to get element
                // details: No element id data provided (Parameter 'parameters')'.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No element id data provided");
                }

                var requestInfo = parameters.ToObject<ElementDetailsRequestInfo>();
                if (requestInfo == null)
                {
                    throw new ArgumentNullException("data", "No element id data provided");
                }

                _handler.SetParameters(requestInfo);

                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get element details operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get element details: {ex.Message}");
            }
        }
    }
}
