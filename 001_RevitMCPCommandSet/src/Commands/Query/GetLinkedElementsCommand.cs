/*
 * Converts a get_linked_elements request into a LinkedElementsRequestInfo, gives it to a
 * GetLinkedElementsEventHandler and waits up to 30 seconds for its result. A null request becomes
 * a default request object rather than an error. A timeout returns TimedOut's envelope, and
 * exceptions are rethrown with the prefix "Failed to get linked elements".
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
    /// Reports linked model instances and optionally linked elements.
    /// </summary>
    public class GetLinkedElementsCommand : NudgingCommandBase
    {
        private GetLinkedElementsEventHandler _handler => (GetLinkedElementsEventHandler)Handler;
        public override string CommandName => "get_linked_elements";

        public GetLinkedElementsCommand(UIApplication uiApp)
            : base(new GetLinkedElementsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request is replaced by a new LinkedElementsRequestInfo, so the handler
                // never sees null.
                var request = parameters?.ToObject<LinkedElementsRequestInfo>() ?? new LinkedElementsRequestInfo();

                _handler.SetParameters(request);
                // The request must be set before this call, because the handler reads it when the
                // event runs.
                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }

                return TimedOut("Get linked elements operation timed out");
            }
            catch (Exception ex)
            {
                // The original exception type is dropped; only the message is kept.
                throw new Exception($"Failed to get linked elements: {ex.Message}");
            }
        }
    }
}
