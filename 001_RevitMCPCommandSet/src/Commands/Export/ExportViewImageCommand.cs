/*
 * Hands an image export request to the event handler and waits up to 30 seconds, returning its
 * result or a timeout notice. Errors are rethrown with a prefixed message.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Export;
using RevitMCPCommandSet.Services.Export;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Export
{
    public class ExportViewImageCommand : NudgingCommandBase
    {
        private ExportViewImageEventHandler _handler => (ExportViewImageEventHandler)Handler;

        public ExportViewImageCommand(UIApplication uiApp)
            : base(new ExportViewImageEventHandler(), uiApp)
        {
        }

        public override string CommandName => "export_view_image";

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Missing parameters, or parameters that deserialize to null, yield a default
                // ExportViewImageInfo, so the handler always gets a non-null request.
                var info = parameters != null
                    ? parameters.ToObject<ExportViewImageInfo>() ?? new ExportViewImageInfo()
                    : new ExportViewImageInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(30000))
                {
                    return _handler.Result;
                }
                else
                {
                    return TimedOut("Export view image timed out");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to export view image: " + ex.Message);
            }
        }
    }
}
