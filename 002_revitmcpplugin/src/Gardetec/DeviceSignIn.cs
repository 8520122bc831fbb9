/*
 * Runs a device-code sign-in against the site derived from the configured Cloud URL and keeps its
 * progress in static state guarded by Gate. Request bumps a generation counter, cancels the
 * previous attempt and starts RequestAndPollAsync on the thread pool. That loop posts to the start
 * path, publishes the code, optionally opens the browser, then polls until an approval, a refusal,
 * an expiry or too many failures. Every background step re-checks its generation, so a Cancel or a
 * newer Request quietly retires older loops. An approved token is stored protected before the
 * links are restarted, and the pane reads State, Status and Describe and listens to StateChanged.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The device sign-in the friendly pane offers before there is a licence key. The plugin
    /// asks the Gardetec site for a device code, opens the site's activation page, then polls
    /// <c>/v1/device/poll</c> on the site origin until the pilot approves on the site,
    /// then stores the token through <see cref="CloudLink.UpdateSettings"/> (Protect at rest,
    /// plugins\§30.5 — no raw key writes) and restarts the links.
    ///
    /// The site and the API are one host — the plugin talks to <c>ServiceSettings.CloudUrl</c>
    /// over its wss/https mirror (plugins\§32.3). The prefilled code opens
    /// <c>{SiteUrl}/activate</c>, a page the pilot explicitly chooses and verifies in their own
    /// browser (plugins\§30.3).
    ///
    /// No host window: the social sign-in providers refuse to render inside an embedded
    /// WebView2 (403 disallowed_useragent), so the site-host model opens a real browser.
    /// </summary>
    internal static class DeviceSignIn
    {
        /// <summary>
        /// The values _state can take; Describe sends them to the pane as the state string, and
        /// StateWaitingList and StateApproved are also matched against the poll reply's status
        /// field.
        /// </summary>
        internal const string StateIdle = "idle";
        internal const string StateRequesting = "requesting";
        internal const string StateWaiting = "waiting";
        internal const string StateApproved = "approved";
        internal const string StateFailed = "failed";

        // Valid sign-in, no bridge seat yet: not an error, so not StateFailed.
        internal const string StateWaitingList = "waiting_list";

        // The device rendezvous and the site pages, relative to the site origin.
        internal const string StartPath = "/v1/device/start";
        internal const string PollPath = "/v1/device/poll";
        internal const string ActivatePath = "/activate";
        internal const string AccountPath = "/account";

        // Close codes the link layer reports; 4000–4999 are RFC 6455 private codes.
        internal const string SeatTakenPrefix = "seat_taken:";
        /// <summary>
        /// Matched by TakeoverTextForClose, where either code produces a take-over text only when
        /// the close reason also names a seat_taken.
        /// </summary>
        internal const int CloseSeatTaken = 4409;
        internal const int CloseRevoked = 4401;

        /// <summary>
        /// Used when the start reply omits interval or expiresIn, or gives a value IntOr rejects
        /// because it is not a positive integer.
        /// </summary>
        internal const int DefaultIntervalSeconds = 5;
        internal const int DefaultExpiresInSeconds = 600;
        /// <summary>
        /// Each slow_down reply adds SlowDownStepSeconds to the poll interval, and
        /// MaxIntervalSeconds caps the total.
        /// </summary>
        internal const int SlowDownStepSeconds = 5;
        internal const int MaxIntervalSeconds = 60;

        // Consecutive failed polls before the sign-in is abandoned.
        internal const int MaxConsecutiveFailures = 12;

        // Shown when the poll answers waiting_list without a message of its own.
        internal const string WaitingListText =
            "You're on the list — book a call at cal.com/gardetec to get access.";

        /// <summary>
        /// Final text when the automatic replacement code also expires, because Expired retries
        /// only once per flow.
        /// </summary>
        internal const string ExpiredText = "The code expired. Click Sign in for a new one.";

        /// <summary>
        /// Guards every mutable static field below; no network or store access happens while it is
        /// held, and StateChanged is raised only after it is released.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Logger Log = new Logger();
        /// <summary>
        /// Created on first use and shared by the start and poll calls; TLS 1.2 is enabled before
        /// the client exists, and each request is limited to 20 seconds.
        /// </summary>
        static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            CloudLink.EnableTls12();
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", "gardetec-revit-addin/" + CloudLink.PluginVersion);
            return client;
        });

        /// <summary>
        /// Raised after every state or status change, on whichever thread made it, which is often a
        /// pool thread of the poll loop.
        /// </summary>
        internal static event Action StateChanged;

        /// <summary>
        /// The current flow state and the line shown for it, which SetState always changes
        /// together.
        /// </summary>
        static string _state = StateIdle;
        static string _status = "Not signed in.";
        /// <summary>
        /// _userCode is the short code shown to the pilot, _verifyUrl is the page opened for it,
        /// and _deviceCode is the code polled with; all three are cleared together whenever a flow
        /// ends or restarts.
        /// </summary>
        static string _userCode;
        static string _verifyUrl;
        static string _deviceCode;
        /// <summary>
        /// _expiresUtc is computed from expiresIn when a code arrives, and _opened records whether
        /// the browser was already sent to the current code so SignIn does not open it twice.
        /// </summary>
        static DateTime _expiresUtc;
        static bool _opened;
        /// <summary>
        /// True when the current code is itself the automatic replacement for an expired one, so
        /// the next expiry fails instead of retrying.
        /// </summary>
        static bool _expiryRetried;
        /// <summary>
        /// Incremented by every Request and Cancel; a background loop keeps the value it started
        /// with and stops touching state once the two differ.
        /// </summary>
        static int _generation;
        /// <summary>
        /// Cancels the running loop's Task.Delay and HTTP calls; Request replaces it, Cancel
        /// detaches it, and both cancel the old source outside the lock.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Cached IsSignedIn answer and the time it was taken; DateTime.MinValue forces the first
        /// call to read the store.
        /// </summary>
        static bool _signedIn;
        static DateTime _signedInReadUtc = DateTime.MinValue;
        static readonly TimeSpan SignedInCacheFor = TimeSpan.FromSeconds(2);

        internal static string State { get { lock (Gate) return _state; } }
        internal static string Status { get { lock (Gate) return _status; } }
        internal static string UserCode { get { lock (Gate) return _userCode; } }

        /// <summary>
        /// Whether the pilot is signed in. A store that cannot return the key at all counts
        /// as signed out. Stored state is re-read at most every <see cref="SignedInCacheFor"/>
        /// so frequent callers do not read the store every cycle; other paths
        /// call <see cref="NoteSignedIn"/> themselves.
        /// </summary>
        internal static bool IsSignedIn()
        {
            // Example: a call one second after the last read returns the cached value, while a
            // call 2.5 seconds after it reads the store again.
            lock (Gate)
            {
                if (DateTime.UtcNow - _signedInReadUtc < SignedInCacheFor) return _signedIn;
            }
            // The store is read outside the lock so a slow read does not block the state getters;
            // two callers may read at once, and the later NoteSignedIn wins.
            bool signedIn;
            try { signedIn = CloudLink.HasLicenceKey(CloudLink.LoadSettings()); }
            catch (Exception)
            {
                signedIn = false; // an unreadable token is not usable; showing the pane is safer.
            }
            NoteSignedIn(signedIn);
            return signedIn;
        }

        /// <summary>Records a fresh answer to <see cref="IsSignedIn"/>.</summary>
        internal static void NoteSignedIn(bool value)
        {
            // Also restarts the cache clock, so the value is what IsSignedIn returns for the next
            // two seconds.
            lock (Gate) { _signedIn = value; _signedInReadUtc = DateTime.UtcNow; }
        }

        /// <summary>
        /// The Gardetec site's origin — from the configured Cloud URL, so a local dev host (whose
        /// http/ws origins differ) keeps a matching sign-in page.
        /// </summary>
        internal static Uri SiteOrigin()
        {
            string raw;
            try
            {
                // A blank setting, or settings that cannot be loaded, fall back to a fresh
                // ServiceSettings' default Cloud URL, so the sign-in still has a site to use.
                var settings = CloudLink.LoadSettings();
                raw = string.IsNullOrEmpty(settings.CloudUrl)
                    ? new ServiceSettings().CloudUrl : settings.CloudUrl.Trim();
            }
            catch (Exception) { raw = new ServiceSettings().CloudUrl; }
            return SiteOriginOf(raw);
        }

        internal static Uri SiteOriginOf(string cloudUrl)
        {
            // Returns null for a relative or unparsable address and for any URI
            // CloudLink.IsSafeEndpoint rejects, and every caller treats null as having no site.
            if (!Uri.TryCreate(cloudUrl, UriKind.Absolute, out var cloud)
                || !CloudLink.IsSafeEndpoint(cloud)) return null;
            bool secure = string.Equals(cloud.Scheme, "wss", StringComparison.OrdinalIgnoreCase);
            // A default port becomes -1, so the new scheme's own default applies instead of the
            // old scheme's number being carried across.
            var builder = new UriBuilder
            {
                Scheme = secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = cloud.Host,
                Port = cloud.IsDefaultPort ? -1 : cloud.Port,
                Path = "/",
            };
            return builder.Uri;
        }

        /// <summary>The host the sign-in is against.</summary>
        internal static string SiteHost()
        {
            var origin = SiteOrigin();
            // A fixed fallback host is returned when no origin can be derived, so the text is
            // never empty.
            return origin == null ? "mcp.gardetec.example" : origin.Authority;
        }

        /// <summary>
        /// Whether <paramref name="url"/> is on the Gardetec site origin — the check the sign-in's
        /// verification page must pass (<see cref="LinkPolicy.IsSignInUrl"/>).
        /// </summary>
        internal static bool IsAllowedUrl(string url, Uri origin, out Uri parsed)
        {
            return LinkPolicy.IsSignInUrl(url, origin, out parsed);
        }

        /// <summary>The pane's read of the sign-in (plugins\§30.4).</summary>
        internal static JObject Describe()
        {
            lock (Gate)
            {
                // The pane's deviceCode field carries the short user code and never the polled
                // _deviceCode; absent values go out as JSON null rather than being left out.
                return new JObject
                {
                    ["ok"] = true,
                    ["state"] = _state,
                    ["deviceCode"] = _userCode != null ? (JToken)_userCode : JValue.CreateNull(),
                    ["verifyUrl"] = _verifyUrl != null ? (JToken)_verifyUrl : JValue.CreateNull(),
                    ["status"] = _status,
                };
            }
        }

        /// <summary>
        /// Prepare the prefilled verification URL when the unsigned-in pane opens, so the
        /// intent picker's Sign in item opens the browser at once instead of after a network
        /// round trip. A no-op while a flow is already in progress.
        /// </summary>
        internal static void EnsureCode()
        {
            lock (Gate)
            {
                // Any state other than Idle, including Failed, WaitingList and Approved, is left
                // alone; PaneShown is what turns Failed back into Idle.
                if (_state != StateIdle) return;
            }
            Request(open: false);
        }

        /// <summary>
        /// The pane was opened (panes call this from their click handlers). A leftover Failed
        /// dead end is reset here, so a user who closed a failed pane and reopens it is not
        /// shown the old failure for an expired code.
        /// </summary>
        internal static void PaneShown()
        {
            lock (Gate)
            {
                // Only Failed is reset, while Waiting, WaitingList and Approved stay as they are.
                if (_state != StateFailed) return;
                _state = StateIdle;
                _status = "Not signed in.";
                // Clearing the flag gives the next code its own automatic expiry retry.
                _expiryRetried = false;
            }
            RaiseChanged();
        }

        /// <summary>Open the sign-in. Opens the browser at once when the code is already known.</summary>
        internal static JObject SignIn()
        {
            string open = null;
            lock (Gate)
            {
                // A prepared code is reused only if nobody has opened it yet and it has not
                // expired; otherwise a fresh code is requested, which replaces even a still valid
                // code that was already opened.
                if (_state == StateWaiting && !_opened && DateTime.UtcNow < _expiresUtc)
                {
                    _opened = true;
                    open = _verifyUrl;
                }
            }
            if (open != null)
            {
                // The browser is launched outside the lock; a refused launch keeps the Waiting
                // state but asks the pilot to open the address by hand.
                var error = OpenInBrowser(open);
                if (error != null) SetState(StateWaiting,
                    "Open " + open + " yourself and approve the code there.");
                else SetState(StateWaiting, "Approve this PC in your browser (code " + UserCode + ")…");
                return Describe();
            }
            Request(open: true);
            return Describe();
        }

        /// <summary>Abandon the current attempt. The device polling stops at once.</summary>
        internal static void Cancel()
        {
            CancellationTokenSource cts;
            lock (Gate)
            {
                // The generation is bumped first, so a loop that wakes after this point finds
                // itself stale and returns without touching state.
                _generation++;
                cts = _cts;
                _cts = null;
                _userCode = null;
                _verifyUrl = null;
                _deviceCode = null;
                _opened = false;
                _expiryRetried = false;
                _state = StateIdle;
                _status = "Not signed in.";
            }
            // Cancelling after the lock is released ends the loop's pending delay or HTTP call
            // with OperationCanceledException; an exception from the source itself is ignored.
            try { cts?.Cancel(); } catch (Exception) { }
            RaiseChanged();
        }

        /// <summary>
        /// Open the browser at a pilot chat link, if it is a page the pane may open
        /// (<see cref="LinkPolicy.IsPaneOpenUrl"/>). Callers treat a non-null return as
        /// the reason the link was not opened.
        /// </summary>
        internal static string OpenUrl(string url)
        {
            var origin = SiteOrigin();
            // Only the site origin and the booking pages pass, and unlike LinkPolicy.Decide there
            // is no confirm step here.
            if (!LinkPolicy.IsPaneOpenUrl(url, origin, out var parsed))
                return "Only pages on " + (origin != null ? origin.Authority : "the Gardetec site")
                    + " can be opened from the chat.";
            // The parsed absolute form is opened, not the raw string the chat supplied.
            return OpenInBrowser(parsed.AbsoluteUri);
        }

        // The launch. Replaceable; the default hands the URL to the shell.
        internal static System.Func<string, string> OpenBrowser = DefaultOpenInBrowser;

        private static string OpenInBrowser(string url)
        {
            // A null OpenBrowser falls back to the shell launcher, so clearing the hook cannot
            // leave Sign in without a launcher.
            var open = OpenBrowser ?? DefaultOpenInBrowser;
            return open(url);
        }

        /// <summary>
        /// Returns null when the browser was asked to open, otherwise a sentence the pane can show.
        /// A refused launch is reported rather than raised, so a locked-down browser policy does
        /// not read as "Sign in did nothing".
        /// </summary>
        private static string DefaultOpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler for its scheme
                // instead of treating it as a program path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec sign-in: the browser could not be opened: {0}", ex.Message);
                // Only the exception type reaches the pane; the full message goes to the log.
                return "The browser could not be opened (" + ex.GetType().Name
                    + "). Open " + url + " yourself.";
            }
        }

        static void Request(bool open, bool afterExpiry = false)
        {
            // An unusable Cloud URL fails at once, before any attempt state is reset.
            var origin = SiteOrigin();
            if (origin == null)
            {
                SetFailed("The Cloud URL under Account → Advanced is not an address Gardetec can sign in to.");
                return;
            }

            int generation;
            CancellationToken ct;
            CancellationTokenSource old;
            lock (Gate)
            {
                // The new generation and token source are installed and the code fields cleared in
                // one locked step, so readers never see a mix of old and new attempts.
                _generation++;
                generation = _generation;
                old = _cts;
                _cts = new CancellationTokenSource();
                ct = _cts.Token;
                _userCode = null;
                _verifyUrl = null;
                _deviceCode = null;
                _opened = false;
                // Carries forward whether this code is already the one automatic retry after an
                // expiry.
                _expiryRetried = afterExpiry;
                _state = StateRequesting;
                _status = "Getting a sign-in code…";
            }
            // The old source is cancelled only after the new one is in place; the old loop also
            // fails IsCurrent, so either signal stops it.
            try { old?.Cancel(); } catch (Exception) { }
            RaiseChanged();

            // Fire and forget: the loop reports only through state changes and never through the
            // returned task, so it catches its own failures.
            _ = Task.Run(() => RequestAndPollAsync(origin, open, generation, ct));
        }

        private static bool IsCurrent(int generation)
        {
            lock (Gate) return generation == _generation;
        }

        private static async Task RequestAndPollAsync(Uri origin, bool open, int generation, CancellationToken ct)
        {
            JObject start;
            try
            {
                // The start request names the machine and the add-in version, and the reply must
                // carry both deviceCode and userCode.
                var body = new JObject
                {
                    ["machine"] = Environment.MachineName,
                    ["addinVersion"] = CloudLink.PluginVersion,
                };
                start = await PostJsonAsync(new Uri(origin, StartPath), body, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return; // the pilot moved on
            }
            catch (Exception ex)
            {
                // A failure in a superseded attempt is dropped, so it cannot overwrite the newer
                // attempt's state.
                if (!IsCurrent(generation)) return;
                Log.Warning("Gardetec sign-in: could not get a code from {0}: {1}", origin.Authority, ex.Message);
                SetFailed("Gardetec could not be reached (" + ex.GetType().Name
                    + "). Check your connection, then click Sign in to try again.");
                return;
            }
            if (!IsCurrent(generation)) return;

            string deviceCode = start["deviceCode"]?.ToString();
            string userCode = start["userCode"]?.ToString();
            if (string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(userCode))
            {
                SetFailed("Gardetec answered without a sign-in code. Try again in a moment.");
                return;
            }
            // A missing, non-positive or unparsable interval or expiresIn falls back to 5 and 600
            // seconds.
            int interval = IntOr(start["interval"], DefaultIntervalSeconds);
            int expiresIn = IntOr(start["expiresIn"], DefaultExpiresInSeconds);
            // A verifyUrl that is not on the site origin is replaced by the origin's activate
            // page, with the code escaped into the query.
            string verifyUrl = VerifyUrlFor(start["verifyUrl"]?.ToString(), origin, userCode);

            lock (Gate)
            {
                // Checked again under the lock, because a Cancel or a new Request may have run
                // since the start reply arrived.
                if (generation != _generation) return;
                _deviceCode = deviceCode;
                _userCode = userCode;
                _verifyUrl = verifyUrl;
                _expiresUtc = DateTime.UtcNow.AddSeconds(expiresIn);
                // With open false the code is only prepared; SignIn opens it later and sets
                // _opened at that point.
                _opened = open;
                _state = StateWaiting;
                _status = open ? "Approve this PC in your browser (code " + userCode + ")…"
                    : "Code " + userCode + " is waiting to be approved.";
            }
            Log.Info("Gardetec sign-in: code {0} issued by {1}; polling every {2} s.", userCode, origin.Authority, interval);
            RaiseChanged();
            if (open)
            {
                var error = OpenInBrowser(verifyUrl);
                // The fallback text replaces the status only while this attempt is still current.
                if (error != null && IsCurrent(generation))
                    SetState(StateWaiting, "Open " + verifyUrl + " yourself and approve code " + userCode + ".");
            }

            // Counts consecutive poll errors; any reply resets it, and MaxConsecutiveFailures in a
            // row end the flow as Failed.
            int failures = 0;
            while (!ct.IsCancellationRequested)
            {
                // The wait comes before each poll, so the first poll happens one interval after
                // the code was issued.
                try { await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                if (!IsCurrent(generation)) return;

                DateTime expires;
                lock (Gate) expires = _expiresUtc;
                // The local expiry is checked even when the server never answers, so a failing
                // server cannot keep the loop polling past the code's lifetime.
                if (DateTime.UtcNow > expires)
                {
                    Expired(generation);
                    return;
                }

                JObject poll;
                try
                {
                    poll = await PostJsonAsync(new Uri(origin, PollPath),
                        new JObject { ["deviceCode"] = deviceCode }, ct).ConfigureAwait(false);
                    failures = 0;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    failures++;
                    Log.Warning("Gardetec sign-in: poll failed ({0}/{1}): {2}",
                        failures, MaxConsecutiveFailures, ex.Message);
                    if (failures >= MaxConsecutiveFailures)
                    {
                        SetFailed("Gardetec could not be reached while waiting for the approval. Sign in again when you are back online.");
                        break;
                    }
                    continue;
                }
                if (!IsCurrent(generation)) return;

                // A missing status reads as an empty string and falls to the default branch, which
                // logs it and keeps polling.
                switch (poll["status"]?.ToString() ?? "")
                {
                    case "pending":
                        continue;
                    case "slow_down":
                        // Example: an interval of 5 with three slow_down replies becomes 10, 15,
                        // then 20, and it never goes above 60.
                        interval = Math.Min(MaxIntervalSeconds, interval + SlowDownStepSeconds);
                        continue;
                    case "expired":
                        Expired(generation);
                        return;
                    case "declined":
                        SetFailed("The sign-in was declined in the browser. Sign in again if that was a mistake.");
                        return;
                    // An empty or whitespace message is replaced by WaitingListText.
                    case StateWaitingList:
                        var message = poll["message"]?.ToString() ?? "";
                        SetWaitingList(string.IsNullOrWhiteSpace(message) ? WaitingListText : message);
                        return;
                    case StateApproved:
                        Approve(poll, generation);
                        return;
                    default:
                        Log.Warning("Gardetec sign-in: unexpected poll status '{0}'.", poll["status"]?.ToString());
                        continue;
                }
            }
        }

        /// <summary>The code ran out; one fresh code is requested automatically, once.</summary>
        private static void Expired(int generation)
        {
            bool retry;
            lock (Gate)
            {
                // A stale generation stops here, so an old loop cannot request a code over a newer
                // attempt.
                if (generation != _generation) return;
                retry = !_expiryRetried;
            }
            if (retry)
            {
                Log.Info("Gardetec sign-in: the code expired; one fresh code is requested.");
                // The fresh code is prepared without opening the browser, and afterExpiry makes
                // the next expiry final; the pilot opens it with Sign in, which finds _opened
                // false.
                Request(open: false, afterExpiry: true);
            }
            else SetFailed(ExpiredText);
        }

        /// <summary>Store the token the site released and restart the links onto it.</summary>
        private static void Approve(JObject poll, int generation)
        {
            // An approval without a token counts as a failure, not a sign-in.
            string token = poll["token"]?.ToString();
            if (string.IsNullOrEmpty(token))
            {
                SetFailed("Gardetec approved the code but sent no token. Sign in again.");
                return;
            }

            string accountId = poll["accountId"]?.ToString() ?? "unknown";
            try
            {
                // The token is written to the settings only in its protected form, through
                // CloudLink.UpdateSettings.
                CloudLink.UpdateSettings(settings => settings.LicenceKeyProtected = ProtectedKey.Protect(token));
            }
            catch (Exception ex)
            {
                Log.Error("Gardetec sign-in: the token could not be saved: {0}", ex.Message);
                SetFailed("Signed in, but the token could not be saved on this PC ("
                    + ex.GetType().Name + "). Try again.");
                return;
            }
            // Refreshes the IsSignedIn cache at once, so a cached false is not returned for up to
            // two more seconds.
            NoteSignedIn(true);

            lock (Gate)
            {
                // By this point the token is already stored; when a newer attempt has taken over,
                // only the displayed state is skipped.
                if (generation != _generation) return;
                _userCode = null;
                _verifyUrl = null;
                _deviceCode = null;
                _opened = false;
                _state = StateApproved;
                _status = "Signed in. Connecting…";
            }
            Log.Info("Gardetec sign-in: approved for account {0}; restarting the links.", accountId);
            RaiseChanged();

            // Restart the links so they reconnect with the new token; when no restart can be
            // queued, Revit has to be restarted.
            bool restarting = false;
            // Whether RequestRestart returns false or throws, the status ends up asking for a
            // Revit restart.
            try { restarting = LinkModeController.RequestRestart(); }
            catch (Exception ex) { Log.Warning("Gardetec sign-in: the restart could not be queued: {0}", ex.Message); }
            if (!restarting)
                SetState(StateApproved, "Signed in. Restart Revit to connect.");
        }

        /// <summary>POST a JSON body, parse the JSON reply, throw with the status and body on failure.</summary>
        private static async Task<JObject> PostJsonAsync(Uri url, JObject body, CancellationToken ct)
        {
            // The body is sent as compact UTF-8 JSON.
            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await Http.Value.PostAsync(url, content, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so an error reply's text can go into
            // the exception.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException("HTTP " + (int)response.StatusCode + " from " + url.AbsolutePath
                    + DetailOf(text));
            }
            // A successful reply that is not a JSON object throws here, and callers count that as
            // a failed request.
            return JObject.Parse(text);
        }

        private static string DetailOf(string body)
        {
            try
            {
                var error = JObject.Parse(body);
                // error is preferred over message. Example: a 300-character error text adds a
                // space and its first 120 characters in parentheses, while a body that is not JSON
                // adds nothing.
                var detail = error["error"] ?? error["message"];
                var text = detail?.ToString();
                return string.IsNullOrEmpty(text) ? "" : " (" + (text.Length > 120 ? text.Substring(0, 120) : text) + ")";
            }
            catch (Exception) { return ""; }
        }

        private static int IntOr(JToken token, int fallback)
        {
            if (token == null) return fallback;
            // Numeric tokens are cast to int, so 7.9 gives 7 and 0.4 gives 0, which falls back;
            // strings must parse as a positive integer, so "10" gives 10 while "-3" or "ten" give
            // the fallback.
            if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer
                || token.Type == Newtonsoft.Json.Linq.JTokenType.Float)
            {
                int whole = (int)token;
                return whole > 0 ? whole : fallback;
            }
            return int.TryParse(token.ToString(), out var value) && value > 0 ? value : fallback;
        }

        /// <summary>
        /// The page the prefilled code opens. The server's answer is used when it is on the
        /// site; anything else is replaced by this machine's own knowledge of the site
        /// (plugins\§30.3) rather than failing the sign-in over a field the code already has.
        /// </summary>
        internal static string VerifyUrlFor(string given, Uri origin, string userCode)
        {
            // given must be on the exact site origin in scheme, host and port, with any path, and
            // its parsed absolute form is returned.
            if (IsAllowedUrl(given, origin, out var url)) return url.AbsoluteUri;
            return new Uri(origin, ActivatePath + "?code=" + Uri.EscapeDataString(userCode ?? "")).AbsoluteUri;
        }

        /// <summary>
        /// The link layer ended the sign-in (plugins\§30.9): leave the Approved dead end for
        /// Idle, so a later pane open starts a fresh code instead of showing "Signed in."
        /// </summary>
        internal static void SignedOutByLink()
        {
            lock (Gate)
            {
                // Only Approved means a sign-in this flow ended; never wipe an in-progress
                // Waiting code the link layer knows nothing about (plugins\§30.9).
                if (_state != StateApproved) return;
                _state = StateIdle;
                _status = "Not signed in.";
                _expiryRetried = false;
            }
            RaiseChanged();
        }

        /// <summary>The take-over message, naming the machine that now holds the account.</summary>
        internal static string TakeoverText(string machine)
        {
            // A null or empty machine name becomes "another PC".
            var from = string.IsNullOrEmpty(machine) ? "another PC" : machine;
            return "Signed out: this account is now active on " + from + ". Sign in here to move it back.";
        }

        /// <summary>
        /// A pilot account has one bridge seat (plugins\§23.3): a second PC's connection is
        /// closed 4409 seat_taken with the holder's machine name as the reason. Returns the
        /// take-over message for a seat-taken or revoked close whose reason names a seat_taken,
        /// otherwise null.
        /// </summary>
        internal static string TakeoverTextForClose(int code, string reason)
        {
            // Any other close code gives null even if the reason names a seat_taken, and a
            // matching code gives null when the reason does not.
            if (code != CloseSeatTaken && code != CloseRevoked) return null;
            var from = MachineFromCloseReason(reason);
            return from == null ? null : TakeoverText(from);
        }

        /// <summary>
        /// The seat note the pane shows next to the sign-in status. "Seat 2 of 2" when the
        /// holder number is known, otherwise the plain used count.
        /// </summary>
        internal static string SeatText(JToken seats)
        {
            // Anything other than a JSON object, including null, gives no note.
            if (seats == null || seats.Type != Newtonsoft.Json.Linq.JTokenType.Object) return null;
            int quantity = IntOr(seats["quantity"], 0);
            if (quantity < 2) return null; // one seat is not worth naming
            int seat = IntOr(seats["seat"], 0);
            // Seat numbers above the quantity are clamped. Example: quantity 3 with seat 5 gives
            // "Seat 3 of 3", and quantity 2 with seat 0 and used 1 gives "1 of 2 seats in use".
            if (seat > 0) return "Seat " + Math.Min(seat, quantity) + " of " + quantity;
            int used = IntOr(seats["used"], 0);
            if (used <= 0) return null;
            return Math.Min(used, quantity) + " of " + quantity + " seats in use";
        }

        /// <summary>
        /// The machine name a seat_taken close reason carries; "another PC" when the reason
        /// names none, and null when the reason is not a seat_taken close.
        /// </summary>
        internal static string MachineFromCloseReason(string reason)
        {
            const string prefix = SeatTakenPrefix;
            // Matching ignores case after trimming. Example: " seat_taken: DESK-7 " gives
            // "DESK-7", "SEAT_TAKEN:" and "seat_taken" give "another PC", and "revoked" gives
            // null.
            var text = (reason ?? "").Trim();
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var name = text.Substring(prefix.Length).Trim();
                return name.Length > 0 ? name : "another PC";
            }
            return string.Equals(text, "seat_taken", StringComparison.OrdinalIgnoreCase)
                ? "another PC" : null;
        }

        private static void SetFailed(string text)
        {
            lock (Gate)
            {
                // The code is dropped so Describe stops offering it, and because the state is no
                // longer Waiting, SignIn requests a new one.
                _userCode = null;
                _verifyUrl = null;
                _deviceCode = null;
                _opened = false;
            }
            Log.Warning("Gardetec sign-in: {0}", text);
            SetState(StateFailed, text);
        }

        private static void SetWaitingList(string text)
        {
            lock (Gate)
            {
                // Clears the same fields as SetFailed, but the flow ends as WaitingList, which
                // PaneShown does not reset and EnsureCode does not restart.
                _userCode = null;
                _verifyUrl = null;
                _deviceCode = null;
                _opened = false;
            }
            Log.Info("Gardetec sign-in: on the pilot's waiting list.");
            SetState(StateWaitingList, text);
        }

        private static void SetState(string state, string text)
        {
            lock (Gate) { _state = state; _status = text; }
            RaiseChanged();
        }

        /// <summary>
        /// The status text the pane shows: the link's own line while idle, the sign-in's line
        /// once approved, and both while a sign-in is in progress or has stopped.
        /// </summary>
        internal static string OverlayText(string linkStatus)
        {
            string state, status;
            lock (Gate) { state = _state; status = _status; }
            if (state == StateIdle) return linkStatus;
            if (state == StateApproved) return status;
            // While a sign-in is in progress or has stopped, the link status and the sign-in
            // status appear as two paragraphs with one blank line between them.
            return linkStatus + System.Environment.NewLine + System.Environment.NewLine + status;
        }

        private static void RaiseChanged()
        {
            // The delegate is copied first, so a subscriber removed during the raise cannot cause
            // a null call; a throwing subscriber is ignored so the sign-in carries on.
            var handler = StateChanged;
            if (handler == null) return;
            try { handler(); }
            catch (Exception) { }
        }
    }
}
