/*
 * Answers analyze_layout_design by feeding the JSON parameters to an
 * AnalyzeLayoutDesignEventHandler, raising it, and returning its Result if the wait ends in time.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that analyzes layout design in Revit
    /// </summary>
    public class AnalyzeLayoutDesignCommand : ExternalEventCommandBase
    {
        private AnalyzeLayoutDesignEventHandler _handler => (AnalyzeLayoutDesignEventHandler)Handler;
        public override string CommandName => "analyze_layout_design";
        public AnalyzeLayoutDesignCommand(UIApplication uiApp)
            : base(new AnalyzeLayoutDesignEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Comes first because the handler reads these parameters when it runs.
                _handler.SetParameters(parameters);
                // 300000 ms equals five minutes.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("analyze_layout_design operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps every error, so a timeout reads "analyze_layout_design failed:
                // analyze_layout_design operation timed out".
                throw new Exception("analyze_layout_design failed: " + ex.Message, ex);
            }
        }
    }
}
