/*
 * Reads a JoinGeometrySetting from data or from the whole request, so an unjoin request has the
 * same shape as a join request. It stores the setting on the unjoin handler and raises its
 * external event, then returns the handler's result if the event completes within 10 seconds. The
 * handler from the constructor is reused by every call, and each call replaces its setting.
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
    /// Revit Element Unjoin Command using completely asynchronous mode
    /// </summary>
    public class UnjoinGeometryCommand : ExternalEventCommandBase
    {
        private UnjoinGeometryEventHandler _handler => (UnjoinGeometryEventHandler)Handler;
        public override string CommandName => "unjoin_geometry";

        /// <summary>
        /// Constructor
        /// </summary>
        public UnjoinGeometryCommand(UIApplication uiApp)
            : base(new UnjoinGeometryEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Unjoin Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                JoinGeometrySetting UnjoinGeometrySetting = new JoinGeometrySetting();
                // JSON null under data is a token, not a C# null, so this branch runs and ToObject
                // returns null. The check below then throws.
                if (parameters["data"] != null)
                {
                    UnjoinGeometrySetting = parameters["data"].ToObject<JoinGeometrySetting>();
                }
                else
                {
                    UnjoinGeometrySetting = parameters.ToObject<JoinGeometrySetting>();
                }
                if (UnjoinGeometrySetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(UnjoinGeometrySetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Unjoin geometry timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller. For example, data set to null gives "Unjoin
                // geometry failed: AI parameters are empty (Parameter 'data')", and a timeout
                // gives "Unjoin geometry failed: Unjoin geometry timeout".
                throw new Exception($"Unjoin geometry failed: {ex.Message}");
            }
        }
    }
}
