/*
 * Reads an offset setting from data or from the whole request, stores it on the offset handler and
 * raises its external event, then returns the handler's result if the event completes within 10
 * seconds. The handler is made once in the constructor and reused by every call, so the setting is
 * replaced on each call before the raise.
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
    /// Revit Element Offset Command using completely asynchronous mode
    /// </summary>
    public class OffsetElementCommand : ExternalEventCommandBase
    {
        private OffsetElementEventHandler _handler => (OffsetElementEventHandler)Handler;
        public override string CommandName => "offset_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public OffsetElementCommand(UIApplication uiApp)
            : base(new OffsetElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Offset Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                OffsetElementSetting OffsetElementSetting = new OffsetElementSetting();
                // A data key set to JSON null enters this branch because the indexer returns a
                // null-valued token; ToObject then gives null, and the check below throws.
                if (parameters["data"] != null)
                {
                    OffsetElementSetting = parameters["data"].ToObject<OffsetElementSetting>();
                }
                else
                {
                    OffsetElementSetting = parameters.ToObject<OffsetElementSetting>();
                }
                if (OffsetElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(OffsetElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Offset element timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message is preserved. A timeout, for example, reads "Offset element
                // failed: Offset element timeout", and a null payload reads "Offset element
                // failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Offset element failed: {ex.Message}");
            }
        }
    }
}
