/*
 * Converts a create_duct_fitting request into a DuctFittingCreationInfo, stores it on the
 * CreateDuctFittingEventHandler given to the base constructor, raises the event and waits up to
 * 15000 ms. A completed run returns the handler's Result, and an expired wait returns a TimedOut
 * reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class CreateDuctFittingCommand : NudgingCommandBase
    {
        private CreateDuctFittingEventHandler _handler => (CreateDuctFittingEventHandler)Handler;

        public override string CommandName => "create_duct_fitting";

        public CreateDuctFittingCommand(UIApplication uiApp)
            : base(new CreateDuctFittingEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No duct fitting data provided");
                }

                DuctFittingCreationInfo request = parameters.ToObject<DuctFittingCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No duct fitting data provided");
                }

                _handler.SetParameters(request);
                // 15000 ms is the short wait that most commands here use. Result is read only when
                // this returns true, so this caller never receives a result that finishes after
                // the wait expires.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Create duct fitting operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to create duct fitting: " + ex.Message);
            }
        }
    }
}
