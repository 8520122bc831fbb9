/*
 * Keeps one WebSocket connection from the Revit add-in to a relay server, registers the session,
 * and runs incoming relay commands through a CommandDispatcher, sending each result back over the
 * same socket. Initialize must run first; ConnectAsync or ConnectWithRelaySessionAsync then store
 * credentials and call ConnectInternalAsync, which may check a legacy token over HTTP, opens the
 * socket, starts a receive thread and a ping thread, and sends a register message. The receive
 * loop rebuilds text messages, parses the JSON and routes it by its "type" field; when the loop
 * ends, HandleDisconnect clears the state flags and retries a limited number of times after a
 * fixed delay. The socket, the cancellation source and the status flags are shared by these
 * threads, and every outgoing frame goes through SendAsync under a single semaphore. The HTTPS
 * fallback and local bridge entry points reach the same dispatcher but return the response to
 * their caller instead of the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using revit_mcp_plugin.Utils;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.UI;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// WebSocket client that connects to the relay server for remote access
    /// </summary>
    public class RelayService
    {
        /// <summary>
        /// Created lazily by Instance; the constructor is private, so Instance is the only way to
        /// obtain the service.
        /// </summary>
        private static RelayService _instance;
        /// <summary>
        /// Replaced with a new ClientWebSocket on every connect attempt, and disposed and set to
        /// null by DisconnectAsync.
        /// </summary>
        private ClientWebSocket _webSocket;
        /// <summary>
        /// One source is shared by the receive loop, the ping loop, SendAsync and the reconnect
        /// delays, so cancelling it stops all of them at once; ConnectInternalAsync disposes it and
        /// creates a fresh one for each attempt.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private Thread _receiveThread;
        private Thread _pingThread;
        private string _relayUrl;
        /// <summary>
        /// Legacy pairing token sent at registration. ValidateAndRefreshTokenAsync may replace it
        /// with the token the server returns, and in relay-session mode it holds the connectionId.
        /// </summary>
        private string _pairingToken;
        /// <summary>
        /// When non-empty, registration sends this session instead of the pairing token, and the
        /// HTTP token check is skipped.
        /// </summary>
        private string _relaySession;
        private string _connectionId;
        private string _clientId;
        private bool _isConnected = false;
        private bool _isConnecting = false;
        private bool _isRegistered = false;
        private bool _isPaired = false;
        /// <summary>
        /// Only the two public connect methods set this to true; DisconnectAsync and the start of
        /// each connect clear it, and both retry paths stop as soon as they see it false.
        /// </summary>
        private bool _shouldReconnect = false;
        /// <summary>
        /// Reset to zero by the public connect methods and again whenever a socket opens, so the
        /// limit counts consecutive failures rather than failures over the service's lifetime.
        /// </summary>
        private int _reconnectAttempts = 0;
        private CommandDispatcher _commandDispatcher;
        /// <summary>
        /// Guards only the _isConnecting writes inside the public connect methods; every other
        /// write to that flag happens outside the lock.
        /// </summary>
        private readonly object _connectLock = new object();
        /// <summary>
        /// ClientWebSocket accepts only one send at a time, and pings, registration and command
        /// responses are sent from different threads, so this semaphore lets one send through at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pendingResponses = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        
        /// <summary>
        /// With 10 attempts and a 5000 ms delay, a run of failures waits at least 50 seconds in
        /// total before reconnecting stops.
        /// </summary>
        private const int MAX_RECONNECT_ATTEMPTS = 10;
        private const int RECONNECT_DELAY_MS = 5000;
        /// <summary>
        /// The first ping goes out 25 seconds after the connection opens, and another follows every
        /// 25 seconds while the socket stays open.
        /// </summary>
        private const int PING_INTERVAL_MS = 25000;

        public static RelayService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new RelayService();
                return _instance;
            }
        }

        private ICommandRegistry _commandRegistry;
        private ILogger _logger;
        private CommandExecutor _commandExecutor;
        private UIApplication _uiApp;
        private bool _isInitialized = false;

        /// <summary>
        /// Only the logger is created here; the registry, executor, dispatcher and UIApplication
        /// stay null until Initialize is called.
        /// </summary>
        private RelayService()
        {
            _logger = new Logger();
        }

        // Properties
        public bool IsConnected => _isConnected;
        public bool IsConnecting => _isConnecting;
        public bool IsRegistered => _isRegistered;
        public bool IsPaired => _isPaired;
        public string ClientId => _clientId;
        public string PairingToken => _pairingToken;
        public string ConnectionId => _connectionId;
        public string RelayUrl => _relayUrl;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Execute a command received from the relay server outside its realtime channel.
        /// Commands still flow through the Revit-safe CommandDispatcher.
        /// </summary>
        public async Task<JObject> ExecuteCommandForDatumAsync(string command, JObject paramsObj, string messageId)
        {
            _logger.Info($"Received command via HTTPS fallback: {command} (id: {messageId})");

            // Before Initialize there is no dispatcher, so the caller receives an error-shaped
            // response carrying its own messageId instead of an exception.
            if (_commandDispatcher == null)
                return CreateErrorResponse(messageId, "SERVICE_NOT_INITIALIZED", "Command dispatcher is not initialized.");

            return await _commandDispatcher.DispatchAsync(command, paramsObj, messageId).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Works the same way as the HTTPS fallback entry point, but without logging. The commandId
        /// is passed to the dispatcher and returned to the caller rather than sent over the socket.
        /// </summary>
        public async Task<JObject> ExecuteCommandFromLocalBridgeAsync(string command, JObject paramsObj, string commandId)
        {
            if (_commandDispatcher == null)
                return CreateErrorResponse(commandId, "SERVICE_NOT_INITIALIZED", "Command dispatcher is not initialized.");

            return await _commandDispatcher.DispatchAsync(command, paramsObj, commandId).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Event fired when connection status changes
        /// </summary>
        public event Action<string, bool> OnStatusChanged;

        /// <summary>
        /// Initialize the relay service with required components
        /// </summary>
        public void Initialize(UIApplication uiApp, ICommandRegistry registry, CommandExecutor executor)
        {
            // Calling Initialize again replaces the dispatcher. The dispatcher receives
            // HideSettingsWindows and RestoreSettingsWindows as callbacks, so it can hide open
            // Settings windows around a command and show them again afterwards.
            _uiApp = uiApp;
            _commandRegistry = registry;
            _commandExecutor = executor;
            _commandDispatcher = new CommandDispatcher(registry, _logger, HideSettingsWindows, RestoreSettingsWindows);
            _isInitialized = true;
            
            // Log command count
            var revitRegistry = registry as RevitCommandRegistry;
            // A count is only available when the registry is a RevitCommandRegistry; any other
            // implementation is logged as 0 commands.
            int count = revitRegistry?.GetCommandCount() ?? 0;
            
            _logger.Info($"RelayService initialized with {count} commands available");
        }

        /// <summary>
        /// Ensure RelayService is initialized
        /// </summary>
        /// <remarks>
        /// Initialization belongs to Settings startup. An uninitialized service fails explicitly.
        /// </remarks>
        private void EnsureInitialized()
        {
            // Throws instead of initializing on demand, because the UIApplication, the registry
            // and the executor can only come from Initialize.
            if (_isInitialized)
            {
                _logger.Info("RelayService already initialized");
                return;
            }
            
            _logger.Error("RelayService not initialized. Open Settings (Revit ribbon → Settings) and try again.");
            throw new InvalidOperationException(
                "RelayService is not initialized. Please open the Settings window from the Revit ribbon first, " +
                "then retry connecting to the relay.");
        }

        // ============ Connection Management ============

        /// <summary>
        /// Convert WebSocket URL (wss://) to HTTP base URL (https://) for API calls
        /// </summary>
        private static string GetHttpBaseUrl(string wsUrl)
        {
            if (wsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                return "https://" + wsUrl.Substring(6);
            if (wsUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                return "http://" + wsUrl.Substring(5);
            return wsUrl;  // already HTTP
        }

        /// <summary>
        /// POST to /api/relay/validate-and-register to confirm token exists server-side
        /// and re-register it if the server was restarted while the plugin was running.
        /// Called before every WebSocket connect attempt.
        /// </summary>
        private async Task ValidateAndRefreshTokenAsync()
        {
            if (string.IsNullOrEmpty(_relayUrl) || string.IsNullOrEmpty(_pairingToken))
            {
                _logger.Warning("ValidateAndRefreshTokenAsync: missing relayUrl or pairingToken, skipping.");
                return;
            }

            // Relay-session connections authenticate through the register message, so the HTTP
            // check runs only in legacy token mode.
            if (!string.IsNullOrEmpty(_relaySession))
            {
                _logger.Info("[Relay] Signed relay session present; skipping legacy token re-registration.");
                return;
            }

            var wsUri = new Uri(_relayUrl);
            // Only the scheme and authority of the relay URL are kept, so any path or query on the
            // WebSocket URL is dropped before the API path is appended.
            string baseHttpUrl = GetHttpBaseUrl(wsUri.Scheme + "://" + wsUri.Authority);
            string endpoint = baseHttpUrl + "/api/relay/validate-and-register";

            try
            {
                var body = new StringContent(
                    JsonConvert.SerializeObject(new { token = _pairingToken }),
                    Encoding.UTF8,
                    "application/json"
                );

                _logger.Info($"[Relay] Calling validate-and-register: {endpoint}");
                // Uses the shared static HttpClient with its 10-second timeout. A non-success
                // status or an exception is only logged, and the WebSocket connect goes ahead
                // either way.
                var response = await _httpClient.PostAsync(endpoint, body);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var json = JObject.Parse(responseBody);
                    string returnedToken = json["token"]?.ToString();
                    // A missing "reregistered" field counts as false; it is only logged.
                    bool reregistered = json["reregistered"]?.Value<bool>() ?? false;

                    // An adopted token is the one sent in the register message, and
                    // HandleRegisterAck saves it to settings once registration succeeds.
                    if (!string.IsNullOrEmpty(returnedToken) && returnedToken != _pairingToken)
                    {
                        _logger.Warning("[Relay] Server returned different token. Updating.");
                        _pairingToken = returnedToken;
                    }

                    _logger.Info($"[Relay] Token validated. reregistered={reregistered}");
                }
                else
                {
                    _logger.Warning($"[Relay] validate-and-register returned {(int)response.StatusCode}: {responseBody}. Proceeding anyway.");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"[Relay] validate-and-register HTTP call failed: {ex.Message}. Proceeding with WebSocket connect.");
            }
        }

        /// <summary>
        /// Hide any open Settings windows to allow command execution
        /// </summary>
        private List<System.Windows.Window> HideSettingsWindows()
        {
            // The dispatcher keeps the returned list and passes it back to RestoreSettingsWindows
            // once the command is done. The list is empty when no window was hidden or when an
            // error occurred.
            var hiddenWindows = new List<System.Windows.Window>();
            try
            {
                // Get WPF application and find Settings windows
                var wpfApp = System.Windows.Application.Current;
                if (wpfApp == null)
                {
                    _logger.Warning("WPF Application.Current is null, cannot hide Settings windows");
                    return hiddenWindows;
                }

                // Must marshal to the UI thread since this is called from background thread
                if (!wpfApp.Dispatcher.CheckAccess())
                {
                    // Dispatcher.Invoke blocks the background thread until the UI thread has run
                    // the delegate, so hiddenWindows is complete by the time the method returns.
                    wpfApp.Dispatcher.Invoke(() =>
                    {
                        foreach (System.Windows.Window window in wpfApp.Windows)
                        {
                            // Only visible SettingsWindow instances are collected; windows that
                            // were already hidden are left out, so a restore will not bring them
                            // up.
                            if (window is revit_mcp_plugin.UI.SettingsWindow && window.IsVisible)
                            {
                                _logger.Info("Hiding SettingsWindow to allow command execution");
                                window.Hide();
                                hiddenWindows.Add(window);
                            }
                        }
                    });
                }
                else
                {
                    // This branch runs when the caller is already on the UI thread, where calling
                    // Dispatcher.Invoke is not needed.
                    foreach (System.Windows.Window window in wpfApp.Windows)
                    {
                        if (window is revit_mcp_plugin.UI.SettingsWindow && window.IsVisible)
                        {
                            _logger.Info("Hiding SettingsWindow to allow command execution");
                            window.Hide();
                            hiddenWindows.Add(window);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Could not hide Settings windows: " + ex.Message);
            }
            
            return hiddenWindows;
        }

        /// <summary>
        /// Restore previously hidden Settings windows
        /// </summary>
        private void RestoreSettingsWindows(List<System.Windows.Window> windows)
        {
            // A null or empty list means nothing was hidden, so the restore delay and the
            // dispatcher call are skipped.
            if (windows == null || windows.Count == 0)
                return;
            
            try
            {
                // Small delay to ensure the command has fully executed
                Thread.Sleep(100);
                
                var wpfApp = System.Windows.Application.Current;
                if (wpfApp == null)
                {
                    _logger.Warning("WPF Application.Current is null, cannot restore Settings windows");
                    return;
                }

                // Must marshal to the UI thread since this is called from background thread
                if (!wpfApp.Dispatcher.CheckAccess())
                {
                    // Each window that was hidden is shown and activated again on the UI thread,
                    // in the order it was collected.
                    wpfApp.Dispatcher.Invoke(() =>
                    {
                        foreach (System.Windows.Window window in windows)
                        {
                            _logger.Info("Restoring SettingsWindow after command execution");
                            window.Show();
                            window.Activate();
                        }
                    });
                }
                else
                {
                    foreach (System.Windows.Window window in windows)
                    {
                        _logger.Info("Restoring SettingsWindow after command execution");
                        window.Show();
                        window.Activate();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("Could not restore Settings windows: " + ex.Message);
            }
        }

        /// <summary>
        /// Connect to the relay server
        /// </summary>
        public async Task ConnectAsync(string relayUrl, string pairingToken)
        {
            // Ensure required components are initialized before connecting
            EnsureInitialized();
            
            // Clearing the flag and cancelling the current source makes any pending reconnect
            // delay throw OperationCanceledException and return. It also ends the receive and ping
            // loops of the old connection.
            _shouldReconnect = false;
            _cancellationSource?.Cancel();
            
            // Reset connecting flag and wait for any pending reconnect to abort
            lock (_connectLock)
            {
                _isConnecting = false;
            }
            
            // Small delay to allow any pending reconnect to abort
            await Task.Delay(150);
            
            // Clean up existing WebSocket if any
            if (_webSocket != null || _isConnected)
            {
                _logger.Info("Cleaning up existing connection before reconnecting...");
                await DisconnectAsync();
                await Task.Delay(200); // Give time for cleanup
            }
            
            _relayUrl = relayUrl;
            _pairingToken = pairingToken;
            // Clearing the session and the connectionId switches registration back to the legacy
            // token and turns the HTTP token check on again.
            _relaySession = null;
            _connectionId = null;
            // Retries are enabled again only here, after cleanup, because DisconnectAsync clears
            // this flag.
            _shouldReconnect = true;
            _reconnectAttempts = 0;
            lock (_connectLock)
            {
                _isConnecting = true;
            }

            await ConnectInternalAsync();
        }

        /// <summary>
        /// Connect with a signed relay session identified by connectionId.
        /// </summary>
        public async Task ConnectWithRelaySessionAsync(string relayUrl, string relaySession, string connectionId)
        {
            // The initialization and argument checks run before any teardown, so a bad call throws
            // and leaves the current connection untouched.
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(relaySession))
                throw new ArgumentException("relaySession is required", nameof(relaySession));
            if (string.IsNullOrWhiteSpace(connectionId))
                throw new ArgumentException("connectionId is required", nameof(connectionId));

            _shouldReconnect = false;
            _cancellationSource?.Cancel();
            lock (_connectLock) { _isConnecting = false; }
            _isRegistered = false;
            await Task.Delay(150);
            if (_webSocket != null || _isConnected)
            {
                await DisconnectAsync();
                await Task.Delay(200);
            }

            _relayUrl = relayUrl;
            _relaySession = relaySession;
            _connectionId = connectionId;
            // This value also ends up in the PairingToken property and in the settings that
            // HandleRegisterAck saves.
            _pairingToken = connectionId; // compatibility field; register now sends relaySession
            _shouldReconnect = true;
            _reconnectAttempts = 0;
            lock (_connectLock) { _isConnecting = true; }
            await ConnectInternalAsync();
        }

        /// <summary>
        /// When an attempt fails, this method waits and then calls itself, so a run of failures
        /// nests up to MAX_RECONNECT_ATTEMPTS calls. An attempt that opens the socket resets the
        /// counter.
        /// </summary>
        private async Task ConnectInternalAsync()
        {
            try
            {
                // Dispose old cancellation source and create new one
                _cancellationSource?.Dispose();
                _cancellationSource = new CancellationTokenSource();
                
                // Validate token and re-register if server restarted
                await ValidateAndRefreshTokenAsync();

                _webSocket?.Dispose();
                _webSocket = new ClientWebSocket();

                _logger.Info($"Connecting to relay server: {_relayUrl}");
                // This 10-second token covers only the opening handshake. It is not linked to
                // _cancellationSource, so cancelling that source does not interrupt a handshake
                // that is already running.
                var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _webSocket.ConnectAsync(new Uri(_relayUrl), connectCts.Token);
                // Resetting the counter here gives a connection that opens and later drops the
                // full set of retries again.
                _isConnected = true;
                _isConnecting = false;
                // Registration is confirmed only when register_ack arrives, so the flag stays
                // false until then.
                _isRegistered = false;
                _reconnectAttempts = 0;

                _logger.Info("Connected to relay server");
                OnStatusChanged?.Invoke("Connected to relay; registering Revit session", false);

                // Start receive thread
                _receiveThread = new Thread(ReceiveLoop)
                {
                    IsBackground = true
                };
                _receiveThread.Start();

                // Start ping thread
                _pingThread = new Thread(PingLoop)
                {
                    IsBackground = true
                };
                _pingThread.Start();

                // Send registration
                await RegisterAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to connect to relay: " + ex.Message);
                _isConnected = false;
                _isConnecting = false;
                _isRegistered = false;
                OnStatusChanged?.Invoke("Connection failed: " + ex.Message, false);

                // Attempt reconnect
                if (_shouldReconnect && _reconnectAttempts < MAX_RECONNECT_ATTEMPTS)
                {
                    _reconnectAttempts++;
                    _logger.Info($"Reconnecting in {RECONNECT_DELAY_MS}ms (attempt {_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS})");
                    try
                    {
                        // This is the source created at the start of this attempt, which is the
                        // one ConnectAsync or DisconnectAsync cancel.
                        var delayToken = _cancellationSource?.Token ?? CancellationToken.None;
                        await Task.Delay(RECONNECT_DELAY_MS, delayToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Info("Reconnect delay cancelled — new ConnectAsync initiated.");
                        return;
                    }
                    if (!_shouldReconnect) return; // new ConnectAsync call took over
                    _isConnecting = true;
                    await ConnectInternalAsync();
                }
            }
        }

        /// <summary>
        /// Disconnect from the relay server
        /// </summary>
        public async Task DisconnectAsync()
        {
            // The flags are cleared before cancelling, so when the receive loop exits,
            // HandleDisconnect finds _shouldReconnect false and does not retry.
            _shouldReconnect = false;
            _isConnecting = false;
            _cancellationSource?.Cancel();

            // The close handshake is tried only on an open socket; a socket in any other state
            // goes straight to Dispose.
            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                try
                {
                    // The close handshake gets at most 3 seconds; on timeout or any other error
                    // the socket is aborted so Dispose does not wait on the peer.
                    using var closeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await _webSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Client disconnecting",
                        closeCancellation.Token
                    );
                }
                catch (OperationCanceledException)
                {
                    _logger.Warning("Relay close handshake timed out; aborting the socket.");
                    _webSocket.Abort();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error closing WebSocket: " + ex.Message);
                    _webSocket.Abort();
                }
            }

            // _relayUrl, the token and the session are kept, and only the runtime state is
            // cleared. A receive loop that ends afterwards runs HandleDisconnect, which reports
            // "Disconnected" again.
            _webSocket?.Dispose();
            _webSocket = null;
            _isConnected = false;
            _isRegistered = false;
            _isPaired = false;
            _clientId = null;

            _logger.Info("Disconnected from relay server");
            OnStatusChanged?.Invoke("Disconnected", false);
        }

        /// <summary>
        /// Send registration message to relay
        /// </summary>
        private async Task RegisterAsync()
        {
            // In the payload, exactly one of pairingToken and relaySession has a value and the
            // other is JSON null, depending on whether a relay session is set.
            var message = new JObject
            {
                ["type"] = "register",
                ["id"] = GenerateMessageId(),
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["payload"] = new JObject
                {
                    ["clientType"] = "revit-plugin",
                    ["pairingToken"] = string.IsNullOrEmpty(_relaySession) ? _pairingToken : null,
                    ["relaySession"] = string.IsNullOrEmpty(_relaySession) ? null : _relaySession,
                    ["connectionId"] = string.IsNullOrEmpty(_connectionId) ? null : _connectionId,
                    ["metadata"] = new JObject
                    {
                        ["revitVersion"] = GetRevitVersion(),
                        ["machineName"] = Environment.MachineName,
                        ["userName"] = Environment.UserName
                    }
                }
            };

            // SendAsync throws when the socket is not open, and that exception propagates to the
            // catch in ConnectInternalAsync.
            await SendAsync(message);
            _logger.Info(string.IsNullOrEmpty(_relaySession)
                ? "Sent registration with legacy pairing token"
                : $"Sent registration with signed relay session for connection {_connectionId}");
        }

        // ============ Message Loops ============

        private async void ReceiveLoop()
        {
            try
            {
                // A message larger than 8192 bytes arrives over several reads and is collected in
                // messageBuilder until EndOfMessage.
                byte[] buffer = new byte[8192];
                StringBuilder messageBuilder = new StringBuilder();
                // The Decoder keeps a multi-byte UTF-8 sequence that was split between two reads
                // and finishes it on the next read; passing EndOfMessage as the flush flag
                // completes it at the end of each message.
                Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
                // Sized with GetMaxCharCount, so the characters decoded from one full byte buffer
                // always fit.
                char[] charBuffer = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

                while (_isConnected && !_cancellationSource.IsCancellationRequested)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await _webSocket.ReceiveAsync(
                            new ArraySegment<byte>(buffer),
                            _cancellationSource.Token
                        );
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation and socket errors both leave the loop, and the finally
                        // block then runs HandleDisconnect, which decides whether to retry.
                        break;
                    }
                    catch (WebSocketException ex)
                    {
                        _logger.Error("WebSocket receive error: " + ex.Message);
                        break;
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.Info("Relay server closed connection");
                        break;
                    }

                    int charCount = utf8Decoder.GetChars(buffer, 0, result.Count, charBuffer, 0, result.EndOfMessage);
                    messageBuilder.Append(charBuffer, 0, charCount);

                    if (result.EndOfMessage)
                    {
                        string message = messageBuilder.ToString();
                        messageBuilder.Clear();

                        try
                        {
                            // Messages are handled one at a time: a command is dispatched and its
                            // response sent before the next frame is read, so a long command
                            // delays every message behind it.
                            await ProcessMessageAsync(message);
                        }
                        catch (Exception ex)
                        {
                            // A failure while handling one message, including a failed response
                            // send, is only logged, and the loop carries on with the next message.
                            _logger.Error("Error processing message: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Receive loop error: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, whether a close frame, an error or cancellation, so the
                // flags are always reset and a retry is considered.
                HandleDisconnect();
            }
        }

        /// <summary>
        /// Pings are sent only while the socket is open. Cancellation ends the loop quietly; any
        /// other exception, such as a failed send, is logged and stops pinging for this connection.
        /// </summary>
        private async void PingLoop()
        {
            try
            {
                while (_isConnected && !_cancellationSource.IsCancellationRequested)
                {
                    await Task.Delay(PING_INTERVAL_MS, _cancellationSource.Token);

                    if (_webSocket?.State == WebSocketState.Open)
                    {
                        var pingMessage = new JObject
                        {
                            ["type"] = "ping",
                            ["id"] = GenerateMessageId(),
                            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            ["payload"] = new JObject()
                        };

                        await SendAsync(pingMessage);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception ex)
            {
                _logger.Error("Ping loop error: " + ex.Message);
            }
        }

        // ============ Message Processing ============

        private async Task ProcessMessageAsync(string messageJson)
        {
            JObject message;
            try
            {
                // Text that is not valid JSON is logged and dropped, and no reply is sent.
                message = JObject.Parse(messageJson);
            }
            catch (JsonException ex)
            {
                _logger.Error("Invalid JSON received: " + ex.Message);
                return;
            }

            string messageType = message["type"]?.ToString();
            string messageId = message["id"]?.ToString();

            switch (messageType)
            {
                case "register_ack":
                    HandleRegisterAck(message);
                    break;

                case "command":
                    await HandleCommandAsync(message);
                    break;

                case "status":
                    HandleStatus(message);
                    break;

                case "error":
                    HandleError(message);
                    break;

                // Pong replies are accepted and ignored; they change no state.
                case "pong":
                    break;

                default:
                    _logger.Warning("Unknown message type: " + messageType);
                    break;
            }
        }

        private void HandleRegisterAck(JObject message)
        {
            var payload = message["payload"] as JObject;
            // A missing payload or missing "success" field counts as a failed registration.
            bool success = payload?["success"]?.Value<bool>() ?? false;

            if (success)
            {
                _clientId = payload?["clientId"]?.ToString();
                string pairedWith = payload?["pairedWith"]?.ToString();

                _isRegistered = true;
                // The session counts as paired only when the ack names a peer in "pairedWith";
                // otherwise a later "paired" status message sets the flag.
                _isPaired = !string.IsNullOrEmpty(pairedWith);

                _logger.Info($"Registered as {_clientId}, paired={_isPaired}");

                // Persist the current pairing token and AutoConnect preference so the
                // Revit plugin reconnects with this token on its next startup.
                try
                {
                    // Saves AutoConnect and the current _pairingToken, which in relay-session mode
                    // is the connectionId. A save failure is only logged and does not undo the
                    // registration.
                    var relaySettings = RelaySettings.Instance;
                    relaySettings.AutoConnect = true;
                    relaySettings.PairingToken = _pairingToken;
                    relaySettings.Save();
                    _logger.Info("[Relay] Saved AutoConnect=true and updated pairing token to settings.");
                }
                catch (Exception ex)
                {
                    _logger.Warning($"[Relay] Could not save relay settings after registration: {ex.Message}");
                }

                // This is the only place that reports a ready state with the flag set to true.
                OnStatusChanged?.Invoke("Realtime WebSocket ready", true);
            }
            else
            {
                string error = payload?["message"]?.ToString() ?? "Registration failed";
                _isRegistered = false;
                _logger.Error($"Registration failed: {error}");
                OnStatusChanged?.Invoke($"Registration failed: {error}", false);
            }
        }

        /// <summary>
        /// The response keeps the incoming message id, so the relay can match it to the request.
        /// Missing params become an empty object, and a missing command name is passed to the
        /// dispatcher as null.
        /// </summary>
        private async Task HandleCommandAsync(JObject message)
        {
            string messageId = message["id"]?.ToString();
            var payload = message["payload"] as JObject;
            string command = payload?["command"]?.ToString();
            var paramsObj = payload?["params"] as JObject ?? new JObject();

            _logger.Info("=== RELAY COMMAND START ===");
            _logger.Info($"Received command via relay: {command} (id: {messageId})");
            _logger.Info($"Thread: {Thread.CurrentThread.ManagedThreadId}, IsBackground: {Thread.CurrentThread.IsBackground}");

            if (_commandDispatcher == null)
            {
                await SendAsync(CreateErrorResponse(messageId, "SERVICE_NOT_INITIALIZED", "Command dispatcher is not initialized."));
                return;
            }

            var response = await _commandDispatcher.DispatchAsync(command, paramsObj, messageId).ConfigureAwait(false);
            // If the socket closed while the command was running, this send throws; ReceiveLoop
            // logs the error and the response is not delivered.
            await SendAsync(response);
        }

        /// <summary>
        /// Only "paired" and "unpaired" are handled; any other status value is ignored. The status
        /// text follows the registration state, not the pairing state.
        /// </summary>
        private void HandleStatus(JObject message)
        {
            var payload = message["payload"] as JObject;
            string status = payload?["status"]?.ToString();

            if (status == "paired")
            {
                _isPaired = true;
                _logger.Info("Paired with MCP server");
                OnStatusChanged?.Invoke(_isRegistered ? "Realtime WebSocket ready" : "Connected to relay; registering Revit session", _isRegistered);
            }
            else if (status == "unpaired")
            {
                _isPaired = false;
                _logger.Info("MCP server disconnected");
                OnStatusChanged?.Invoke(_isRegistered ? "Realtime WebSocket ready" : "Connected to relay; registering Revit session", _isRegistered);
            }
        }

        private void HandleError(JObject message)
        {
            var payload = message["payload"] as JObject;
            string code = payload?["code"]?.ToString();
            string errorMessage = payload?["message"]?.ToString();

            _logger.Error($"Relay error: [{code}] {errorMessage}");

            // Only this code, compared case-insensitively, changes state; every other relay error
            // is just logged and reported.
            if (string.Equals(code, "REGISTRATION_FAILED", StringComparison.OrdinalIgnoreCase))
            {
                _isRegistered = false;
            }

            OnStatusChanged?.Invoke("Error: " + errorMessage, false);
        }

        /// <summary>
        /// Follows the same retry rule as the failure path in ConnectInternalAsync and shares its
        /// attempt counter, so both paths together are limited to MAX_RECONNECT_ATTEMPTS.
        /// </summary>
        private async void HandleDisconnect()
        {
            _isConnected = false;
            _isRegistered = false;
            _isPaired = false;
            _isConnecting = false;
            OnStatusChanged?.Invoke("Disconnected", false);

            // Attempt reconnect if enabled
            if (_shouldReconnect && _reconnectAttempts < MAX_RECONNECT_ATTEMPTS)
            {
                _reconnectAttempts++;
                _logger.Info($"Reconnecting in {RECONNECT_DELAY_MS}ms (attempt {_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS})");

                try
                {
                    // After a server-side close this token is not cancelled, so the full delay
                    // runs; after DisconnectAsync or a new ConnectAsync it is cancelled and the
                    // method returns early.
                    var delayToken = _cancellationSource?.Token ?? CancellationToken.None;
                    await Task.Delay(RECONNECT_DELAY_MS, delayToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.Info("Reconnect delay cancelled — new ConnectAsync initiated.");
                    return;
                }
                if (!_shouldReconnect) return; // new ConnectAsync call took over
                _isConnecting = true;
                await ConnectInternalAsync();
            }
        }

        // ============ Utility Methods ============

        private async Task SendAsync(JObject message)
        {
            // The state is checked before waiting for the lock, so a socket that is not open fails
            // immediately with InvalidOperationException.
            if (_webSocket?.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("WebSocket not connected");
            }

            string json = message.ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetBytes(json);

            // Waiting for the lock and sending both use the shared token, so cancelling it makes
            // queued and in-progress sends throw OperationCanceledException.
            await _sendLock.WaitAsync(_cancellationSource.Token);
            try
            {
                await _webSocket.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    true,
                    _cancellationSource.Token
                );
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// A result that is already a JToken is placed in the payload as it is; anything else is
        /// converted with JToken.FromObject.
        /// </summary>
        private JObject CreateSuccessResponse(string messageId, object result)
        {
            return new JObject
            {
                ["type"] = "response",
                ["id"] = messageId,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["payload"] = new JObject
                {
                    ["success"] = true,
                    ["result"] = result is JToken jt ? jt : JToken.FromObject(result)
                }
            };
        }

        /// <summary>
        /// Builds a "response" envelope with success set to false and an error object holding the
        /// code and message. It is used for the not-initialized replies.
        /// </summary>
        private JObject CreateErrorResponse(string messageId, string code, string errorMessage)
        {
            return new JObject
            {
                ["type"] = "response",
                ["id"] = messageId,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["payload"] = new JObject
                {
                    ["success"] = false,
                    ["error"] = new JObject
                    {
                        ["code"] = code,
                        ["message"] = errorMessage
                    }
                }
            };
        }

        private string GenerateMessageId()
        {
            // Combines the current Unix time in milliseconds with the first 8 hex characters of a
            // new GUID, so two ids made in the same millisecond still differ in almost every case.
            return $"msg_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        /// <summary>
        /// Returns a fixed string instead of asking the running application; the result is only
        /// sent as registration metadata.
        /// </summary>
        private string GetRevitVersion()
        {
            return "2026";
        }

        /// <summary>
        /// One static client with a 10-second timeout is shared by every token check in this class.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }
}
