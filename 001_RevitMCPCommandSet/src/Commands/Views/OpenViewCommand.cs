/*
 * Opens a view in up to two handler runs. The first run uses the OpenViewInfo request. If the
 * handler then reports NeedsProbe, PrepareProbe readies it for a second run, and that run's Result
 * is returned instead. Each run has its own timeout, 60 seconds and then 30 seconds, and each has
 * its own timeout message. Exceptions are rethrown with the prefix "Failed to open view".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Views;
using System;

namespace RevitMCPCommandSet.Commands.Views
{
    /// <summary>
    /// Opens/activates a view in the Revit UI.
    /// </summary>
    public class OpenViewCommand : NudgingCommandBase
    {
        private OpenViewEventHandler _handler => (OpenViewEventHandler)Handler;
        public override string CommandName => "open_view";

        public OpenViewCommand(UIApplication uiApp)
            : base(new OpenViewEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request becomes a default OpenViewInfo rather than an error.
                var request = parameters?.ToObject<OpenViewInfo>() ?? new OpenViewInfo();

                _handler.SetParameters(request);
                if (!RaiseAndWaitForCompletion(60000))
                    return TimedOut("Open view operation timed out");

                // When no probe is needed, the first run's Result is final and only one event is
                // raised.
                if (!_handler.NeedsProbe)
                    return _handler.Result;

                // the handler only posted the view switch, so raise once more
                // and report what actually became active
                _handler.PrepareProbe();
                // The second wait is counted separately, so in the worst case the caller waits
                // about 90 seconds before this timeout envelope.
                if (RaiseAndWaitForCompletion(30000))
                    return _handler.Result;

                return TimedOut(
                    "Open view: the posted view change was not confirmed in time");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to open view: {ex.Message}");
            }
        }
    }
}
