/*
 * Converts an insert_mep_accessory request into a MepAccessoryInsertionInfo, stores it on the
 * InsertMepAccessoryEventHandler together with a hostPipeId read separately from the raw JSON,
 * raises the event and waits up to 30000 ms. A completed run returns the handler's Result, and an
 * expired wait returns a TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class InsertMepAccessoryCommand : NudgingCommandBase
    {
        private InsertMepAccessoryEventHandler _handler => (InsertMepAccessoryEventHandler)Handler;

        public override string CommandName => "insert_mep_accessory";

        public InsertMepAccessoryCommand(UIApplication uiApp)
            : base(new InsertMepAccessoryEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No accessory data provided");
                }

                MepAccessoryInsertionInfo request = parameters.ToObject<MepAccessoryInsertionInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No accessory data provided");
                }

                // hostPipeId is read straight from the body as a string and passed as its own
                // argument. If the key is absent, null is passed.
                _handler.SetParameters(request, parameters.Value<string>("hostPipeId"));
                // The wait is 30000 ms, twice the 15000 ms that the simple creation commands use.
                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }
                return TimedOut("Insert MEP accessory operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to insert MEP accessory: " + ex.Message);
            }
        }
    }
}
