/*
 * Runs a command's handler through a Revit ExternalEvent and waits for it while nudging an idle
 * Revit so it keeps processing messages. The handler is wrapped in HeadlessCommandHandler, whose
 * queued, started, withdrawn, completion, error and rollback state drives the wait.
 * RaiseAndWaitExactly first waits out any earlier request still pending or running. It then clears
 * the completion, marks the request queued, raises it, and polls in slices, probing for a modal
 * dialog while the handler has not started. The outcome is left in flags that TimedOut reads, so
 * TimedOut is only meaningful after a wait on the same instance.
 */
using System;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// The SDK's raise-and-wait polling with a Revit wake: ExternalEvent.Raise does not
    /// stop Revit sitting in WaitMessage until its input idle, so a command started while
    /// the user is idle waits for the event to run. Nudging keeps Revit's message queue
    /// ticking until the event queue drains. The handler is wrapped in HeadlessCommandHandler,
    /// and a modal dialog that blocks the queued work is detected and reported.
    /// </summary>
    public abstract class NudgingCommandBase : ExternalEventCommandBase
    {
        /// <summary>
        /// This is the longest single wait between dialog probes, so a dialog is looked for about
        /// twice a second.
        /// </summary>
        internal const int DialogPollMs = 500;
        /// <summary>
        /// A dialog title must be seen unchanged for this long before it counts as blocking.
        /// </summary>
        internal const int DialogConfirmMs = 1000;

        private readonly HeadlessCommandHandler _guard;

        /// <summary>
        /// Returns the inner handler, not the wrapper, so derived commands can cast it to their own
        /// handler type.
        /// </summary>
        protected IWaitableExternalEventHandler Handler => _guard.Inner;

        protected NudgingCommandBase(IWaitableExternalEventHandler handler, UIApplication uiApp)
            : base(new HeadlessCommandHandler(handler), uiApp)
        {
            // The wrapper is created inside the base-constructor call, so it is read back from
            // base.Handler here.
            _guard = (HeadlessCommandHandler)base.Handler;
            RevitWake.Capture(uiApp);
        }

        protected int LastTimeoutMs { get; private set; }

        /// <summary>
        /// Raises the event and waits for it, scaled by the per-command timeout override.
        /// </summary>
        protected bool RaiseAndWaitForCompletion(int commandDefaultMs = 10000)
        {
            return RaiseAndWaitExactly(CommandTimeouts.Resolve(commandDefaultMs));
        }

        /// <summary>
        /// Raises the event and waits up to exactly timeoutMs. A command already queued or
        /// running is waited for first, so work never overlaps a pending command. A queued
        /// request blocked by a modal dialog is withdrawn before it runs.
        /// </summary>
        protected bool RaiseAndWaitExactly(int timeoutMs)
        {
            // Every wait clears the report flags, so TimedOut never sees state left from an
            // earlier call.
            LastTimeoutMs = timeoutMs;
            BlockingDialogTitle = null;
            BlockedRequestWithdrawn = false;
            PreviousMayStillRun = false;
            PreviousStillRunning = false;
            // One deadline covers both the wait on the previous request and the wait on this one,
            // so together they stay within timeoutMs.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var waitable = _guard;
            // Wait on the previous request before raising a new one.
            if (Event.IsPending || _guard.IsRunning)
            {
                using (RevitWake.NudgeUntilDisposed(250))
                {
                    // Any outcome but Done returns before raising, so this call queues nothing.
                    if (WaitWatchingDialogs(deadline) != WaitOutcome.Done)
                    {
                        if (BlockingDialogTitle != null)
                        {
                            BlockedRequestWithdrawn = true;
                            // The earlier request is blocked but was not withdrawn, so it can
                            // still run once the dialog closes.
                            PreviousMayStillRun = !_guard.IsWithdrawn;
                        }
                        else if (_guard.IsRunning)
                        {
                            // With no dialog confirmed, a handler still executing at the deadline
                            // is reported apart from a plain timeout.
                            PreviousStillRunning = true;
                        }
                        return false;
                    }
                }
            }
            // A stale completion must not satisfy a fresh wait.
            waitable?.ResetCompletion();
            // The request is marked queued before Raise so TryWithdraw can take it back if a
            // dialog blocks it before it starts.
            _guard.MarkQueued();
            // A rejected raise returns false with no report flag set.
            if (Event.Raise() != ExternalEventRequest.Accepted)
            {
                return false;
            }
            using (RevitWake.NudgeUntilDisposed(250))
            {
                while (true)
                {
                    switch (WaitWatchingDialogs(deadline))
                    {
                        // Dialog is returned only if the handler had not started when probed.
                        // TryWithdraw settles whether it has started since.
                        case WaitOutcome.Dialog:
                            // Withdrawn and still queued: no dialog was ever opened by this request.
                            if (_guard.TryWithdraw())
                            {
                                BlockedRequestWithdrawn = true;
                                return false;
                            }
                            // Already running when the probe saw the dialog: wait for the handler
                            // to finish instead of returning the dialog.
                            BlockingDialogTitle = null;
                            // Clearing the title keeps a later timeout from being reported as a
                            // dialog. The loop then keeps waiting on the same deadline.
                            break;
                        case WaitOutcome.TimedOut:
                            // The raised request is not withdrawn, so it may still run after this
                            // call returns.
                            return false;
                        default:
                            // The handler's exception is kept as the inner exception, and the
                            // command's own catch then keeps only the message.
                            if (_guard.Error != null)
                            {
                                throw new InvalidOperationException("Command failed: " + _guard.Error.Message, _guard.Error);
                            }
                            if (_guard.Capture?.HadErrors == true)
                            {
                                // The handler ran to completion but Revit rolled this transaction
                                // back; reporting success would mislead the agent into believing
                                // its modification was applied.
                                throw new InvalidOperationException(
                                    "Revit rolled back a transaction. " + HeadlessCommandHandler.LastReportJson);
                            }
                            // A stale completion set between the ResetCompletion and an
                            // immediately raised event would otherwise return before the event ran.
                            if (!Event.IsPending || waitable == null)
                            {
                                return true;
                            }
                            // An event still pending means the completion came from an earlier
                            // run, so it is cleared and the loop waits again, bounded by the
                            // deadline check below.
                            waitable.ResetCompletion();
                            if (DateTime.UtcNow >= deadline)
                            {
                                return false;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The dialog title from the modal-dialog probe when the handler returned without running;
        /// null on the completion, error, and rollback paths.
        /// </summary>
        protected string BlockingDialogTitle { get; private set; }

        /// <summary>
        /// True when this call was withdrawn before its handler ever ran because a dialog
        /// occupied the session. Nothing executed for this request.
        /// </summary>
        protected bool BlockedRequestWithdrawn { get; private set; }
        // A previous request could not be withdrawn because its handler was already in flight.
        protected bool PreviousMayStillRun { get; private set; }
        /// <summary>
        /// Set only when, with no dialog confirmed, the earlier request was still executing at the
        /// deadline. In that case this call raised nothing.
        /// </summary>
        protected bool PreviousStillRunning { get; private set; }

        /// <summary>
        /// Waits for the wrapper's completion in slices up to the deadline and probes for a modal
        /// dialog between slices. It returns Dialog only when one title persists for
        /// DialogConfirmMs, and sets BlockingDialogTitle only in that case.
        /// </summary>
        private WaitOutcome WaitWatchingDialogs(DateTime deadline)
        {
            DateTime? firstSeen = null;
            string candidate = null;
            while (true)
            {
                // For example, with 1200 ms left the slices are 500, 500 and then 200 ms.
                int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    // A last zero-length check lets a completion exactly at the deadline count as
                    // Done.
                    return _guard.WaitForCompletion(0) ? WaitOutcome.Done : WaitOutcome.TimedOut;
                }
                if (_guard.WaitForCompletion(Math.Min(remaining, DialogPollMs)))
                {
                    return WaitOutcome.Done;
                }
                // A started handler owns the session; the probe only watches while the
                // queued work has not started yet.
                string blocking = _guard.HasStarted ? null : RevitDialogProbe.ModalDialogTitle(RevitWake.MainWindow);
                // For example, a title first seen at 0 ms is seen again at about 500 ms, which is
                // too soon, and at about 1000 ms, where it is confirmed. So at least three probes
                // are needed.
                if (blocking != null && blocking == candidate)
                {
                    if ((DateTime.UtcNow - firstSeen.Value).TotalMilliseconds >= DialogConfirmMs)
                    {
                        BlockingDialogTitle = blocking;
                        return WaitOutcome.Dialog;
                    }
                }
                else
                {
                    // A new or vanished title restarts the count, so a title that changes between
                    // probes is never confirmed.
                    candidate = blocking;
                    firstSeen = blocking == null ? (DateTime?)null : DateTime.UtcNow;
                }
            }
        }

        private enum WaitOutcome { Done, TimedOut, Dialog }

        /// <summary>
        /// Builds the timeout result: a withdrawn request behind a dialog, a previous call
        /// still running, an unrecognized dialog, or the generic timeout.
        /// </summary>
        protected object TimedOut(string message)
        {
            // Both withdrawal paths set these two together, with the title taken from the
            // confirmed probe.
            if (BlockedRequestWithdrawn && BlockingDialogTitle != null)
            {
                return new
                {
                    success = false,
                    status = "revit_dialog_open",
                    source = CommandName,
                    message = RevitDialogProbe.Message(BlockingDialogTitle),
                    dialog = new { title = BlockingDialogTitle },
                    pendingExternalEvent = true,
                    errorRecovery = PreviousMayStillRun
                        ? "Nothing of this call ran, but a previous call of this command may still run when the dialog closes; check the model before retrying a write. Ask the person to close the dialog in Revit."
                        : "Nothing of this call ran: it was withdrawn before Revit started it. Ask the person to close the dialog in Revit, then call again."
                };
            }
            // This is checked after the dialog case, so a confirmed dialog is reported first.
            if (PreviousStillRunning)
            {
                return new
                {
                    success = false,
                    external_event_pending = true,
                    command = CommandName,
                    timeout_ms = LastTimeoutMs,
                    error = message + " (a previous call of this command is still running in Revit after " + LastTimeoutMs + " ms; this call queued nothing, so it will not run later)",
                    errorRecovery = "Wait for the previous call to finish, check the model, then call again; do not retry a write before checking."
                };
            }
            // Reached when nothing was withdrawn and no earlier call was running. It uses the
            // dialog identity held in the wrapper's capture.
            if (_guard.Capture?.BlockingDialogId != null)
            {
                // An unrecognized dialog is reported by its identity; no button is guessed.
                return new
                {
                    success = false,
                    external_event_pending = true,
                    command = CommandName,
                    timeout_ms = LastTimeoutMs,
                    error = message,
                    dialog = new { dialogId = _guard.Capture.BlockingDialogId, message = _guard.Capture.BlockingDialogMessage },
                    errorRecovery = "Unrecognized dialog: no button was guessed. Do not retry a write; add a reviewed dialog policy or resolve the identified dialog."
                };
            }
            return CommandTimeouts.TimedOutResult(CommandName, LastTimeoutMs, message);
        }
    }
}
