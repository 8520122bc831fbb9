// Stand-in for Revit's API: no Revit type. The hooks through which the example host (stubs/RevitHost) and the
// tests play Revit's part: opening and activating documents, the idle tick and the raised ExternalEvents.
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.StandIn
{
    public static class Host
    {
        private static readonly object TickGate = new object();

        /// <summary>The UIControlledApplication Revit hands an add-in's OnStartup.</summary>
        public static UIControlledApplication CreateControlledApplication(UIApplication app)
            => new UIControlledApplication(app, new ControlledApplication(app.Application));

        /// <summary>Makes the document the active one and shows its active view (ViewActivated).</summary>
        public static void ActivateDocument(UIApplication app, Document doc)
        {
            var s = app.Session;
            lock (s.Gate)
            {
                if (!s.Documents.Contains(doc)) s.Documents.Add(doc);
                s.ActiveDocument = doc;
            }
            ActivateView(app, doc, new UIDocument(doc).ActiveView);
        }

        internal static void ActivateView(UIApplication app, Document doc, View view)
        {
            var s = app.Session;
            EventHandler<ViewActivatedEventArgs> handlers;
            lock (s.Gate)
            {
                if (view != null) doc.ActiveView = view;
                handlers = s.ViewActivated;
            }
            Raise(app, handlers, new ViewActivatedEventArgs(doc));
        }

        internal static void Raise<T>(UIApplication app, EventHandler<T> handlers, T args)
        {
            if (handlers == null) return;
            foreach (EventHandler<T> h in handlers.GetInvocationList().Cast<EventHandler<T>>())
            {
                try { h(app, args); }
                catch (Exception ex) { Console.Error.WriteLine("[Revit] An event handler of " + typeof(T).Name + " failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// One idle tick on Revit's thread: Idling is raised (sender: the UIApplication), then
        /// every raised ExternalEvent runs. A handler that throws
        /// is reported to <paramref name="failed"/> and the tick goes on.
        /// </summary>
        public static int Tick(UIApplication app, Action<string, Exception> failed = null)
        {
            // Revit has one main thread: two loops of the host never tick at once.
            lock (TickGate)
            {
                var s = app.Session;
                EventHandler<IdlingEventArgs> idling;
                lock (s.Gate) idling = s.Idling;
                if (idling != null)
                    foreach (EventHandler<IdlingEventArgs> h in idling.GetInvocationList().Cast<EventHandler<IdlingEventArgs>>())
                    {
                        try { h(app, new IdlingEventArgs()); }
                        catch (Exception ex) { failed?.Invoke("Idling", ex); }
                    }
                return ExternalEvent.RunPending(app, failed);
            }
        }

        /// <summary>Waits up to the given time for an ExternalEvent to be raised.</summary>
        public static bool WaitForRaise(int milliseconds) => ExternalEvent.WaitForRaise(milliseconds);
    }
}
