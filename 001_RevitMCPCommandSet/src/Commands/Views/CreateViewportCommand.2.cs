/*
 * Handles place_viewport. Unlike the other commands, a null parameter object, or one that
 * deserializes to null, is rejected instead of replaced by defaults. The ViewportCreationInfo goes
 * to CreateViewportEventHandler, whose ExternalEvent gets a shorter 15-second default wait.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Views;
using RevitMCPCommandSet.Models.Views;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Command for place_viewport
    /// </summary>
    public class CreateViewportCommand : NudgingCommandBase
    {
        private CreateViewportEventHandler _handler => (CreateViewportEventHandler)Handler;

        public override string CommandName => "place_viewport";

        public CreateViewportCommand(UIApplication uiApp)
            : base(new CreateViewportEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No viewport data provided");

                var viewportData = parameters.ToObject<ViewportCreationInfo>();
                // Both null checks throw ArgumentNullException. The catch turns it into "Failed to
                // place viewport: No viewport data provided", followed by the parameter-name
                // suffix that the exception adds to its message.
                if (viewportData == null)
                    throw new ArgumentNullException("data", "No viewport data provided");

                _handler.SetParameters(viewportData);

                if (RaiseAndWaitForCompletion(15000))
                    return _handler.Result;

                return TimedOut("Place viewport operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to place viewport: " + ex.Message);
            }
        }
    }
}
