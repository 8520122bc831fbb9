/*
 * Lists linked-model elements under the command name get_linked_elements. The request is stored on
 * the GetLinkedElementsEventHandler made in the constructor and the handler is raised. The call
 * blocks up to 30 seconds, then returns the handler's Result or a timed-out reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class GetLinkedElementsCommand : NudgingCommandBase
    {
        private GetLinkedElementsEventHandler _handler => (GetLinkedElementsEventHandler)Handler;

        public override string CommandName => "get_linked_elements";

        public GetLinkedElementsCommand(UIApplication uiApp) : base(new GetLinkedElementsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Null parameters are not an error here: the null-conditional call gives null, and
                // a default LinkedElementsRequestInfo is sent instead.
                var requestInfo = parameters?.ToObject<LinkedElementsRequestInfo>() ?? new LinkedElementsRequestInfo();
                _handler.SetParameters(requestInfo);

                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get linked elements operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get linked elements: {ex.Message}");
            }
        }
    }
}
