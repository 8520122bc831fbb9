/*
 * Answers detect_clashes by forwarding the JSON parameters to a DetectClashesEventHandler, raising
 * it, and returning its Result if it completes within five minutes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that detects clashes in Revit project
    /// </summary>
    public class DetectClashesCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast matches the DetectClashesEventHandler the constructor hands to the base.
        /// </summary>
        private DetectClashesEventHandler _handler => (DetectClashesEventHandler)Handler;
        public override string CommandName => "detect_clashes";
        public DetectClashesCommand(UIApplication uiApp)
            : base(new DetectClashesEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Result is returned only on a true return from the 300000 ms wait.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("detect_clashes operation timed out");
            }
            catch (Exception ex)
            {
                // Timeouts land here too and are wrapped.
                throw new Exception("detect_clashes failed: " + ex.Message, ex);
            }
        }
    }
}
