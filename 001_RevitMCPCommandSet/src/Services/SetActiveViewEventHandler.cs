/*
 * Makes a named view the active view in the user interface. SetParameters stores the name and
 * resets the shared event. Execute then runs on the host thread, finds the view and records
 * Success and Message, while WaitForCompletion blocks the caller until Execute sets the event in
 * its finally block.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;
using System.Threading;

namespace RevitMCPCommandSet.Services
{
    public class SetActiveViewEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;

        public string ViewName { get; private set; }
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public void SetParameters(string viewName)
        {
            ViewName = viewName;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication app)
        {
            _uiApp = app;
            var doc = _uiApp.ActiveUIDocument.Document;

            try
            {
                // View templates are left out of the search. Names are matched ignoring case, and
                // when several views share a name the first one the collector yields is used.
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate);

                var targetView = views.FirstOrDefault(v => v.Name.Equals(ViewName, StringComparison.OrdinalIgnoreCase));

                // A missing view is recorded as a failure rather than thrown; only errors raised
                // while switching the view reach the catch.
                if (targetView != null)
                {
                    _uiApp.ActiveUIDocument.ActiveView = targetView;
                    Success = true;
                    Message = $"Successfully set active view to '{ViewName}'.";
                }
                else
                {
                    Success = false;
                    Message = $"View '{ViewName}' not found.";
                }
            }
            catch (Exception ex)
            {
                Success = false;
                Message = $"Failed to set active view: {ex.Message}";
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Set Active View";
    }
}
