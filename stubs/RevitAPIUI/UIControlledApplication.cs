// Stand-in for Revit's API: UIControlledApplication, what an IExternalApplication gets at start-up.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly UIApplication _app;

        internal UIControlledApplication(UIApplication app, ControlledApplication controlledApplication)
        {
            _app = app;
            ControlledApplication = controlledApplication;
        }

        public ControlledApplication ControlledApplication { get; }

        public IntPtr MainWindowHandle => _app.MainWindowHandle;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { _app.Idling += value; }
            remove { _app.Idling -= value; }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { _app.ViewActivated += value; }
            remove { _app.ViewActivated -= value; }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add { _app.SelectionChanged += value; }
            remove { _app.SelectionChanged -= value; }
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add { _app.ThemeChanged += value; }
            remove { _app.ThemeChanged -= value; }
        }

        /// <summary>
        /// Registers the pane once: its provider is asked for its content and initial state, as
        /// Revit does; a second registration of the same id is refused.
        /// </summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException();
            if (!DockablePane.Register(id, title)) throw new Autodesk.Revit.Exceptions.InvalidOperationException();
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
        }
    }
}
