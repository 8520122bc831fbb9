/*
 * Reads details for elements by id. It converts the request into an ElementDetailsRequestInfo,
 * hands it to a GetElementDetailsEventHandler and waits up to 15 seconds. The request is required:
 * a null request or a null conversion throws before the handler is given anything. Every failure
 * is rethrown as a plain Exception with the prefix "Failed to get element details".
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
    /// Handles a by-id read of one or more known elements.
    /// </summary>
    public class GetElementDetailsCommand : NudgingCommandBase
    {
        private GetElementDetailsEventHandler _handler => (GetElementDetailsEventHandler)Handler;
        public override string CommandName => "get_element_details";

        public GetElementDetailsCommand(UIApplication uiApp)
            : base(new GetElementDetailsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Unlike the query commands that fall back to a default request, this one needs
                // ids, so a missing request is an error.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No element id data provided");

                var data = parameters.ToObject<ElementDetailsRequestInfo>();
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No element id data provided");

                _handler.SetParameters(data);
                // The short 15000 ms window matches the project-context and shared-parameter
                // commands.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }

                return TimedOut("Get element details operation timed out");
            }
            catch (Exception ex)
            {
                // The ArgumentNullException raised above is also rewrapped here and keeps only its
                // message.
                throw new Exception($"Failed to get element details: {ex.Message}");
            }
        }
    }
}
