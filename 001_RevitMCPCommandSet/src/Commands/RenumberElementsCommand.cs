/*
 * Renumbers Areas or Spaces. The JSON is bound to a renumber request and stored on the handler,
 * then the handler is raised on Revit's thread and awaited through the base class, which nudges
 * Revit and watches for blocking dialogs. Result is read only after a completed wait, and a
 * timeout returns the base class's report rather than a partial result.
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
    /// Command for renumbering Areas/Spaces
    /// </summary>
    public class RenumberElementsCommand : NudgingCommandBase
    {
        private RenumberElementsEventHandler _handler => (RenumberElementsEventHandler)Handler;

        /// <summary>
        /// Command name
        /// </summary>
        public override string CommandName => "renumber_elements";

        /// <summary>
        /// Constructor
        /// </summary>
        public RenumberElementsCommand(UIApplication uiApp)
            : base(new RenumberElementsEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute command
        /// </summary>
        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var requestInfo = parameters?.ToObject<RenumberRequestInfo>() ?? new RenumberRequestInfo();

                _handler.SetParameters(requestInfo);

                bool completed = RaiseAndWaitForCompletion(60000);
                if (!completed)
                {
                    return TimedOut("Renumber elements operation timed out");
                }

                return _handler.Result;
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, so errors from the base class, such as a
                // rollback report, arrive here as that message.
                throw new Exception($"Failed to renumber elements: {ex.Message}");
            }
        }
    }
}
