// Stands in for Revit's API: the external event members the SDK stand-in's command base calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public partial class ExternalEvent : IDisposable
    {
        private static readonly object Gate = new object();
        private static readonly Queue<ExternalEvent> Raised = new Queue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _pending;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        /// <summary>True from Raise until the host has run the handler.</summary>
        public bool IsPending
        {
            get { lock (Gate) return _pending; }
        }

        /// <summary>Queues the handler for the host's idle loop; a pending event is queued once.</summary>
        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (!_pending)
                {
                    _pending = true;
                    Raised.Enqueue(this);
                }
            }
            return default(ExternalEventRequest);
        }

        /// <summary>Runs every raised handler once with the application, as Revit's idle does.</summary>
        internal static int RunRaised(UIApplication app)
        {
            int ran = 0;
            while (true)
            {
                ExternalEvent next;
                lock (Gate)
                {
                    if (Raised.Count == 0) return ran;
                    next = Raised.Dequeue();
                    next._pending = false;
                }
                next._handler.Execute(app);
                ran++;
            }
        }

        public void Dispose()
        {
        }
    }
}
