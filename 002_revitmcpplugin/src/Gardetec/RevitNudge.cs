/*
 * Revit runs a raised ExternalEvent only when its main window processes messages. While a request
 * waits, RevitNudge posts an empty message (WM_NULL) to that window every 250 ms, so the event runs
 * even when the user is not moving the mouse. RevitDialogProbe names a modal dialog that would park
 * the event. Both talk to Windows only; elsewhere they do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace revit_mcp_plugin.Gardetec
{
    internal static class RevitNudge
    {
        const string WakeWindowDataKey = "Gardetec.RevitWake.MainWindow";
        const uint WM_NULL = 0x0000;
        /// <summary>A nudge nobody stops ends on its own after this long.</summary>
        const int MaxNudgeMs = 120000;
        static readonly object Gate = new object();
        static Timer _timer;
        static DateTime _startedUtc;
        static long _mainWindow;

        /// <summary>Revit's main window, as captured at startup (zero when none).</summary>
        internal static IntPtr MainWindow => new IntPtr(Interlocked.Read(ref _mainWindow));

        /// <summary>
        /// Keeps the handle and publishes it for the diagnostics that read it from AppDomain data.
        /// </summary>
        internal static void Capture(IntPtr mainWindowHandle)
        {
            Interlocked.Exchange(ref _mainWindow, mainWindowHandle.ToInt64());
            AppDomain.CurrentDomain.SetData(WakeWindowDataKey, mainWindowHandle.ToInt64());
        }

        internal static void Start()
        {
            if (MainWindow == IntPtr.Zero || !OperatingSystem.IsWindows()) return;
            lock (Gate)
            {
                _startedUtc = DateTime.UtcNow;
                if (_timer == null) _timer = new Timer(_ => Nudge(), null, 0, 250);
            }
        }

        internal static void Stop()
        {
            lock (Gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        static void Nudge()
        {
            lock (Gate)
            {
                if (_timer == null) return;
                if ((DateTime.UtcNow - _startedUtc).TotalMilliseconds > MaxNudgeMs) { _timer.Dispose(); _timer = null; return; }
            }
            try { PostMessage(MainWindow, WM_NULL, IntPtr.Zero, IntPtr.Zero); } catch (Exception) { }
        }

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }

    internal static class RevitDialogProbe
    {
        /// <summary>
        /// The title of a visible modal dialog owned by Revit's main window, or null when there is
        /// none (or the window is unknown).
        /// </summary>
        internal static string ModalDialogTitle(IntPtr mainWindow)
        {
            if (mainWindow == IntPtr.Zero || !OperatingSystem.IsWindows()) return null;
            try
            {
                // A modal dialog disables its owner; the enabled window has no dialog over it.
                if (IsWindowEnabled(mainWindow)) return null;
                string found = null;
                EnumWindows((hWnd, _) =>
                {
                    if (!IsWindowVisible(hWnd) || GetWindow(hWnd, GW_OWNER) != mainWindow) return true;
                    var text = new StringBuilder(256);
                    GetWindowText(hWnd, text, text.Capacity);
                    found = text.Length > 0 ? text.ToString() : "a Revit dialog";
                    return false;
                }, IntPtr.Zero);
                return found;
            }
            catch (Exception) { return null; }
        }

        internal static string Message(string title) =>
            "Revit is waiting on the dialog \"" + title + "\". Close it in Revit, then try again.";

        const uint GW_OWNER = 4;
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
    }
}
