/*
 * Serves check_building_code_compliance by passing its JSON parameters to a
 * CheckBuildingCodeComplianceEventHandler, raising it, and returning the handler's Result when the
 * wait succeeds.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that checks building code compliance in Revit
    /// </summary>
    public class CheckBuildingCodeComplianceCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Typed access to the base Handler; the cast holds because the constructor passes this
        /// handler type.
        /// </summary>
        private CheckBuildingCodeComplianceEventHandler _handler => (CheckBuildingCodeComplianceEventHandler)Handler;
        public override string CommandName => "check_building_code_compliance";
        public CheckBuildingCodeComplianceCommand(UIApplication uiApp)
            : base(new CheckBuildingCodeComplianceEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // 300000 ms is five minutes; Result is read only after completion.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("check_building_code_compliance operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps every failure, so a timeout appears as "check_building_code_compliance
                // failed: check_building_code_compliance operation timed out".
                throw new Exception("check_building_code_compliance failed: " + ex.Message, ex);
            }
        }
    }
}
