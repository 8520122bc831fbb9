/*
 * Executes analyze_solar_exposure through one AnalyzeSolarExposureEventHandler: parameters are
 * stored, the handler is raised, and its Result is returned on completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that analyzes solar exposure in Revit
    /// </summary>
    public class AnalyzeSolarExposureCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Casts the base Handler back to the type the constructor supplied.
        /// </summary>
        private AnalyzeSolarExposureEventHandler _handler => (AnalyzeSolarExposureEventHandler)Handler;
        public override string CommandName => "analyze_solar_exposure";
        public AnalyzeSolarExposureCommand(UIApplication uiApp)
            : base(new AnalyzeSolarExposureEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Five-minute limit; Result is untouched when the wait returns false.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("analyze_solar_exposure operation timed out");
            }
            catch (Exception ex)
            {
                // The timeout thrown above also lands here and is wrapped with the original as
                // InnerException.
                throw new Exception("analyze_solar_exposure failed: " + ex.Message, ex);
            }
        }
    }
}
