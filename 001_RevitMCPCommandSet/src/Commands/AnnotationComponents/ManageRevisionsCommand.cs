/*
 * Handles manage_revisions by forwarding its JSON parameters to a ManageRevisionsEventHandler,
 * raising it, and returning the handler's Result once it signals completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that manages revisions in Revit
    /// </summary>
    public class ManageRevisionsCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The cast holds only while the constructor keeps passing ManageRevisionsEventHandler to
        /// the base.
        /// </summary>
        private ManageRevisionsEventHandler _handler => (ManageRevisionsEventHandler)Handler;
        public override string CommandName => "manage_revisions";
        public ManageRevisionsCommand(UIApplication uiApp)
            : base(new ManageRevisionsEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // Result is read only after a true return, meaning the handler finished within
                // 300000 ms.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("manage_revisions operation timed out");
            }
            catch (Exception ex)
            {
                // Also catches the timeout above and rewraps it.
                throw new Exception("manage_revisions failed: " + ex.Message, ex);
            }
        }
    }
}
