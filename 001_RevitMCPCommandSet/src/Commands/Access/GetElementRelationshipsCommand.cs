/*
 * Answers get_element_relationships by handing its JSON parameters to a
 * GetElementRelationshipsEventHandler, raising it, and returning that handler's Result on
 * completion.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Access;

namespace RevitMCPCommandSet.Commands.Access
{
    /// <summary>
    /// Command that gets element relationships in Revit
    /// </summary>
    public class GetElementRelationshipsCommand : ExternalEventCommandBase
    {
        /// <summary>
        /// The constructor supplies a GetElementRelationshipsEventHandler to the base, which is
        /// what this cast relies on.
        /// </summary>
        private GetElementRelationshipsEventHandler _handler => (GetElementRelationshipsEventHandler)Handler;
        public override string CommandName => "get_element_relationships";
        public GetElementRelationshipsCommand(UIApplication uiApp)
            : base(new GetElementRelationshipsEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                _handler.SetParameters(parameters);
                // 300000 ms is five minutes; on a false return Result is not read.
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("get_element_relationships operation timed out");
            }
            catch (Exception ex)
            {
                // Wraps the timeout and other errors, keeping the original as InnerException.
                throw new Exception("get_element_relationships failed: " + ex.Message, ex);
            }
        }
    }
}
