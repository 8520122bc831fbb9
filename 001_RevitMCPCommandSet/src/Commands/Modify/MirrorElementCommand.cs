/*
 * Builds a mirror setting from the request's data object, or from the request itself, stores it on
 * the mirror handler and raises its external event, then returns the handler's result if the event
 * finishes within 10 seconds. One handler per command instance is created in the constructor, and
 * each Execute call overwrites its setting before the raise.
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
    /// Revit Element Mirror Command using completely asynchronous mode
    /// </summary>
    public class MirrorElementCommand : ExternalEventCommandBase
    {
        private MirrorElementEventHandler _handler => (MirrorElementEventHandler)Handler;
        public override string CommandName => "mirror_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public MirrorElementCommand(UIApplication uiApp)
            : base(new MirrorElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Mirror Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                MirrorElementSetting MirrorElementSetting = new MirrorElementSetting();
                // A data key holding JSON null still takes this branch, and ToObject then gives
                // null. The whole-object branch always returns an instance, so only that case
                // reaches the throw.
                if (parameters["data"] != null)
                {
                    MirrorElementSetting = parameters["data"].ToObject<MirrorElementSetting>();
                }
                else
                {
                    MirrorElementSetting = parameters.ToObject<MirrorElementSetting>();
                }
                if (MirrorElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(MirrorElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Mirror element timeout");
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller. For example, a missed deadline reads
                // "Mirror element failed: Mirror element timeout", and a null payload reads
                // "Mirror element failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Mirror element failed: {ex.Message}");
            }
        }
    }
}
