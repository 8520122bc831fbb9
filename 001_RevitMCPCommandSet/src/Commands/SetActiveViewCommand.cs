/*
 * Checks that a viewName was sent, passes it to the view handler and raises its external event. If
 * the event finishes within 10 seconds, it returns the handler's Success and Message wrapped in an
 * OperationResult.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands
{
    public class SetActiveViewCommand : ExternalEventCommandBase
    {
        private SetActiveViewEventHandler _handler => (SetActiveViewEventHandler)Handler;
        public override string CommandName => "set_active_view";

        public SetActiveViewCommand(UIApplication uiApp)
            : base(new SetActiveViewEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Validate parameters
                if (!parameters.ContainsKey("viewName"))
                {
                    throw new ArgumentException("Missing required parameter: 'viewName'");
                }

                // A viewName key that holds JSON null passes the ContainsKey check and reaches the
                // handler as a null string.
                string viewName = parameters["viewName"].Value<string>();

                _handler.SetParameters(viewName);

                if (RaiseAndWaitForCompletion(10000)) // 10 seconds timeout
                {
                    return new OperationResult<bool, string>(_handler.Success, _handler.Message);
                }
                else
                {
                    throw new TimeoutException("Set active view operation timed out.");
                }
            }
            catch (Exception ex)
            {
                // Unlike the sibling commands, this keeps the original exception as the inner
                // exception. A missing key, for example, gives "Failed to set active view: Missing
                // required parameter: 'viewName'".
                throw new Exception($"Failed to set active view: {ex.Message}", ex);
            }
        }
    }
} 
