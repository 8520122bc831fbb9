/*
 * Converts a build_duct_network request into a DuctNetworkCreationInfo, hands it to a
 * BuildDuctNetworkEventHandler and waits up to 110 seconds for its result. Missing or
 * unconvertible data throws before the handler is given anything. A timeout returns an explanatory
 * envelope rather than an exception, and every exception is rethrown with the prefix "Failed to
 * build duct network".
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
    /// Places a batch of duct segments plus connecting fittings.
    /// </summary>
    public class BuildDuctNetworkCommand : NudgingCommandBase
    {
        private BuildDuctNetworkEventHandler _handler => (BuildDuctNetworkEventHandler)Handler;
        public override string CommandName => "build_duct_network";

        public BuildDuctNetworkCommand(UIApplication uiApp)
            : base(new BuildDuctNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Duct data is required, so a missing request is an error here.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No duct network data provided");

                // A null conversion result is treated the same as a missing request.
                var data = parameters.ToObject<DuctNetworkCreationInfo>();
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No duct network data provided");

                // The handler must get the data before the event is raised, or it would run
                // without the request.
                _handler.SetParameters(data);
                // Higher timeout than simple query handlers: a big batch of
                // segments and fittings can take a long time to place.
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }

                // Returned through TimedOut, so a timeout reaches the caller as a result carrying
                // guidance about batch size and blocking dialogs; the 110 s in the text matches
                // the wait above.
                return TimedOut("build_duct_network timed out after 110s waiting " +
                    "for the Revit ExternalEvent. The handler's TransactionGroup " +
                    "still assimilates or rolls back on its own (no half-built " +
                    "network is left behind by this timeout), but no result envelope " +
                    "could be returned - re-run with a smaller network or check Revit " +
                    "for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                // Only the message is kept when the exception is rethrown.
                throw new Exception($"Failed to build duct network: {ex.Message}");
            }
        }
    }
}
