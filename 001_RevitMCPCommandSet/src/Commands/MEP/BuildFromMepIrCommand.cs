/*
 * Converts a build_from_mep_ir request into a MepIrPlanInfo, hands it to a
 * BuildFromMepIrEventHandler and waits up to ten minutes for its result. A plan is required: a
 * null request or a null conversion throws before the handler is given anything. On timeout it
 * returns an envelope telling the caller to read the model before retrying. Exceptions are
 * rethrown with the prefix "Failed to run the plan".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    /// <summary>
    /// Builds an MEP plan in the model.
    /// </summary>
    public class BuildFromMepIrCommand : NudgingCommandBase
    {
        private BuildFromMepIrEventHandler _handler => (BuildFromMepIrEventHandler)Handler;
        public override string CommandName => "build_from_mep_ir";

        public BuildFromMepIrCommand(UIApplication uiApp)
            : base(new BuildFromMepIrEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // There is no default plan, so a missing request is an error.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No plan provided");

                // A null conversion result gets the same "No plan provided" message as a null
                // request.
                var data = parameters.ToObject<MepIrPlanInfo>();
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No plan provided");

                _handler.SetParameters(data);
                // Much longer than the neighbouring builders' 110s: one run can
                // build a whole plan.
                if (RaiseAndWaitForCompletion(600000))
                {
                    return _handler.Result;
                }

                // Returned, not thrown, so the caller receives the warning about retrying as a
                // result.
                return TimedOut("build_from_mep_ir timed out; the group may still " +
                    "be running in Revit - read the model before retrying");
            }
            catch (Exception ex)
            {
                // The ArgumentNullException above also ends up here, and only its message is kept.
                throw new Exception($"Failed to run the plan: {ex.Message}");
            }
        }
    }
}
