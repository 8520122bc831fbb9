/*
 * Raises the capture handler's external event and waits up to 15 seconds, then returns whatever
 * result the handler produced; the incoming parameters are never read.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands
{
    public class CaptureViewCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Casts the base Handler to the capture handler on each access, so that its Reset and
        /// Result members can be reached.
        /// </summary>
        private CaptureViewEventHandler _handler => (CaptureViewEventHandler)Handler;
        public override string CommandName => "capture_view_screenshot";

        public CaptureViewCommand(UIApplication uiApp)
            : base(new CaptureViewEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.Reset(); // Reset handler state

                if (RaiseAndWaitForCompletion(15000)) { // Default timeout 15s
                    return _handler.Result; 
                }
                else
                {
                    throw new TimeoutException("Capture view operation timed out.");
                }
            }
            catch (Exception ex)
            {
                 // Unlike the sibling commands, this catch does not rethrow: any failure, the
                 // timeout included, becomes a false result that carries the message, e.g. (false,
                 // "Capture view operation timed out.").
                 return new OperationResult<bool, string>(false, ex.Message); 
            }
        }
    }
} 
