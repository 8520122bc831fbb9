/*
 * Reads a join setting from data or from the whole request, stores it on the join handler and
 * raises its external event, then returns the handler's result if the event completes within 10
 * seconds. The handler comes from the constructor and is reused by every call on this command, so
 * each call replaces the previous setting before raising.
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
    /// Revit Element Join Command using completely asynchronous mode
    /// </summary>
    public class JoinGeometryCommand : ExternalEventCommandBase
    {
        private JoinGeometryEventHandler _handler => (JoinGeometryEventHandler)Handler;
        public override string CommandName => "join_geometry";

        /// <summary>
        /// Constructor
        /// </summary>
        public JoinGeometryCommand(UIApplication uiApp)
            : base(new JoinGeometryEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Join Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                JoinGeometrySetting JoinGeometrySetting = new JoinGeometrySetting();
                // When data holds JSON null, the indexer still returns a token, so this branch
                // runs and ToObject returns null. The check below then throws.
                if (parameters["data"] != null)
                {
                    JoinGeometrySetting = parameters["data"].ToObject<JoinGeometrySetting>();
                }
                else
                {
                    JoinGeometrySetting = parameters.ToObject<JoinGeometrySetting>();
                }
                if (JoinGeometrySetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(JoinGeometrySetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Join geometry timeout");
                }
            }
            catch (Exception ex)
            {
                // The wrapper drops the exception type and stack. For example, data set to null
                // surfaces as "Join geometry failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Join geometry failed: {ex.Message}");
            }
        }
    }
}
