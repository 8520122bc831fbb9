/*
 * Handles calculate_daylighting: parameters go to a CalculateDaylightingEventHandler, the handler
 * is raised, and its Result comes back if it finishes within 300000 ms.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that calculates daylighting in Revit
    /// </summary>
    public class CalculateDaylightingCommand : ExternalEventCommandBase
    {
        private CalculateDaylightingEventHandler _handler => (CalculateDaylightingEventHandler)Handler;
        public override string CommandName => "calculate_daylighting";
        public CalculateDaylightingCommand(UIApplication uiApp)
            : base(new CalculateDaylightingEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Needed before raising, because the handler uses these parameters when it
                // executes.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // A false return from the wait means the five minutes ran out.
                throw new TimeoutException("calculate_daylighting operation timed out");
            }
            catch (Exception ex)
            {
                // This also wraps the timeout, keeping it as InnerException.
                throw new Exception("calculate_daylighting failed: " + ex.Message, ex);
            }
        }
    }
}
