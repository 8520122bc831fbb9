/*
 * Relays text frames both ways between the chat pane and a cloud WebSocket through one
 * process-wide instance. Start reads the saved key and derives the /chat endpoint, but it does not
 * dial until the page's hello arrives through SendFromPage, which starts RunAsync once through
 * BeginLoop. RunAsync repeats ConnectAndServeAsync. That method dials with the key as a bearer
 * header, replays the cached hello, then reads messages and hands each one to
 * HandleServerFrameAsync. DescribeClose or HandleConnectFailure then set the state and decide
 * whether to back off and redial or to stop. Shared fields sit under _stateLock, sends are
 * serialized by _sendGate, and Stop cancels, closes and joins the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The chat pane's pipe to the cloud chat link.
    ///
    /// Kept apart from CloudLink so that chat frames never flow through the
    /// cloud link's own dispatch; the connect, keepalive and backoff behaviour
    /// is mirrored here instead.
    ///
    /// The add-in is a relay: every frame the page is allowed to send is
    /// passed on verbatim, and every non-ping server frame is handed to the
    /// pane verbatim.
    /// </summary>
    public sealed class ChatLink
    {
        /// <summary>
        /// Sent in the X-Gardetec-Panel upgrade header as Protocol, a slash, then the version
        /// CloudLink.PluginVersion reports.
        /// </summary>
        internal const string Protocol = "chat-v1";

        /// <summary>
        /// Cap used twice: on a page frame's UTF-8 byte count before it is sent, and on an incoming
        /// message's accumulated size, where going past it closes the socket with MessageTooBig.
        /// </summary>
        private const int MaxFrameBytes = 10485760;
        /// <summary>
        /// The one receive buffer per connection is this size; longer messages arrive in several
        /// chunks that ReceiveTextMessageAsync joins.
        /// </summary>
        private const int ReceiveChunkBytes = 16384;

        /// <summary>Page->cloud frame types. Nothing else ever crosses.</summary>
        private static readonly HashSet<string> PageFrameTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "hello", "pong",
            "conversation.list", "conversation.new", "conversation.open", "conversation.delete",
            "turn.send", "turn.abort", "approval.respond", "plan.respond", "mode.set",
            "project.memory.get", "project.memory.clear",
            // The Review panel's data fetch and approve click.
            "ir.review.get", "ir.approve"
        };

        /// <summary>The client WebSocket's keep-alive interval.</summary>
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Reply to a server frame routed as Pong; it goes out on the socket and never reaches the
        /// page.
        /// </summary>
        internal const string PongFrame = "{\"type\":\"pong\"}";

        /// <summary>
        /// One upgrade refusal can be a sign-in race (the license fetch landed
        /// mid-dial); twice running is a verdict, so then the rejected re-check
        /// pace holds (300000 ms steady) while the FIRST re-dial stays early.
        /// </summary>
        internal const int RejectedFirstRecheckMilliseconds = 90000;
        /// <summary>
        /// RunAsync picks its delay from the refusal count: 0 or 1 refusals use the normal backoff,
        /// exactly 2 wait 90000 ms, and 3 or more wait 300000 ms each.
        /// </summary>
        internal const int RejectedRecheckMilliseconds = 300000;

        /// <summary>
        /// State names returned by State; SetState treats signed_out and rejected as one signed-out
        /// group, and StateError's text also serves as the "error" frame type matched in
        /// HandleServerFrameAsync.
        /// </summary>
        internal const string StateOff = "off";
        internal const string StateNoKey = "no_key";
        internal const string StateStopped = "stopped";
        internal const string StateWaitingForPage = "waiting_for_page";
        internal const string StateConnecting = "connecting";
        internal const string StateConnected = "connected";
        internal const string StateReconnecting = "reconnecting";
        internal const string StateRejected = "rejected";
        internal const string StateSignedOut = "signed_out";
        internal const string StateReplaced = "replaced";
        internal const string StateError = "error";

        /// <summary>What a user reads when running Gardetec Chat is stopped. Shared with the pane's offline hint.</summary>
        internal const string StoppedMessage = "Chat is not connected.";

        /// <summary>
        /// The shared reject text. A failed sign-in reuses it, since either
        /// outcome ends with the same remedies.
        /// </summary>
        internal const string RejectedText =
            "Signed out: Gardetec no longer accepts this PC's sign-in. Sign in here, or paste a licence key under Account → Advanced.";

        /// <summary>
        /// Created eagerly; with the constructor private, Instance is the only handle, so every
        /// caller shares one socket and one loop.
        /// </summary>
        private static readonly ChatLink _instance = new ChatLink();

        private readonly ILogger _logger = new Logger();
        /// <summary>
        /// Lets only one send, or one reconnect close, use the socket at a time, since
        /// ClientWebSocket permits just one outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the state strings, caches, endpoint, key, socket reference, backoff wake and
        /// retry flag; the volatile flags below are read outside it.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// _cts and _loop belong to the current loop generation; RunAsync compares its own source
        /// with _cts, so an older loop that ends late does not clear _loopRunning for a newer one.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _loop;
        private ClientWebSocket _socket;
        /// <summary>
        /// _isRunning spans Start to Stop and _loopRunning spans one RunAsync. _established is set
        /// by a welcome and cleared by each new dial and by ClearConnectionCache.
        /// _reconnectRequested marks a close this class sent itself.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _loopRunning;
        private volatile bool _established;
        private volatile bool _reconnectRequested;

        private Uri _endpoint;
        private string _licenceKey;
        /// <summary>
        /// The last hello the page sent. It survives reconnects and Stop, is replayed on every
        /// dial, and its presence is what lets Start and RetrySoon launch the loop.
        /// </summary>
        private string _pageHello;
        private string _lastWelcome;
        private string _lastLinkStatus;
        /// <summary>
        /// Machine named by a seat_taken error frame, read by DescribeClose to word the takeover;
        /// each welcome clears it.
        /// </summary>
        private string _seatTakenBy;
        private string _seatText;
        /// <summary>
        /// Set only while RunAsync sleeps between attempts, and completing it cuts the sleep short;
        /// _retryPending carries a wake request that arrived while no sleep was registered.
        /// </summary>
        private TaskCompletionSource<bool> _backoffWake;
        private bool _retryPending;

        private string _state = StateStopped;
        private string _statusText = StoppedMessage;

        private ChatLink() { }

        /// <summary>The singleton, for the pane to relay through.</summary>
        public static ChatLink Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Every non-ping server frame, passed through VERBATIM. A page that
        /// says hello after the welcome is served the cached welcome and
        /// link status through this event as well.
        /// </summary>
        public event Action<string> FrameReceived;

        /// <summary>Fires on every state change, status text included.</summary>
        public event Action StateChanged;

        /// <summary>True between Start() and Stop().</summary>
        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>The diagnostics state.</summary>
        internal string State
        {
            get
            {
                lock (_stateLock) { return _state; }
            }
        }

        /// <summary>Plain-text status for the Chat pane.</summary>
        public string Status
        {
            get
            {
                lock (_stateLock) { return _statusText; }
            }
        }

        /// <summary>
        /// The cached welcome frame, served on the page's hello when it arrives
        /// after the link already said welcome.
        /// </summary>
        internal string LastWelcome
        {
            get
            {
                lock (_stateLock) { return _lastWelcome; }
            }
        }

        /// <summary>Cached for a late hello exactly like the welcome.</summary>
        internal string LastLinkStatus
        {
            get
            {
                lock (_stateLock) { return _lastLinkStatus; }
            }
        }

        /// <summary>
        /// Seat text from the last welcome; a later welcome replaces it, but ClearConnectionCache
        /// does not clear it.
        /// </summary>
        internal string SeatText
        {
            get
            {
                lock (_stateLock) { return _seatText; }
            }
        }

        /// <summary>
        /// True only after a welcome on the current connection; an open socket alone is not enough.
        /// </summary>
        internal bool IsConnected
        {
            get { return _established; }
        }

        /// <summary>
        /// Called after the chat setting changes at runtime: apply what the
        /// toggle means NOW. The loop owns the endpoint and credential for its
        /// whole life, so a mode change is a RESTART rather than a mutation -
        /// stop (socket closed, loop joined) then start again.
        /// </summary>
        internal void ApplyMode()
        {
            // Stop returns at once when chat is not running, and Start re-reads settings, so this
            // also picks up a changed key or Cloud URL.
            Stop();
            Start();
        }

        /// <summary>
        /// No licence key found: record the no_key STATE only. This never
        /// flips running off - only an explicit toggle or Stop ends running.
        /// </summary>
        internal void MarkNoKey()
        {
            // While running, the loop owns the state, so a no-key report from elsewhere must not
            // overwrite it.
            if (_isRunning) return;
            SetState(StateNoKey, "Not signed in. Gardetec tab → Chat → Sign in (or paste a licence key under Account → Advanced).");
        }

        public void Start()
        {
            // A second Start while running is ignored; ApplyMode is the path that applies new
            // settings.
            if (_isRunning) return;

            ServiceSettings settings = CloudLink.LoadSettings();
            // An empty result means there is no usable key; nothing starts and _isRunning stays
            // false.
            string key = ProtectedKey.Unprotect(settings.LicenceKeyProtected);
            if (string.IsNullOrEmpty(key))
            {
                SetState(StateNoKey, "Not signed in. Gardetec tab → Chat → Sign in (or paste a licence key under Account → Advanced).");
                _logger.Error("Gardetec chat link not started: no licence key saved.");
                return;
            }

            // A blank setting falls back to the default ServiceSettings Cloud URL; a set one is
            // trimmed before it is derived.
            string cloudUrl = string.IsNullOrEmpty(settings.CloudUrl) ? new ServiceSettings().CloudUrl : settings.CloudUrl.Trim();
            Uri endpoint;
            string problem;
            if (!TryDeriveChatUri(cloudUrl, out endpoint, out problem))
            {
                // A derivation or endpoint failure leaves chat not running with the error state,
                // so a page hello is then answered with chat_off.
                SetState(StateError, problem);
                _logger.Error("Gardetec chat link not started: {0}", problem);
                return;
            }
            if (!CloudLink.IsSafeEndpoint(endpoint))
            {
                SetState(StateError, "Cloud URL must start with wss:// (ws:// is allowed only for this PC).");
                _logger.Error("Gardetec chat link not started: the chat URL is not wss:// and is not this PC.");
                return;
            }

            // Endpoint and key are stored before _isRunning is set, so a BeginLoop that sees
            // running also sees these values.
            lock (_stateLock)
            {
                _endpoint = endpoint;
                _licenceKey = key;
            }
            _isRunning = true;
            bool pageKnown;
            // If a hello is already cached, because the pane was open before or chat was
            // restarted, dial now; otherwise wait for the pane's hello.
            lock (_stateLock) { pageKnown = _pageHello != null; }
            if (pageKnown) BeginLoop();
            else SetState(StateWaitingForPage, "Chat ready. It connects when you open the Chat pane.");
        }

        /// <summary>
        /// The cloud link is back: give chat its dial now instead of after a
        /// backoff it earned while it had nothing to dial. Mid-backoff it is
        /// woken; mid-connect the retry is remembered so the loop's next
        /// failure dials at once. A rejected chat whose loop has ended is
        /// relaunched, since a refusal is a sign-in race about as often as a
        /// verdict. Nothing happens when chat is not running or is connected.
        /// </summary>
        internal void RetrySoon()
        {
            if (!_isRunning || _established) return;

            TaskCompletionSource<bool> wake;
            bool redial;
            lock (_stateLock)
            {
                wake = _backoffWake;
                // Three outcomes: a sleeping loop is woken; a loop that is mid-connect gets
                // _retryPending, so its next backoff finishes at once; a rejected loop that has
                // already exited is relaunched, but only if the page has said hello.
                redial = wake == null && !_loopRunning && _state == StateRejected && _pageHello != null;
                if (wake == null && _loopRunning) _retryPending = true;
            }
            if (wake != null)
            {
                _logger.Info("Gardetec chat link: the cloud link is back; re-dialling chat now.");
                wake.TrySetResult(true);
            }
            else if (redial)
            {
                // A rejection's loop ENDS, so the wake must relaunch it.
                _logger.Info("Gardetec chat link: the cloud link is back; restarting chat after a rejected key.");
                BeginLoop();
            }
        }

        /// <summary>
        /// Idempotent single loop launch.
        /// </summary>
        private void BeginLoop()
        {
            Uri endpoint;
            string licenceKey;
            CancellationTokenSource own;
            lock (_stateLock)
            {
                // The check under the lock makes concurrent hellos and RetrySoon calls start at
                // most one loop, and each launch gets a fresh CancellationTokenSource that marks
                // its generation.
                if (!_isRunning || _loopRunning) return;
                endpoint = _endpoint;
                licenceKey = _licenceKey;
                _loopRunning = true;
                // A retry request left over from the previous loop is discarded.
                _retryPending = false;
                _cts = new CancellationTokenSource();
                own = _cts;
            }

            SetState(StateConnecting, "Chat connecting…");
            CancellationToken token = own.Token;
            // The loop runs on a pool thread with the endpoint and key it captured, so Stop
            // clearing _licenceKey does not affect a dial already under way.
            _loop = Task.Run(() => RunAsync(endpoint, licenceKey, own, token));
        }

        /// <summary>
        /// Close the socket, let the loop finish. The close is given its time
        /// out of the budget, then the socket is aborted so the loop's receive
        /// ends. Returns whether the loop ended within its wait.
        /// </summary>
        public bool Stop(ShutdownBudget budget = null)
        {
            if (!_isRunning) return true;
            // Clearing _isRunning first makes SendFromPage, RetrySoon, Reconnect and BeginLoop
            // refuse new work while the teardown runs.
            _isRunning = false;
            lock (_stateLock) { _licenceKey = null; }

            // Cancelling ends a backoff sleep and any pending connect, receive or send that was
            // given the token.
            try { if (_cts != null) _cts.Cancel(); }
            catch (Exception) { }

            ClientWebSocket socket;
            // Nulling the field under the lock means SendFromPage and Reconnect no longer find
            // this socket.
            lock (_stateLock)
            {
                socket = _socket;
                _socket = null;
            }
            if (socket != null)
            {
                try
                {
                    // Give the close a moment so the cloud releases the slot at once.
                    if (socket.State == WebSocketState.Open)
                    {
                        // The close waits only the milliseconds ShutdownBudget.Wait returns for
                        // the 2000 and 400 passed in; when that is zero or less, no close frame is
                        // sent.
                        int closeMs = ShutdownBudget.Wait(budget, 2000, 400);
                        if (closeMs > 0) socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None).Wait(closeMs);
                    }
                }
                catch (Exception) { }
                // Abort follows even after a close, so a receive still pending in the loop ends at
                // once.
                try { socket.Abort(); } catch (Exception) { }
                try { socket.Dispose(); } catch (Exception) { }
            }

            bool loopEnded = true;
            // The join gets its own slice of the budget, and a Wait that throws, as a faulted loop
            // does, counts as not ended.
            try { if (_loop != null) loopEnded = _loop.Wait(ShutdownBudget.Wait(budget, 2000, 300)); }
            catch (Exception) { loopEnded = false; }
            // A loop that has not ended may still touch its CancellationTokenSource, so it is only disposed once the loop ended.
            if (loopEnded)
            {
                try { if (_cts != null) _cts.Dispose(); }
                catch (Exception) { }
            }
            // References are dropped either way so the next Start launches a fresh generation; an
            // unfinished old loop then finds _cts changed and leaves _loopRunning alone.
            _cts = null;
            _loop = null;
            _loopRunning = false;

            SetState(StateStopped, StoppedMessage);
            if (loopEnded) _logger.Info("Gardetec chat link stopped.");
            else _logger.Warning("Gardetec chat link stopped; its loop had not ended in time (it ends on its own, on a pool thread).");
            return loopEnded;
        }

        /// <summary>
        /// Close this one connection and let the existing reconnect loop and
        /// the cached page hello create a fresh relay.
        /// </summary>
        internal void Reconnect(string reason)
        {
            ClientWebSocket socket;
            if (!_isRunning) return;
            lock (_stateLock) { socket = _socket; }
            // Only a live, established connection is closed; a loop that is still connecting will
            // send the cached hello anyway.
            if (socket == null || !_established) return;
            _logger.Info("Gardetec chat link: reconnecting ({0}).", reason);
            // Runs off the caller's thread, because the close first waits for the send gate and
            // then sleeps.
            Task.Run(() => CloseForReconnectAsync(socket, reason));
        }

        private async Task CloseForReconnectAsync(ClientWebSocket socket, string reason)
        {
            bool sent = false;
            try
            {
                // Holding the send gate keeps the close frame from interleaving with a page frame
                // that is being sent.
                await _sendGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (socket.State == WebSocketState.Open)
                    {
                        // Distinguish this local reconnect from a remote close
                        // or a real error. RunAsync immediately rebuilds the pipe.
                        _reconnectRequested = true;
                        // _retryPending makes the backoff after this close finish at once, so the
                        // new pipe is dialed without delay.
                        lock (_stateLock) { _retryPending = true; }
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false);
                        sent = true;
                    }
                }
                finally
                {
                    try { _sendGate.Release(); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Gardetec chat link could not send the reconnect close: {0}", ex.GetType().Name);
                // A failed close still goes on to the abort check, since the socket may be stuck.
                sent = true;
            }

            // A close frame does not guarantee prompt receive-loop completion:
            // abort a socket the server has not closed in time.
            if (!sent) return;
            // The close goes out first; if after 3000 ms the socket is neither Closed nor Aborted,
            // it is aborted, which ends the pending receive and lets RunAsync redial.
            await Task.Delay(ReconnectAbortMilliseconds).ConfigureAwait(false);
            try
            {
                WebSocketState observed = socket.State;
                if (observed != WebSocketState.Closed && observed != WebSocketState.Aborted)
                {
                    _logger.Warning("Gardetec chat link: the server did not answer the reconnect close; aborting the socket.");
                    socket.Abort();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reason for Reconnect when the pane reloads; it travels as the close description.
        /// </summary>
        internal const string PageRestartedReason = "page restarted";
        private const int ReconnectAbortMilliseconds = 3000;

        /// <summary>
        /// One frame from the pane onto the pipe. The page manages its own
        /// queueing; anything that is not a ready connection at the instant
        /// of a send is refused here, and the page shows that.
        /// </summary>
        internal bool SendFromPage(string frameJson, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(frameJson))
            {
                // Checks run cheapest first: empty, then size, then parse, then the allow-list;
                // each failure returns a short code for the page to show.
                error = "empty_frame";
                return false;
            }
            if (Encoding.UTF8.GetByteCount(frameJson) > MaxFrameBytes)
            {
                error = "attachment_too_large";
                return false;
            }
            string type;
            try
            {
                JObject root = JObject.Parse(frameJson);
                // A missing type becomes the empty string, which is not allowed, so it yields
                // "type_not_allowed:"; a JSON array or other non-object fails the parse and yields
                // not_json.
                type = root["type"] != null ? root["type"].ToString() : "";
            }
            catch (Exception)
            {
                error = "not_json";
                return false;
            }
            if (!PageFrameTypes.Contains(type))
            {
                error = "type_not_allowed:" + type;
                return false;
            }

            if (type == "hello")
            {
                // The page announces every load; while the link is established
                // the cached welcome (and link status) answer it at once.
                string cachedWelcome;
                string cachedLinkStatus;
                lock (_stateLock)
                {
                    // The hello is stored even when chat is off, so a later Start can dial at once
                    // and every dial can replay it.
                    _pageHello = frameJson;
                    // The link status is replayed only together with a welcome; a status cached
                    // without an established welcome is not sent.
                    cachedWelcome = _established ? _lastWelcome : null;
                    cachedLinkStatus = cachedWelcome != null ? _lastLinkStatus : null;
                }
                if (cachedWelcome != null)
                {
                    RaiseFrame(cachedWelcome);
                    if (cachedLinkStatus != null) RaiseFrame(cachedLinkStatus);
                    return true;
                }
                if (!_isRunning)
                {
                    // Running Gardetec Chat is off (no pipe): hello is the page
                    // announcing itself and nothing more.
                    error = "chat_off";
                    return false;
                }
                // The pane exists now: Start() (whenever it ran) deferred
                // the actual connection to here, so first paint never waits
                // on the network.
                BeginLoop();
                return true;
            }

            ClientWebSocket socket;
            lock (_stateLock)
            {
                socket = _socket;
            }
            // Every frame other than hello needs an open socket and a welcome already received;
            // before the welcome, even an open socket gets not_connected.
            if (socket == null || socket.State != WebSocketState.Open || !_established)
            {
                error = "not_connected";
                return false;
            }
            // Sending with the loop's token lets Stop cancel a send that is still waiting on the
            // gate.
            CancellationTokenSource source = _cts;
            CancellationToken ct = source != null ? source.Token : CancellationToken.None;
            // Fire and forget: the pane never waits on a blocked call.
            SendQuietlyAsync(socket, frameJson, ct);
            return true;
        }

        /// <summary>
        /// The chat address is the Cloud URL with its trailing /link segment
        /// replaced by /chat; a Cloud URL without /link cannot be derived.
        /// </summary>
        internal static bool TryDeriveChatUri(string cloudUrl, out Uri chat, out string error)
        {
            chat = null;
            error = null;
            Uri parsed;
            if (!Uri.TryCreate(cloudUrl, UriKind.Absolute, out parsed))
            {
                error = "Cloud URL is not a valid address: " + cloudUrl;
                return false;
            }
            string path = parsed.AbsolutePath.TrimEnd('/');
            if (!path.EndsWith("/link", StringComparison.OrdinalIgnoreCase))
            {
                error = "Cannot derive the chat address: the Cloud URL must end in /link (got " + cloudUrl + ").";
                return false;
            }
            UriBuilder builder = new UriBuilder(parsed)
            {
                Path = path.Substring(0, path.Length - "link".Length) + "chat",
                Query = string.Empty,
                Fragment = string.Empty
            };
            chat = builder.Uri;
            return true;
        }

        // --- the connection ----------------------------------------------------

        private async Task RunAsync(Uri endpoint, string licenceKey, CancellationTokenSource own, CancellationToken ct)
        {
            // attempt counts dials since the last established connection; refusals counts
            // consecutive 401 or 403 upgrade failures and sets both the wording and the delay.
            Random jitter = new Random();
            int attempt = 0;
            int refusals = 0;
            while (!ct.IsCancellationRequested)
            {
                attempt++;
                // The first refusal may just be a sign-in race (the license
                // fetch landed mid-dial): stay Connecting so that race reads
                // as a brief hiccup rather than a verdict.
                if (attempt > 1 && refusals < 2) SetState(StateReconnecting, "Chat reconnecting (attempt " + attempt + ")…");
                bool stopRetrying = false;
                try
                {
                    stopRetrying = await ConnectAndServeAsync(endpoint, licenceKey, ct).ConfigureAwait(false);
                    // Any connection that returns normally, a clean close included, resets the
                    // refusal count, so a later 401 starts the two-strike rule over.
                    refusals = 0;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop with no state change here; Stop sets the stopped
                    // state itself.
                    break;
                }
                catch (Exception ex)
                {
                    if (ct.IsCancellationRequested) break;
                    HandleConnectFailure(ex, ref refusals);
                }

                // The OLD connection's cache must be gone before the backoff sleeps.
                bool wasEstablished = _established;
                ClearConnectionCache();
                // After a connection that reached welcome, the delay below uses attempt 1, so a
                // drop after a working session redials on the shortest backoff instead of
                // continuing an old count.
                if (wasEstablished) attempt = 1;

                // DescribeClose returns true for rejections, takeovers, replacement and protocol
                // refusal; the loop then ends, and only RetrySoon (for rejected) or a new Start
                // relaunches it.
                if (stopRetrying || ct.IsCancellationRequested) break;

                // Example: with 0 or 1 refusals, CloudLink.BackoffMilliseconds gets the attempt
                // number and jitter; the second consecutive refusal waits 90000 ms; the third and
                // later wait 300000 ms.
                int delayMs = refusals < 2
                    ? CloudLink.BackoffMilliseconds(attempt, jitter)
                    : refusals == 2 ? RejectedFirstRecheckMilliseconds : RejectedRecheckMilliseconds;

                // RetrySoon (the cloud link is back) supplies the wake; one
                // that arrived before the wake was registered is remembered
                // in _retryPending.
                TaskCompletionSource<bool> wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registering the wake and consuming _retryPending under one lock leaves no moment
                // in which RetrySoon finds neither a wake nor a running flag to set.
                lock (_stateLock)
                {
                    _backoffWake = wake;
                    if (_retryPending)
                    {
                        _retryPending = false;
                        wake.TrySetResult(true);
                    }
                }
                try
                {
                    // WhenAny does not throw when the delay is cancelled; the cancellation check
                    // below ends the loop instead.
                    await Task.WhenAny(Task.Delay(delayMs, ct), wake.Task).ConfigureAwait(false);
                }
                finally
                {
                    lock (_stateLock)
                    {
                        // Cleared only if it is still this wake, so RetrySoon never completes a
                        // wake whose sleep is already over.
                        if (ReferenceEquals(_backoffWake, wake)) _backoffWake = null;
                    }
                }
                if (ct.IsCancellationRequested) break;
            }

            // Reached on cancellation or stopRetrying; after a rejection, RetrySoon then sees
            // _loopRunning false and can relaunch.
            lock (_stateLock)
            {
                // Only a loop still OWNING its generation reports gone.
                if (ReferenceEquals(_cts, own)) _loopRunning = false;
            }
        }

        /// <summary>
        /// One connection: dial, introduce, relay until the pipe ends. Returns
        /// true when retrying must stop.
        /// </summary>
        private async Task<bool> ConnectAndServeAsync(Uri endpoint, string licenceKey, CancellationToken ct)
        {
            // Each dial builds a fresh socket and resets _established and _reconnectRequested, so
            // a welcome or reconnect flag from the last pipe does not carry over.
            CloudLink.EnableTls12();
            _established = false;
            _reconnectRequested = false;
            ClientWebSocket socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = KeepAliveInterval;
            // The licence key goes as a bearer token on the upgrade request; a refusal surfaces
            // from ConnectAsync and is counted by HandleConnectFailure.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + licenceKey);
            socket.Options.SetRequestHeader("X-Gardetec-Machine", Environment.MachineName);
            socket.Options.SetRequestHeader("X-Gardetec-Panel", Protocol + "/" + CloudLink.PluginVersion);
            lock (_stateLock)
            {
                // Published before connecting, so Stop can abort a dial that hangs.
                _socket = socket;
            }

            try
            {
                await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);
                _logger.Info("Gardetec chat link connected to {0}", endpoint.GetLeftPart(UriPartial.Path));

                string hello;
                lock (_stateLock)
                {
                    hello = _pageHello;
                }
                // Replaying the page's cached hello introduces this connection; the server's
                // welcome in reply sets _established.
                if (hello != null) await SendAsync(socket, hello, ct).ConfigureAwait(false);

                byte[] buffer = new byte[ReceiveChunkBytes];
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    string message = await ReceiveTextMessageAsync(socket, buffer, ct).ConfigureAwait(false);
                    // null means a close frame, a binary frame or an oversized message; each ends
                    // this connection and leads to DescribeClose.
                    if (message == null) break;
                    await HandleServerFrameAsync(socket, message, ct).ConfigureAwait(false);
                }

                // Connect or send failures skip this line and reach RunAsync as connect failures.
                return DescribeClose(socket, ct);
            }
            finally
            {
                lock (_stateLock)
                {
                    // Cleared only if the field still holds this socket, since Stop may already
                    // have taken it or a newer dial replaced it.
                    if (ReferenceEquals(_socket, socket)) _socket = null;
                }
                try { socket.Dispose(); } catch (Exception) { }
            }
        }

        private Task HandleServerFrameAsync(ClientWebSocket socket, string message, CancellationToken ct)
        {
            string type = null;
            JObject frame = null;
            try
            {
                frame = JObject.Parse(message);
                type = frame["type"] != null ? frame["type"].ToString() : null;
            }
            catch (Exception)
            {
                _logger.Warning("Gardetec chat link received a frame that is not JSON; dropped.");
                return Task.CompletedTask;
            }

            // ChatFrameRouting.Route decides by type alone: Drop and Pong stop here, and every
            // other route falls through to the bookkeeping and relay below.
            switch (ChatFrameRouting.Route(type))
            {
                case ServerFrameRoute.Drop:
                    _logger.Warning("Gardetec chat link dropped a server frame of add-in-only type {0}.", type);
                    return Task.CompletedTask;
                case ServerFrameRoute.Pong:
                    // Answered with the pong frame; not relayed to the page.
                    return SendQuietlyAsync(socket, PongFrame, ct);
            }

            if (type == "welcome")
            {
                _established = true;
                // Example: credits.remainingUsd of 12.5 adds " · US$12.50 credit", while a string
                // or missing value adds nothing; a missing email reads "unknown".
                string email = frame["email"] != null ? frame["email"].ToString() : "unknown";
                string credit = "";
                JToken remaining = frame["credits"] != null ? frame["credits"]["remainingUsd"] : null;
                if (remaining != null && (remaining.Type == JTokenType.Float || remaining.Type == JTokenType.Integer))
                {
                    credit = " · US$" + ((double)remaining).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " credit";
                }
                string seats = DeviceSignIn.SeatText(frame["seats"]);
                lock (_stateLock)
                {
                    _lastWelcome = message;
                    // A welcome answers any queued retry and clears a seat takeover noted before
                    // it.
                    _retryPending = false;
                    _seatTakenBy = null;
                    _seatText = seats;
                }
                SetState(StateConnected, "Chat connected as " + email + credit + (seats != null ? " · " + seats : ""));
                // A welcome reporting this PC as not linked asks the cloud link to retry now.
                if (frame["linked"] != null && frame["linked"].Type == JTokenType.Boolean && (bool)frame["linked"] == false)
                    CloudLink.Instance.RetrySoon();
            }
            else if (type == "link.status")
            {
                // Only the latest link.status is kept; it is still relayed to the page below like
                // any other frame.
                lock (_stateLock) { _lastLinkStatus = message; }
            }
            else if (type == StateError && frame["code"] != null && frame["code"].ToString() == "seat_taken")
            {
                // Another PC took the seat: remember which, so the close that
                // follows can name it.
                string machine = frame["machine"] != null ? frame["machine"].ToString() : "";
                // An empty machine name is stored as "another PC", so the takeover text always
                // names something.
                lock (_stateLock) { _seatTakenBy = machine.Length > 0 ? machine : "another PC"; }
            }

            // Every frame that reaches here, welcome, status and error included, goes to the page
            // unchanged.
            RaiseFrame(message);
            return Task.CompletedTask;
        }

        // --- pipe --------------------------------------------------------------

        private async Task<string> ReceiveTextMessageAsync(ClientWebSocket socket, byte[] buffer, CancellationToken ct)
        {
            // One stream per message collects chunks until EndOfMessage.
            using (MemoryStream accumulated = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        _logger.Warning("Gardetec chat link received a binary frame; chat-v1 is text only.");
                        await CloseQuietlyAsync(socket, WebSocketCloseStatus.InvalidMessageType, "text only").ConfigureAwait(false);
                        return null;
                    }
                    accumulated.Write(buffer, 0, result.Count);
                    // Checked after each chunk, so at most one chunk past the cap is ever
                    // buffered, and an oversized message is never decoded.
                    if (accumulated.Length > MaxFrameBytes)
                    {
                        _logger.Warning("Gardetec chat link dropped a message over {0} bytes without parsing it.", MaxFrameBytes);
                        await CloseQuietlyAsync(socket, WebSocketCloseStatus.MessageTooBig, "frame too large").ConfigureAwait(false);
                        return null;
                    }
                    // Decoding once over the whole byte array rejoins any multi-byte character
                    // that was split across chunks.
                    if (result.EndOfMessage) return Encoding.UTF8.GetString(accumulated.ToArray());
                }
            }
        }

        private async Task SendQuietlyAsync(ClientWebSocket socket, string text, CancellationToken ct)
        {
            // Failures, cancellation included, are logged by type name and swallowed, which is why
            // SendFromPage can leave the task unobserved.
            try { await SendAsync(socket, text, ct).ConfigureAwait(false); }
            catch (Exception ex) { _logger.Warning("Gardetec chat link could not send a page frame: {0}", ex.GetType().Name); }
        }

        private async Task SendAsync(ClientWebSocket socket, string text, CancellationToken ct)
        {
            // Encoding happens before the gate is taken, so the gate is held only for the send
            // itself.
            byte[] payload = Encoding.UTF8.GetBytes(text);
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // If the socket closed while this call waited for the gate, the send is silently
                // skipped.
                if (socket.State != WebSocketState.Open) return;
                // Each frame goes out as one whole text message.
                await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                try { _sendGate.Release(); }
                catch (Exception) { }
            }
        }

        private static async Task CloseQuietlyAsync(ClientWebSocket socket, WebSocketCloseStatus status, string reason)
        {
            // Used when receiving must end; errors from an already broken socket are ignored, and
            // the caller returns null anyway.
            try { await socket.CloseAsync(status, reason, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps the close code and reason to a state. Returns whether retrying
        /// must stop: on cancellation, a takeover, a rejection (4401, 4403),
        /// a replacement (4409) or a protocol refusal (1008).
        /// </summary>
        private bool DescribeClose(ClientWebSocket socket, CancellationToken ct)
        {
            // A stop in progress counts as stop-retrying and leaves the state to Stop.
            if (ct.IsCancellationRequested) return true;
            // With no close status on the socket, the code is 0, which ends up in the generic
            // disconnected text.
            int code = socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : 0;
            string reason = socket.CloseStatusDescription ?? "";
            _logger.Info("Gardetec chat link closed: code {0} {1}", code, reason);
            // A close this class requested for Reconnect retries at once instead of being read as
            // a server verdict.
            if (_reconnectRequested)
            {
                _reconnectRequested = false;
                SetState(StateReconnecting, "Chat reconnecting after the pane restarted…");
                return false;
            }
            // A takeover named by the close itself, then the seat_taken
            // fallback using the machine remembered from the error frame.
            string takeoverText = DeviceSignIn.TakeoverTextForClose(code, reason);
            // Example: close 4401 with reason "seat_taken…", when TakeoverTextForClose gives
            // nothing but an error frame named a machine, shows that machine's takeover text and
            // stops retrying.
            if (takeoverText == null
                && (code == 4401 || code == 4409)
                && reason.StartsWith("seat_taken", StringComparison.OrdinalIgnoreCase))
            {
                string by;
                lock (_stateLock) { by = _seatTakenBy; }
                if (by != null) takeoverText = DeviceSignIn.TakeoverText(by);
            }
            if (takeoverText != null)
            {
                SetState(StateSignedOut, takeoverText);
                return true;
            }
            // A plain 4401 is a rejection unless a seat_taken error frame since the last welcome
            // named a taker.
            if (code == 4401)
            {
                string by;
                lock (_stateLock) { by = _seatTakenBy; }
                if (by != null)
                {
                    SetState(StateSignedOut, DeviceSignIn.TakeoverText(by));
                    return true;
                }
                SetState(StateRejected, RejectedText);
                return true;
            }
            if (code == 4403)
            {
                string who = "another PC";
                int colon = reason.IndexOf(':');
                // Example: reason "key:PC-2" names PC-2; a reason with no colon, or one that ends
                // in its colon, keeps "another PC".
                if (colon >= 0 && colon + 1 < reason.Length) who = reason.Substring(colon + 1);
                SetState(StateRejected, "This licence key is registered to " + who + ". Ask Gardetec for a key for this PC.");
                return true;
            }
            if (code == 4409)
            {
                SetState(StateReplaced, "Chat moved to another Gardetec panel on this account");
                return true;
            }
            if (code == 1008)
            {
                SetState(StateError, "The server refused this add-in's chat protocol (" + reason + "). Update the Gardetec add-in.");
                return true;
            }
            // Any other code, a normal close included, returns false, so RunAsync backs off and
            // redials.
            SetState(StateReconnecting, code == 0 ? "Chat disconnected" : "Chat disconnected (code " + code + ")");
            return false;
        }

        private void HandleConnectFailure(Exception ex, ref int refusals)
        {
            string detail = ex.Message ?? "";
            // A status of 0 is treated as no HTTP status and is left out of the log line.
            int status = CloudLink.UpgradeStatusCode(ex);
            _logger.Warning("Gardetec chat link connection failed: {0}: {1}{2}", ex.GetType().Name, detail, status != 0 ? " (HTTP " + status + ")" : "");
            if (status == 401 || status == 403)
            {
                // Two-strike rule: the first 401 or 403 retries with a soft message; the second in
                // a row sets rejected, which through SetState also calls
                // DeviceSignIn.SignedOutByLink.
                refusals++;
                if (refusals >= 2) SetState(StateRejected, RejectedText);
                else SetState(StateReconnecting, "Sign-in refused; checking once more…");
            }
            else
            {
                // Any other failure breaks the run, so 401, then a timeout, then 401 never reaches
                // rejected.
                refusals = 0;
                if (status == 429) SetState(StateReconnecting, "Gardetec is rate limiting this key; retrying…");
                else SetState(StateReconnecting, "Chat not connected (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>
        /// The per-connection handshake cache goes with a dead connection: a
        /// later page hello must not be answered "welcome" for a link that is
        /// not currently established. The page hello survives.
        /// </summary>
        private void ClearConnectionCache()
        {
            // Cleared first, so a hello arriving now is no longer answered with the cached
            // welcome.
            _established = false;
            lock (_stateLock)
            {
                _lastWelcome = null;
                _lastLinkStatus = null;
            }
        }

        private void SetState(string state, string text)
        {
            bool promptly;
            lock (_stateLock)
            {
                // Report a sign-out once, on the transition into a signed-out state.
                promptly = IsSignedOutState(state) && !IsSignedOutState(_state);
                _state = state;
                _statusText = text;
            }
            // The sign-out notice and the StateChanged handler run outside the lock; a throwing
            // handler is swallowed so a state change never fails the loop.
            if (promptly) DeviceSignIn.SignedOutByLink();
            Action handler = StateChanged;
            if (handler == null) return;
            try { handler(); }
            catch (Exception) { }
        }

        private static bool IsSignedOutState(string state)
        {
            // Rejected and signed out form one group, so moving between them does not repeat the
            // sign-out notice.
            return state == StateSignedOut || state == StateRejected;
        }

        private void RaiseFrame(string frame)
        {
            // The handler is copied first so an unsubscribe after the null check cannot leave a
            // null delegate; subscriber exceptions are swallowed so they never stop the receive
            // loop.
            Action<string> handler = FrameReceived;
            if (handler == null) return;
            try { handler(frame); }
            catch (Exception) { }
        }
    }
}
