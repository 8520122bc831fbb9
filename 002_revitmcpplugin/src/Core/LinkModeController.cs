/*
 * Decides from the stored mode which of the two links to run, starts only those not already
 * running, and builds the message shown to the user. The local service is always initialised
 * before the cloud link because the cloud link borrows its executor. Stopping takes the cloud link
 * down first, then the local listener.
 */
using Autodesk.Revit.UI;
using revit_mcp_plugin.Configuration;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Coordinates the local socket listener and the Gardetec cloud link. Two
    /// services share one executor: the loopback SocketService and CloudLink
    /// (outbound to the relay).
    ///
    /// Mode is the settings "mode" field: "local", "cloud", or "both". The
    /// default is local. Starting the link for cloud without a licence key
    /// fails safe: the message names the missing key.
    /// </summary>
    internal static class LinkModeController
    {
        internal const string Local = "local";
        internal const string Cloud = "cloud";
        internal const string Both = "both";

        /// <summary>
        /// True while either link is running.
        /// </summary>
        internal static bool IsRunning => SocketService.Instance.IsRunning || CloudLink.Instance.IsRunning;

        /// <summary>
        /// Starts the links the current setting selects. Returns the
        /// user-facing message describing what actually started (and why cloud
        /// was skipped, when it was).
        /// </summary>
        internal static string Start(UIApplication uiApp)
        {
            ServiceSettings settings = CloudLink.LoadSettings();
            string mode = Normalize(settings.Mode);

            bool wantsLocal = mode == Local || mode == Both;
            bool wantsCloud = mode == Cloud || mode == Both;

            string skipNote = null;
            // Only the presence of a stored key is checked here. A key that fails to unseal
            // passes, and CloudLink.Start then reports it in its status.
            if (wantsCloud && !CloudLink.HasLicenceKey(settings))
            {
                // Skip cloud but still start local when both were asked for.
                wantsCloud = false;
                skipNote = "Gardetec Cloud is selected but no licence key is saved. " +
                           "In Revit: Gardetec tab -> Settings, and check the licence key in Settings.";
                // With cloud-only mode and no key, this returns before anything is initialised or
                // started.
                if (!wantsLocal)
                {
                    return skipNote;
                }
            }

            // Runs even in cloud-only mode, since CloudLink.Initialize takes SocketService's
            // executor.
            SocketService.Instance.Initialize(uiApp);
            if (wantsCloud)
            {
                CloudLink.Instance.Initialize(uiApp);
            }

            if (wantsLocal && !SocketService.Instance.IsRunning) SocketService.Instance.Start();
            if (wantsCloud && !CloudLink.Instance.IsRunning) CloudLink.Instance.Start();

            string what;
            if (wantsLocal && wantsCloud)
            {
                what = "Open Server (local socket + Gardetec Cloud)";
            }
            else if (wantsCloud)
            {
                what = "Open Server (Gardetec Cloud)";
            }
            else
            {
                what = "Open Server (local socket)";
            }
            // Example: mode both with no key starts only the local socket. The message is its
            // line, then a blank line, then the missing-key note.
            return skipNote == null ? what : what + System.Environment.NewLine + System.Environment.NewLine + skipNote;
        }

        internal static void StopAll()
        {
            if (CloudLink.Instance.IsRunning) CloudLink.Instance.Stop();
            if (SocketService.Instance.IsRunning) SocketService.Instance.Stop();
        }

        /// <summary>
        /// After a sign-in stored a new key: restarts, off the caller's thread, the cloud link
        /// this session set up, so it dials with the new key, and the chat link, which re-reads it.
        /// False when no cloud link was set up here; then only a Revit restart connects.
        /// </summary>
        internal static bool RequestRestart()
        {
            if (SocketService.Instance.Executor == null || Normalize(CloudLink.LoadSettings().Mode) == Local) return false;
            System.Threading.Tasks.Task.Run(() =>
            {
                CloudLink.Instance.Stop();
                CloudLink.Instance.Start();
                Gardetec.ChatLink.Instance.ApplyMode();
            });
            return true;
        }

        internal static string Normalize(string mode)
        {
            // Examples: null or empty gives local, " Cloud " gives cloud, and an unknown word such
            // as remote gives local.
            if (string.IsNullOrEmpty(mode)) return Local;
            string m = mode.Trim().ToLowerInvariant();
            if (m == Cloud) return Cloud;
            if (m == Both) return Both;
            return Local;
        }
    }
}
