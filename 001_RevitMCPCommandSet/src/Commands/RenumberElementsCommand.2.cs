/*
 * Handles renumber_elements. The JSON parameters are turned into a RenumberRequestInfo, or a
 * default one when null, passed to RenumberElementsEventHandler, and run on its ExternalEvent with
 * a 60-second default wait. The handler's Result is returned on completion and the structured
 * TimedOut result otherwise. Exceptions, including handler failures raised by the wait, are
 * rethrown with the message prefixed.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Command for renumber_elements
    /// </summary>
    public class RenumberElementsCommand : NudgingCommandBase
    {
        private RenumberElementsEventHandler _handler => (RenumberElementsEventHandler)Handler;

        public override string CommandName => "renumber_elements";

        public RenumberElementsCommand(UIApplication uiApp)
            : base(new RenumberElementsEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var info = ((JToken)parameters)?.ToObject<RenumberRequestInfo>() ?? new RenumberRequestInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(60000))
                    return _handler.Result;

                return TimedOut("Renumber elements operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to renumber elements: " + ex.Message);
            }
        }
    }
}
