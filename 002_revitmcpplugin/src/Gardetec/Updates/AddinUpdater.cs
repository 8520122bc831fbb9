/*
 * Runs a background update loop for the add-in and, beside it, clears the start marker once a
 * session has come up. Start arms a System.Threading.Timer whose ticks call OnTimer, which runs
 * CheckOnceAsync on the thread pool. That check asks the site for the latest version, then adopts
 * a version already unpacked in versions/, reuses a completed pending folder, or runs
 * DownloadAndStageAsync, and hands the result to Apply. The _busy flag keeps at most one check
 * running, so _lastNote, _adoptNoted and _staged are written by one check at a time. StartMarker
 * is separate: Begin runs at startup, End at shutdown, and Clear acts at most once per process,
 * whichever of Idling, the grace timer or End reaches it first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec.Updates
{
    /// <summary>
    /// Keeps the add-in up to date, on the device (docs/spec-one-addin-install.md).
    ///
    /// One timer: the first check after FirstCheckSeconds and then every PeriodSeconds, only if this Revit session is running from the
    /// versioned layout, and never while a check is already in flight. A check asks the site (v1/addin/latest, with the session's bearer
    /// key when there is one, nothing private in the query), and an answer that UpdateRules.CheckAnswer accepts is the update.
    ///
    /// Adopt first, no download at all: when another Revit session already made the offered version current and its payload is in
    /// versions/ (UpdateRules.AdoptInstead), that version is applied. Otherwise download: into versions/pending/<version>, with a
    /// 30 second timeout for the answer, 15 minutes for the file and a 200 MB cap. The download is checked (UpdateRules.CheckDownload),
    /// unpacked, and the payload manifest read out of the unpacked zip must pass UpdateRules.CheckPayload and the payload must carry
    /// RevitMCPPlugin.dll. Apply then classifies what the version changes (UpdateRules.Classify): a core change is staged for the next
    /// restart, anything else is handed to CommandSetHotReload.Request.
    ///
    /// Failure modes, each self-healing at the next tick
    /// -----------------------------------------------
    /// - 204 / unchanged: the one timer just keeps ticking.
    /// - "<version>.partial" and "<version>.extract" leftovers are deleted when the staging ends, and versions/pending/<version> only
    ///   counts as staged when ".complete" is in it, which is written last.
    /// - The check's own catches keep a throw from escaping the task the timer starts.
    /// - A check that is still running when the next tick calls in: the tick is dropped.
    ///
    /// Dev override
    /// ------------
    /// GARDETEC_UPDATE_CHECK_SECONDS in the environment (a positive integer, capped below at 5; dev builds only) puts the first check and every
    /// tick on that many seconds instead of 60 and 10800. Unset, or a released build: the real intervals.
    /// </summary>
    internal static class AddinUpdater
    {
        /// <summary>After Revit has finished starting.</summary>
        internal const int FirstCheckSeconds = 60;
        /// <summary>Every 3 hours afterwards.</summary>
        internal const int PeriodSeconds = 3 * 60 * 60;
        /// <summary>
        /// Relative path resolved against the site origin in CheckOnceAsync; it is also the name
        /// used in the warning logged for an answer that is neither 200 nor 204.
        /// </summary>
        internal const string LatestPath = "v1/addin/latest";

        /// <summary>Dev builds only: overrides both intervals (capped below at 5) so the loop can be exercised inside one sitting.
        /// Unset, or a build that is not a developer build (DevBuild), the real intervals are used.</summary>
        internal const string DevIntervalVariable = "GARDETEC_UPDATE_CHECK_SECONDS";

        /// <summary>Where a dev build (DevBuild) takes an extra trusted key for signed Gardetec payloads.
        /// Unset, only the compiled-in keys are used; either way the payload signature is verified, never skipped.</summary>
        internal const string DevKeyVariable = "GARDETEC_UPDATE_DEV_PUBKEY";

        /// <summary>Whether this is a developer build; fixed at build time, never an environment variable.</summary>
        internal static readonly bool DevBuild = false;

        private static readonly Logger Log = new Logger();
        /// <summary>
        /// Guards _timer and _cts so that Start, Stop and the token read in OnTimer see them
        /// consistently; it is held only briefly and never across a check.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Built on first use, so a session that never reaches a check never creates the client;
        /// every request after that shares this one instance.
        /// </summary>
        private static readonly Lazy<System.Net.Http.HttpClient> Http = new Lazy<System.Net.Http.HttpClient>(() =>
        {
            CloudLink.EnableTls12();
            // Redirects are not followed, so a 3xx answer reaches the status checks in
            // CheckOnceAsync and DownloadAndStageAsync and ends that request there as a non-200
            // answer.
            var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });
            // The requests pass their own tokens (30 seconds for the answer, 15 minutes for the file, Revit shutting down), so there is
            // exactly one clock per request and none on the client.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            // Every request, check and download alike, names the add-in and its running version in
            // the user agent.
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "gardetec-revit-addin/" + CloudLink.PluginVersion);
            return client;
        });

        /// <summary>
        /// Non-null once Start has armed the loop; Start treats it as its already-started flag, and
        /// Stop sets it back to null.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Cancelled by Stop; its token is given to each check and linked into both request
        /// timeouts. A later Start after Stop creates a fresh one, because _timer is null again.
        /// </summary>
        private static CancellationTokenSource _cts;
        /// <summary>
        /// 1 while a check runs and 0 otherwise; it is set and cleared only with Interlocked, so a
        /// new tick and a finishing task never race on it.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// Set by Start and used in the query, in CheckAnswer and in CheckPayload.
        /// </summary>
        private static string _revitYear;
        /// <summary>The last refusal that was said aloud, so a recurring refusal is said once rather than on every sweep.</summary>
        private static string _lastNote;
        /// <summary>The last version adopted, for the same reason.</summary>
        private static volatile string _staged;
        /// <summary>
        /// The version last logged as adopted from another session, so an adoption that repeats on
        /// every tick is logged only once.
        /// </summary>
        private static string _adoptNoted;

        /// <summary>The version staged during this session (empty when nothing is staged).</summary>
        internal static string StagedVersion { get { return _staged; } }

        /// <summary>
        /// Starts watching for updates; later calls do nothing.
        /// </summary>
        internal static void Start(string revitYear)
        {
            // Any exception is logged and not rethrown, so a failure here never propagates into
            // the caller's startup.
            try
            {
                // Testing and assigning _timer under Gate keeps two concurrent calls from both
                // arming a timer.
                lock (Gate)
                {
                    if (_timer != null)
                        return;

                    _revitYear = revitYear;

                    // Outside the versioned layout nothing is armed and _timer stays null, so a
                    // later Start goes through these steps again and logs this line again.
                    if (!PathManager.IsVersionedLayout)
                    {
                        Log.Info("Gardetec updates: off. This add-in does not run from revit_mcp_plugin\\versions\\ (a developer build, or an install from before the loader).");
                        return;
                    }

                    // Defaults: 60 s to the first check, then 10800 s between checks.
                    int firstSeconds = FirstCheckSeconds;
                    int periodSeconds = PeriodSeconds;

                    // 0 means no override; a positive value replaces both intervals. For example,
                    // 20 gives a first check after 20 s and then one every 20 s.
                    int devInterval = DevIntervalSeconds();
                    if (devInterval > 0)
                    {
                        firstSeconds = periodSeconds = devInterval;
                        Log.Warning("Gardetec updates: checking every {0} s ({1}, dev build).", devInterval, DevIntervalVariable);
                    }

                    // Created before the timer so that the first tick already finds a token to
                    // pass on.
                    _cts = new CancellationTokenSource();
                    // Timer callbacks run on ThreadPool threads; initial and period are per the spec (FirstCheckSeconds, PeriodSeconds above).
                    _timer = new Timer(OnTimer, null, TimeSpan.FromSeconds(firstSeconds), TimeSpan.FromSeconds(periodSeconds));

                    Log.Info("Gardetec updates: running {0} for Revit {1}; first check in {2} s, then every {3} s.",
                        PathManager.RunningVersion, revitYear, firstSeconds, periodSeconds);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception goes no further.
                Log.Warning("Gardetec updates: not started: {0}", ex.Message);
            }
        }

        /// <summary>Stops the timer and cancels a check that is in flight.</summary>
        internal static void Stop()
        {
            // Holding Gate keeps Stop from interleaving with Start or with the token read in
            // OnTimer.
            lock (Gate)
            {
                // Disposing the timer ends further ticks; a check already running is ended through
                // the token instead.
                try { _timer?.Dispose(); } catch (Exception) { }
                // Cleared so that a later Start can arm a new loop.
                _timer = null;

                // Cancels the token that the running check and its linked timeouts share. _cts
                // itself is left in place and is not disposed here.
                try { _cts?.Cancel(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// DevBuild is false, so this returns 0 and the real intervals apply. In a dev build the
        /// variable is read on each Start.
        /// </summary>
        private static int DevIntervalSeconds()
        {
            if (!DevBuild)
                return 0;

            int value;
            string raw = Environment.GetEnvironmentVariable(DevIntervalVariable);
            // Examples for a dev build: "3" gives 5 after the floor, "20" gives 20, and "0", "-4",
            // "abc" or an unset variable give 0, which means no override.
            return int.TryParse(raw, out value) && value > 0 ? Math.Max(5, value) : 0;
        }

        /// <summary>
        /// Runs on a thread-pool thread at each tick. It returns at once and hands the check to a
        /// task, so a slow check never blocks the timer.
        /// </summary>
        private static void OnTimer(object state)
        {
            // _busy is the guard: a tick that finds a check in flight is dropped.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;

            // The token is read under Gate so it is the one Stop cancels; with no _cts it falls
            // back to a token that never cancels.
            CancellationToken ct;
            lock (Gate)
                ct = _cts?.Token ?? CancellationToken.None;

            // The task is not awaited; every exception is handled inside it, so none escapes to
            // the timer thread.
            Task.Run(async () =>
            {
                try
                {
                    await CheckOnceAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Shutting down.
                }
                catch (Exception ex)
                {
                    // The type is said too: the message alone rarely identifies the failed step.
                    Log.Warning("Gardetec updates: the check failed: {0}: {1}", ex.GetType().Name, ex.Message);
                }
                finally
                {
                    // Reset in finally so that a failed or cancelled check never leaves the loop
                    // blocked; the next tick can start a new check.
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        /// <summary>
        /// The same refusal twice in a row is one state of the world, said once - every sweep would otherwise write the identical
        /// line for as long as the refusal held. A changed refusal is said aloud again.
        /// </summary>
        private static void NoteOnce(string text)
        {
            // Ordinal string equality: the same refusal logs nothing, while any change in wording,
            // such as a different offered version, logs again.
            if (text == _lastNote)
                return;

            // Remembered only here. A check that ends without a note does not reset it, so a
            // refusal that stops and later returns unchanged is not logged a second time.
            _lastNote = text;
            Log.Warning("Gardetec updates: {0}", text);
        }

        // ------------------------------------------------------------------ the check -------------------------------------------------------------------

        private static async Task CheckOnceAsync(CancellationToken ct)
        {
            // A null version ends the check before any key is built or any request is made.
            string current = PathManager.ActivePayloadVersion;
            if (current == null)
                return;

            // Keys that may sign a download. An install that has none stops here, said once: nothing it downloads could be checked,
            // and a download that could not be checked is not taken.
            string refusal;
            // Built on every check: the two compiled-in values are passed together with the
            // environment key, which is read only when DevBuild is set. The resulting list travels
            // on to DownloadAndStageAsync and CheckDownload.
            var keys = UpdateRules.TrustedKeys(
                "<RSAKeyValue><Modulus>vWLsFVaiIo30QHBN8o9pCYdn4+cY+rhT0XFzJziQEcnObsKmF6Lp5d8SO9bB+Q/BQkPGnEPGRijzzELztdYA5nPP3tXc1N6oy3QFHuxr66XDegHAY3Ul0ciERGrsXKjKeWXWwKAe/ri1RJn1Dq0/l7p7KdbCXghX77qqSshKTOOypUd5jKLGmE0opWjnGZWOoKXEviURk4dGEIAcnBi1/vG/sglnPDLGgQswEBWnIeYcSPziwv4HOuvv59pgvioPDXpWJcqeQrnt5/UvHKtUjJ4R0SzTgzLRokAJxi80RvHnRz2HNDfnEUqoYAyfn/Nek5ZxBYg3YMue36Zebdi2W3qjcgn2ZYeVPZcO+wP5sjfjMj3uVj3HhkK7+kzg5ynhSUpUbaACYF1avAluLqPmYJrXgUA5bGvr0UmVSx4VernHLkw8x5pKFEd2eYy/wkvBM6CmD5XQHdUh2mFGglvmAwP7GGEz7MvwnRiv4vioPx1FbJMxYuGQu3a74amad8D1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                "<RSAKeyValue><Modulus>x/+8jWu/4kt5ku9D+0sHuYQ9t5zGRNdp1hodOkKVGwof47jybma5IEQInenh+/wJvyEj0YWxvc6kjEc4hPxRvKCHWcDVn5CM1s0rCZ1R4UCi/Mje4TyzIu8ENtfTj+NzTRI/H/KXp/okmqq6sd9Swrv6x34GNE4qJ5am/+AnIbUjcchPvFtkNn1ijLWJXyjbVAxCo5vdLFr5fecEXsvzPIf75c0v0HJoAmp2Blltl58dalB6p7zVx/xbEIwi5e/LuSZTMCFlZv2uPgxBFEddguVJyLEymmU1XbhmaIuTaMKlLgHeYa5/SldEFO0Yis7I0RF1e5XGb8qqMOl9QRNwNt5TSGXU5epuaMogaQqJDI1oywH/llsOT9paZ6JdyRtCVHDAIk4RiGq78QbmyikKsDUkJUdcE4lOpjyfp8ANsJGXNcY5OLAeNzCRwz3OecYUfN7IhV7J958Q0v5a7NOX+ikvSnp+I97HS2hycS0pQZkTps7PMNi5/gA74/5/HD+V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                DevBuild ? Environment.GetEnvironmentVariable(DevKeyVariable) : null, DevBuild, out refusal);
            // An empty list ends the check with the refusal that TrustedKeys filled in, logged
            // through NoteOnce so it appears once while it lasts.
            if (keys.Count == 0)
            {
                NoteOnce(refusal);
                return;
            }

            // The same origin is the base for this query and is later passed to
            // ResolveDownloadUrl, so both the check and the download are judged against one site.
            Uri origin = DeviceSignIn.SiteOrigin();
            if (!UpdateRules.IsAllowedOrigin(origin))
            {
                // Said once, not on every sweep.
                NoteOnce("no Gardetec site is configured (the Cloud URL is not wss://, or ws:// on this PC); not checking.");
                return;
            }

            // The query carries no identifiers or secrets: it asks for the version the site keeps current for this Revit.
            Uri latest = new Uri(origin, LatestPath
                + "?revit=" + Uri.EscapeDataString(_revitYear)
                + "&current=" + Uri.EscapeDataString(current));

            // Assigned only on a 200 answer; every other path returns before it is read.
            string body;
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, latest))
            {
                // Linked to the shutdown token, so either Stop or the 30-second clock ends this
                // request.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    AddBearer(request);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    // This SendAsync overload buffers the whole body before it returns, so the 30
                    // seconds cover the body as well as the headers.
                    using (var response = await Http.Value.SendAsync(request, timeout.Token).ConfigureAwait(false))
                    {
                        // 204 means the running version is current. It is logged at Info on every
                        // check, not through NoteOnce.
                        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            Log.Info("Gardetec updates: {0} is current.", current);
                            return;
                        }
                        // Any other status, including an unfollowed redirect, is logged as a
                        // warning on every check and ends it.
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            Log.Warning("Gardetec updates: {0} answered {1}.", LatestPath, (int)response.StatusCode);
                            return;
                        }
                        body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }

            string error;
            // Returns null only when the body is not a JSON object; a missing field comes back
            // null or zero, and CheckAnswer judges it.
            UpdateAnswer answer = UpdateAnswer.Parse(body, out error);
            if (answer == null)
            {
                Log.Warning("Gardetec updates: {0}", error);
                return;
            }

            // Read once and shared by CheckAnswer and AdoptInstead, so both judge the offer
            // against the same snapshot.
            VeldaVio.InstallState state = VeldaVio.InstallState.Read(PathManager.GetInstallStatePath());

            // A non-null reason is a refusal. It goes through NoteOnce with the version in the
            // text, so a newly offered version that is refused logs again.
            string reason = UpdateRules.CheckAnswer(answer, _revitYear, current, state);
            if (reason != null)
            {
                NoteOnce("version " + answer.Version + " offered and not taken: " + reason + ".");
                return;
            }

            // A version another Revit session already made current is taken from disk, not downloaded again (UpdateRules.AdoptInstead).
            string adopt = UpdateRules.AdoptInstead(state, answer.Version, current, PayloadOnDisk);
            // AdoptInstead returns the version to adopt, or null. PayloadOnDisk is how it learns
            // whether a version folder is really unpacked.
            if (adopt != null)
            {
                // Said once per distinct adoption, not on every sweep.
                if (_adoptNoted != adopt)
                {
                    _adoptNoted = adopt;
                    Log.Info("Gardetec updates: another Revit session already made {0} current; adopting it instead of downloading {1}.", adopt, answer.Version);
                }
                // The adopted folder is under versions/ itself, not the pending directory; Apply
                // reads that folder's payload.json.
                Apply(adopt, Path.Combine(PathManager.GetVersionsDirectoryPath(), adopt));
                return;
            }

            // For example, version 1.5.0 is staged in the pending directory as 1.5.0. The folder
            // counts only once its ".complete" file, written last during staging, exists.
            string staged = Path.Combine(PathManager.GetPendingDirectoryPath(), answer.Version);

            // A version already staged by an earlier check is not downloaded again.
            if (!File.Exists(Path.Combine(staged, ".complete")))
            {
                // A false result has already been logged inside; the check just ends, and the next
                // tick tries again.
                if (!await DownloadAndStageAsync(answer, origin, keys, ct).ConfigureAwait(false))
                    return;
            }

            // Reached both after a fresh staging and when an earlier check staged the same
            // version. Apply's _staged test keeps the second case from being announced twice.
            Apply(answer.Version, staged);
        }

        /// <summary>Whether <paramref name="version"/> is already unpacked in versions/.</summary>
        private static bool PayloadOnDisk(string version)
        {
            // Both files must be present; a folder holding only one of them counts as not
            // unpacked, so that version is not adopted.
            string folder = Path.Combine(PathManager.GetVersionsDirectoryPath(), version);
            return File.Exists(Path.Combine(folder, "payload.json"))
                && File.Exists(Path.Combine(folder, "RevitMCPPlugin.dll"));
        }

        /// <summary>
        /// The session's bearer key, when there is one, so the site can tell a device why it is refused rather than answering the
        /// same 204 a healthy check gets. Sent on both the check and the download.
        /// </summary>
        private static void AddBearer(System.Net.Http.HttpRequestMessage request)
        {
            // Reading the settings or unprotecting the key may throw; any failure leaves the
            // request with no Authorization header.
            try
            {
                string key = ProtectedKey.Unprotect(CloudLink.LoadSettings().LicenceKeyProtected);
                // A null or empty key also sends no header.
                if (!string.IsNullOrEmpty(key))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            }
            catch (Exception)
            {
                // A key that cannot be read just means an anonymous check; the check still runs.
            }
        }

        // -------------------------------------------------- download + stage ----------------------------------------------------------------------------

        private static async Task<bool> DownloadAndStageAsync(UpdateAnswer answer, Uri origin, IList<string> keys, CancellationToken ct)
        {
            // Returns true only when the version is staged with its ".complete" file, whether by
            // this session or by another one. Every refusal is logged before false is returned.
            string error;
            // The URL the answer names is resolved against the origin this check used; a null
            // result carries its reason in error and is noted once.
            Uri fileUrl = UpdateRules.ResolveDownloadUrl(answer.Url, origin, out error);
            if (fileUrl == null)
            {
                NoteOnce("version " + answer.Version + " not downloaded: " + error + ".");
                return false;
            }

            string pendingRoot = PathManager.GetPendingDirectoryPath();
            // Both the .partial file and the .extract folder live here, on the same volume as the
            // final target, which lets the later Directory.Move succeed.
            Directory.CreateDirectory(pendingRoot);

            // Two Revit sessions can check at the same moment and would otherwise unpack into the same folder; the process id keeps the
            // leftovers separate, and ".complete" tells whoever finishes second that the version is already staged.
            string tag = answer.Version + "." + Process.GetCurrentProcess().Id;
            // For example, version 1.5.0 in process 4321 downloads to 1.5.0.4321.partial and
            // unpacks into 1.5.0.4321.extract.
            string partial = Path.Combine(pendingRoot, tag + ".partial");
            string extract = Path.Combine(pendingRoot, tag + ".extract");

            try
            {
                // Bytes received so far; it is compared with the cap on every chunk and passed to
                // CheckDownload afterwards.
                long written = 0;
                string sha;
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, fileUrl))
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        AddBearer(request);
                        // One clock over download and write: a connection that stops after the headers must not hold the staging forever.
                        timeout.CancelAfter(TimeSpan.FromMinutes(15));

                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk in chunks rather than buffered whole in memory.
                        using (var response = await Http.Value.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                        {
                            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                Log.Warning("Gardetec updates: the download of {0} answered {1}.", answer.Version, (int)response.StatusCode);
                                return false;
                            }

                            // 209715200 is 200 × 1024 × 1024 bytes. A larger announced length is
                            // refused before any byte is read; a missing length passes here and is
                            // caught by the running count.
                            long? announced = response.Content.Headers.ContentLength;
                            if (announced.HasValue && announced.Value > 209715200L)
                            {
                                Log.Warning("Gardetec updates: {0} is {1} bytes, over the 200 MB cap; not downloaded.", answer.Version, announced.Value);
                                return false;
                            }

                            // FileMode.Create truncates any leftover .partial from an earlier
                            // attempt by this same process, and FileShare.None keeps other openers
                            // out while it is written.
                            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                            using (var hash = System.Security.Cryptography.SHA256.Create())
                            {
                                // 81920-byte chunks; each chunk is counted, checked against the
                                // cap, hashed and written, in that order.
                                byte[] buffer = new byte[81920];
                                int read;
                                // ReadAsync takes the linked token, so the 15-minute clock or Stop
                                // can end a body that has stalled.
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                                {
                                    // Counted before the cap test, so the chunk that crosses the
                                    // cap is neither hashed nor written. For example, 209 700 000
                                    // bytes received plus an 81 920-byte chunk gives 209 781 920,
                                    // which is over 209 715 200, so the download stops.
                                    written += read;
                                    // The announced length can lie and a chunked answer has none; the cap is enforced on what was received too.
                                    if (written > 209715200L)
                                    {
                                        Log.Warning("Gardetec updates: {0} passed the 200 MB cap while downloading; dropped.", answer.Version);
                                        return false;
                                    }
                                    // The hash is fed exactly the bytes that are written, so the
                                    // digest describes the file on disk.
                                    hash.TransformBlock(buffer, 0, read, null, 0);
                                    await output.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                                }
                                // An empty final block finishes the digest after the last chunk;
                                // hash.Hash is valid only after this call.
                                hash.TransformFinalBlock(new byte[0], 0, 0);
                                // The result is passed as sha to CheckDownload and appears in the
                                // success log.
                                sha = UpdateRules.Hex(hash.Hash);
                            }
                        }
                    }
                }

                // The file is judged only after it is fully written and its streams are closed. A
                // non-null string is the refusal, and the .partial file is removed in finally.
                string problem = UpdateRules.CheckDownload(answer, sha, written, keys);
                if (problem != null)
                {
                    Log.Warning("Gardetec updates: {0} refused: {1}.", answer.Version, problem);
                    return false;
                }

                // Unzip throws InvalidDataException for an oversized archive or an escaping entry;
                // the general catch below logs that and returns false.
                Unzip(partial, extract);

                // payloadRoot is null when the unpacked tree has neither payload.json at its top
                // nor exactly one folder holding it; in that case payload is null too, and
                // CheckPayload receives null.
                string payloadRoot = PayloadRoot(extract);
                PayloadInfo payload = payloadRoot == null ? null : PayloadInfo.Read(Path.Combine(payloadRoot, "payload.json"));

                // CheckPayload compares the manifest with the answer and this session's Revit
                // year; the main assembly's presence is checked only when that comparison passes.
                problem = UpdateRules.CheckPayload(payload, answer, _revitYear);
                if (problem == null && !File.Exists(Path.Combine(payloadRoot, "RevitMCPPlugin.dll")))
                    problem = "the payload has no RevitMCPPlugin.dll";

                if (problem != null)
                {
                    Log.Warning("Gardetec updates: {0} refused after unpacking: {1}.", answer.Version, problem);
                    return false;
                }

                string target = Path.Combine(pendingRoot, answer.Version);

                // Checked again after unpacking, because another session may have finished during
                // the download. Its staged copy is kept, and this session's unpacked copy is
                // removed by the finally block.
                if (File.Exists(Path.Combine(target, ".complete")))
                {
                    // Another Revit session staged this same version while this one was downloading; the staged copy is what counts.
                    Log.Info("Gardetec updates: {0} was staged by another Revit session meanwhile.", answer.Version);
                    return true;
                }

                // A target without .complete is an unfinished leftover and is replaced whole.
                if (Directory.Exists(target))
                    Directory.Delete(target, true);

                // The move stays on one volume, so the payload appears under the version's name in
                // a single step. When payloadRoot is extract itself, extract is gone afterwards
                // and the finally block finds nothing there to delete.
                Directory.Move(payloadRoot, target);
                // Written last, so a crash between the move and this line leaves a folder that the
                // next check treats as not staged and replaces.
                File.WriteAllText(Path.Combine(target, ".complete"), answer.Version);

                Log.Info("Gardetec updates: {0} downloaded ({1} bytes, sha256 {2}), signature verified, staged in {3}.", answer.Version, written, sha, target);
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation, whether from Stop or from either clock, is rethrown so that
                // OnTimer ends the check without a warning.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network, IO or zip error, is logged with its type
                // and returns false; the next tick tries again.
                Log.Warning("Gardetec updates: {0} could not be staged: {1}: {2}", answer.Version, ex.GetType().Name, ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, success included. By this point the staged copy has already
                // been moved out, so only leftovers are removed, and deletion failures are
                // ignored.
                TryDeleteFile(partial);
                TryDeleteDirectory(extract);
            }
        }

        /// <summary>
        /// Unpacks the downloaded zip (UpdateRules.SafeEntryPath): an entry whose path escapes the folder refuses the whole archive,
        /// and a payload too large to come from a site is refused.
        /// </summary>
        private static void Unzip(string zipPath, string into)
        {
            // Starts from an empty folder so that files from an earlier attempt cannot mix into
            // this payload.
            TryDeleteDirectory(into);
            Directory.CreateDirectory(into);

            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // entry.Length is the uncompressed size each entry declares; the sum is tested
                // before anything is written.
                long total = 0;
                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                    total += entry.Length;

                // Well above a 200 MB download; a barrier against a zip bomb, not a cap on what a payload may be.
                if (total > 1024L * 1024L * 1024L)
                    throw new InvalidDataException("the zip unpacks to " + total + " bytes");

                // Every entry is resolved through SafeEntryPath before it is extracted. One
                // escaping path throws and stops the whole unzip, and the caller's finally block
                // removes whatever was already written.
                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                {
                    string destination = UpdateRules.SafeEntryPath(into, entry.FullName);
                    if (destination == null)
                        throw new InvalidDataException("the zip entry '" + entry.FullName + "' points outside its folder");

                    // A name ending in a slash or backslash is a directory entry; it creates the
                    // folder and carries no data.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    // Parent folders are created first because an entry need not follow its
                    // directory entry; overwrite is true, so a repeated name replaces the earlier
                    // file.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destination, true);
                }
            }
        }

        /// <summary>The zip is the payload folder, either at its root (payload.json there) or wrapped in one directory.</summary>
        private static string PayloadRoot(string extracted)
        {
            // Examples: extract/payload.json returns extract; extract/pkg/payload.json with
            // nothing else at the top returns extract/pkg; two top-level folders, or any top-level
            // file, return null.
            if (File.Exists(Path.Combine(extracted, "payload.json")))
                return extracted;

            string[] directories = Directory.GetDirectories(extracted);
            string[] files = Directory.GetFiles(extracted);

            return directories.Length == 1 && files.Length == 0 && File.Exists(Path.Combine(directories[0], "payload.json"))
                ? directories[0]
                : null;
        }

        // ------------------------------------------------------------- apply ---------------------------------------------------------------------------

        private static void Apply(string version, string folder)
        {
            // Classify compares the running payload's components with the offered folder's. A
            // manifest that cannot be read supplies null components instead of stopping the apply.
            PayloadInfo livePayload = PayloadInfo.Read(Path.Combine(PathManager.GetPayloadDirectoryPath(), "payload.json"));
            PayloadInfo folderPayload = PayloadInfo.Read(Path.Combine(folder, "payload.json"));
            UpdateKind kind = UpdateRules.Classify(livePayload != null ? livePayload.Components : null,
                folderPayload != null ? folderPayload.Components : null);

            // A core change is never loaded in this session; it is only recorded and announced.
            if (kind == UpdateKind.Staged)
            {
                // _staged holds the version already announced, so later ticks that reach the same
                // version return quietly; a different staged version replaces it and is announced.
                if (_staged == version)
                    return;

                _staged = version;

                Log.Info("Gardetec updates: {0} changes the add-in core; it is staged and applies the next time Revit opens.", version);
                // The panel is told once per staged version, after _staged has been set.
                GardetecChatPanel.NotifyUpdateStaged(version);
                return;
            }

            // Every kind other than Staged goes to CommandSetHotReload. The flag says whether the
            // Revit tools changed; otherwise the kind only picks the wording of the log line.
            bool hotCommandset = kind == UpdateKind.HotCommandset;
            // A false return goes through NoteOnce. The same version reaches here again on later
            // ticks, but the identical note is not repeated.
            if (CommandSetHotReload.Request(version, hotCommandset))
            {
                Log.Info("Gardetec updates: {0} changes {1} only; applying it between tool calls.",
                    version, hotCommandset ? "the Revit tools" : kind == UpdateKind.PanelOnly ? "the bundled pane" : "nothing that runs");
            }
            else
            {
                // Said once; the version applies the next time Revit opens anyway.
                NoteOnce(version + " is not applied in this session (it could not be queued, or loading it failed before); it applies the next time Revit opens.");
            }
        }

        /// <summary>
        /// Best-effort cleanup: any failure is ignored, so cleanup never turns a finished staging
        /// into an error.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// The same as TryDeleteFile, for a whole directory tree.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The one-run marker, so a start that never finished can be recognised next time (docs/spec-one-addin-install.md - Updates - automatic rollback).
    ///
    /// Watched only in the versioned layout. Deleted from Application.Idling once the socket service has an executor, or once the grace
    /// has passed (VeldaVio.StartupRules.ShouldClearMarker), or at shutdown, which also covers a start that threw. A grace timer
    /// clears it too, for a Revit that finishes with no Idling tick at all. Only a marker this process owns is deleted.
    /// </summary>
    internal static class StartMarker
    {
        private static readonly Logger Log = new Logger();

        /// <summary>
        /// Set in Begin; OnIdling measures the time since startup from it.
        /// </summary>
        private static DateTime _startedUtc;
        /// <summary>
        /// 0 until Clear first runs, then 1; Interlocked makes the first caller the only one that
        /// acts.
        /// </summary>
        private static int _cleared;
        /// <summary>
        /// One-shot timer armed in Begin and disposed by the first Clear.
        /// </summary>
        private static System.Threading.Timer _grace;

        /// <summary>
        /// Starts watching: Application.Idling clears the marker once Revit has finished starting, and the grace timer clears it after
        /// VeldaVio.StartupRules.MarkerGrace. Only the versioned layout watches: a developer build has no marker to clear.
        /// </summary>
        internal static void Begin(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // Failures are logged and not thrown, so startup carries on with the marker unwatched.
            try
            {
                // Outside the versioned layout neither Idling nor the timer is hooked, and the
                // Clear that End calls finds no marker to remove.
                if (!PathManager.IsVersionedLayout)
                    return;

                _startedUtc = DateTime.UtcNow;
                // Idling is raised repeatedly while Revit is idle; OnIdling unsubscribes itself
                // once it has cleared the marker.
                application.Idling += OnIdling;

                // A period of Timeout.InfiniteTimeSpan makes the timer fire once, MarkerGrace
                // after Begin, on a thread-pool thread, even if Revit never goes idle.
                _grace = new System.Threading.Timer(
                    _ => Clear("up for " + (int)VeldaVio.StartupRules.MarkerGrace.TotalSeconds + " s"),
                    null, VeldaVio.StartupRules.MarkerGrace, System.Threading.Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec updates: the start marker is not watched: {0}", ex.Message);
            }
        }

        /// <summary>At shutdown: stops watching and clears the marker (a start that threw must not leave one behind).</summary>
        internal static void End(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // Unsubscribing after OnIdling has already done so has no effect; any error is ignored
            // so that Clear still runs.
            try { application.Idling -= OnIdling; } catch (Exception) { }
            // Does nothing if an earlier Idling tick or the grace timer has already cleared the
            // marker.
            Clear("clean shutdown");
        }

        /// <summary>
        /// Clears this session's marker once its commands are loaded, or once the grace has passed; until then every Idling tick asks again.
        /// </summary>
        private static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // An Executor that has become non-null counts as commands loaded.
            bool commandsLoaded = SocketService.Instance.Executor != null;
            // A tick goes on when the marker is already cleared or when ShouldClearMarker agrees;
            // otherwise it returns and the next tick asks again. The already-cleared case lets a
            // tick that comes after the grace timer fired still unsubscribe.
            if (Volatile.Read(ref _cleared) == 0 && !VeldaVio.StartupRules.ShouldClearMarker(commandsLoaded, DateTime.UtcNow - _startedUtc))
                return;

            try
            {
                // When the sender is a UIApplication, unsubscribing through it stops further ticks
                // reaching this handler.
                if (sender is Autodesk.Revit.UI.UIApplication application)
                    application.Idling -= OnIdling;
            }
            catch (Exception) { }

            // The reason names what allowed the clearing; if the marker was already cleared, Clear
            // returns at once.
            Clear(commandsLoaded ? "commands loaded" : "up for " + (int)VeldaVio.StartupRules.MarkerGrace.TotalSeconds + " s");
        }

        internal static void Clear(string why)
        {
            // Only the first caller among Idling, the grace timer and End gets past here. The flag
            // stays set even if the marker is then left alone or its deletion fails, so no caller
            // tries again.
            if (Interlocked.Exchange(ref _cleared, 1) == 1)
                return;

            // Once any caller has got this far, the grace timer is no longer needed.
            try { _grace?.Dispose(); } catch (Exception) { }

            try
            {
                // Developer builds have no marker to clear.
                if (!PathManager.IsVersionedLayout)
                    return;

                string path = Path.Combine(PathManager.GetAppDataDirectoryPath(), "booting.marker");
                if (!File.Exists(path))
                    return;

                // Only ours: a session deletes the marker only if it still holds this session's own process id, so one Revit never
                // removes a marker another Revit wrote after it.
                if (!VeldaVio.Layout.MarkerOwnedBy(File.ReadAllText(path), Process.GetCurrentProcess().Id))
                {
                    Log.Info("Gardetec updates: the start marker belongs to another Revit session; left alone.");
                    return;
                }

                // Deleted only after the ownership test; a failed delete lands in the catch below
                // and is logged.
                File.Delete(path);
                Log.Info("Gardetec updates: {0} came up ({1}); start marker removed.", PathManager.RunningVersion, why);
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec updates: the start marker could not be removed: {0}", ex.Message);
            }
        }
    }
}
