/*
 * Builds an area setting from the request's data object, or from the request itself, stores it on
 * the area handler and raises its external event, then returns the handler's result if the event
 * finishes within 10 seconds. One handler per command is made in the constructor, and every
 * Execute call overwrites its setting before raising.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Creation;
using RevitMCPCommandSet.Services.Creation;
using RevitMCPSDK.API.Base;
using System;

namespace RevitMCPCommandSet.Commands.Creation
{
    /// <summary>
    /// Revit Area Creation Command using completely asynchronous mode
    /// </summary>
    public class CreateAreaCommand : ExternalEventCommandBase
    {
        private CreateAreaEventHandler _handler => (CreateAreaEventHandler)Handler;
        public override string CommandName => "create_area";

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateAreaCommand(UIApplication uiApp)
            : base(new CreateAreaEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Area Creation Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                CreateAreaSetting CreateAreaSetting = new CreateAreaSetting();
                // A data key set to JSON null still enters this branch, and ToObject then yields
                // null. Only that case reaches the throw below, because the whole-object branch
                // always returns an instance.
                if (parameters["data"] != null)
                {
                    CreateAreaSetting = parameters["data"].ToObject<CreateAreaSetting>();
                }
                else
                {
                    CreateAreaSetting = parameters.ToObject<CreateAreaSetting>();
                }
                if (CreateAreaSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(CreateAreaSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Create area timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message is passed on. For example, a timeout surfaces as "Create area
                // failed: Create area timeout", and a null payload as "Create area failed: AI
                // parameters are empty (Parameter 'data')".
                throw new Exception($"Create area failed: {ex.Message}");
            }
        }
    }
}
