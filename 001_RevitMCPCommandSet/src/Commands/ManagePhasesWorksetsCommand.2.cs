/*
 * Handles manage_phases_worksets by converting the whole JSON parameter object into a
 * PhasesWorksetsRequestInfo, giving it to ManagePhasesWorksetsEventHandler and waiting for the
 * ExternalEvent with a 60-second default. A completed run returns the handler's Result, a missed
 * deadline returns the structured timeout from TimedOut, and any exception is rethrown with only
 * its message kept.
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
    /// Command for manage_phases_worksets
    /// </summary>
    public class ManagePhasesWorksetsCommand : NudgingCommandBase
    {
        private ManagePhasesWorksetsEventHandler _handler => (ManagePhasesWorksetsEventHandler)Handler;

        public override string CommandName => "manage_phases_worksets";

        public ManagePhasesWorksetsCommand(UIApplication uiApp)
            : base(new ManagePhasesWorksetsEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null parameter object yields a default request rather than an error.
                var info = ((JToken)parameters)?.ToObject<PhasesWorksetsRequestInfo>() ?? new PhasesWorksetsRequestInfo();
                _handler.SetParameters(info);

                if (RaiseAndWaitForCompletion(60000))
                    return _handler.Result;

                return TimedOut("Manage phases/worksets operation timed out");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to manage phases/worksets: " + ex.Message);
            }
        }
    }
}
