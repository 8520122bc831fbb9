// Stand-in for Revit's API: finding a registered dockable pane and showing it.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (!DockablePane.PaneIsRegistered(id)) throw new InvalidOperationException("No dockable pane is registered with this id.");
            return new DockablePane(id);
        }
    }

    public partial class DockablePane
    {
        private static readonly HashSet<Guid> Shown = new HashSet<Guid>();
        private readonly DockablePaneId _id;

        internal DockablePane(DockablePaneId id)
        {
            _id = id;
        }

        public void Show()
        {
            // Only records the id as shown; unlike Revit, no pane is displayed.
            lock (Shown) Shown.Add(_id.Guid);
        }

    }
}
