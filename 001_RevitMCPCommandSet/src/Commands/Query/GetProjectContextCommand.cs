/*
 * Produces a summary of the active model. It converts the request into a
 * ProjectContextRequestInfo, runs a GetProjectContextEventHandler and waits up to 15 seconds. A
 * null request becomes a default request object, so calling with no parameters is valid. A timeout
 * returns TimedOut's envelope, and exceptions are rethrown with the prefix "Failed to get project
 * context".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Query;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    /// <summary>
    /// Produces a summary of the active model.
    /// </summary>
    public class GetProjectContextCommand : NudgingCommandBase
    {
        private GetProjectContextEventHandler _handler => (GetProjectContextEventHandler)Handler;
        public override string CommandName => "get_project_context";

        public GetProjectContextCommand(UIApplication uiApp)
            : base(new GetProjectContextEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request gives a new ProjectContextRequestInfo rather than an error.
                var request = parameters?.ToObject<ProjectContextRequestInfo>()
                    ?? new ProjectContextRequestInfo();

                _handler.SetParameters(request);
                // The 15000 ms window is one of the shortest used by these commands.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }

                return TimedOut("Get project context operation timed out");
            }
            catch (Exception ex)
            {
                // Callers see only the message text, not the original exception type.
                throw new Exception($"Failed to get project context: {ex.Message}");
            }
        }
    }
}
