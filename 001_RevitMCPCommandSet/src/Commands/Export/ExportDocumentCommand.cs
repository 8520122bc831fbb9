/*
 * Validates the export request, hands it to the event handler and waits up to 60 seconds. On
 * timeout it still reports the expected output path, because the export may finish afterwards. Any
 * error is rethrown with a prefixed message.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Export;
using RevitMCPCommandSet.Services.Export;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Export
{
    public class ExportDocumentCommand : NudgingCommandBase
    {
        private ExportDocumentEventHandler _handler => (ExportDocumentEventHandler)Handler;

        public ExportDocumentCommand(UIApplication uiApp)
            : base(new ExportDocumentEventHandler(), uiApp)
        {
        }

        public override string CommandName => "export_document";

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // Null parameters and a null deserialized object are both refused with the same
                // message, so the handler never receives a null request.
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters), "No export data provided");

                ExportDocumentInfo info = parameters.ToObject<ExportDocumentInfo>();
                if (info == null)
                    throw new ArgumentNullException("data", "No export data provided");

                _handler.SetParameters(info);

                // If the wait runs out, a null ViewIds list counts as 0 views when the expected
                // path is built.
                if (RaiseAndWaitForCompletion(60000))
                {
                    return _handler.Result;
                }
                else
                {
                    // An export that overruns the wait may still finish — report
                    // where the file is expected.
                    return ExportWaitRules.WithExpectedPath(
                        TimedOut("Export document operation timed out"),
                        info.FolderPath, info.FileName, info.Format, info.ViewIds?.Count ?? 0);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to export document: " + ex.Message);
            }
        }
    }
}
