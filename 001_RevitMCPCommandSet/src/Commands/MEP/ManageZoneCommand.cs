/*
 * Runs manage_zone by storing a ZoneRequestInfo on the ManageZoneEventHandler, raising its event
 * and waiting up to 30000 ms. It returns the handler's Result or a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class ManageZoneCommand : NudgingCommandBase
    {
        private ManageZoneEventHandler _handler => (ManageZoneEventHandler)Handler;

        public override string CommandName => "manage_zone";

        public ManageZoneCommand(UIApplication uiApp)
            : base(new ManageZoneEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // An empty or null body becomes a default ZoneRequestInfo, so this command never
                // rejects missing input.
                ZoneRequestInfo request = parameters?.ToObject<ZoneRequestInfo>()
                    ?? new ZoneRequestInfo();

                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }
                return TimedOut("Manage zone operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to manage zone: " + ex.Message);
            }
        }
    }
}
