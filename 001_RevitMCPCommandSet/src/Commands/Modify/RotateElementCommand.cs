/*
 * Reads a rotate setting from data or from the whole request, stores it on the rotate handler and
 * raises its external event, then returns the handler's result if the event ends within 10
 * seconds. The handler is created with the command and reused by each call, so SetParameters must
 * precede the raise and replaces the last call's setting.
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
    /// Revit Element Rotate Command using completely asynchronous mode
    /// </summary>
    public class RotateElementCommand : ExternalEventCommandBase
    {
        private RotateElementEventHandler _handler => (RotateElementEventHandler)Handler;
        public override string CommandName => "rotate_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public RotateElementCommand(UIApplication uiApp)
            : base(new RotateElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Rotate Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                RotateElementSetting RotateElementSetting = new RotateElementSetting();
                // JSON null under data is not a C# null, so this branch is taken and ToObject
                // returns null. The whole-object branch always yields an instance, so only that
                // case hits the throw below.
                if (parameters["data"] != null)
                {
                    RotateElementSetting = parameters["data"].ToObject<RotateElementSetting>();
                }
                else
                {
                    RotateElementSetting = parameters.ToObject<RotateElementSetting>();
                }
                if (RotateElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(RotateElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Rotate element timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, e.g. "Rotate element failed: Rotate element timeout"
                // when the event does not finish in 10 seconds, or "Rotate element failed: AI
                // parameters are empty (Parameter 'data')" for a null payload.
                throw new Exception($"Rotate element failed: {ex.Message}");
            }
        }
    }
}
