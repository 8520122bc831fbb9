/*
 * Keeps an idle Revit processing its message queue while a command waits on an ExternalEvent:
 * Capture remembers Revit's main window (and shares its handle through AppDomain data for readers
 * in other load contexts), and NudgeUntilDisposed posts an empty message to that window on a
 * timer. Where there is no main window (a host without one) the nudge does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace RevitMCPCommandSet.Utils
{
    public static class RevitWake
    {
        private const string MainWindowDataKey = "Gardetec.RevitWake.MainWindow";
        private const uint WM_NULL = 0x0000;
        private static long _mainWindow;

        /// <summary>Revit's main window, or zero when none was captured.</summary>
        public static IntPtr MainWindow => new IntPtr(Interlocked.Read(ref _mainWindow));

        /// <summary>Remembers the application's main window; a failed read keeps what was captured.</summary>
        public static void Capture(UIApplication uiApp)
        {
            long handle;
            try { handle = (long)uiApp.MainWindowHandle; }
            catch (Exception) { return; }
            Interlocked.Exchange(ref _mainWindow, handle);
            try { AppDomain.CurrentDomain.SetData(MainWindowDataKey, handle); }
            catch (Exception) { }
        }

        /// <summary>Nudges the main window every periodMs until the result is disposed.</summary>
        public static IDisposable NudgeUntilDisposed(int periodMs)
        {
            IntPtr window = MainWindow;
            if (window == IntPtr.Zero || !OperatingSystem.IsWindows())
            {
                return new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
            }
            return new Timer(_ => PostMessage(window, WM_NULL, IntPtr.Zero, IntPtr.Zero), null, 0, Math.Max(1, periodMs));
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
