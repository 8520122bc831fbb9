/*
 * Runs the get_electrical_settings read by storing an ElectricalSettingsRequestInfo on the
 * GetElectricalSettingsEventHandler, raising its event and waiting up to 15000 ms. It returns the
 * handler's Result or a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class GetElectricalSettingsCommand : NudgingCommandBase
    {
        private GetElectricalSettingsEventHandler _handler => (GetElectricalSettingsEventHandler)Handler;

        public override string CommandName => "get_electrical_settings";

        public GetElectricalSettingsCommand(UIApplication uiApp)
            : base(new GetElectricalSettingsEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A missing body or a null conversion falls back to a default
                // ElectricalSettingsRequestInfo. Unlike the creation commands, this read therefore
                // never rejects an empty request.
                ElectricalSettingsRequestInfo request = parameters?.ToObject<ElectricalSettingsRequestInfo>()
                    ?? new ElectricalSettingsRequestInfo();

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get electrical settings operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get electrical settings: " + ex.Message);
            }
        }
    }
}
