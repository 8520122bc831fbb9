/*
 * Runs a phases-and-worksets request. The JSON parameters are bound to a request model and handed
 * to the handler, then the handler is raised on Revit's thread through the base class, which waits
 * up to the resolved timeout. Success returns the handler's Result, a timeout returns the base
 * class's structured report, and any exception is rethrown with this command's prefix.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Models;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Command for managing phases and worksets
    /// </summary>
    public class ManagePhasesWorksetsCommand : NudgingCommandBase
    {
        private ManagePhasesWorksetsEventHandler _handler => (ManagePhasesWorksetsEventHandler)Handler;

        /// <summary>
        /// Command name
        /// </summary>
        public override string CommandName => "manage_phases_worksets";

        /// <summary>
        /// Constructor
        /// </summary>
        public ManagePhasesWorksetsCommand(UIApplication uiApp)
            : base(new ManagePhasesWorksetsEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null parameters object becomes an empty request, and no field is checked
                // before raising.
                var requestInfo = parameters?.ToObject<PhasesWorksetsRequestInfo>() ?? new PhasesWorksetsRequestInfo();

                _handler.SetParameters(requestInfo);

                bool completed = RaiseAndWaitForCompletion(60000);
                if (!completed)
                {
                    return TimedOut("Manage phases/worksets operation timed out");
                }

                return _handler.Result;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to manage phases/worksets: {ex.Message}");
            }
        }
    }
}
