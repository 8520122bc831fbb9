/*
 * Looks for a modal dialog in front of Revit's main window: a visible window of the main window's
 * thread that owns input while the main window is disabled. Where there is no main window (a host
 * without one) no dialog is found. Message words the refusal the assistant passes on.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RevitMCPCommandSet.Utils
{
    public static class RevitDialogProbe
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>The title of the modal dialog blocking Revit, or null when there is none.</summary>
        public static string ModalDialogTitle(IntPtr mainWindow)
        {
            if (mainWindow == IntPtr.Zero || !OperatingSystem.IsWindows()) return null;
            try
            {
                // A modal dialog disables its owner; an enabled main window means no modal dialog.
                if (IsWindowEnabled(mainWindow)) return null;
                uint thread = GetWindowThreadProcessId(mainWindow, out _);
                string title = null;
                EnumThreadWindows(thread, (hWnd, _) =>
                {
                    if (hWnd == mainWindow || !IsWindowVisible(hWnd) || !IsWindowEnabled(hWnd)) return true;
                    var text = new StringBuilder(256);
                    GetWindowText(hWnd, text, text.Capacity);
                    title = text.Length > 0 ? text.ToString() : "(untitled dialog)";
                    return false;
                }, IntPtr.Zero);
                return title;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The reply when a dialog blocks Revit.</summary>
        public static string Message(string title)
        {
            return "Revit is showing the dialog \"" + title + "\" and cannot run the request until it is closed. Ask the person to close it in Revit, then try again.";
        }

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    }
}
