/*
 * Runs get_element_spatial_data: parameters are stored in a GetElementSpatialDataEventHandler, the
 * handler is raised, and its Result is returned if it completes within five minutes.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services.Access;

namespace RevitMCPCommandSet.Commands.Access
{
    /// <summary>
    /// Command that gets element spatial data in Revit
    /// </summary>
    public class GetElementSpatialDataCommand : ExternalEventCommandBase
    {
        private GetElementSpatialDataEventHandler _handler => (GetElementSpatialDataEventHandler)Handler;
        public override string CommandName => "get_element_spatial_data";
        public GetElementSpatialDataCommand(UIApplication uiApp)
            : base(new GetElementSpatialDataEventHandler(), uiApp)
        {
        }
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Must happen before raising, since the handler uses these parameters.
                _handler.SetParameters(parameters);
                if (RaiseAndWaitForCompletion(300000)) return _handler.Result;
                // Thrown when the wait returns false.
                throw new TimeoutException("get_element_spatial_data operation timed out");
            }
            catch (Exception ex)
            {
                // Also catches the timeout, yielding "get_element_spatial_data failed:
                // get_element_spatial_data operation timed out".
                throw new Exception("get_element_spatial_data failed: " + ex.Message, ex);
            }
        }
    }
}
