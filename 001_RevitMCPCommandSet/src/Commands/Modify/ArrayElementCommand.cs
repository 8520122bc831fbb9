/*
 * Reads an array setting from the request, either under data or as the whole object, stores it on
 * the array handler and raises its external event, then returns the handler's result if the event
 * completes within 10 seconds. The handler is built once in the constructor and shared by every
 * call, so each call replaces the previous setting before the raise.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Services.Modify;
using RevitMCPSDK.API.Base;
using System;

namespace RevitMCPCommandSet.Commands.Modify
{
    /// <summary>
    /// Revit Element Array Command using completely asynchronous mode
    /// </summary>
    public class ArrayElementCommand : ExternalEventCommandBase
    {
        private ArrayElementEventHandler _handler => (ArrayElementEventHandler)Handler;
        public override string CommandName => "array_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public ArrayElementCommand(UIApplication uiApp)
            : base(new ArrayElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Array Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                ArrayElementSetting ArrayElementSetting = new ArrayElementSetting();
                // A data key holding JSON null is not a C# null, so this branch is taken and
                // ToObject returns null, which the check below rejects. The whole-object branch
                // always yields an instance.
                if (parameters["data"] != null)
                {
                    ArrayElementSetting = parameters["data"].ToObject<ArrayElementSetting>();
                }
                else
                {
                    ArrayElementSetting = parameters.ToObject<ArrayElementSetting>();
                }
                if (ArrayElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(ArrayElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Array element timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message survives, so the caller cannot tell a timeout from bad input by
                // type. For example, data set to null ends as "Array element failed: AI parameters
                // are empty (Parameter 'data')".
                throw new Exception($"Array element failed: {ex.Message}");
            }
        }
    }
}
