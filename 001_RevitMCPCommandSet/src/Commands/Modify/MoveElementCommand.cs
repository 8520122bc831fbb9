/*
 * Converts the request, or its data object, into a move setting, stores it on the move handler and
 * raises its external event, then returns the handler's result if the event completes within 10
 * seconds. The handler is built in the constructor and shared by all calls to this command, so
 * each call replaces the setting left by the last one.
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
    /// Revit Element Move Command using completely asynchronous mode
    /// </summary>
    public class MoveElementCommand : ExternalEventCommandBase
    {
        private MoveElementEventHandler _handler => (MoveElementEventHandler)Handler;
        public override string CommandName => "move_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public MoveElementCommand(UIApplication uiApp)
            : base(new MoveElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Move Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                MoveElementSetting moveElementSetting = new MoveElementSetting();
                // JSON null under data is a token rather than a C# null, so this branch is taken
                // and ToObject yields null for the check below. The object-form branch never
                // yields null.
                if (parameters["data"] != null)
                {
                    moveElementSetting = parameters["data"].ToObject<MoveElementSetting>();
                }
                else
                {
                    moveElementSetting = parameters.ToObject<MoveElementSetting>();
                }
                if (moveElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");




                // Set parameters
                _handler.SetParameters(moveElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Move element timeout");
                }
            }
            catch (Exception ex)
            {
                // The type and stack of the caught exception are lost. For example, data set to
                // null becomes "Move element failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Move element failed: {ex.Message}");
            }
        }
    }
}
