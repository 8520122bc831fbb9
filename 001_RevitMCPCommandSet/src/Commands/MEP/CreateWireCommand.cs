/*
 * Converts a create_wire request into a WireCreationInfo, stores it on the CreateWireEventHandler
 * given to the base constructor, raises the event and waits up to 15000 ms. A completed run
 * returns the handler's Result, and an expired wait returns a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreateWireCommand : NudgingCommandBase
    {
        private CreateWireEventHandler _handler => (CreateWireEventHandler)Handler;

        public override string CommandName => "create_wire";

        public CreateWireCommand(UIApplication uiApp)
            : base(new CreateWireEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No wire data provided");
                }

                WireCreationInfo request = parameters.ToObject<WireCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No wire data provided");
                }

                // The request must be stored before the event is raised so the handler has it when
                // it runs. Result is read only after the wait returns true.
                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create wire operation timed out");
            }
            catch (Exception ex)
            {
                // Only the message is kept. For example, a null body becomes "Failed to create
                // wire: No wire data provided" plus the parameter-name line.
                throw new Exception("Failed to create wire: " + ex.Message);
            }
        }
    }
}
