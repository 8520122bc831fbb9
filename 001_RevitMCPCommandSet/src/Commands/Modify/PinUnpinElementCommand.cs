/*
 * Deserializes a pin or unpin setting from the request's data object, or from the request itself,
 * stores it on the pin handler and raises its external event, then returns the handler's result if
 * the event finishes within 10 seconds. The setting type is written with its full namespace, so it
 * always resolves to the one in Models.Modify. The constructor's handler is shared by every call,
 * and each call overwrites the previous setting.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Services.Modify;
using RevitMCPSDK.API.Base;
using System;

namespace RevitMCPCommandSet.Commands.Modify
{
    /// <summary>
    /// Revit Element Pin/Unpin Command using completely asynchronous mode
    /// </summary>
    public class PinUnpinElementCommand : ExternalEventCommandBase
    {
        private PinUnpinElementEventHandler _handler => (PinUnpinElementEventHandler)Handler;
        public override string CommandName => "pin_unpin_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public PinUnpinElementCommand(UIApplication uiApp)
            : base(new PinUnpinElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Pin/Unpin Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                RevitMCPCommandSet.Models.Modify.PinUnpinElementSetting PinUnpinElementSetting = new RevitMCPCommandSet.Models.Modify.PinUnpinElementSetting();
                // When data holds JSON null, this branch still runs, because the indexer returns a
                // token. ToObject then returns null, and the check below throws.
                if (parameters["data"] != null)
                {
                    PinUnpinElementSetting = parameters["data"].ToObject<RevitMCPCommandSet.Models.Modify.PinUnpinElementSetting>();
                }
                else
                {
                    PinUnpinElementSetting = parameters.ToObject<RevitMCPCommandSet.Models.Modify.PinUnpinElementSetting>();
                }
                if (PinUnpinElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(PinUnpinElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Pin/Unpin element timeout");
                }
            }
            catch (Exception ex)
            {
                // The original exception type is dropped. For example, data set to null reaches
                // the caller as "Pin/Unpin element failed: AI parameters are empty (Parameter
                // 'data')".
                throw new Exception($"Pin/Unpin element failed: {ex.Message}");
            }
        }
    }
}
