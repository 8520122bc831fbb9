/*
 * Executes create_quantity_takeoff via a CreateQuantityTakeoffEventHandler made in the
 * constructor: parameters are set, the handler raised, and its Result returned once it completes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that creates quantity takeoff in Revit
    /// </summary>
    public class CreateQuantityTakeoffCommand : ExternalEventCommandBase
    {
        private CreateQuantityTakeoffEventHandler _handler => (CreateQuantityTakeoffEventHandler)Handler;
        public override string CommandName => "create_quantity_takeoff";
        public CreateQuantityTakeoffCommand(UIApplication uiApp)
            : base(new CreateQuantityTakeoffEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Parameters come first because the handler reads them when raised.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Only reached when the five-minute wait returns false.
                throw new TimeoutException("create_quantity_takeoff operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps this timeout and any other error with a "create_quantity_takeoff failed: "
                // prefix, keeping the original inside.
                throw new Exception("create_quantity_takeoff failed: " + ex.Message, ex);
            }
        }
    }
}
