/*
 * Converts a build_cable_tray_network request into a CableTrayNetworkCreationInfo, hands it to a
 * BuildCableTrayNetworkEventHandler and waits up to 110 seconds for its result. The request is
 * required: a null request or a null conversion throws before the handler is given anything. A
 * timeout returns a long explanatory envelope rather than throwing, and every exception is
 * rethrown with the prefix "Failed to build cable tray network".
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
    /// Places a batch of cable tray segments plus connecting fittings.
    /// </summary>
    public class BuildCableTrayNetworkCommand : NudgingCommandBase
    {
        private BuildCableTrayNetworkEventHandler _handler => (BuildCableTrayNetworkEventHandler)Handler;
        public override string CommandName => "build_cable_tray_network";

        public BuildCableTrayNetworkCommand(UIApplication uiApp)
            : base(new BuildCableTrayNetworkEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Network data is mandatory, so unlike the query commands there is no fallback to
                // a default request.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No cable tray network data provided");

                // The second null check covers a conversion that produces no object.
                var data = parameters.ToObject<CableTrayNetworkCreationInfo>();
                if (data == null)
                    throw new ArgumentNullException(nameof(data), "No cable tray network data provided");

                // The request must be stored before the raise below, since the handler reads it
                // when the event runs.
                _handler.SetParameters(data);
                // Higher timeout than simple query handlers: a big batch of
                // segments and fittings can take a long time to place.
                if (RaiseAndWaitForCompletion(110000))
                {
                    return _handler.Result;
                }

                // The message is returned through TimedOut, not thrown, so the caller gets the
                // guidance about smaller batches and blocking dialogs as a normal result.
                return TimedOut("build_cable_tray_network timed out after 110s " +
                    "waiting for the Revit ExternalEvent. The handler's transaction " +
                    "group still commits or rolls back on its own (no half-built " +
                    "network is left behind by this timeout), but no result envelope " +
                    "could be returned - re-run with a smaller network or check Revit " +
                    "for a modal dialog blocking the event queue.");
            }
            catch (Exception ex)
            {
                // The ArgumentNullException from the checks above ends up here too and keeps only
                // its message.
                throw new Exception($"Failed to build cable tray network: {ex.Message}");
            }
        }
    }
}
