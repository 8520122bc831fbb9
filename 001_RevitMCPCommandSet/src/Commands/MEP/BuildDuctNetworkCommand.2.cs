/*
 * Builds a complete duct network under the command name build_duct_network. The parameters must be
 * present and become a DuctNetworkCreationInfo, which is stored on the
 * BuildDuctNetworkEventHandler made in the constructor. The handler is then raised and this call
 * waits for it. Completion yields the handler's Result, while an expired wait yields a TimedOut
 * reply.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.MEP
{
    public class BuildDuctNetworkCommand : NudgingCommandBase
    {
        private BuildDuctNetworkEventHandler _handler => (BuildDuctNetworkEventHandler)Handler;

        public override string CommandName => "build_duct_network";

        public BuildDuctNetworkCommand(UIApplication uiApp) : base(new BuildDuctNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException(nameof(parameters), "No duct network data provided");
                }

                // A null result from ToObject is rejected as well. The catch below turns either
                // throw into 'Failed to build duct network: ...'.
                var networkInfo = parameters.ToObject<DuctNetworkCreationInfo>();
                if (networkInfo == null)
                {
                    throw new ArgumentNullException("data", "No duct network data provided");
                }

                _handler.SetParameters(networkInfo);

                // 110000 ms is 110 seconds, matching the conduit and pipe network commands.
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }
                return TimedOut("build_duct_network timed out after 110s waiting for the Revit ExternalEvent. The handler's TransactionGroup still assimilates or rolls back on its own (no half-built network is left behind by this timeout), but no result envelope could be returned - re-run with a smaller network or check Revit for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to build duct network: {ex.Message}");
            }
        }
    }
}
