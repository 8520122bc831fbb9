/*
 * Converts a build_pipe_network JSON request into a PipeNetworkCreationInfo, hands it to the
 * BuildPipeNetworkEventHandler given to the base constructor, raises the event and waits up to
 * 110000 ms. A finished run returns the handler's Result. An expired wait returns a TimedOut
 * reply. Every exception comes back as a plain Exception with a prefixed message.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    /// <summary>
    /// Supply/return pipe network builder. Unlike the other MEP commands this one is long-running,
    /// so it waits up to 110s for the Revit ExternalEvent instead of the usual 15s.
    /// </summary>
    public class BuildPipeNetworkCommand : NudgingCommandBase
    {
        /// <summary>
        /// The base Handler is cast on every access. The cast always succeeds because the
        /// constructor supplies a BuildPipeNetworkEventHandler.
        /// </summary>
        private BuildPipeNetworkEventHandler _handler => (BuildPipeNetworkEventHandler)Handler;

        public override string CommandName => "build_pipe_network";

        public BuildPipeNetworkCommand(UIApplication uiApp)
            : base(new BuildPipeNetworkEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No pipe network data provided");
                }

                PipeNetworkCreationInfo request = parameters.ToObject<PipeNetworkCreationInfo>();
                if (request == null)
                {
                    throw new ArgumentNullException("data", "No pipe network data provided");
                }

                // The request is stored before the event is raised, so the handler has it when it
                // runs. Result is read only after the wait reports completion.
                _handler.SetParameters(request);
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }
                return TimedOut("build_pipe_network timed out after 110s waiting for the Revit ExternalEvent. The handler's Transaction still commits or rolls back on its own (no half-built network is left behind by this timeout), but no result envelope could be returned - re-run with a smaller network or check Revit for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                // Only the original message survives, behind this prefix. For example, a null body
                // becomes "Failed to build pipe network: No pipe network data provided" followed
                // by the parameter-name line that ArgumentNullException adds.
                throw new Exception("Failed to build pipe network: " + ex.Message);
            }
        }
    }
}
