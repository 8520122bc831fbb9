/*
 * Reports obstacles under the command name get_obstacles by handing an ObstaclesRequestInfo to the
 * GetObstaclesEventHandler created in the constructor, raising it and waiting up to 30 seconds for
 * its Result.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.Query;
using RevitMCPSDK.API.Interfaces;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    public class GetObstaclesCommand : NudgingCommandBase
    {
        private GetObstaclesEventHandler _handler => (GetObstaclesEventHandler)Handler;

        public override string CommandName => "get_obstacles";

        public GetObstaclesCommand(UIApplication uiApp) : base(new GetObstaclesEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var requestInfo = parameters?.ToObject<ObstaclesRequestInfo>() ?? new ObstaclesRequestInfo();
                // The request must be stored before the handler is raised, because the raise below
                // passes only a timeout, so the handler works from what is set here.
                _handler.SetParameters(requestInfo);

                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }
                return TimedOut("Get obstacles operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get obstacles: {ex.Message}");
            }
        }
    }
}
