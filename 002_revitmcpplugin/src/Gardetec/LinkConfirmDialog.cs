/*
 * Shows a modal prompt with a question, a warning line, the URL in a read-only wrapped box, and
 * Open and Cancel buttons, then reports whether Open was clicked. Cancel is both the default and
 * the cancel button and takes focus on load, so Enter, Escape and closing the window all return
 * false. The window is owned by the current process's main window when one exists and is centred
 * on screen otherwise. Any exception while building or showing it is logged and reported as false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The WPF prompt behind the confirm-before-open gesture (plugins\§30.5): the pilot sees the
    /// destination and chooses, and Cancel is the safe default. Returns true exactly when
    /// Open was chosen — any failure to show it opens nothing and says so in the log.
    /// </summary>
    internal static class LinkConfirmDialog
    {
        private static readonly Logger Log = new Logger();

        internal static bool Confirm(string url)
        {
            try
            {
                // Only the Open handler sets this; every other way the window can close leaves it
                // false.
                bool open = false;
                var window = new Window
                {
                    Title = "Gardetec",
                    Width = 480,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
                panel.Children.Add(new TextBlock
                {
                    Text = "Open this link in your browser?",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6),
                });
                panel.Children.Add(new TextBlock
                {
                    Text = "It is not a page on the Gardetec site. Open it only if you expected it.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                // A read-only text box lets the pilot select and copy the full address; long URLs
                // wrap and scroll once they pass 160 pixels.
                panel.Children.Add(new TextBox
                {
                    Text = url,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                    Padding = new Thickness(6, 4, 6, 4),
                    MaxHeight = 160,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                });

                var openButton = new Button { Content = "Open", MinWidth = 84, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
                var cancelButton = new Button
                {
                    Content = "Cancel",
                    MinWidth = 84,
                    Height = 28,
                    IsDefault = true,
                    IsCancel = true,
                };
                // Both buttons close the window the same way, and only the captured flag tells
                // them apart after ShowDialog returns.
                openButton.Click += (s, e) => { open = true; window.Close(); };
                cancelButton.Click += (s, e) => window.Close();
                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                };
                buttons.Children.Add(openButton);
                buttons.Children.Add(cancelButton);
                panel.Children.Add(buttons);

                window.Content = panel;
                window.Loaded += (s, e) => cancelButton.Focus();

                // Modal to Revit's main window when it can be resolved; centred on screen
                // otherwise, so a null owner never throws the prompt away.
                var owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                    new WindowInteropHelper(window).Owner = owner;
                else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Blocks until the window closes; on a thread where WPF cannot create windows, the
                // construction above throws and the catch returns false.
                window.ShowDialog();
                return open;
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec pane: the link prompt could not be shown ({0}); the link was not opened.", ex.Message);
                return false;
            }
        }
    }
}
