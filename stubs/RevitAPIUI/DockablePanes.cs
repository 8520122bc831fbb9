// Stand-in for Revit's API: dockable panes (ids, provider data, registration).
using System;
using System.Collections.Generic;
using System.Windows;

namespace Autodesk.Revit.UI
{
    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public partial class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public partial class DockablePane
    {
        private static readonly Dictionary<Guid, string> Registered = new Dictionary<Guid, string>();

        public static bool PaneIsRegistered(DockablePaneId id)
        {
            // A null id gives false in this stub, unlike Revit, which throws an
            // ArgumentNullException when this argument is null.
            lock (Registered) return id != null && Registered.ContainsKey(id.Guid);
        }

        internal static bool Register(DockablePaneId id, string title)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(id.Guid)) return false;
                Registered[id.Guid] = title;
                return true;
            }
        }
    }
}
