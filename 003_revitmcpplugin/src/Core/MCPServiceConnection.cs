/*
 * Runs a per-process local named-pipe endpoint that lets a desktop client on the same user account
 * query status, hand over plugin credentials, authenticate, and dispatch commands into Revit. It
 * also provides the Revit external command that starts this endpoint alongside the other services.
 * Start writes a JSON descriptor under local application data that names the pipe, and one
 * background task refreshes its heartbeat every 15 seconds while a second task serves pipe
 * connections one at a time. Each connection carries one length-prefixed JSON request and one
 * reply, routed by the request's type field. Stop cancels both loops and deletes the descriptor.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using RevitMCPSDK.API.Interfaces;

using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Local Inter-Process Communication Bridge. Exposes a discoverable Windows
    /// named pipe so the Datum desktop application can orchestrate this Revit
    /// instance.
    /// </summary>
    public sealed class LocalBridgeService
    {
        /// <summary>
        /// Created on first access; the private constructor makes this property the only way to
        /// obtain the service.
        /// </summary>
        public static LocalBridgeService Instance => _instance ??= new LocalBridgeService();
        private static LocalBridgeService _instance;

        /// <summary>
        /// Guards IsRunning, the descriptor object and its file, which Start, Stop and the
        /// heartbeat loop all touch.
        /// </summary>
        private readonly object _lock = new();
        private readonly ILogger _logger = new Logger();
        /// <summary>
        /// Admits one provisioning request at a time, so two credential handoffs cannot interleave
        /// their saves, disconnects and reconnects.
        /// </summary>
        private readonly SemaphoreSlim _provisionGate = new(1, 1);
        /// <summary>
        /// Created on each Start and used by both background loops; cancelling it ends both.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private Task _serverTask;
        private Task _heartbeatTask;
        private string _descriptorPath;
        /// <summary>
        /// In-memory copy of the descriptor JSON; PipeName and InstanceId are read from it, so both
        /// are null before the first Start.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject _descriptor;
        /// <summary>
        /// Payload limit of 65,536 bytes for one frame in either direction, also used as the pipe's
        /// in and out buffer sizes.
        /// </summary>
        private const int MaxFrameBytes = 64 * 1024;

        private LocalBridgeService()
        {
        }

        public bool IsRunning { get; private set; }
        public string PipeName => _descriptor?["pipeName"]?.ToString();
        public string InstanceId => _descriptor?["instanceId"]?.ToString();

        public void Start(string revitVersion)
        {
            lock (_lock)
            {
                // Repeated calls while running are ignored, keeping the first pipe name and
                // instance ID.
                if (IsRunning) return;

                var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var instanceDirectory = System.IO.Path.Combine(baseDirectory, "Renvedex", "RevitBridge");
                var instancesDirectory = System.IO.Path.Combine(instanceDirectory, "instances");
                System.IO.Directory.CreateDirectory(instancesDirectory);

                // A fresh ID on every Start, formatted as 32 hex digits without hyphens, so a
                // restart publishes a new identity and a new pipe name.
                var instanceId = Guid.NewGuid().ToString("N");
                // The pipe name embeds both IDs; for example, process 1234 gives a name ending in
                // ".1234." followed by the 32 hex digits.
                var pipeName = $"Renvedex.RevitBridge.{Environment.ProcessId}.{instanceId}";
                // The file is named by process ID alone, so each Revit process has one descriptor
                // file, and a later Start in the same process overwrites it.
                _descriptorPath = System.IO.Path.Combine(instancesDirectory, $"{Environment.ProcessId}.json");
                // heartbeatAt holds Unix milliseconds as a string and is the only field the
                // heartbeat loop changes.
                _descriptor = new Newtonsoft.Json.Linq.JObject
                {
                    ["instanceId"] = instanceId,
                    ["pid"] = Environment.ProcessId,
                    ["revitVersion"] = revitVersion ?? "unknown",
                    ["pluginVersion"] = "4.5.19",
                    ["pipeName"] = pipeName,
                    ["state"] = "ready",
                    ["heartbeatAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    ["documentFingerprint"] = null,
                    ["protocolVersion"] = 1,
                    ["capabilities"] = new Newtonsoft.Json.Linq.JArray("status", "provision-plugin-key")
                };
                // Written before the loops start, so the file exists by the time Start returns.
                WriteDescriptor();

                _cancellation = new CancellationTokenSource();
                _serverTask = Task.Run(() => ServeAsync(pipeName, _cancellation.Token));
                _heartbeatTask = Task.Run(() => HeartbeatAsync(_cancellation.Token));
                // Set last and inside the lock, so a concurrent Start or Stop sees either no
                // service or a fully started one.
                IsRunning = true;
                _logger.Info("Local discovery bridge ready on " + pipeName);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!IsRunning) return;
                // Cleared first, so a later Start builds a fresh descriptor, pipe and token.
                IsRunning = false;
                // Cancellation ends the heartbeat's delay and the server's wait for a client;
                // anything thrown here is swallowed so the descriptor is still removed.
                try { _cancellation?.Cancel(); } catch { }
                _cancellation?.Dispose();
                _cancellation = null;

                try
                {
                    // A missing file tells readers this instance is gone; a failed delete is only
                    // logged.
                    if (!string.IsNullOrWhiteSpace(_descriptorPath) && System.IO.File.Exists(_descriptorPath))
                        System.IO.File.Delete(_descriptorPath);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Could not remove local bridge descriptor: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rewrites the descriptor with a new heartbeatAt every 15 seconds until cancelled, so a
        /// reader can judge liveness from the age of that timestamp.
        /// </summary>
        private async Task HeartbeatAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    lock (_lock)
                    {
                        // Rechecked under the lock because Stop may have cancelled while this loop
                        // was waiting to acquire it.
                        if (cancellationToken.IsCancellationRequested) break;
                        _descriptor["heartbeatAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                        WriteDescriptor();
                    }
                    // Cancellation during the delay raises OperationCanceledException, which ends
                    // the loop; other failures are logged and the loop continues.
                    await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Warning("Local bridge heartbeat failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each iteration creates one pipe instance, waits for a client, handles exactly one
        /// request frame and one reply, then disposes the pipe so the next iteration can listen
        /// again.
        /// </summary>
        private async Task ServeAsync(string pipeName, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // CurrentUserOnly limits clients to the same user account, and a maximum of 1
                    // server instance means only one client is served at a time.
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                        pipeName,
                        System.IO.Pipes.PipeDirection.InOut,
                        1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous,
                        MaxFrameBytes,
                        MaxFrameBytes);
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                    // Each request gets 30 seconds overall, linked to the service token so Stop
                    // still cancels it.
                    using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    requestCancellation.CancelAfter(TimeSpan.FromSeconds(30));
                    var requestToken = requestCancellation.Token;

                    var request = await ReadFrameAsync(pipe, requestToken).ConfigureAwait(false);
                    // A missing or non-matching type falls to the unsupported branch; comparisons
                    // are ordinal and case-sensitive.
                    var type = request?["type"]?.ToString();
                    if (string.Equals(type, "status", StringComparison.Ordinal))
                    {
                        await WriteFrameAsync(pipe, BuildStatusResponse(), requestToken).ConfigureAwait(false);
                    }
                    else if (string.Equals(type, "provision_plugin_key", StringComparison.Ordinal))
                    {
                        var response = await ProvisionPluginKeyAsync(request, requestToken).ConfigureAwait(false);
                        await WriteFrameAsync(pipe, response, requestToken).ConfigureAwait(false);
                    }
                    else if (string.Equals(type, "bridge_handshake", StringComparison.Ordinal))
                    {
                        var response = AuthenticateDesktop(request);
                        await WriteFrameAsync(pipe, response, requestToken).ConfigureAwait(false);
                    }
                    else if (string.Equals(type, "dispatch_command", StringComparison.Ordinal))
                    {
                        var response = await DispatchLocalCommandAsync(request, requestToken).ConfigureAwait(false);
                        await WriteFrameAsync(pipe, response, requestToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await WriteFrameAsync(pipe, ErrorResponse("Unsupported local bridge request"), requestToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only cancellation caused by Stop ends the loop; a per-request timeout falls
                    // to the next handler and serving continues.
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Reached when the 30-second request limit fires; IOExceptions, such as a
                    // client disconnecting early, are dropped silently by the next handler.
                    _logger.Warning("Local bridge request timed out.");
                }
                catch (System.IO.IOException)
                {
                }
                catch (Exception ex)
                {
                    // Covers rejected frames and unparsable JSON; the client gets no reply and the
                    // loop waits for the next client.
                    _logger.Warning("Local bridge request failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Deep-clones the descriptor so a concurrent heartbeat update cannot change the returned
        /// object while it is being serialized, and adds the remote connection flags.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject BuildStatusResponse()
        {
            var datum = DatumConnectionService.Instance;
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = true,
                ["instance"] = _descriptor.DeepClone(),
                ["datum"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["connected"] = datum.IsConnected,
                    ["realtimeConnected"] = datum.IsRealtimeConnected,
                    ["fallbackConnected"] = datum.IsFallbackConnected,
                    ["connecting"] = datum.IsConnecting,
                    ["connectionId"] = datum.ConnectionId,
                    ["status"] = datum.StatusMessage
                }
            };
        }

        /// <summary>
        /// Validates the handoff fields, then, under the gate, stores the new plugin credential and
        /// bridge secret, reconnects, and reports status. On any failure it restores the previous
        /// stored values and, if a session existed before, tries to reconnect with them.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JObject> ProvisionPluginKeyAsync(
            Newtonsoft.Json.Linq.JObject request,
            CancellationToken cancellationToken)
        {
            var requestId = request?["requestId"]?.ToString();
            var pluginApiKey = request?["pluginApiKey"]?.ToString()?.Trim();
            var credentialId = request?["credentialId"]?.ToString()?.Trim();
            var bridgeSecret = request?["bridgeSecret"]?.ToString()?.Trim();

            // Field checks run before the gate, so malformed requests never wait or touch storage;
            // IDs are capped at 128 characters and the key at 256.
            if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
                return ErrorResponse("A valid requestId is required");
            if (string.IsNullOrWhiteSpace(pluginApiKey)
                || !pluginApiKey.StartsWith("dtm_rpk_", StringComparison.Ordinal)
                || pluginApiKey.Length > 256)
                return ErrorResponse("The desktop plugin credential is invalid");
            if (string.IsNullOrWhiteSpace(credentialId) || credentialId.Length > 128)
                return ErrorResponse("The desktop plugin credential ID is invalid");
            // Only the secret's format is checked here; a match against any stored secret is
            // checked after the gate is taken.
            if (!IsValidBridgeSecret(bridgeSecret))
                return ErrorResponse("The desktop bridge secret is invalid");

            // If the request times out while waiting, the gate was never taken and the finally
            // block below is not reached.
            await _provisionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A snapshot of the previously stored values, used both for the authorization
                // check and for rollback.
                var instanceId = InstanceId;
                var previousApiKey = revit_mcp_plugin.Configuration.CredentialStore.LoadPluginApiKey(instanceId);
                var previousCredentialId = revit_mcp_plugin.Configuration.CredentialStore.LoadPluginCredentialId(instanceId);
                var previousBridgeSecret = revit_mcp_plugin.Configuration.CredentialStore.LoadBridgeSecret(instanceId);
                // Remembered so rollback reconnects only when a session existed before this
                // request.
                var wasConnected = DatumConnectionService.Instance.IsConnected;
                // Once this instance holds a bridge secret, only a caller that knows it may provision again.
                if (!string.IsNullOrWhiteSpace(previousBridgeSecret)
                    && !BridgeSecurity.FixedTimeEquals(bridgeSecret, previousBridgeSecret))
                    return ErrorResponse("The desktop bridge secret was rejected");

                try
                {
                    // Wait for a current connect-link attempt, then release the
                    // old session before replacing the credential.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Polls every 200 ms for up to 25 seconds, which is at most about 125 checks,
                    // and only then throws.
                    var connectDeadline = DateTime.UtcNow.AddSeconds(25);
                    while (DatumConnectionService.Instance.IsConnecting && DateTime.UtcNow < connectDeadline)
                        await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    if (DatumConnectionService.Instance.IsConnecting)
                        throw new TimeoutException("The existing Datum connection did not finish in time.");
                    // Disconnecting before saving keeps the old session from running on while its
                    // credentials are replaced.
                    if (DatumConnectionService.Instance.IsConnected)
                        await DatumConnectionService.Instance.DisconnectAsync().ConfigureAwait(false);

                    // Both values are stored under the current instance ID, which is what
                    // AuthenticateDesktop and DispatchLocalCommandAsync later load.
                    revit_mcp_plugin.Configuration.CredentialStore.SavePluginCredential(pluginApiKey, credentialId, instanceId);
                    revit_mcp_plugin.Configuration.CredentialStore.SaveBridgeSecret(bridgeSecret, instanceId);

                    // Success requires both the connected flag and a non-blank connection ID;
                    // otherwise the rollback path runs.
                    await DatumConnectionService.Instance.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    if (!DatumConnectionService.Instance.IsConnected
                        || string.IsNullOrWhiteSpace(DatumConnectionService.Instance.ConnectionId))
                    {
                        throw new InvalidOperationException("Datum did not establish a usable plugin connection.");
                    }

                    var finalStatus = BuildStatusResponse();
                    // Added only when an earlier, different credential ID existed, so the caller
                    // learns which credential was superseded.
                    if (!string.IsNullOrWhiteSpace(previousCredentialId)
                        && !previousCredentialId.Equals(credentialId, StringComparison.Ordinal))
                    {
                        finalStatus["replacedCredentialId"] = previousCredentialId;
                    }
                    return finalStatus;
                }
                catch (Exception ex)
                {
                    // Any failure lands here, including a timeout or cancellation, and is turned
                    // into an error reply instead of propagating to ServeAsync.
                    _logger.Warning("Desktop credential handoff failed: " + ex.Message);
                    try
                    {
                        if (DatumConnectionService.Instance.IsConnected)
                            await DatumConnectionService.Instance.DisconnectAsync().ConfigureAwait(false);
                    }
                    catch { }

                    // Rollback mirrors the save: blank prior values are cleared and others are
                    // restored, returning storage to its state before the request.
                    if (string.IsNullOrWhiteSpace(previousApiKey))
                        revit_mcp_plugin.Configuration.CredentialStore.ClearPluginApiKey(instanceId);
                    else
                        revit_mcp_plugin.Configuration.CredentialStore.SavePluginCredential(previousApiKey, previousCredentialId, instanceId);

                    if (string.IsNullOrWhiteSpace(previousBridgeSecret))
                        revit_mcp_plugin.Configuration.CredentialStore.ClearBridgeSecret(instanceId);
                    else
                        revit_mcp_plugin.Configuration.CredentialStore.SaveBridgeSecret(previousBridgeSecret, instanceId);

                    // Uses CancellationToken.None because the request token may already be
                    // cancelled at this point.
                    if (wasConnected && !string.IsNullOrWhiteSpace(previousApiKey))
                    {
                        try
                        {
                            await DatumConnectionService.Instance.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception restoreException)
                        {
                            _logger.Warning("Could not restore the prior Datum connection: " + restoreException.Message);
                        }
                    }

                    return ErrorResponse("The Revit plugin could not connect to Datum");
                }
            }
            finally
            {
                // Runs on every path once the gate is taken, including early returns such as a
                // rejected secret.
                _provisionGate.Release();
            }
        }

        /// <summary>
        /// Shared shape for every failure reply: ok is false and error carries a message.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ErrorResponse(string error)
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = false,
                ["error"] = error
            };
        }

        /// <summary>
        /// Checks that the caller names this instance and that its secret decodes and matches the
        /// stored one. It then returns a proof computed from the secret, a fixed label and the
        /// client's nonce, letting the client confirm it reached the holder of the same secret.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject AuthenticateDesktop(Newtonsoft.Json.Linq.JObject request)
        {
            var secret = request?["bridgeSecret"]?.ToString();
            var clientNonce = request?["clientNonce"]?.ToString();
            var instanceId = request?["revitInstanceId"]?.ToString();
            // The identity check comes first, so a client holding a descriptor from an earlier
            // Start is turned away before any secret handling.
            if (!string.Equals(instanceId, InstanceId, StringComparison.Ordinal))
                return ErrorResponse("The Revit instance identity does not match");

            if (!BridgeSecurity.TryDecodeSecret(secret, out var secretBytes)
                || string.IsNullOrWhiteSpace(clientNonce))
            {
                return ErrorResponse("The desktop bridge handshake is invalid");
            }
            var expectedSecret = revit_mcp_plugin.Configuration.CredentialStore.LoadBridgeSecret(InstanceId);
            if (!BridgeSecurity.FixedTimeEquals(secret, expectedSecret))
                return ErrorResponse("The desktop bridge secret was rejected");

            // Uses a label distinct from the one DispatchLocalCommandAsync uses for command
            // proofs.
            var proof = BridgeSecurity.ComputeProof(
                secretBytes,
                "renvedex-plugin-proof-v2",
                clientNonce);
            return new Newtonsoft.Json.Linq.JObject
            {
                ["ok"] = true,
                ["protocolVersion"] = 2,
                ["instanceId"] = InstanceId,
                ["serverProof"] = proof
            };
        }

        /// <summary>
        /// Bounds the identity fields and requires them to name this instance, then requires a
        /// matching secret. clientProof must equal the proof over the secret, a label containing
        /// commandId, and the nonce, which ties each proof to one command ID. The command is then
        /// forwarded to the relay service.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JObject> DispatchLocalCommandAsync(
            Newtonsoft.Json.Linq.JObject request,
            CancellationToken cancellationToken)
        {
            var commandId = request?["commandId"]?.ToString();
            var command = request?["tool"]?.ToString();
            var secret = request?["bridgeSecret"]?.ToString();
            var nonce = request?["clientNonce"]?.ToString();
            var proof = request?["clientProof"]?.ToString();
            var instanceId = request?["revitInstanceId"]?.ToString();

            if (string.IsNullOrWhiteSpace(commandId) || commandId.Length > 128
                || string.IsNullOrWhiteSpace(command) || command.Length > 128
                || !string.Equals(instanceId, InstanceId, StringComparison.Ordinal))
            {
                return ErrorResponse("The local command identity is invalid");
            }

            if (!BridgeSecurity.TryDecodeSecret(secret, out var secretBytes)
                || string.IsNullOrWhiteSpace(nonce))
            {
                return ErrorResponse("The local command authentication is invalid");
            }
            var expectedSecret = revit_mcp_plugin.Configuration.CredentialStore.LoadBridgeSecret(InstanceId);
            if (!BridgeSecurity.FixedTimeEquals(secret, expectedSecret))
                return ErrorResponse("The local bridge secret was rejected");

            var expectedProof = BridgeSecurity.ComputeProof(
                secretBytes,
                "renvedex-plugin-command-v2:" + commandId,
                nonce);
            if (!BridgeSecurity.FixedTimeEquals(proof, expectedProof))
                return ErrorResponse("The local command proof was rejected");

            // Anything other than a JSON object, including a missing field, becomes an empty
            // argument object.
            var parameters = request?["args"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
            var response = await RelayService.Instance
                .ExecuteCommandFromLocalBridgeAsync(command, parameters, commandId)
                .ConfigureAwait(false);
            // The relay's reply is tagged with its origin before it is written back to the pipe
            // client.
            response["source"] = "desktop-local-bridge";
            return response;
        }

        /// <summary>
        /// A format-only check delegated to BridgeSecurity's decoder.
        /// </summary>
        private static bool IsValidBridgeSecret(string value)
        {
            return BridgeSecurity.TryDecodeSecret(value, out _);
        }

        /// <summary>
        /// Writes a .tmp file and then moves it into place, so readers see a whole old or new file
        /// rather than a partial write. Between the delete and the move, the file briefly does not
        /// exist. The encoding writes UTF-8 without a byte-order mark.
        /// </summary>
        private void WriteDescriptor()
        {
            if (string.IsNullOrWhiteSpace(_descriptorPath)) return;
            var tempPath = _descriptorPath + ".tmp";
            System.IO.File.WriteAllText(tempPath, _descriptor.ToString(Newtonsoft.Json.Formatting.None), new UTF8Encoding(false));
            if (System.IO.File.Exists(_descriptorPath)) System.IO.File.Delete(_descriptorPath);
            System.IO.File.Move(tempPath, _descriptorPath);
        }

        /// <summary>
        /// A frame is a 4-byte big-endian length followed by that many bytes of UTF-8 JSON; for
        /// example, header 00 00 01 2C means 300 bytes.
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JObject> ReadFrameAsync(System.IO.Stream stream, CancellationToken cancellationToken)
        {
            var header = await ReadExactAsync(stream, 4, cancellationToken).ConfigureAwait(false);
            var payloadLength = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            // Zero, negative (high bit set) and oversized lengths are rejected before the payload
            // buffer is allocated.
            if (payloadLength <= 0 || payloadLength > MaxFrameBytes)
                throw new System.IO.InvalidDataException("Invalid local bridge frame");
            var payloadBytes = await ReadExactAsync(stream, payloadLength, cancellationToken).ConfigureAwait(false);
            // Throws if the payload is not a JSON object; ServeAsync logs the failure.
            return Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(payloadBytes));
        }

        /// <summary>
        /// The inverse of ReadFrameAsync: compact JSON encoded as UTF-8, with the length prefix
        /// written most significant byte first.
        /// </summary>
        private static async Task WriteFrameAsync(System.IO.Stream stream, Newtonsoft.Json.Linq.JObject value, CancellationToken cancellationToken)
        {
            var payloadBytes = System.Text.Encoding.UTF8.GetBytes(value.ToString(Newtonsoft.Json.Formatting.None));
            if (payloadBytes.Length > MaxFrameBytes)
                throw new System.IO.InvalidDataException("Local bridge response is too large");
            var header = new[]
            {
                (byte)(payloadBytes.Length >> 24),
                (byte)(payloadBytes.Length >> 16),
                (byte)(payloadBytes.Length >> 8),
                (byte)payloadBytes.Length
            };
            // Header, payload, then flush, so the client can read the whole reply before the pipe
            // is disposed.
            await stream.WriteAsync(header, 0, header.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payloadBytes, 0, payloadBytes.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loops because a read may return fewer bytes than requested. A zero-byte read means the
        /// client closed early and is raised as EndOfStreamException, an IOException that
        /// ServeAsync ignores.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(System.IO.Stream stream, int length, CancellationToken cancellationToken)
        {
            var buffer = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                var read = await stream.ReadAsync(buffer, offset, length - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0) throw new System.IO.EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }

    /// <summary>
    /// A Revit external command whose Execute starts the shared services; the static state means
    /// every invocation reuses the same services.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MCPServiceConnection : IExternalCommand
    {
        /// <summary>
        /// Set once all start-up steps succeed and never reset in this class.
        /// </summary>
        private static bool _servicesStarted;
        private static readonly object StartupLock = new();

        /// <summary>
        /// Initializes Revit command execution and the discovery pipe, then
        /// connects to Datum in the background.
        /// </summary>
        public static void StartServices(UIApplication application)
        {
            // Rejects null before taking the lock, so no service is partly initialized.
            if (application == null) throw new ArgumentNullException(nameof(application));

            lock (StartupLock)
            {
                // Order matters: the relay service is given the socket service's command registry
                // and executor, so the socket service must be initialized first.
                var socketService = SocketService.Instance;
                if (!socketService.IsInitialized) socketService.Initialize(application);

                var relayService = RelayService.Instance;
                if (!relayService.IsInitialized)
                {
                    relayService.Initialize(application, socketService.CommandRegistry, socketService.CommandExecutor);
                }

                // Has no effect when the bridge is already running.
                LocalBridgeService.Instance.Start(application.Application.VersionNumber);
                _servicesStarted = true;
            }

            // Runs outside the lock. If a connection attempt is already in progress, no second one
            // starts; otherwise the connect runs in the background so this method returns without
            // waiting, and its errors are discarded.
            if (DatumConnectionService.Instance.IsConnecting) return;
            _ = Task.Run(async () =>
            {
                try { await DatumConnectionService.Instance.ConnectAsync(default); }
                catch (Exception) { }
            });
        }

        public static bool ServicesStarted => _servicesStarted;

        /// <summary>
        /// Revit entry point; any start-up exception becomes Result.Failed, with its text returned
        /// through message.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                StartServices(commandData.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
