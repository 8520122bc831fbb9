/*
 * Deserializes a parameter-edit setting from the request's data object, or from the request
 * itself, stores it on the edit handler and raises its external event, then returns the handler's
 * result if the event ends within 10 seconds. The handler is created with the command and shared
 * by all its calls, so the setting must be stored before the raise and is replaced on each call.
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
    /// Revit Element Edit Parameters Command using completely asynchronous mode
    /// </summary>
    public class EditElementParametersCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Casts the base Handler on each access, so that the edit handler's SetParameters and
        /// Result can be used.
        /// </summary>
        private EditElementParametersEventHandler _handler => (EditElementParametersEventHandler)Handler;
        public override string CommandName => "edit_element_parameters";

        /// <summary>
        /// Constructor
        /// </summary>
        public EditElementParametersCommand(UIApplication uiApp)
            : base(new EditElementParametersEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Edit Parameters Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                EditElementParametersSetting EditElementParametersSetting = new EditElementParametersSetting();
                // JSON null under data is a JValue, not a C# null, so this branch runs and
                // ToObject returns null for the check below. Without the key, the request object
                // itself is read and is never null.
                if (parameters["data"] != null)
                {
                    EditElementParametersSetting = parameters["data"].ToObject<EditElementParametersSetting>();
                }
                else
                {
                    EditElementParametersSetting = parameters.ToObject<EditElementParametersSetting>();
                }
                if (EditElementParametersSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(EditElementParametersSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Edit element parameters timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried forward, e.g. "Edit element parameters failed: Edit
                // element parameters timeout" when the event does not finish in 10 seconds.
                throw new Exception($"Edit element parameters failed: {ex.Message}");
            }
        }
    }
}
