/*
 * Builds a whole conduit network under the command name build_conduit_network. Execute requires a
 * parameters object and deserialises it into a ConduitNetworkCreationInfo for the
 * BuildConduitNetworkEventHandler created in the constructor. It then raises that handler and
 * blocks until it finishes or the wait runs out. A finished run returns the handler's Result, and
 * an expired wait returns the TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class BuildConduitNetworkCommand : NudgingCommandBase
    {
        private BuildConduitNetworkEventHandler _handler => (BuildConduitNetworkEventHandler)Handler;

        public override string CommandName => "build_conduit_network";

        public BuildConduitNetworkCommand(UIApplication uiApp) : base(new BuildConduitNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Both null checks throw inside the try, so the catch below rewraps them as
                // 'Failed to build conduit network: No conduit network data provided ...'.
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No conduit network data provided");
                }

                var networkInfo = parameters.ToObject<ConduitNetworkCreationInfo>();
                if (networkInfo == null)
                {
                    throw new ArgumentNullException("data", "No conduit network data provided");
                }

                _handler.SetParameters(networkInfo);

                // 110000 ms is 110 seconds, the figure the timeout message also cites.
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }
                return TimedOut("build_conduit_network timed out after 110s waiting for the Revit ExternalEvent. The handler's Transaction still commits or rolls back on its own (no half-built network is left behind by this timeout), but no result envelope could be returned - re-run with a smaller network or check Revit for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to build conduit network: {ex.Message}");
            }
        }
    }
}
