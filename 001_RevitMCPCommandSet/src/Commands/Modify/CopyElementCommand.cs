/*
 * Turns the request, or its data object, into a copy setting, stores it on the copy handler and
 * raises the handler's external event, then returns its result if the event finishes within 10
 * seconds. Each command instance owns one handler from its constructor, and every Execute call
 * reuses it, overwriting the last setting.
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
    /// Revit Element Copy Command using completely asynchronous mode
    /// </summary>
    public class CopyElementCommand : ExternalEventCommandBase
    {
        private CopyElementEventHandler _handler => (CopyElementEventHandler)Handler;
        public override string CommandName => "copy_element";

        /// <summary>
        /// Constructor
        /// </summary>
        public CopyElementCommand(UIApplication uiApp)
            : base(new CopyElementEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute Revit Element Copy Command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {

                // deserialize payload: support "data" wrapper or plain object
                CopyElementSetting CopyElementSetting = new CopyElementSetting();
                // A data key set to JSON null still enters this branch, because the indexer
                // returns a null JValue rather than null; ToObject then yields null, and the check
                // below throws.
                if (parameters["data"] != null)
                {
                    CopyElementSetting = parameters["data"].ToObject<CopyElementSetting>();
                }
                else
                {
                    CopyElementSetting = parameters.ToObject<CopyElementSetting>();
                }
                if (CopyElementSetting == null)
                    throw new ArgumentNullException("data", "AI parameters are empty");
                



                // Set parameters
                _handler.SetParameters(CopyElementSetting);

                // Raise external event and wait for completion
                if (RaiseAndWaitForCompletion(10000))
                {
                    return _handler.Result;
                }
                else
                {
                    throw new TimeoutException("Copy element timeout");
                }
            }
            catch (Exception ex)
            {
                // The wrap keeps the message and drops the type. A timeout, for example, becomes
                // "Copy element failed: Copy element timeout", and a null payload becomes "Copy
                // element failed: AI parameters are empty (Parameter 'data')".
                throw new Exception($"Copy element failed: {ex.Message}");
            }
        }
    }
}
