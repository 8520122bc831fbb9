/*
 * Runs measure_distance by placing the JSON parameters on a MeasureDistanceEventHandler, raising
 * it, and returning the handler's Result after it finishes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that measures distance between Revit elements
    /// </summary>
    public class MeasureDistanceCommand : ExternalEventCommandBase
    {
        private MeasureDistanceEventHandler _handler => (MeasureDistanceEventHandler)Handler;
        public override string CommandName => "measure_distance";
        public MeasureDistanceCommand(UIApplication uiApp)
            : base(new MeasureDistanceEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Must precede raising, since the handler works from these parameters.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Follows a false return, meaning 300000 ms (five minutes) passed without
                // completion.
                throw new TimeoutException("measure_distance operation timed out");
            }
            catch (Exception ex)
            {
                // Also wraps the timeout, giving "measure_distance failed: measure_distance
                // operation timed out".
                throw new Exception("measure_distance failed: " + ex.Message, ex);
            }
        }
    }
}
