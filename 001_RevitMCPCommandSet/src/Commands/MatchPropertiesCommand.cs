/*
 * Copies properties between elements through MatchPropertiesEventHandler. The request model bound
 * from JSON is set on the handler before the event is raised, so it is in place when the event
 * runs. The base class waits while nudging Revit and watching for dialogs, Result is read only
 * after completion, and a timeout yields the base class's report instead.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Models;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Command for matching element properties (similar to Format Painter in Revit UI)
    /// </summary>
    public class MatchPropertiesCommand : NudgingCommandBase
    {
        private MatchPropertiesEventHandler _handler => (MatchPropertiesEventHandler)Handler;

        /// <summary>
        /// Command name
        /// </summary>
        public override string CommandName => "match_element_properties";

        /// <summary>
        /// Constructor
        /// </summary>
        public MatchPropertiesCommand(UIApplication uiApp)
            : base(new MatchPropertiesEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var requestInfo = parameters?.ToObject<MatchPropertiesRequestInfo>() ?? new MatchPropertiesRequestInfo();

                _handler.SetParameters(requestInfo);

                // The 60000 ms default goes through CommandTimeouts.Resolve, so a configured
                // override can replace it.
                bool completed = RaiseAndWaitForCompletion(60000);
                if (!completed)
                {
                    return TimedOut("Match element properties operation timed out");
                }

                return _handler.Result;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to match element properties: {ex.Message}");
            }
        }
    }
}
