/*
 * Inspects a family under the command name inspect_family. Execute requires parameters and
 * converts them into a FamilyInspectInfo for the InspectFamilyEventHandler created in the
 * constructor. It then raises that handler and waits, returning its Result or a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class InspectFamilyCommand : NudgingCommandBase
    {
        private InspectFamilyEventHandler _handler => (InspectFamilyEventHandler)Handler;

        public override string CommandName => "inspect_family";

        public InspectFamilyCommand(UIApplication uiApp) : base(new InspectFamilyEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Null parameters and a null deserialisation result both throw inside the try, and
                // the catch rewraps them with the 'Failed to inspect family' prefix.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No inspect data provided");
                }

                var requestInfo = parameters.ToObject<FamilyInspectInfo>();
                if (requestInfo == null)
                {
                    throw new ArgumentNullException("data", "No inspect data provided");
                }

                _handler.SetParameters(requestInfo);

                // 45000 ms is 45 seconds, three times the wait used by the single-element create
                // commands.
                if (RaiseAndWaitForCompletion(45000))
                {
                    return _handler.Result;
                }
                return TimedOut("Inspect family operation timed out (EditFamily opens a full family document; this is slower than every other read in this commandset)");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to inspect family: {ex.Message}");
            }
        }
    }
}
