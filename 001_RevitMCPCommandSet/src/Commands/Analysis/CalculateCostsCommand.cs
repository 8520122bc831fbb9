/*
 * Runs calculate_costs by giving its JSON parameters to a CalculateCostsEventHandler, raising the
 * handler and returning its Result once it reports completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that calculates costs in Revit
    /// </summary>
    public class CalculateCostsCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The constructor supplies a CalculateCostsEventHandler to the base, which is what makes
        /// this cast hold.
        /// </summary>
        private CalculateCostsEventHandler _handler => (CalculateCostsEventHandler)Handler;
        public override string CommandName => "calculate_costs";
        public CalculateCostsCommand(UIApplication uiApp)
            : base(new CalculateCostsEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("calculate_costs operation timed out");
            }
            catch (Exception ex)
            {
                // All exceptions, timeout included, are rethrown with a "calculate_costs failed: "
                // prefix and the cause as InnerException.
                throw new Exception("calculate_costs failed: " + ex.Message, ex);
            }
        }
    }
}
