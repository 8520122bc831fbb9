/*
 * Builds a pipe network under the command name build_pipe_network. Execute refuses null
 * parameters, converts the rest into a PipeNetworkCreationInfo, and stores it on the
 * BuildPipeNetworkEventHandler created in the constructor before raising it. The call then blocks
 * until the handler completes, returning its Result, or until the wait expires, returning a
 * TimedOut reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class BuildPipeNetworkCommand : NudgingCommandBase
    {
        private BuildPipeNetworkEventHandler _handler => (BuildPipeNetworkEventHandler)Handler;

        public override string CommandName => "build_pipe_network";

        public BuildPipeNetworkCommand(UIApplication uiApp) : base(new BuildPipeNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No pipe network data provided");
                }

                var networkInfo = parameters.ToObject<PipeNetworkCreationInfo>();
                if (networkInfo == null)
                {
                    throw new ArgumentNullException("data", "No pipe network data provided");
                }

                // Storing the request has to come first, because the raise below passes the
                // handler nothing but a timeout.
                _handler.SetParameters(networkInfo);

                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }
                return TimedOut("build_pipe_network timed out after 110s waiting for the Revit ExternalEvent. The handler's Transaction still commits or rolls back on its own (no half-built network is left behind by this timeout), but no result envelope could be returned - re-run with a smaller network or check Revit for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                // Any failure, including the argument checks above, reaches the caller only as
                // this message-prefixed Exception.
                throw new Exception($"Failed to build pipe network: {ex.Message}");
            }
        }
    }
}
