/*
 * Returns the project context under the command name get_project_context. The parameters become a
 * ProjectContextRequestInfo, which the GetProjectContextEventHandler from the constructor receives
 * before being raised.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class GetProjectContextCommand : NudgingCommandBase
    {
        private GetProjectContextEventHandler _handler => (GetProjectContextEventHandler)Handler;

        public override string CommandName => "get_project_context";

        public GetProjectContextCommand(UIApplication uiApp) : base(new GetProjectContextEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Missing parameters fall back to a default ProjectContextRequestInfo, so the
                // command also works with no arguments.
                var requestInfo = parameters?.ToObject<ProjectContextRequestInfo>() ?? new ProjectContextRequestInfo();
                _handler.SetParameters(requestInfo);

                // 15000 ms is 15 seconds; when the wait expires, the reply comes from TimedOut
                // rather than from an exception.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get project context operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get project context: {ex.Message}");
            }
        }
    }
}
