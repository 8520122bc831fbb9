/*
 * Serves calculate_carbon_footprint by storing the JSON parameters in a
 * CalculateCarbonFootprintEventHandler, raising it, and returning its Result if it completes
 * within five minutes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that calculates carbon footprint in Revit
    /// </summary>
    public class CalculateCarbonFootprintCommand : ExternalEventCommandBase
    {
        private CalculateCarbonFootprintEventHandler _handler => (CalculateCarbonFootprintEventHandler)Handler;
        public override string CommandName => "calculate_carbon_footprint";
        public CalculateCarbonFootprintCommand(UIApplication uiApp)
            : base(new CalculateCarbonFootprintEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Order matters: parameters must be in place before the handler is raised.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Thrown only when the wait returns false after 300000 ms.
                throw new TimeoutException("calculate_carbon_footprint operation timed out");
            }
            catch (Exception ex)
            {
                // Catches that timeout as well, producing "calculate_carbon_footprint failed:
                // calculate_carbon_footprint operation timed out".
                throw new Exception("calculate_carbon_footprint failed: " + ex.Message, ex);
            }
        }
    }
}
