/*
 * Runs clash detection in two time limits. It gives the handler a time budget derived from the
 * command's wait window, so the handler's own limit falls inside the time the caller is willing to
 * wait. A null request becomes a default ClashRequestInfo. A timeout returns TimedOut's envelope,
 * and exceptions are rethrown with the prefix "Failed to run clash detection".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Query;
using RevitMCPCommandSet.Utils;
using System;

namespace RevitMCPCommandSet.Commands.Query
{
    /// <summary>
    /// Finds clashes between model elements in the active document.
    /// </summary>
    public class ClashDetectionCommand : NudgingCommandBase
    {
        /// <summary>How long the ExternalEvent is allowed to run.</summary>
        private const int WaitMs = 120000;

        private ClashDetectionEventHandler _handler => (ClashDetectionEventHandler)Handler;
        public override string CommandName => "clash_detection";

        /// <summary>
        /// The handler's time budget, kept inside the command's wait window.
        /// </summary>
        internal static int HandlerBudgetMs(int waitMs)
            => Math.Max(5000, Math.Min(90000, waitMs - 30000));

        public ClashDetectionCommand(UIApplication uiApp)
            : base(new ClashDetectionEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                var request = parameters?.ToObject<ClashRequestInfo>() ?? new ClashRequestInfo();

                // The budget is computed from the value CommandTimeouts.Resolve returns for the
                // 120000 ms default, not from the constant directly.
                int waitMs = CommandTimeouts.Resolve(WaitMs);
                // The budget is handed to the handler together with the request, before the event
                // is raised.
                _handler.SetParameters(request, HandlerBudgetMs(waitMs));

                if (RaiseAndWaitForCompletion(WaitMs))
                {
                    return _handler.Result;
                }

                return TimedOut("Clash detection operation timed out");
            }
            catch (Exception ex)
            {
                // All failures leave as a plain Exception with only the message kept.
                throw new Exception($"Failed to run clash detection: {ex.Message}");
            }
        }
    }
}
