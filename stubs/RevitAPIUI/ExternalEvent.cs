// Stand-in for Revit's API: ExternalEvent and its handler, Revit's way to run add-in work on its own thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Autodesk.Revit.UI
{
    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Raise queues the handler; the host's idle loop runs the queue on its one thread with the
    /// UIApplication (StandIn.Host.RunPendingExternalEvents), as Revit runs raised events when idle.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly object Gate = new object();
        private static readonly Queue<ExternalEvent> Queue = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _pending;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException();
            return new ExternalEvent(handler);
        }

        public bool IsPending
        {
            get { lock (Gate) return _pending; }
        }

        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (_pending) return ExternalEventRequest.Pending;
                _pending = true;
                Queue.Enqueue(this);
                Monitor.PulseAll(Gate);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Gate) _disposed = true;
        }

        /// <summary>Blocks until an event is raised or the time is up; true when one is queued.</summary>
        internal static bool WaitForRaise(int milliseconds)
        {
            lock (Gate)
            {
                if (Queue.Count > 0) return true;
                Monitor.Wait(Gate, milliseconds);
                return Queue.Count > 0;
            }
        }

        /// <summary>
        /// Runs every queued handler once, in raise order. A handler that throws is reported to
        /// <paramref name="failed"/> and the rest still run.
        /// </summary>
        internal static int RunPending(UIApplication app, Action<string, Exception> failed)
        {
            int ran = 0;
            while (true)
            {
                ExternalEvent next;
                lock (Gate)
                {
                    if (Queue.Count == 0) return ran;
                    next = Queue.Dequeue();
                    next._pending = false;
                    if (next._disposed) continue;
                }
                ran++;
                try { next._handler.Execute(app); }
                catch (Exception ex)
                {
                    string name;
                    try { name = next._handler.GetName(); } catch { name = next._handler.GetType().Name; }
                    failed?.Invoke(name, ex);
                }
            }
        }
    }
}
