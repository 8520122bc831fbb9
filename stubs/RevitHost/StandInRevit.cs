// The example host: plays Revit's part and no more. It makes the stand-in application and a document, starts
// the add-in (IExternalApplication.OnStartup), runs the idle loop on one thread (Idling, raised ExternalEvents)
// and starts the local MCP service the way the assistant's command does. The tests use it too.
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.StandIn;
using revit_mcp_plugin.Core;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    public sealed class StandInRevit : IDisposable
    {
        /// <summary>The add-in's IExternalApplication, by class name as its manifest names it.</summary>
        public const string AddinClass = "revit_mcp_plugin.Core.Application";

        private readonly TextWriter _log;
        private Thread _idleThread;
        private volatile bool _stopping;
        private IExternalApplication _addin;
        private readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

        private StandInRevit(TextWriter log)
        {
            _log = log ?? TextWriter.Null;
        }

        public Application Application { get; private set; }
        public UIApplication UIApplication { get; private set; }
        public UIControlledApplication ControlledApplication { get; private set; }

        /// <summary>The active document.</summary>
        public Document Document => UIApplication.ActiveUIDocument?.Document;

        /// <summary>While set, the idle loop does not tick (Revit busy elsewhere); raised events wait.</summary>
        public bool Paused { get => _paused; set => _paused = value; }
        private volatile bool _paused;

        /// <summary>The idle loop's thread id (Revit's "main thread" here).</summary>
        public int IdleThreadId { get; private set; }

        /// <summary>
        /// Starts Revit's part: the application and a document (new from the template, or opened
        /// from <paramref name="modelPath"/>), the add-in, the idle loop and the local MCP service.
        /// </summary>
        public static StandInRevit Start(string modelPath = null, TextWriter log = null)
        {
            var revit = new StandInRevit(log);
            revit.Application = new Application();
            revit.UIApplication = new UIApplication(revit.Application);
            revit.OpenDocument(modelPath);
            revit.ControlledApplication = Host.CreateControlledApplication(revit.UIApplication);
            revit.LoadAddin();
            revit.StartIdleLoop();
            SocketService.Instance.Initialize(revit.UIApplication);
            SocketService.Instance.Start();
            return revit;
        }

        /// <summary>Makes a document (new from the template, or opened from a model file) the active one.</summary>
        public Document OpenDocument(string modelPath = null)
        {
            Document doc = string.IsNullOrEmpty(modelPath) ? Application.NewProjectDocument(UnitSystem.Imperial) : Application.OpenDocumentFile(modelPath);
            Host.ActivateDocument(UIApplication, doc);
            return doc;
        }

        /// <summary>
        /// Loads the add-in as Revit does: by class name, then OnStartup. A failure is reported the
        /// way Revit reports an add-in exception, and the start goes on.
        /// </summary>
        private void LoadAddin()
        {
            try
            {
                Type type = typeof(SocketService).Assembly.GetType(AddinClass, throwOnError: true);
                _addin = (IExternalApplication)Activator.CreateInstance(type);
                Result result = _addin.OnStartup(ControlledApplication);
                if (result != Result.Succeeded)
                    Report("External application " + AddinClass + " returned " + result + " from OnStartup.");
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                Report("Failed to initialize the add-in \"" + AddinClass + "\" because of the following exception: "
                    + inner.GetType().Name + ": " + inner.Message);
            }
        }

        private void StartIdleLoop()
        {
            using (var started = new ManualResetEventSlim())
            {
                _idleThread = new Thread(() =>
                {
                    IdleThreadId = Environment.CurrentManagedThreadId;
                    started.Set();
                    while (!_stopping)
                    {
                        if (Paused)
                        {
                            Thread.Sleep(20);
                            continue;
                        }
                        Host.Tick(UIApplication, (name, ex) => ReportOnce("An exception in \"" + name + "\": " + (ex.InnerException ?? ex).Message));
                        Host.WaitForRaise(50);
                    }
                }) { IsBackground = true, Name = "Revit idle loop" };
                _idleThread.Start();
                started.Wait();
            }
        }

        private void Report(string message)
        {
            lock (_log) _log.WriteLine("[Revit] " + message);
        }

        /// <summary>An idle handler fails again on every tick: each distinct failure is told once.</summary>
        private void ReportOnce(string message)
        {
            lock (_reported)
                if (!_reported.Add(message)) return;
            Report(message);
        }

        /// <summary>
        /// Stops the service, lets the requests still running finish (up to 10 s), saves the
        /// active document (stand-in JSON form) when a path is given, then stops the idle loop and
        /// shuts the add-in down.
        /// </summary>
        public void Stop(string savePath = null)
        {
            if (_stopping) return;
            SocketService.Instance.Stop();
            for (int i = 0; i < 200 && CommandExecutor.InFlight > 0; i++) Thread.Sleep(50);
            try
            {
                if (!string.IsNullOrEmpty(savePath)) Document.SaveAs(savePath);
            }
            finally
            {
                _stopping = true;
                _idleThread?.Join(2000);
                try { _addin?.OnShutdown(ControlledApplication); }
                catch (Exception ex) { Report("The add-in failed in OnShutdown: " + (ex.InnerException ?? ex).Message); }
            }
        }

        public void Dispose() => Stop();
    }
}
