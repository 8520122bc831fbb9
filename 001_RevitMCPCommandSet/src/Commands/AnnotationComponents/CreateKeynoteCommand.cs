/*
 * Turns a create_keynote request into a run of CreateKeynoteEventHandler and returns whatever that
 * handler left in Result.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates keynotes in Revit
    /// </summary>
    public class CreateKeynoteCommand : ExternalEventCommandBase
    {
        private CreateKeynoteEventHandler _handler => (CreateKeynoteEventHandler)Handler;
        public override string CommandName => "create_keynote";
        public CreateKeynoteCommand(UIApplication uiApp)
            : base(new CreateKeynoteEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Must come before raising, since the handler reads these parameters when it
                // executes.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_keynote operation timed out");
            }
            catch (Exception ex)
            {
                // Every failure, including the timeout above, is rethrown as a plain Exception
                // prefixed "create_keynote failed: " with the cause kept as InnerException.
                throw new Exception("create_keynote failed: " + ex.Message, ex);
            }
        }
    }
}
