/*
 * Turns a place_viewport request into a ViewportCreationInfo, hands it to a
 * CreateViewportEventHandler and waits up to 60 seconds for the handler's result. A null request
 * or a failed conversion is rejected before the handler is given anything. Every failure, that
 * rejection included, leaves as a plain Exception whose message starts with "Failed to place
 * viewport".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Views;
using System;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Places views on sheets with optional titleblock placement.
    /// </summary>
    public class CreateViewportCommand : NudgingCommandBase
    {
        /// <summary>
        /// The constructor gives the base a CreateViewportEventHandler, which is the type this cast
        /// expects.
        /// </summary>
        private CreateViewportEventHandler _handler => (CreateViewportEventHandler)Handler;
        public override string CommandName => "place_viewport";

        public CreateViewportCommand(UIApplication uiApp)
            : base(new CreateViewportEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No viewport data provided");

                var data = parameters.ToObject<ViewportCreationInfo>();
                // A null request and a null conversion both end with the same message.
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No viewport data provided");

                // Parameters are stored before the event is raised, so the handler already holds
                // them when it runs.
                _handler.SetParameters(data);
                if (RaiseAndWaitForCompletion(60000))
                {
                    return _handler.Result;
                }

                // TimedOut's envelope is returned, not thrown, so a timeout reaches the caller as
                // a normal result.
                return TimedOut("Place viewport operation timed out");
            }
            catch (Exception ex)
            {
                // The ArgumentNullException from above is caught here too and rethrown as a plain
                // Exception carrying only its message text.
                throw new Exception($"Failed to place viewport: {ex.Message}");
            }
        }
    }
}
