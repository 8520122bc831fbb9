/*
 * Keeps one outbound WebSocket to the cloud relay and serves the JSON-RPC requests that arrive on
 * it. Start checks the stored key and URL, then hands a background loop its own cancellation
 * source. The loop connects and reads the first message as a possible welcome. It dispatches every
 * other message to the shared command executor, and it reconnects with jittered backoff until it
 * is cancelled or a close code makes retrying pointless. Requests run one at a time behind an
 * execution gate, and replies go out one at a time behind a send gate. Status text, the linked
 * account and the live socket are shared with the UI and with Stop under one lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.API.Utils;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Outbound link to the Gardetec cloud relay.
    ///
    /// The plugin dials the cloud over WSS and keeps one WebSocket open; the
    /// cloud proxies MCP tool calls over that same socket (protocol link-v1).
    /// Command execution is serialized through one gate so cloud requests
    /// cannot race each other onto the Revit main thread.
    /// </summary>
    public class CloudLink
    {
        /// <summary>
        /// The link protocol this client speaks.
        /// </summary>
        internal const string LinkProtocol = "link-v1";

        // Messages larger than this are refused and the socket is closed.
        private const int MaxFrameBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Each ReceiveAsync reads at most this many bytes. Larger messages arrive as several
        /// chunks, which are stitched together.
        /// </summary>
        private const int ReceiveChunkBytes = 16 * 1024;

        private const int MaxBackoffSeconds = 60;

        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);

        private static CloudLink _instance;
        private readonly ILogger _logger;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Held only while the executor runs a request. Requests therefore never overlap on the
        /// executor, but a finished reply can be sent while the next request executes.
        /// </summary>
        private readonly SemaphoreSlim _executionGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Kept separate from the execution gate because a send can run while another request is
        /// executing.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

        private CommandExecutor _commandExecutor;
        private CancellationTokenSource _cts;
        private Task _loop;
        private ClientWebSocket _socket;
        /// <summary>
        /// Read by the UI thread and written by Start, Stop and the loop's exit, which is why it is
        /// volatile.
        /// </summary>
        private volatile bool _isRunning;
        private string _revitVersion = "unknown";

        // Status, as shown in the Gardetec UI. Who is linked and whether a
        // connection is currently up.
        private string _linkedAccount;
        /// <summary>
        /// Shown only while no account is linked. SetStatus overwrites it and clears the linked
        /// account.
        /// </summary>
        private string _statusText = "Not linked";
        private string _linkedNote = "";
        /// <summary>
        /// Touch updates this on connect and on every received message, and Status turns it into an
        /// age.
        /// </summary>
        private DateTime _lastActivityUtc = DateTime.UtcNow;

        // Set once a welcome has been received for the current connection.
        // A welcomed connection resets the reconnect backoff.
        private volatile bool _linkEstablished;

        /// <summary>Set while the loop waits between attempts; RetrySoon completes it.</summary>
        private TaskCompletionSource<bool> _backoffWake;

        internal const string NoKeyMessage =
            "Gardetec Cloud is selected but no licence key is saved. In Revit: Gardetec tab -> Settings, and check the licence key in Settings.";

        /// <summary>
        /// Created on first access. Every caller shares this one link, so Start, Stop and Status
        /// all act on the same state.
        /// </summary>
        public static CloudLink Instance
        {
            get
            {
                if (_instance == null) _instance = new CloudLink();
                return _instance;
            }
        }

        private CloudLink()
        {
            _logger = new Logger();
        }

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Human-readable link status for the settings UI.
        /// </summary>
        public string Status
        {
            get
            {
                lock (_stateLock)
                {
                    // A welcome sets the account, and any later SetStatus clears it. A disconnect
                    // or reconnect therefore replaces the linked line with plain status text.
                    // Example: account acct, last message 12 s ago and no collect flag gives
                    // "Linked as acct · 12 s ago".
                    if (_linkedAccount != null)
                    {
                        TimeSpan elapsed = DateTime.UtcNow - _lastActivityUtc;
                        return "Linked as " + _linkedAccount + " · " + DescribeAge(elapsed) + _linkedNote;
                    }
                    return _statusText;
                }
            }
        }

        /// <summary>
        /// Must run before Start if requests are to be served: until it does, _commandExecutor is
        /// null and every request except meta/state gets the not-initialized error. The local
        /// service is initialised here if needed, so both links execute commands through the same
        /// executor instance.
        /// </summary>
        public void Initialize(UIApplication uiApp)
        {
            RevitVersionAdapter adapter = new RevitVersionAdapter(uiApp.Application);
            _revitVersion = adapter.GetRevitVersion();

            // The cloud link shares the local socket server's executor.
            if (SocketService.Instance.Executor == null)
            {
                SocketService.Instance.Initialize(uiApp);
            }
            _commandExecutor = SocketService.Instance.Executor;

            _logger.Info("Gardetec cloud link initialized for Revit {0}, protocol {1}", _revitVersion, LinkProtocol);
        }

        public void Start()
        {
            // Repeated calls while running are ignored. Each failing check below sets a status and
            // returns with _isRunning still false.
            if (_isRunning) return;

            ServiceSettings settings = LoadSettings();

            // Unprotect returns an empty string for a missing, malformed or other-user key, so all
            // of these end here with the no-key message.
            string licenceKey = ProtectedKey.Unprotect(settings.LicenceKeyProtected);
            if (string.IsNullOrEmpty(licenceKey))
            {
                SetStatus(NoKeyMessage);
                _logger.Error("Gardetec cloud link not started: no licence key saved.");
                return;
            }

            // An empty stored URL falls back to the default ServiceSettings value.
            string endpointText = string.IsNullOrEmpty(settings.CloudUrl)
                ? new ServiceSettings().CloudUrl
                : settings.CloudUrl.Trim();

            if (!Uri.TryCreate(endpointText, UriKind.Absolute, out Uri endpoint))
            {
                SetStatus("Cloud URL is not a valid address: " + endpointText);
                _logger.Error("Gardetec cloud link not started: invalid cloud URL.");
                return;
            }

            if (!IsSafeEndpoint(endpoint))
            {
                SetStatus("Cloud URL must start with wss:// (ws:// is allowed only for this PC).");
                _logger.Error("Gardetec cloud link not started: the cloud URL is not wss:// and is not this PC.");
                return;
            }

            _cts = new CancellationTokenSource();
            // Set before the loop starts, so a second Start or the settings page sees the link as
            // running at once.
            _isRunning = true;
            SetStatus("Connecting…");

            // Explicit locals: double-checking _cts later could observe a
            // newer source if a Stop+Start pair already ran while this task
            // is still unwinding.
            CancellationTokenSource own = _cts;
            CancellationToken token = own.Token;
            // The endpoint and key are captured now, so later setting changes need a Stop and
            // Start to take effect.
            _loop = Task.Run(() => RunAsync(endpoint, licenceKey, own, token));
        }

        /// <summary>
        /// Accepts wss:// anywhere and ws:// only for a loopback host.
        /// </summary>
        internal static bool IsSafeEndpoint(Uri endpoint)
        {
            if (endpoint == null)
                return false;
            if (string.Equals(endpoint.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
                return true;
            return string.Equals(endpoint.Scheme, "ws", StringComparison.OrdinalIgnoreCase) && endpoint.IsLoopback;
        }

        /// <summary>
        /// Returns whether the loop ended within its wait; a shutdown budget caps the waits.
        /// </summary>
        public bool Stop(ShutdownBudget budget = null)
        {
            // Cleared first so the loop's exit check and any repeated Stop see the link as
            // stopped.
            if (!_isRunning) return true;
            _isRunning = false;
            SetStatus("Not linked");

            try
            {
                if (_cts != null) _cts.Cancel();
            }
            catch (Exception)
            {
                // Ignore cancellation errors during shutdown.
            }

            ClientWebSocket socket;
            // The socket is taken under the lock. The loop's own cleanup nulls _socket only when
            // it still holds the same socket, so the two cannot both claim it.
            lock (_stateLock)
            {
                socket = _socket;
                _socket = null;
            }

            // Close politely, then Abort to unblock any pending Connect,
            // Receive or Send, then dispose.
            if (socket != null)
            {
                try
                {
                    // Bounded wait so a wedged Revit main thread cannot stall
                    // the shutdown path.
                    if (socket.State == WebSocketState.Open)
                    {
                        int closeMs = ShutdownBudget.Wait(budget, 2000, ShutdownBudget.CloseCapMs);
                        if (closeMs > 0) socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None).Wait(closeMs);
                    }
                }
                catch (Exception)
                {
                    // Abort follows; the loop handles the half-closed socket.
                }
                try
                {
                    // Abort makes a pending ConnectAsync or ReceiveAsync in the loop throw. The
                    // loop treats that as an exit because cancellation has already been requested.
                    socket.Abort();
                }
                catch (Exception)
                {
                    // Already torn down.
                }
                try
                {
                    socket.Dispose();
                }
                catch (Exception)
                {
                    // Abort already unblocked Connect/ReceiveAsync; disposal
                    // is cosmetic here.
                }
            }

            // The loop exits on cancellation within a second or two (or once
            // the blocked ReceiveAsync aborts). Disposing the source while the
            // task may still touch it would throw, so only dispose after the
            // task has actually finished within the grace period.
            bool finished = true;
            try
            {
                // Waits up to two seconds for the loop to finish. Together with the close wait
                // above, Stop can block its caller for about four seconds.
                if (_loop != null) finished = _loop.Wait(ShutdownBudget.Wait(budget, 2000, ShutdownBudget.LoopCapMs));
            }
            catch (Exception)
            {
                finished = false;
            }

            if (finished)
            {
                try
                {
                    if (_cts != null) _cts.Dispose();
                }
                catch (Exception)
                {
                    // Disposed by the task itself.
                }
            }
            // Cleared even when the loop has not finished. That loop keeps its own source and
            // token, and its exit check compares against _cts, so it will not clear the running
            // flag of a later Start.
            _cts = null;
            _loop = null;
            _logger.Info("Gardetec cloud link stopped.");
            return finished;
        }

        /// <summary>
        /// Cuts a reconnect wait short, for example when the chat link learns the cloud is back.
        /// </summary>
        internal void RetrySoon()
        {
            if (!_isRunning) return;
            TaskCompletionSource<bool> wake;
            lock (_stateLock) wake = _backoffWake;
            wake?.TrySetResult(true);
        }

        /// <summary>
        /// Tells the service the command set changed (after a hot reload), on the open link only.
        /// </summary>
        internal void SendCapabilities()
        {
            ClientWebSocket socket;
            lock (_stateLock) socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open || SocketService.Instance.Registry == null) return;
            string frame = new JObject
            {
                ["type"] = "capabilities",
                ["protocol"] = LinkProtocol,
                ["commands"] = new JArray(SocketService.Instance.Registry.GetRegisteredCommands())
            }.ToString(Newtonsoft.Json.Formatting.None);
            _ = Task.Run(async () =>
            {
                await _sendGate.WaitAsync().ConfigureAwait(false);
                try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { _logger.Warning("Gardetec cloud link: capabilities not sent: {0}", ex.Message); }
                finally { _sendGate.Release(); }
            });
        }

        /// <summary>
        /// The HTTP status a failed WebSocket upgrade reports in its exception chain, or 0.
        /// </summary>
        internal static int UpgradeStatusCode(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is System.Net.Http.HttpRequestException http && http.StatusCode.HasValue) return (int)http.StatusCode.Value;
                var match = System.Text.RegularExpressions.Regex.Match(e.Message ?? "", @"status code '(\d{3})'");
                if (match.Success) return int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return 0;
        }

        /// <summary>
        /// Owns the connection for one plugin session: connect, serve requests
        /// until the socket dies, then wait and reconnect with capped jittered
        /// backoff.
        /// </summary>
        private async Task RunAsync(Uri endpoint, string licenceKey, CancellationTokenSource own, CancellationToken ct)
        {
            // attempt counts connection tries in this run and drives both the status text and the
            // backoff delay.
            Random jitter = new Random();
            int attempt = 0;

            while (!ct.IsCancellationRequested)
            {
                attempt++;
                if (attempt > 1)
                {
                    SetStatus("Reconnecting (attempt " + attempt + ")…");
                }

                bool stopRetrying = false;
                try
                {
                    // True means a close code or a cancellation has made another attempt useless.
                    stopRetrying = await ConnectAndServeAsync(endpoint, licenceKey, ct).ConfigureAwait(false);

                    // A welcomed connection that later dropped is a healthy
                    // link that lost the network; retry from a short delay.
                    if (_linkEstablished)
                    {
                        // Resetting to 1 makes the next delay about one second, and the next pass
                        // reports attempt 2. A failure that throws after a welcome is reset the
                        // same way in the handler below.
                        attempt = 1;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    // Handshake and network errors are logged and shown in the status, then
                    // retried.
                    HandleConnectFailure(ex);
                    if (_linkEstablished)
                    {
                        attempt = 1;
                    }
                }

                if (stopRetrying || ct.IsCancellationRequested)
                {
                    break;
                }

                // Traced: after the first failure (attempt 1) the wait is 0.8 to 1.2 s, attempt 4
                // waits 6.4 to 9.6 s, and attempt 7 and later wait 48 to 72 s.
                int delayMs = BackoffMilliseconds(attempt, jitter);
                // RetrySoon completes the wake to end the wait early.
                var wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (_stateLock) _backoffWake = wake;
                await Task.WhenAny(Task.Delay(delayMs, ct), wake.Task).ConfigureAwait(false);
                lock (_stateLock) if (_backoffWake == wake) _backoffWake = null;
                // Cancellation during the wait ends the loop.
                if (ct.IsCancellationRequested) break;
            }

            lock (_stateLock)
            {
                // Only the run that still owns the current source clears the flag. A run
                // superseded by Stop and a new Start leaves the new run's flag alone.
                if (_cts == own)
                {
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// Opens one WebSocket (header auth), reads the welcome, then loops
        /// receiving JSON-RPC frames until the socket closes. Returns true when
        /// retrying would be pointless.
        /// </summary>
        private async Task<bool> ConnectAndServeAsync(Uri endpoint, string licenceKey, CancellationToken ct)
        {
            // IsSafeEndpoint (checked in Start) only lets ws:// through for a
            // loopback host, which never leaves this PC. Any other target must
            // be wss://, so the licence key and command traffic are always TLS.
            EnableTls12();
            // Cleared for each connection, so the reconnect logic only sees a welcome from this
            // socket.
            _linkEstablished = false;

            ClientWebSocket socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = KeepAliveInterval;
            // The licence key travels as a bearer header on the upgrade request. The other headers
            // report the plugin version, the platform version and the machine name.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + licenceKey);
            socket.Options.SetRequestHeader("X-Gardetec-Plugin-Version", PluginVersion);
            socket.Options.SetRequestHeader("X-Gardetec-Revit-Version", _revitVersion);
            socket.Options.SetRequestHeader("X-Gardetec-Machine", Environment.MachineName);

            lock (_stateLock)
            {
                // Published so Stop can close or abort this socket from another thread.
                _socket = socket;
            }

            try
            {
                await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);
                _logger.Info("Gardetec cloud link connected to {0}", endpoint.GetLeftPart(UriPartial.Path));
                Touch();

                bool welcomed = false;
                byte[] buffer = new byte[ReceiveChunkBytes];
                // Each message is read in full before the next one, and a null result ends the
                // session.
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    string message = await ReceiveTextMessageAsync(socket, buffer, ct).ConfigureAwait(false);
                    if (message == null)
                    {
                        break; // close frame or protocol drop
                    }
                    Touch();

                    // Only the first message is checked for a welcome. If it is not one, or it
                    // does not parse, it falls through and is handled as a request.
                    if (!welcomed)
                    {
                        welcomed = true;
                        if (HandleWelcome(message))
                        {
                            continue; // welcome consumed, not a tool request
                        }
                    }

                    // The receive loop continues at once while the request waits its turn at the
                    // execution gate on the thread pool.
                    DispatchRequest(socket, message, ct);
                }

                // Reached when the peer closed, a frame was rejected or the socket left the Open
                // state. A cancelled token makes DescribeClose return true without reading a code.
                return DescribeClose(socket, ct);
            }
            finally
            {
                lock (_stateLock)
                {
                    // Clears the shared reference only if Stop has not already taken it, then
                    // disposes. Stop may dispose the same socket as well.
                    if (_socket == socket) _socket = null;
                }
                try
                {
                    socket.Dispose();
                }
                catch (Exception)
                {
                    // WebSocketBase cleanup; nothing else references it.
                }
            }
        }

        /// <summary>
        /// Accumulates one full text message. Returns null on a close frame,
        /// a binary frame or an oversized message, which ends the session.
        /// </summary>
        private async Task<string> ReceiveTextMessageAsync(ClientWebSocket socket, byte[] buffer, CancellationToken ct)
        {
            // Bytes are decoded only after the last chunk, so a multi-byte UTF-8 character split
            // across two chunks still decodes correctly.
            using (MemoryStream accumulated = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket
                        .ReceiveAsync(new ArraySegment<byte>(buffer, 0, buffer.Length), ct)
                        .ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }

                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        _logger.Warning("Gardetec cloud link received a binary frame; link-v1 is text only.");
                        await CloseQuietlyAsync(socket, WebSocketCloseStatus.InvalidMessageType, "text only").ConfigureAwait(false);
                        return null;
                    }

                    accumulated.Write(buffer, 0, result.Count);
                    // Checked after each chunk, so the stream can hold up to one chunk beyond the
                    // limit before the message is rejected. A message of 10 MiB plus one byte is
                    // refused.
                    if (accumulated.Length > MaxFrameBytes)
                    {
                        _logger.Warning("Gardetec cloud link dropped a message over {0} bytes without parsing it.", MaxFrameBytes);
                        await CloseQuietlyAsync(socket, WebSocketCloseStatus.MessageTooBig, "frame too large").ConfigureAwait(false);
                        return null;
                    }

                    // An incomplete message loops back for another chunk.
                    if (result.EndOfMessage)
                    {
                        return Encoding.UTF8.GetString(accumulated.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Answers a request on the threadpool so a slow Revit-main-thread
        /// command cannot stall the receive loop. Requests execute one at a
        /// time through the execution gate.
        /// </summary>
        private void DispatchRequest(ClientWebSocket socket, string requestJson, CancellationToken ct)
        {
            Task.Run(() => ExecuteAndRespondAsync(socket, requestJson, ct));
        }

        private async Task ExecuteAndRespondAsync(ClientWebSocket socket, string requestJson, CancellationToken ct)
        {
            try
            {
                // The wait honours the connection's token, so queued requests from a stopped link
                // give up without running.
                await _executionGate.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            string response;
            try
            {
                bool closeAfter;
                // Cloud requests skip the session-token check and are refused code execution.
                // closeAfter is only set when a token is required, which it is not here, so it is
                // ignored.
                response = JsonRpcDispatch.Process(requestJson, _commandExecutor, false, out closeAfter, false);
            }
            catch (Exception ex)
            {
                _logger.Error("Gardetec cloud link failed to execute a request: {0}", ex.Message);
                // A failed execution is logged, and no reply is sent for that request.
                return;
            }
            finally
            {
                try
                {
                    // Released before sending, so the next queued request can start executing
                    // while this reply is written.
                    _executionGate.Release();
                }
                catch (Exception)
                {
                    // Disposed during shutdown.
                }
            }

            try
            {
                // If the socket closed in the meantime, SendTextAsync sends nothing and the reply
                // is dropped. Send errors are logged by exception type only.
                await SendTextAsync(socket, response, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning("Gardetec cloud link could not send a response: {0}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// ClientWebSocket rejects overlapping sends, and dispatched requests
        /// share one socket, so every send serializes here.
        /// </summary>
        private async Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken ct)
        {
            // Encoding happens outside the gate, so only the socket write itself is serialized.
            byte[] payload = Encoding.UTF8.GetBytes(text);
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The write is skipped once the socket is no longer open, for example after Stop
                // or a close from the peer.
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(new ArraySegment<byte>(payload, 0, payload.Length), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                try
                {
                    _sendGate.Release();
                }
                catch (Exception)
                {
                    // Disposed during shutdown.
                }
            }
        }

        private async Task CloseQuietlyAsync(ClientWebSocket socket, WebSocketCloseStatus status, string reason)
        {
            try
            {
                // No token is passed, so the close is attempted even while the link is being
                // cancelled.
                await socket.CloseAsync(status, reason, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Best effort: aborting a misbehaving peer.
            }
        }

        /// <summary>
        /// Consumes the service's "welcome" notification that follows upgrade.
        /// Returns false when the message is not a welcome.
        /// </summary>
        private bool HandleWelcome(string message)
        {
            try
            {
                JObject obj = JObject.Parse(message);
                string type = obj["type"] != null ? obj["type"].ToString() : null;
                if (type != "welcome") return false;

                string accountId = obj["accountId"] != null ? obj["accountId"].ToString() : "unknown";
                string protocol = obj["protocol"] != null ? obj["protocol"].ToString() : "";
                string email = obj["email"] != null ? obj["email"].ToString() : null;
                // Only a JSON boolean true sets collect. A string "true" or a number leaves it
                // false.
                bool collect = obj["collect"] != null && ((obj["collect"].Type == JTokenType.Boolean) && (bool)obj["collect"]);

                lock (_stateLock)
                {
                    // Email is preferred for display. Without it the account id is used, or
                    // "unknown" when that is also missing.
                    _linkedAccount = string.IsNullOrEmpty(email) ? accountId : email;
                    _linkedNote = collect ? " · usage data is shared with Gardetec" : "";
                    _lastActivityUtc = DateTime.UtcNow;
                }
                // Set outside the lock because the field is volatile and the loop reads it only
                // after this connection ends.
                _linkEstablished = true;

                _logger.Info("Gardetec cloud link established for account {0} (protocol {1})", accountId, protocol);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the close status left by the service and explains it in plain
        /// language. Returns true when continuing to retry is pointless.
        /// </summary>
        private bool DescribeClose(ClientWebSocket socket, CancellationToken ct)
        {
            // A stop in progress is not a remote close, so retrying is suppressed without changing
            // the status.
            if (ct.IsCancellationRequested) return true;

            // Zero stands for no close status, as after a dropped connection with no close frame.
            int code = socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : 0;
            string reason = socket.CloseStatusDescription ?? "";
            _logger.Info("Gardetec cloud link closed: code {0} {1}", code, reason);

            // 4401, 4403 and 4409 are the close codes this client treats as final. Any other code
            // is retried.
            if (code == 4401)
            {
                SetStatus("Licence key rejected");
                return true;
            }

            if (code == 4403)
            {
                string owner = "another PC";
                int idx = reason.IndexOf(':');
                // Takes the text after the first colon, so the reason "owner:PC-7" names PC-7. A
                // reason with no colon, or nothing after it, keeps the default wording.
                if (idx >= 0 && idx + 1 < reason.Length) owner = reason.Substring(idx + 1);
                SetStatus("This licence key is registered to " + owner + ". Ask Gardetec for a key for this PC.");
                return true;
            }

            if (code == 4409)
            {
                string other = "another machine";
                int idx = reason.IndexOf(':');
                if (idx >= 0 && idx + 1 < reason.Length) other = reason.Substring(idx + 1);
                SetStatus("Refused: already linked from " + other);
                return true;
            }

            SetStatus(code == 0 ? "Disconnected" : "Disconnected (code " + code + ")");
            return false;
        }

        private void HandleConnectFailure(Exception ex)
        {
            // The handshake status is found by substring, so 401 or 429 anywhere in the message
            // selects that wording. The loop still retries both, unlike close code 4401.
            string kind = ex.GetType().Name;
            string text = ex.Message ?? "";

            // An HTTP status at the handshake surfaces in the exception text.
            if (text.Contains("401")) SetStatus("Licence key rejected - check the licence key in Settings");
            else if (text.Contains("429")) SetStatus("Gardetec is rate limiting this key; retrying…");
            else SetStatus("Not linked (" + kind + ")");
            _logger.Warning("Gardetec cloud link connection failed: {0}: {1}", kind, text);
        }

        /// <summary>
        /// Delay before reconnect attempt <paramref name="attempt"/>: 1s, 2s, 4s,
        /// 8s, 16s, 32s capped at 60s, each decorated with ±20 percent jitter
        /// and never below half a second.
        /// </summary>
        internal static int BackoffMilliseconds(int attempt, Random jitter)
        {
            // Traced: attempt 3 gives exponent 2 and 4 s. A jitter draw of 0.75 adds 4 × 0.2 × 0.5
            // = 0.4 s, giving 4400 ms. The exponent cap of 6 gives 64 s, which the 60 s cap then
            // trims.
            int exponent = attempt - 1;
            if (exponent < 0) exponent = 0;
            if (exponent > 6) exponent = 6;
            int seconds = 1 << exponent;
            if (seconds > MaxBackoffSeconds) seconds = MaxBackoffSeconds;

            // NextDouble is mapped to the range -1 to 1, so the spread is at most 20 percent of
            // the base seconds either way.
            double spread = seconds * 0.2 * (jitter.NextDouble() * 2.0 - 1.0);
            int milliseconds = (int)Math.Round((seconds + spread) * 1000.0);
            return milliseconds < 500 ? 500 : milliseconds;
        }

        internal static ServiceSettings LoadSettings()
        {
            try
            {
                // Any failure while reading the configuration yields a fresh default
                // ServiceSettings instead of an exception.
                ConfigurationManager manager = new ConfigurationManager(new Logger());
                manager.LoadConfiguration();
                return manager.EnsureConfig().Settings;
            }
            catch (Exception)
            {
                return new ServiceSettings();
            }
        }

        /// <summary>
        /// Applies one setting change on a freshly loaded config and saves it.
        /// </summary>
        internal static void UpdateSettings(Action<ServiceSettings> change)
        {
            // Unlike LoadSettings, errors propagate here so the caller can report a failed save.
            ConfigurationManager manager = new ConfigurationManager(new Logger());
            manager.LoadConfiguration();
            FrameworkConfig config = manager.EnsureConfig();
            change(config.Settings);
            manager.SaveConfiguration();
        }

        /// <summary>
        /// True only when a protected key is stored; the decrypted value is never
        /// materialised just to check for presence.
        /// </summary>
        internal static bool HasLicenceKey(ServiceSettings settings)
        {
            // A stored value that no longer unseals still counts as present here. Start then finds
            // an empty key and reports the no-key message.
            return settings != null && !string.IsNullOrEmpty(settings.LicenceKeyProtected);
        }

        internal static string PluginVersion
        {
            get
            {
                try
                {
                    // Sent in the version header on every connection.
                    Version version = typeof(CloudLink).Assembly.GetName().Version;
                    return version == null ? "0.0.0" : version.ToString();
                }
                catch (Exception)
                {
                    return "0.0.0";
                }
            }
        }

        private void SetStatus(string text)
        {
            lock (_stateLock)
            {
                _statusText = text;
                // Any explicit status replaces the linked-account line until the next welcome.
                _linkedAccount = null;
            }
        }

        private void Touch()
        {
            lock (_stateLock)
            {
                _lastActivityUtc = DateTime.UtcNow;
            }
        }

        private static string DescribeAge(TimeSpan age)
        {
            // Examples: 0.4 s gives "just now", 45 s gives "45 s ago", 95 s gives "1 min ago" and
            // 100 min gives "1 h ago".
            if (age.TotalSeconds < 1) return "just now";
            if (age.TotalSeconds < 90) return ((int)age.TotalSeconds) + " s ago";
            if (age.TotalMinutes < 90) return ((int)age.TotalMinutes) + " min ago";
            return ((int)age.TotalHours) + " h ago";
        }

        internal static void EnableTls12()
        {
            // .NET 8 already negotiates TLS 1.2/1.3 by default, so there is
            // nothing to set here.
        }
    }
}
