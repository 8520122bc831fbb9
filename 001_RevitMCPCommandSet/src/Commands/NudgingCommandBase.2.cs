/*
 * Wraps each command's handler in a HeadlessCommandHandler and gives subclasses one bounded wait.
 * The wait resolves the timeout, waits out any earlier pending run, raises the event, then waits
 * while RevitWake nudges Revit every 250 ms. Handler errors and rolled-back transactions become
 * exceptions; a rejected raise or a missed deadline returns false, and TimedOut then builds the
 * response from LastTimeoutMs.
 */
using System;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// Base for commands whose work runs on a Revit ExternalEvent. Provides a
    /// bounded wait that nudges Revit while waiting, plus a helper for
    /// producing a structured timeout response.
    /// </summary>
    public abstract class NudgingCommandBase : ExternalEventCommandBase
    {
        private readonly HeadlessCommandHandler _guard;
        protected IWaitableExternalEventHandler Handler => _guard.Inner;

        protected NudgingCommandBase(IWaitableExternalEventHandler handler, UIApplication uiApp)
            : base(new HeadlessCommandHandler(handler), uiApp)
        {
            _guard = (HeadlessCommandHandler)base.Handler;
            // Ensure RevitWake has captured Revit.
            RevitWake.Capture(uiApp);
        }

        protected int LastTimeoutMs { get; private set; }

        protected bool RaiseAndWaitForCompletion(int commandDefaultMs = 10_000)
        {
            var timeoutMs = CommandTimeouts.Resolve(commandDefaultMs);
            LastTimeoutMs = timeoutMs;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var reset = _guard as ICompletionReset;

            // An earlier raise that is still queued is waited out first, using the full timeout;
            // if it never finishes, no new raise is attempted.
            if (Event.IsPending)
            {
                using (RevitWake.NudgeUntilDisposed(250))
                {
                    if (!_guard.WaitForCompletion(timeoutMs))
                        return false;
                }
            }

            // Clears the completion flag so the waits below only see a completion after this
            // raise. When the wrapper does not implement ICompletionReset, nothing is cleared.
            reset?.ResetCompletion();
            var raise = Event.Raise();
            if (raise != ExternalEventRequest.Accepted)
                return false;

            using (RevitWake.NudgeUntilDisposed(250))
            {
                do
                {
                    // Time left to the deadline, never below 1 ms: with a 60000 ms timeout and
                    // 59200 ms elapsed this is 800, and once past the deadline it is 1.
                    var remaining = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (!_guard.WaitForCompletion(remaining))
                        return false;

                    if (_guard.Error != null)
                        throw new InvalidOperationException("Command failed: " + _guard.Error.Message, _guard.Error);
                    if (_guard.Capture?.HadErrors == true)
                        throw new InvalidOperationException("Revit rolled back a transaction. " + HeadlessCommandHandler.LastReportJson);
                    // Done once the event is no longer pending. Without a reset, a later
                    // completion cannot be told apart from this one, so the first completion
                    // counts.
                    if (!Event.IsPending || reset == null)
                        return true;

                    // The event is still pending: keep waiting for an execution
                    // that happens after this point.
                    reset.ResetCompletion();
                } while (DateTime.UtcNow < deadline);

                return false;
            }
        }

        protected object TimedOut(string message)
        {
            // Adds the id and message of any dialog recorded by the capture.
            if (_guard.Capture?.BlockingDialogId != null)
            {
                return new
                {
                    success = false,
                    timedOut = true,
                    commandName = CommandName,
                    timeoutMs = LastTimeoutMs,
                    message,
                    blockingDialog = new { id = _guard.Capture.BlockingDialogId, message = _guard.Capture.BlockingDialogMessage },
                    nextAction = "Unrecognized dialog: no button was guessed. Do not retry a write; add a reviewed dialog policy or resolve the identified dialog."
                };
            }
            return CommandTimeouts.TimedOutResult(CommandName, LastTimeoutMs, message);
        }
    }
}
