/*
 * Handles optimize_room_layout: the JSON parameters go to an OptimizeRoomLayoutEventHandler, the
 * handler is raised, and its Result is returned if it completes in time.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Analysis;

namespace RevitMCPCommandSet.Commands.Analysis
{
    /// <summary>
    /// Command that optimizes room layout in Revit
    /// </summary>
    public class OptimizeRoomLayoutCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast holds only because the constructor passes an OptimizeRoomLayoutEventHandler to
        /// the base.
        /// </summary>
        private OptimizeRoomLayoutEventHandler _handler => (OptimizeRoomLayoutEventHandler)Handler;
        public override string CommandName => "optimize_room_layout";
        public OptimizeRoomLayoutCommand(UIApplication uiApp)
            : base(new OptimizeRoomLayoutEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Waits up to 300000 ms, five minutes, before giving up.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("optimize_room_layout operation timed out");
            }
            catch (Exception ex)
            {
                // The cause, such as the timeout above, stays available as InnerException.
                throw new Exception("optimize_room_layout failed: " + ex.Message, ex);
            }
        }
    }
}
