using System;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.Chat
{
    /// <summary>
    /// The "BelviLin Assistant" dockable pane registered at startup. Revit asks it once for its
    /// content, which is the single ChatView shared by the pane and OpenChatCommand.
    /// </summary>
    public sealed class ChatPane : IDockablePaneProvider
    {
        public static readonly DockablePaneId Id = new DockablePaneId(new Guid("6b0f4f3e-2d7c-4a51-9c1e-8f3a5d2b7c41"));
        static ChatView view;

        /// <summary>Created on first use, on the UI thread, and kept for the Revit session.</summary>
        public static ChatView View => view ??= new ChatView();

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = View;
            data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
        }
    }
}
