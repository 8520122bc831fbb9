/*
 * Runs the inspect_mep_system read by storing an InspectSystemRequestInfo on the
 * InspectMepSystemEventHandler, raising its event and waiting up to 90000 ms. It returns the
 * handler's Result or a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class InspectMepSystemCommand : NudgingCommandBase
    {
        private InspectMepSystemEventHandler _handler => (InspectMepSystemEventHandler)Handler;

        public override string CommandName => "inspect_mep_system";

        public InspectMepSystemCommand(UIApplication uiApp)
            : base(new InspectMepSystemEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A missing body or a null conversion becomes a default InspectSystemRequestInfo,
                // so a call with no parameters still runs.
                InspectSystemRequestInfo request = parameters?.ToObject<InspectSystemRequestInfo>()
                    ?? new InspectSystemRequestInfo();

                _handler.SetParameters(request);
                // This read waits 90000 ms, six times the 15000 ms that the creation commands use.
                if (RaiseAndWaitForCompletion(90000))
                {
                    return _handler.Result;
                }
                return TimedOut("Inspect MEP system operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to inspect MEP system: " + ex.Message);
            }
        }
    }
}
