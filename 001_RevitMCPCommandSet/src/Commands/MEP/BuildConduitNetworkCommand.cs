/*
 * Converts a build_conduit_network request into a ConduitNetworkCreationInfo, hands it to a
 * BuildConduitNetworkEventHandler and waits up to 110 seconds for its result. A null request or a
 * null conversion throws before the handler is given any data. A timeout returns an explanatory
 * envelope rather than an exception, and every exception is rethrown with the prefix "Failed to
 * build conduit network".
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
    /// Places a batch of conduit segments plus connecting fittings.
    /// </summary>
    public class BuildConduitNetworkCommand : NudgingCommandBase
    {
        private BuildConduitNetworkEventHandler _handler => (BuildConduitNetworkEventHandler)Handler;
        public override string CommandName => "build_conduit_network";

        public BuildConduitNetworkCommand(UIApplication uiApp)
            : base(new BuildConduitNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Conduit data is required; there is no default request as there is for the query
                // commands.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No conduit network data provided");

                // The conversion result is checked separately, because a null here would otherwise
                // reach the handler.
                var data = parameters.ToObject<ConduitNetworkCreationInfo>();
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No conduit network data provided");

                // The request must be set before raising, so the handler holds the data when it
                // runs.
                _handler.SetParameters(data);
                // Higher timeout than simple query handlers: a big batch of
                // segments and fittings can take a long time to place.
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }

                // Returned rather than thrown, so the caller gets the retry guidance as a result;
                // it states the same 110 s that is passed to the wait above.
                return TimedOut("build_conduit_network timed out after 110s " +
                    "waiting for the Revit ExternalEvent. The handler's Transaction " +
                    "still commits or rolls back on its own (no half-built network is " +
                    "left behind by this timeout), but no result envelope could be " +
                    "returned - re-run with a smaller network or check Revit for a " +
                    "modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                // This also catches the ArgumentNullException thrown above and passes on only its
                // message.
                throw new Exception($"Failed to build conduit network: {ex.Message}");
            }
        }
    }
}
