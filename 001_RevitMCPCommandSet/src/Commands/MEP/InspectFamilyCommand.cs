/*
 * Converts an inspect_family request into a FamilyInspectInfo, stores it on the
 * InspectFamilyEventHandler given to the base constructor, raises the event and waits up to 45000
 * ms. A completed run returns the handler's Result, and an expired wait returns a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    /// <summary>
    /// Read of a loadable family definition. 45s timeout: EditFamily opens a complete
    /// family document and is slower than the other read tools in this commandset.
    /// </summary>
    public class InspectFamilyCommand : NudgingCommandBase
    {
        private InspectFamilyEventHandler _handler => (InspectFamilyEventHandler)Handler;

        public override string CommandName => "inspect_family";

        public InspectFamilyCommand(UIApplication uiApp)
            : base(new InspectFamilyEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No inspect data provided");
                }

                // A null body is rejected above. This second guard covers a conversion that yields
                // null and reports it under the name data.
                FamilyInspectInfo request = parameters.ToObject<FamilyInspectInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No inspect data provided");
                }

                _handler.SetParameters(request);
                // 45000 ms is the limit the class summary gives for this slower read. If it
                // passes, Result is not read and the TimedOut reply below is returned instead.
                if (RaiseAndWaitForCompletion(45000))
                {
                    return _handler.Result;
                }
                return TimedOut("Inspect family operation timed out (EditFamily opens a full family document; this is slower than every other read in this commandset)");
            }
            catch (Exception ex)
            {
                // Failures from both guards and from the conversion arrive as a plain Exception
                // with this prefix and the original message.
                throw new Exception("Failed to inspect family: " + ex.Message);
            }
        }
    }
}
