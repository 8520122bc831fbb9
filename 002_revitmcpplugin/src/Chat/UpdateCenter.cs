/*
 * Runs one app-wide update flow in three steps (check, download, install) and publishes progress
 * through State and Message, raising Changed after each update. The three async steps share one
 * semaphore taken with a zero timeout, so a call made while another step is running returns at
 * once and is not queued. The release found by CheckAsync feeds DownloadAsync, and the saved
 * installer path feeds InstallAsync and ShowInstallerInFolder. Dispose cancels the shared lifetime
 * token, and cancellations caused by that token are swallowed without a state change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace revit_mcp_plugin.Chat;

/// <summary>Application-owned release polling with installer verification.</summary>
public static class UpdateCenter
{
    static readonly ReleaseUpdate updater = new();
    static readonly SemaphoreSlim gate = new(1, 1);
    static readonly CancellationTokenSource lifetime = new();
    static ReleaseInfo release;
    static string installerPath;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call always counts as overdue.
    /// </summary>
    static DateTime checkedAt;
    public static string State { get; private set; } = "idle";
    public static string Message { get; private set; } = "BelviLin 0.3.1";
    public static string InstallerPath => installerPath;
    public static event Action Changed;
    /// <summary>
    /// Both properties are set before Changed fires, so handlers read a consistent pair; the event
    /// is raised on the caller's thread.
    /// </summary>
    static void Set(string state, string message) { State = state; Message = message; Changed?.Invoke(); }
    public static async Task CheckAsync(bool force = false)
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            // Once an installer is downloaded, checks stop. Otherwise a check runs when forced or
            // when the last one was at least 24 hours ago; after a check at 09:00 UTC, a
            // non-forced call at 20:00 only raises Changed.
            if (installerPath is null && (force || checkedAt <= DateTime.UtcNow.AddHours(-24))) {
                Set("checking", "Checking for BelviLin updates…");
                release = await updater.CheckAsync(new Version("0.3.1"), lifetime.Token);
                checkedAt = DateTime.UtcNow;
                Set(release is null ? "current" : "available", release is null ? "BelviLin is up to date · 0.3.1" : "BelviLin " + release.Version + " is available.");
            } else Changed?.Invoke();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { Set("failed", "Updates unavailable. " + error.Message); }
        finally { gate.Release(); }
    }
    public static async Task DownloadAsync()
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            // With no known release this returns without changing state, and finally still
            // releases the gate.
            if (release is null) return;
            Set("downloading", "Downloading and verifying BelviLin Setup…");
            installerPath = await updater.DownloadAsync(release, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitChat", "data", "updates"), lifetime.Token);
            Set("ready", "Download verified. Open Setup, then save and close all Revit windows. Click Retry in Setup if prompted.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { Set("available", "Download failed. " + error.Message); }
        finally { gate.Release(); }
    }
    public static async Task InstallAsync()
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            // The using declaration keeps the verified handle open until the method returns, which
            // covers the whole time Setup runs.
            using var verifiedInstaller = await updater.OpenVerifiedInstallerAsync(installerPath, lifetime.Token);
            var start = new ProcessStartInfo(installerPath) { UseShellExecute = true };
            using var process = Process.Start(start) ?? throw new IOException("Could not open Setup.");
            Set("installing", "Save your work and close all Revit windows, then continue in Setup.");
            // RunContinuationsAsynchronously keeps the await below from resuming inline on the
            // thread that raises Exited.
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler handler = (_, _) => exited.TrySetResult(true);
            process.Exited += handler;
            try {
                process.EnableRaisingEvents = true;
                // This check comes after events are enabled, so an exit that happened before the
                // handler could fire still completes the wait.
                if (process.HasExited) exited.TrySetResult(true);
                await RuntimeCompat.WaitAsync(exited.Task, lifetime.Token);
            } finally { process.Exited -= handler; }
            Set("ready", "Setup has closed. The verified installer is ready to open again.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { installerPath = null; Set("available", "Setup could not open. Download it again. " + error.Message); }
        finally { gate.Release(); }
    }
    public static void ShowInstallerInFolder()
    {
        if (installerPath is null || !File.Exists(installerPath))
            throw new IOException("The installer is no longer in the update folder. Download it again.");
        string explorer = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // "/select," followed by the quoted path opens Explorer with the installer highlighted.
        Process.Start(new ProcessStartInfo(explorer, $"/select,\"{installerPath}\"")
        {
            UseShellExecute = true
        });
    }
    /// <summary>
    /// Cancelling first ends any running step through its lifetime token before the updater is
    /// disposed.
    /// </summary>
    public static void Dispose() { lifetime.Cancel(); updater.Dispose(); }
}
