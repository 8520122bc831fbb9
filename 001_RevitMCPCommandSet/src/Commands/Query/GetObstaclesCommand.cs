/*
 * Converts a get_obstacles request into an ObstaclesRequestInfo, gives it to a
 * GetObstaclesEventHandler and waits up to 30 seconds for its result. A missing request becomes a
 * default request object instead of an error. A timeout returns TimedOut's envelope, and
 * exceptions are rethrown with the prefix "Failed to get obstacles".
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
    /// Finds obstacles between model elements in the active document.
    /// </summary>
    public class GetObstaclesCommand : NudgingCommandBase
    {
        private GetObstaclesEventHandler _handler => (GetObstaclesEventHandler)Handler;
        public override string CommandName => "get_obstacles";

        public GetObstaclesCommand(UIApplication uiApp)
            : base(new GetObstaclesEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request yields a new ObstaclesRequestInfo; the handler decides what that
                // default request covers.
                var request = parameters?.ToObject<ObstaclesRequestInfo>() ?? new ObstaclesRequestInfo();

                _handler.SetParameters(request);
                // A false return means 30000 ms passed without the handler completing.
                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }

                return TimedOut("Get obstacles operation timed out");
            }
            catch (Exception ex)
            {
                // The rethrow keeps only ex.Message.
                throw new Exception($"Failed to get obstacles: {ex.Message}");
            }
        }
    }
}
