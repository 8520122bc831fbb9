/*
 * Wraps a command's handler for NudgingCommandBase. The wrapper keeps the request's state (queued,
 * running, withdrawn, started), its own completion signal, the handler's exception and a capture of
 * the run, and writes a one-line JSON report of the last run that check_model_health returns.
 * A request withdrawn before Revit ran it is skipped when its event fires, so nothing of it runs.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The handler the nudging base raises: it runs the inner handler and reports how the run went.
    /// </summary>
    public sealed class HeadlessCommandHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private enum State { Idle, Queued, Running, Withdrawn }

        private readonly object _gate = new object();
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
        private State _state = State.Idle;
        private static string _lastReportJson = "null";

        public HeadlessCommandHandler(IWaitableExternalEventHandler inner)
        {
            Inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        /// <summary>The command's own handler.</summary>
        public IWaitableExternalEventHandler Inner { get; }

        /// <summary>The exception the inner handler threw in the last run, or null.</summary>
        public Exception Error { get; private set; }

        /// <summary>What the last run left behind: rolled-back work and a dialog it could not answer.</summary>
        public RunCapture Capture { get; private set; }

        /// <summary>The last run of any command as JSON; "null" before the first run.</summary>
        public static string LastReportJson => Volatile.Read(ref _lastReportJson);

        public bool IsRunning { get { lock (_gate) return _state == State.Running; } }

        public bool IsWithdrawn { get { lock (_gate) return _state == State.Withdrawn; } }

        /// <summary>True once Revit has begun the request marked queued last.</summary>
        public bool HasStarted { get; private set; }

        /// <summary>Marks a request as queued, just before its event is raised.</summary>
        public void MarkQueued()
        {
            lock (_gate)
            {
                _state = State.Queued;
                HasStarted = false;
            }
        }

        /// <summary>Takes back a queued request that Revit has not started; false once it has.</summary>
        public bool TryWithdraw()
        {
            lock (_gate)
            {
                if (_state != State.Queued) return false;
                _state = State.Withdrawn;
                return true;
            }
        }

        public void ResetCompletion()
        {
            _done.Reset();
            (Inner as ICompletionReset)?.ResetCompletion();
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _done.Wait(Math.Max(0, timeoutMilliseconds));
        }

        public string GetName() => Inner.GetName();

        public void Execute(UIApplication app)
        {
            lock (_gate)
            {
                // A withdrawn request was answered already; its work must not run late.
                if (_state == State.Withdrawn)
                {
                    _state = State.Idle;
                    return;
                }
                _state = State.Running;
                HasStarted = true;
            }
            var capture = new RunCapture();
            var clock = Stopwatch.StartNew();
            Exception error = null;
            try
            {
                Inner.Execute(app);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                clock.Stop();
                Error = error;
                Capture = capture;
                WriteReport(capture, error, clock.ElapsedMilliseconds);
                lock (_gate) _state = State.Idle;
                _done.Set();
            }
        }

        private void WriteReport(RunCapture capture, Exception error, long ms)
        {
            string json = JsonConvert.SerializeObject(new
            {
                handler = SafeName(),
                finishedUtc = DateTime.UtcNow.ToString("o"),
                ms,
                error = error?.Message,
                hadErrors = capture.HadErrors,
                blockingDialog = capture.BlockingDialogId == null ? null : new { dialogId = capture.BlockingDialogId, message = capture.BlockingDialogMessage }
            });
            Volatile.Write(ref _lastReportJson, json);
        }

        private string SafeName()
        {
            try { return Inner.GetName(); }
            catch (Exception) { return Inner.GetType().Name; }
        }

        /// <summary>
        /// What one run left behind: HadErrors when Revit rolled the run's work back, and the
        /// identity of a dialog the run met and no reviewed policy answered.
        /// </summary>
        public sealed class RunCapture
        {
            public bool HadErrors { get; internal set; }

            public string BlockingDialogId { get; internal set; }

            public string BlockingDialogMessage { get; internal set; }
        }
    }
}
