/*
 * Serves run_energy_analysis by storing its JSON parameters in a RunEnergyAnalysisEventHandler,
 * raising it and returning its Result once the handler reports completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that runs energy analysis in Revit
    /// </summary>
    public class RunEnergyAnalysisCommand : ExternalEventCommandBase
    {
        private RunEnergyAnalysisEventHandler _handler => (RunEnergyAnalysisEventHandler)Handler;
        public override string CommandName => "run_energy_analysis";
        public RunEnergyAnalysisCommand(UIApplication uiApp)
            : base(new RunEnergyAnalysisEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Set first, because the handler reads these parameters when it runs.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Reached only when the five-minute wait returns false.
                throw new TimeoutException("run_energy_analysis operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps every error, the timeout included, with a "run_energy_analysis failed: "
                // prefix and the original as InnerException.
                throw new Exception("run_energy_analysis failed: " + ex.Message, ex);
            }
        }
    }
}
