/*
 * Moves a staged version into versions\ and current.json while Revit runs, and can also swap the
 * live command registry to that version's commands. Request stores the wanted version under Gate
 * and raises the one ExternalEvent that Initialize created. The handler runs on Revit's API
 * thread; while a tool call is in flight it re-raises itself through a timer, and otherwise it
 * calls Apply. Apply runs MakeCurrent first, then updates the registry, the active payload path,
 * the payload registry and the connected panels and links. A version whose commands failed to
 * hot-load is refused for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using VeldaVio;
using revit_mcp_plugin.Gardetec;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Applies a freshly installed version inside the running Revit process so a
    /// command-set release does not need a restart. Runs on Revit's API thread via an
    /// ExternalEvent; when it cannot apply, the version applies at next startup.
    /// </summary>
    internal static class CommandSetHotReload
    {
        private static readonly Logger Log = new Logger();
        private static readonly object Gate = new object();
        /// <summary>
        /// Created once by Initialize, and Request returns false until then.
        /// </summary>
        private static ExternalEvent _event;
        private static string _revitYear;
        /// <summary>
        /// The version waiting to be applied; it is cleared when the handler takes it or gives up,
        /// so a repeated Request for it while it waits just returns true.
        /// </summary>
        private static string _version;
        private static bool _reload;
        /// <summary>
        /// Counts busy retries since the last new Request, which resets it to zero.
        /// </summary>
        private static int _retries;
        private static Timer _retryTimer;
        /// <summary>
        /// Set when a command hot-load fails; Request refuses this version from then on for the
        /// rest of the session.
        /// </summary>
        private static string _failedVersion;

        // While a tool call is in flight the apply is retried this often, up to
        // MaxBusyRetries times; after that the version applies at next startup.
        private const int BusyRetryMilliseconds = 5000;
        /// <summary>
        /// 360 retries of 5000 ms each make 1,800 s, the 30 minutes named in the log message.
        /// </summary>
        private const int MaxBusyRetries = 360; // 30 minutes

        internal static void Initialize(string revitYear)
        {
            // Calls after the first keep the first event and Revit year.
            if (_event != null)
            {
                return;
            }

            _revitYear = revitYear;
            _event = ExternalEvent.Create(new Handler());
        }

        /// <summary>Marks a new version pending and asks for it on Revit's API thread.</summary>
        internal static bool Request(string version, bool reloadCommandset)
        {
            lock (Gate)
            {
                if (_event == null)
                {
                    return false;
                }

                if (Versions.Same(_failedVersion, version))
                {
                    return false;
                }

                // A repeat for the version already waiting neither raises again nor changes the
                // stored reload flag.
                if (Versions.Same(_version, version))
                {
                    return true;
                }

                _version = version;
                _reload = reloadCommandset;
                _retries = 0;
            }

            // Raised outside the lock, because the handler takes Gate itself.
            if (Raise())
            {
                return true;
            }

            // The raise was not accepted, so the version is no longer kept as waiting.
            lock (Gate)
            {
                if (Versions.Same(_version, version))
                {
                    _version = null;
                }
            }
            return false;
        }

        private static bool Raise()
        {
            try
            {
                ExternalEventRequest request = _event.Raise();
                // Pending means an earlier raise is still queued; both results count as accepted,
                // because one handler run applies whichever version is stored by then.
                bool accepted = request == ExternalEventRequest.Accepted
                                || request == ExternalEventRequest.Pending;
                // Once the request is queued, nudge Revit so the handler gets an idle
                // moment to run.
                if (accepted)
                {
                    RevitNudge.Start();
                }
                return accepted;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private sealed class Handler : IExternalEventHandler
        {
            public string GetName()
            {
                return "Gardetec: apply an update";
            }

            public void Execute(UIApplication app)
            {
                // The handler runs now, so the nudge is no longer needed.
                RevitNudge.Stop();
                string version;
                bool reload;
                lock (Gate)
                {
                    version = _version;
                    reload = _reload;
                    if (version == null)
                    {
                        return;
                    }

                    // Never apply under a running tool call: wait a little and look again.
                    if (CommandExecutor.InFlight > 0)
                    {
                        _retries++;
                        if (_retries > MaxBusyRetries)
                        {
                            // Give up for this session; forgetting the request lets a later
                            // one try again.
                            Log.Warning("Gardetec updates: {0} waited 30 minutes for a quiet moment; it applies the next time Revit opens.", version);
                            _version = null;
                            return;
                        }

                        if (_retries == 1)
                        {
                            Log.Info("Gardetec updates: {0} waits for the running tool call to finish.", version);
                        }

                        try { _retryTimer?.Dispose(); } catch (Exception) { }
                        // A one-shot timer (period Infinite) raises the event again after 5 s, and
                        // the old timer is disposed first, so only one retry is scheduled at a
                        // time; this Raise runs on a timer thread, not Revit's.
                        _retryTimer = new Timer(_ => Raise(), null, BusyRetryMilliseconds,
                                                Timeout.Infinite);
                        return;
                    }

                    // The version is cleared while Gate is still held, so a Request that arrives
                    // during Apply is stored as new and handled by a later run.
                    _version = null;
                }

                Apply(app, version, reload);
            }
        }

        private static void Apply(UIApplication app, string version, bool reload)
        {
            string pendingDir = Path.Combine(PathManager.GetPendingDirectoryPath(), version);

            string promoted;
            try
            {
                // MakeCurrent moves folders and writes current.json; if it throws, the error is
                // logged and this session changes nothing.
                promoted = MakeCurrent(version, pendingDir);
            }
            catch (Exception ex)
            {
                Log.Error("Gardetec updates: {0} could not be made current ({1}); nothing changed in this session.", version, ex.Message);
                return;
            }

            if (promoted == null)
            {
                Log.Warning("Gardetec updates: {0} is neither staged nor in versions\\; nothing applied.", version);
                return;
            }

            // From here on, a failure leaves this session's command set as it was.
            string commandOutcome = "commands unchanged";
            if (reload)
            {
                RevitCommandRegistry registry = SocketService.Instance.Registry;
                // Without a running loopback service there is no live registry to swap, so only
                // the active payload path is changed below.
                if (registry == null || SocketService.Instance.Executor == null)
                {
                    // Not started yet this session (e.g. an apply raced startup): the
                    // first link to start loads from the new version, so only the active
                    // path is repointed below.
                    commandOutcome = "no link is running yet, so the commands load from the new version when it starts";
                }
                else
                {
                    try
                    {
                        string commandsDir = Path.Combine(promoted, "Commands");
                        var config = new ConfigurationManager(Log);
                        config.LoadConfiguration();
                        List<CommandConfig> payload = PayloadRegistry.Compute(commandsDir, _revitYear, config.EnsureConfig().Commands, Log);

                        var manager = new CommandManager(registry, Log, config, app);
                        Dictionary<string, RevitMCPSDK.API.Interfaces.IRevitCommand> map =
                            manager.BuildCommandMap(commandsDir, payload);
                        // An empty command map counts as a failure, so the live registry is never
                        // replaced with nothing.
                        if (map.Count == 0)
                        {
                            throw new InvalidOperationException("the new commandset produced no commands");
                        }

                        List<string> before = registry.GetRegisteredCommands().ToList();
                        // The command names are captured before ReplaceAll so the new and removed
                        // counts can be worked out afterwards.
                        registry.ReplaceAll(map);
                        int added = map.Keys.Count(k => !before.Contains(k));
                        int removed = before.Count(k => !map.ContainsKey(k));
                        commandOutcome = map.Count + " commands swapped in (" + added + " new, " + removed + " removed)";
                    }
                    catch (Exception ex)
                    {
                        lock (Gate)
                        {
                            // Recording the failure makes later Requests for this version return
                            // false in this session, while current.json already names it for the
                            // next start.
                            _failedVersion = version;
                        }

                        Log.Error("Gardetec updates: {0} is current but its commands could not be hot-loaded ({1}: {2}); the running commands are unchanged and {0}'s load the next time Revit opens.",
                                  version, ex.GetType().Name, ex.Message);
                        return;
                    }
                }
            }

            // Reached after a successful swap or when no reload was asked for; a failed swap
            // returned above, so the active path stays on the old version.
            PathManager.SetActivePayload(promoted);
            try
            {
                PayloadRegistry.Rebuild(Path.Combine(promoted, "Commands"), version, _revitYear, Log);
            }
            catch (Exception ex)
            {
                // Commands already run through the swapped registry; only the registry's
                // command list stays behind.
                Log.Warning("Gardetec updates: the registry's command list was not rebuilt: {0}", ex.Message);
            }

            // Let open chat panels and the cloud link see the new command set.
            GardetecChatPanel.OnPayloadChanged();
            CloudLink.Instance.SendCapabilities();

            Log.Info("Gardetec updates: {0} applied without a restart: {1}; it is current (the core still runs from {2}).",
                     version, commandOutcome, PathManager.RunningVersion);
        }

        /// <summary>
        /// Moves a complete pending payload into versions\ (or adopts the folder already
        /// there) and records the version in current.json unless that already names
        /// something newer. Returns the versions\&lt;name&gt; folder, or null when there is
        /// nothing to apply.
        /// </summary>
        private static string MakeCurrent(string version, string pendingDir)
        {
            string versionsDir = PathManager.GetVersionsDirectoryPath();
            string target = Path.Combine(versionsDir, version);
            bool complete = File.Exists(Path.Combine(pendingDir, Layout.CompleteFile));

            // An existing folder is adopted only when it has a payload.json and, if a complete
            // staged copy exists too, the same payload bytes; otherwise the exception leaves both
            // folders as they are.
            if (Directory.Exists(target))
            {
                // Another session may already have promoted this version.
                if (!File.Exists(Path.Combine(target, Layout.PayloadFile)))
                {
                    throw new InvalidOperationException(target + " exists without a payload.json; it is left as it is");
                }

                if (complete)
                {
                    if (!Layout.SamePayload(target, pendingDir))
                    {
                        throw new InvalidOperationException(target
                            + " already holds a different payload for " + version
                            + "; it is left as it is");
                    }

                    // Same content already in versions\: adopt it and remove the duplicate
                    // pending folder.
                    Log.Info("Gardetec updates: {0} is already in versions\\ (another Revit session); adopting it.", version);
                    try { Directory.Delete(pendingDir, true); } catch (Exception) { }
                }
            }
            else if (complete)
            {
                Directory.CreateDirectory(versionsDir);
                // The staged folder is moved as a whole, so its .complete marker arrives in
                // versions\ with it and is deleted just below.
                Directory.Move(pendingDir, target);

                // A promoted folder no longer carries the pending .complete marker.
                string stale = Path.Combine(target, Layout.CompleteFile);
                if (File.Exists(stale))
                {
                    File.Delete(stale);
                }
            }
            else
            {
                // There is neither a versions\ folder nor a complete staged one, so there is
                // nothing to apply, and Apply logs that.
                return null;
            }

            InstallState current = InstallState.Read(PathManager.GetInstallStatePath());
            if (current.Version == null)
            {
                // When current.json names no version, the active payload's version is taken as
                // current, so the comparison below and PromoteInSession's previous have a value to
                // use.
                current.Version = PathManager.ActivePayloadVersion;
            }

            // Example: current.json names 1.4.0 and 1.3.0 is being applied: the file stays as it
            // is, but the 1.3.0 folder is still returned and the session switches to it.
            if (current.Version != null && Versions.Compare(current.Version, version) > 0)
            {
                Log.Info("Gardetec updates: current.json already names {0}, newer than {1}; left as it is.",
                         current.Version, version);
                return target;
            }

            VeldaVio.LoaderRules.PromoteInSession(current, version);
            // Write goes through a temp file that then replaces current.json, so this write does
            // not leave the file partly written.
            current.Write(PathManager.GetInstallStatePath());
            return target;
        }
    }
}
