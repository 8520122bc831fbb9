/*
 * Runs manage_mep_insulation by storing an InsulationRequestInfo on the
 * ManageMepInsulationEventHandler, raising its event and waiting up to 60000 ms. It returns the
 * handler's Result or a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class ManageMepInsulationCommand : NudgingCommandBase
    {
        private ManageMepInsulationEventHandler _handler => (ManageMepInsulationEventHandler)Handler;

        public override string CommandName => "manage_mep_insulation";

        public ManageMepInsulationCommand(UIApplication uiApp)
            : base(new ManageMepInsulationEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A missing body or a null conversion falls back to a default
                // InsulationRequestInfo instead of throwing.
                InsulationRequestInfo request = parameters?.ToObject<InsulationRequestInfo>()
                    ?? new InsulationRequestInfo();

                _handler.SetParameters(request);
                // The wait is 60000 ms, four times the 15000 ms that the simple creation commands
                // use.
                if (RaiseAndWaitForCompletion(60000))
                {
                    return _handler.Result;
                }
                return TimedOut("Manage MEP insulation operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to manage MEP insulation: " + ex.Message);
            }
        }
    }
}
