/*
 * Serves create_masking_region by passing the JSON parameters to its
 * CreateMaskingRegionEventHandler, raising that handler and waiting for it before returning its
 * Result.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates masking regions in Revit
    /// </summary>
    public class CreateMaskingRegionCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// Typed view of the base Handler; the constructor guarantees it is a
        /// CreateMaskingRegionEventHandler.
        /// </summary>
        private CreateMaskingRegionEventHandler _handler => (CreateMaskingRegionEventHandler)Handler;
        public override string CommandName => "create_masking_region";
        public CreateMaskingRegionCommand(UIApplication uiApp)
            : base(new CreateMaskingRegionEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Waits at most 300000 ms, that is five minutes; Result is returned only when the
                // wait returns true.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_masking_region operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps even the TimeoutException thrown above.
                throw new Exception("create_masking_region failed: " + ex.Message, ex);
            }
        }
    }
}
