/*
 * Converts a manage_circuit request into a CircuitManageInfo, stores it on the
 * ManageCircuitEventHandler given to the base constructor, raises the event and waits up to 15000
 * ms. A completed run returns the handler's Result, and an expired wait returns a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class ManageCircuitCommand : NudgingCommandBase
    {
        private ManageCircuitEventHandler _handler => (ManageCircuitEventHandler)Handler;

        public override string CommandName => "manage_circuit";

        public ManageCircuitCommand(UIApplication uiApp)
            : base(new ManageCircuitEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Unlike the zone and insulation commands, a missing body is an error here and is
                // not replaced by a default request.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No circuit data provided");
                }

                CircuitManageInfo request = parameters.ToObject<CircuitManageInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No circuit data provided");
                }

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Manage circuit operation timed out");
            }
            catch (Exception ex)
            {
                // Only the message is kept. A null body reads "Failed to manage circuit: No
                // circuit data provided" followed by the parameter-name line.
                throw new Exception("Failed to manage circuit: " + ex.Message);
            }
        }
    }
}
