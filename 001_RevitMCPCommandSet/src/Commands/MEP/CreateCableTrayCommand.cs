/*
 * Converts a create_cable_tray request into a CableTrayCreationInfo, stores it on the
 * CreateCableTrayEventHandler given to the base constructor, raises the event and waits up to
 * 15000 ms. On completion the handler's Result is returned; otherwise a TimedOut reply is
 * returned.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreateCableTrayCommand : NudgingCommandBase
    {
        private CreateCableTrayEventHandler _handler => (CreateCableTrayEventHandler)Handler;

        public override string CommandName => "create_cable_tray";

        public CreateCableTrayCommand(UIApplication uiApp)
            : base(new CreateCableTrayEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null body fails here. The caller then sees "Failed to create cable tray: No
                // cable tray data provided" followed by the parameter-name line that
                // ArgumentNullException appends.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No cable tray data provided");
                }

                CableTrayCreationInfo request = parameters.ToObject<CableTrayCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No cable tray data provided");
                }

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create cable tray operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to create cable tray: " + ex.Message);
            }
        }
    }
}
