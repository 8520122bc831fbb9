/*
 * Carries out create_reference_plane by storing the JSON parameters in a
 * CreateReferencePlaneEventHandler, raising it and returning the handler's Result when the wait
 * succeeds.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates reference planes in Revit
    /// </summary>
    public class CreateReferencePlaneCommand : ExternalEventCommandBase
    {
        private CreateReferencePlaneEventHandler _handler => (CreateReferencePlaneEventHandler)Handler;
        public override string CommandName => "create_reference_plane";
        public CreateReferencePlaneCommand(UIApplication uiApp)
            : base(new CreateReferencePlaneEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Storing parameters first matters: the handler works from them once raised.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Reached only when the five-minute wait returns false.
                throw new TimeoutException("create_reference_plane operation timed out");
            }
            catch (Exception ex)
            {
                // The catch also wraps this timeout, so callers see "create_reference_plane
                // failed: create_reference_plane operation timed out".
                throw new Exception("create_reference_plane failed: " + ex.Message, ex);
            }
        }
    }
}
