// Stand-in for Revit's API: UIApplication, the running Revit session as an add-in sees it.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// What the running Revit session holds for its UI: the open and active documents, the UI
    /// events, the ribbon. One process is one Revit session, so every UIApplication shares it,
    /// as every wrapper Revit hands out shares the one session.
    /// </summary>
    internal sealed class UiSession
    {
        private static readonly UiSession Current = new UiSession();

        internal static UiSession For(Application app) => Current;

        internal readonly object Gate = new object();
        internal Document ActiveDocument;
        internal readonly List<Document> Documents = new List<Document>();
        internal readonly Dictionary<Document, List<ElementId>> Selections = new Dictionary<Document, List<ElementId>>();
        internal EventHandler<IdlingEventArgs> Idling;
        internal EventHandler<ViewActivatedEventArgs> ViewActivated;
        internal EventHandler<SelectionChangedEventArgs> SelectionChanged;
        internal EventHandler<ThemeChangedEventArgs> ThemeChanged;
        internal readonly Dictionary<string, List<RibbonPanel>> Tabs = new Dictionary<string, List<RibbonPanel>>(StringComparer.Ordinal);
        internal readonly List<RevitCommandId> PostedCommands = new List<RevitCommandId>();
    }

    public partial class UIApplication
    {
        internal readonly UiSession Session;

        public UIApplication(Application application)
        {
            Application = application ?? throw new System.ArgumentNullException(nameof(application));
            Session = UiSession.For(application);
        }

        public Application Application { get; }

        /// <summary>The active project's UIDocument, or null when no project is open.</summary>
        public UIDocument ActiveUIDocument
        {
            get
            {
                Document doc;
                lock (Session.Gate) doc = Session.ActiveDocument;
                return doc == null ? null : new UIDocument(doc);
            }
        }

        /// <summary>No window here: the handle is zero.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { lock (Session.Gate) Session.Idling += value; }
            remove { lock (Session.Gate) Session.Idling -= value; }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { lock (Session.Gate) Session.ViewActivated += value; }
            remove { lock (Session.Gate) Session.ViewActivated -= value; }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add { lock (Session.Gate) Session.SelectionChanged += value; }
            remove { lock (Session.Gate) Session.SelectionChanged -= value; }
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add { lock (Session.Gate) Session.ThemeChanged += value; }
            remove { lock (Session.Gate) Session.ThemeChanged -= value; }
        }

        public void CreateRibbonTab(string tabName)
        {
            lock (Session.Gate)
            {
                if (string.IsNullOrEmpty(tabName) || Session.Tabs.ContainsKey(tabName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException();
                Session.Tabs[tabName] = new List<RibbonPanel>();
            }
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            lock (Session.Gate)
            {
                if (!Session.Tabs.TryGetValue(tabName, out var panels) || panels.Any(p => p.Name == panelName))
                    throw new Autodesk.Revit.Exceptions.ArgumentException();
                var panel = new RibbonPanel(panelName);
                panels.Add(panel);
                return panel;
            }
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            lock (Session.Gate)
            {
                if (!Session.Tabs.TryGetValue(tabName, out var panels))
                    throw new Autodesk.Revit.Exceptions.ArgumentException();
                return panels.ToList();
            }
        }

        /// <summary>Every postable command can be posted while a project is open.</summary>
        public bool CanPostCommand(RevitCommandId commandId) => commandId != null && ActiveUIDocument != null;

        /// <summary>Records the command; it would run after the current API context ends.</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException();
            lock (Session.Gate) Session.PostedCommands.Add(commandId);
        }
    }
}
