/*
 * Converts a create_air_terminal request into an AirTerminalCreationInfo, stores it on the
 * CreateAirTerminalEventHandler given to the base constructor, raises the event and waits up to
 * 15000 ms. A finished run returns the handler's Result, and an expired wait returns a TimedOut
 * reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreateAirTerminalCommand : NudgingCommandBase
    {
        private CreateAirTerminalEventHandler _handler => (CreateAirTerminalEventHandler)Handler;

        public override string CommandName => "create_air_terminal";

        public CreateAirTerminalCommand(UIApplication uiApp)
            : base(new CreateAirTerminalEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No air terminal data provided");
                }

                AirTerminalCreationInfo request = parameters.ToObject<AirTerminalCreationInfo>();
                if (request == null)
                {
                    // This guard catches a deserialization that yields null. It is reported under
                    // the parameter name data rather than parameters.
                    throw new ArgumentNullException("data", "No air terminal data provided");
                }

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create air terminal operation timed out");
            }
            catch (Exception ex)
            {
                // Every failure, including both guards, is rethrown as a plain Exception that
                // keeps only the original message behind this prefix.
                throw new Exception("Failed to create air terminal: " + ex.Message);
            }
        }
    }
}
