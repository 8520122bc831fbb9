/*
 * Reads a curtain wall setting from data or from the whole request, stores it on the curtain wall
 * handler and raises its external event, then returns the handler's result if the event completes
 * within 10 seconds. The handler is created with the command and shared by all its calls.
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
    /// Revit Curtain Wall Creation Command using completely asynchronous mode
    /// </summary>
    public class CreateCurtainWallCommand : ExternalEventCommandBase
    {
        private CreateCurtainWallEventHandler _handler => (CreateCurtainWallEventHandler)Handler;
        public override string CommandName => "create_curtain_wall";

        /// <summary>
        /// Constructor
        /// </summary>
        public CreateCurtainWallCommand(UIApplication uiApp)
            : base(new CreateCurtainWallEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Curtain Wall Creation Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                var payload = parameters["data"]?.ToObject<CreateCurtainWallSetting>()
                              ?? parameters.ToObject<CreateCurtainWallSetting>();

                // When data is JSON null, the first ToObject returns null, and ?? falls back to
                // reading the whole request object, including its data key, rather than failing
                // here.
                if (payload == null)
                    throw new ArgumentNullException("data");




                // The setting is stored before the raise so that it is in place on the shared
                // handler, replacing whatever the previous call left.
                _handler.SetParameters(payload);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Create curtain wall timeout");
                }
            }
            catch (Exception ex)
            {
                // The exception type is dropped and only the message remains, e.g. "Create curtain
                // wall failed: Create curtain wall timeout".
                throw new Exception($"Create curtain wall failed: {ex.Message}");
            }
        }
    }
}
