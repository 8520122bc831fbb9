/*
 * Runs create_spot_elevation: JSON parameters are handed to a CreateSpotElevationEventHandler, the
 * handler is raised, and its Result is returned if it completes within five minutes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.AnnotationComponents;

namespace RevitMCPCommandSet.Commands.AnnotationComponents
{
    /// <summary>
    /// Command that creates spot elevations in Revit
    /// </summary>
    public class CreateSpotElevationCommand : ExternalEventCommandBase
    {
        private CreateSpotElevationEventHandler _handler => (CreateSpotElevationEventHandler)Handler;
        public override string CommandName => "create_spot_elevation";
        public CreateSpotElevationCommand(UIApplication uiApp)
            : base(new CreateSpotElevationEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Set before raising because the handler consumes these values during its run.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                throw new TimeoutException("create_spot_elevation operation timed out");
            }
            catch (Exception ex)
            {
                // The inner exception keeps the original error, for example the TimeoutException
                // from the line above.
                throw new Exception("create_spot_elevation failed: " + ex.Message, ex);
            }
        }
    }
}
