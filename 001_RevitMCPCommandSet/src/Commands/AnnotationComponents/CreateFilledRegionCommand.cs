/*
 * Handles create_filled_region: the JSON parameters go to a single CreateFilledRegionEventHandler,
 * the event is raised, and its Result is returned if it finishes in time.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates filled regions in Revit
    /// </summary>
    public class CreateFilledRegionCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast is valid only because the constructor passes this exact handler type to the
        /// base.
        /// </summary>
        private CreateFilledRegionEventHandler _handler => (CreateFilledRegionEventHandler)Handler;
        public override string CommandName => "create_filled_region";
        public CreateFilledRegionCommand(UIApplication uiApp)
            : base(new CreateFilledRegionEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // 300000 ms is five minutes; on a false return Result is never read.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_filled_region operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("create_filled_region failed: " + ex.Message, ex);
            }
        }
    }
}
