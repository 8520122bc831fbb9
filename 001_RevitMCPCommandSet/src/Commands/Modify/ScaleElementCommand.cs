/*
 * Turns the request, or its data object, into a scale setting, stores it on the scale handler and
 * raises its external event, then returns the handler's result if the event completes within 10
 * seconds. The handler is built once in the constructor and shared by all calls, so each call
 * replaces the stored setting before the raise.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Services.Modify;
using RevitMCPSDK.API.Base;
using System;

namespace RevitMCPCommandSet.Commands.Modify
{
    /// <summary>
    /// Revit Element Scale Command using completely asynchronous mode
    /// </summary>
    public class ScaleElementCommand : ExternalEventCommandBase
    {
        private ScaleElementEventHandler _handler => (ScaleElementEventHandler)Handler;
        public override string CommandName => "scale_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public ScaleElementCommand(UIApplication uiApp)
            : base(new ScaleElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Scale Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                ScaleElementSetting ScaleElementSetting = new ScaleElementSetting();
                // A data key holding JSON null still takes this branch, since the indexer returns
                // a null-valued token; ToObject then gives null for the check below.
                if (parameters["data"] != null)
                {
                    ScaleElementSetting = parameters["data"].ToObject<ScaleElementSetting>();
                }
                else
                {
                    ScaleElementSetting = parameters.ToObject<ScaleElementSetting>();
                }
                if (ScaleElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(ScaleElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Scale element timeout");
                }
            }
            catch (Exception ex)
            {
                // The wrap loses the exception's type and stack. A timeout, for example, reads
                // "Scale element failed: Scale element timeout", and a null payload reads "Scale
                // element failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Scale element failed: {ex.Message}");
            }
        }
    }
}
