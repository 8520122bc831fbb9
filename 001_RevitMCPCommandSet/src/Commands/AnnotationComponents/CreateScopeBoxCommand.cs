/*
 * Executes create_scope_box through a CreateScopeBoxEventHandler created in the constructor:
 * parameters in, event raised, Result out.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates scope boxes in Revit
    /// </summary>
    public class CreateScopeBoxCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast holds because the constructor passes a CreateScopeBoxEventHandler to the base.
        /// </summary>
        private CreateScopeBoxEventHandler _handler => (CreateScopeBoxEventHandler)Handler;
        public override string CommandName => "create_scope_box";
        public CreateScopeBoxCommand(UIApplication uiApp)
            : base(new CreateScopeBoxEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // 300000 milliseconds equals five minutes; a timeout skips reading Result.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_scope_box operation timed out");
            }
            catch (Exception ex)
            {
                // Any exception, the timeout included, becomes one prefixed "create_scope_box
                // failed: " with the original kept inside.
                throw new Exception("create_scope_box failed: " + ex.Message, ex);
            }
        }
    }
}
