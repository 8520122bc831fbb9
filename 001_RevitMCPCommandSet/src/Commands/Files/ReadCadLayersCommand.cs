/*
 * Passes the parsed request to the event handler and waits up to 60 seconds for the CAD file's
 * layers and geometry. It returns the handler's result or a timeout notice.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Files;
using RevitMCPCommandSet.Services.Files;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Files
{
    /// <summary>
    /// read_cad_layers — read the layers and geometry of one DWG/DXF file.
    /// </summary>
    public class ReadCadLayersCommand : NudgingCommandBase
    {
        private ReadCadLayersEventHandler _handler
            => (ReadCadLayersEventHandler)Handler;

        public ReadCadLayersCommand(UIApplication uiApp)
            : base(new ReadCadLayersEventHandler(), uiApp)
        {
        }

        public override string CommandName => "read_cad_layers";

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ReadCadLayersInfo.From(parameters);
                _handler.SetParameters(info);
                if (RaiseAndWaitForCompletion(60_000))
                    return _handler.Result;

                return TimedOut(
                    "read_cad_layers timed out reading the CAD file's geometry");
            }
            catch (Exception ex)
            {
                // Any failure, including bad parameters, is rethrown as a new Exception with a
                // prefixed message; only the message carries over, not the original type or stack.
                throw new Exception("Failed to read CAD layers: " + ex.Message);
            }
        }
    }
}
