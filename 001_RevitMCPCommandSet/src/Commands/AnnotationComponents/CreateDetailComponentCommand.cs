/*
 * Runs create_detail_component by giving its JSON parameters to a
 * CreateDetailComponentEventHandler made once in the constructor, raising it, and returning that
 * handler's Result.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates detail components in Revit
    /// </summary>
    public class CreateDetailComponentCommand : ExternalEventCommandBase
    {
        private CreateDetailComponentEventHandler _handler => (CreateDetailComponentEventHandler)Handler;
        public override string CommandName => "create_detail_component";
        public CreateDetailComponentCommand(UIApplication uiApp)
            : base(new CreateDetailComponentEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Parameters are stored before raising so the handler has them when it runs.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_detail_component operation timed out");
            }
            catch (Exception ex)
            {
                // The timeout thrown above is wrapped too, giving "create_detail_component failed:
                // create_detail_component operation timed out" with the original as
                // InnerException.
                throw new Exception("create_detail_component failed: " + ex.Message, ex);
            }
        }
    }
}
