/*
 * Runs one plugin session with the remote service. ConnectAsync posts the API key and device
 * identity, keeps the returned session token and connection id, and always starts an HTTPS polling
 * loop. When the response also carries relay details, it starts a realtime relay registration in
 * the background. The polling loop pulls at most one job at a time, runs it through RelayService,
 * writes the result to a per-instance file and posts it back, deleting the file only after
 * delivery. A 401 or 403 marks the session expired and schedules one disconnect-then-connect
 * cycle, while _connectionGate keeps connect, disconnect and realtime startup from overlapping.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Core
{
    public class DatumConnectionService
    {
        /// <summary>
        /// One client is shared by every call here. The 20-second timeout applies per request and
        /// surfaces as TaskCanceledException, which SubmitResultWithRetryAsync counts as a failed
        /// attempt.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Created on first access to Instance. The constructor subscribes to RelayService status
        /// events, and nothing here unsubscribes.
        /// </summary>
        private static DatumConnectionService _instance;

        private readonly ILogger _logger = new Logger();
        /// <summary>
        /// Bearer token for pull and result calls, set by ConnectAsync and cleared by
        /// DisconnectAsync and MarkSessionExpired.
        /// </summary>
        private string _sessionToken;
        private string _connectionId;
        private CancellationTokenSource _pollingCancellation;
        private Task _pollingTask;
        private bool _isPollingActive;
        private string _statusMessage = "Disconnected";
        /// <summary>
        /// Single-slot gate held by ConnectAsync, DisconnectAsync and the background realtime task,
        /// so none of them run at the same time.
        /// </summary>
        private readonly SemaphoreSlim _connectionGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True only while the body of ConnectAsync runs; the finally block resets it even when
        /// connecting throws.
        /// </summary>
        private bool _isConnecting;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked, so only one reauthentication task runs
        /// even when several expired responses arrive together.
        /// </summary>
        private int _reauthenticationScheduled;
        /// <summary>
        /// Incremented by every realtime start and every disconnect. A queued realtime task
        /// compares the value it captured with the current one and gives up if a newer start or a
        /// disconnect came after it.
        /// </summary>
        private int _realtimeGeneration;
        private Task _realtimeTask;

        public static DatumConnectionService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DatumConnectionService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Either transport counts: a registered relay or a polling loop that is still flagged
        /// active.
        /// </summary>
        public bool IsConnected => IsRealtimeConnected || _isPollingActive;
        public bool IsRealtimeConnected => RelayService.Instance.IsRegistered;
        public bool IsFallbackConnected => _isPollingActive;
        public bool IsConnecting => _isConnecting || RelayService.Instance.IsConnecting;
        public string ConnectionId => _connectionId;
        public string StatusMessage => _statusMessage;

        public event Action<string, bool> OnStatusChanged;

        private DatumConnectionService()
        {
            RelayService.Instance.OnStatusChanged += HandleRelayStatusChanged;
        }

        /// <summary>
        /// Needs RelayService to be initialized and a stored key for this bridge instance;
        /// otherwise it throws after publishing a failure status.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            await _connectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // Returns without changes while either transport is up, so a new session requires
                // DisconnectAsync first, as MarkSessionExpired does.
                if (IsConnected)
                {
                    _logger.Info("Datum connection is already active.");
                    return;
                }

                _isConnecting = true;
                var settings = RelaySettings.Instance;
                var apiKey = CredentialStore.LoadPluginApiKey(LocalBridgeService.Instance.InstanceId);
                var datumApiBaseUrl = settings.GetDatumApiBaseUrl();
                PublishStatus("Connecting to Datum", false);

                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    throw new InvalidOperationException("Datum plugin API key is required. Generate a plugin key in Datum and paste it in Settings.");
                }

                if (!RelayService.Instance.IsInitialized)
                {
                    throw new InvalidOperationException("RelayService is not initialized. Open Settings once or use the Revit MCP Switch again.");
                }

                var endpoint = new Uri(new Uri(datumApiBaseUrl.TrimEnd('/') + "/"), "api/revit/plugin/connect");
                var requestBody = new JObject
                {
                    ["deviceId"] = BuildProcessDeviceId(settings.DeviceId),
                    ["deviceName"] = settings.DeviceName,
                    ["pluginVersion"] = settings.PluginVersion,
                    ["transport"] = "wss+https-polling",
                    ["metadata"] = new JObject
                    {
                        ["machineName"] = Environment.MachineName,
                        ["userName"] = Environment.UserName,
                    }
                };

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json")
                };
                // Trimmed so whitespace around a pasted key does not end up in the header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());

                _logger.Info($"Connecting to Datum: {endpoint}");

                var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The body is read before the status check so a failure message can include the
                // server's text.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Datum connection failed ({(int)response.StatusCode}): {responseBody}");
                }

                var json = JObject.Parse(responseBody);
                // Missing fields become null. Only connectionId is checked here; a missing
                // sessionToken makes StartPollingFallback throw instead.
                _sessionToken = json["sessionToken"]?.ToString();
                _connectionId = json["connectionId"]?.ToString();
                var relayUrl = json["relayUrl"]?.ToString();
                var relaySession = json["relaySession"]?.ToString();

                if (string.IsNullOrWhiteSpace(_connectionId))
                {
                    throw new InvalidOperationException("Datum did not return a connectionId.");
                }

                settings.LastConnectionId = _connectionId;
                // The recorded transport depends only on whether a relay session came back.
                settings.LastTransport = string.IsNullOrWhiteSpace(relaySession) ? "https-polling" : "wss+https-polling";
                settings.Save();

                // Polling starts before realtime, so commands flow even if relay registration
                // never completes.
                StartPollingFallback(datumApiBaseUrl, _sessionToken);
                if (string.IsNullOrWhiteSpace(relayUrl) || string.IsNullOrWhiteSpace(relaySession))
                {
                    PublishStatus("Connected via HTTPS backup", true);
                    return;
                }

                // The realtime task waits for the gate this method still holds, so it proceeds
                // only after the finally block below releases it.
                StartRealtimeConnection(relayUrl, relaySession, _connectionId);
                PublishStatus("Connected via HTTPS backup; realtime registering", true);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is published as a status and then rethrown
                // to the caller.
                PublishStatus("Connection failed: " + ex.Message, false);
                throw;
            }
            finally
            {
                _isConnecting = false;
                _connectionGate.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            await _connectionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Bumping the generation makes any realtime task that has not yet connected return
                // without connecting.
                Interlocked.Increment(ref _realtimeGeneration);
                StopPollingFallback();
                _sessionToken = null;
                _connectionId = null;
                // Runs under the gate, so it cannot interleave with a realtime registration in
                // progress.
                await RelayService.Instance.DisconnectAsync().ConfigureAwait(false);
                PublishStatus("Disconnected", false);
            }
            finally
            {
                _connectionGate.Release();
            }
        }

        /// <summary>
        /// Joins a machine-stable id with the per-process instance id, so two Revit processes on
        /// one machine register as separate devices. For example, "PC1" and instance "42" give
        /// "PC1-revit-42"; results longer than 128 characters are cut to the first 128.
        /// </summary>
        private static string BuildProcessDeviceId(string stableDeviceId)
        {
            var instanceId = LocalBridgeService.Instance.InstanceId;
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                instanceId = Environment.ProcessId.ToString();
            }

            var stablePart = string.IsNullOrWhiteSpace(stableDeviceId) ? Environment.MachineName : stableDeviceId.Trim();
            var combined = stablePart + "-revit-" + instanceId;
            return combined.Length <= 128 ? combined : combined.Substring(0, 128);
        }

        private void StartRealtimeConnection(string relayUrl, string relaySession, string connectionId)
        {
            // The generation is captured here, before the task is queued, so later starts or
            // disconnects can outdate it.
            var generation = Interlocked.Increment(ref _realtimeGeneration);
            _realtimeTask = Task.Run(async () =>
            {
                await _connectionGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Returns without connecting if the generation moved on while this task waited
                    // for the gate.
                    if (generation != Volatile.Read(ref _realtimeGeneration))
                    {
                        return;
                    }
                    // Drops any earlier relay connection before registering with the new relay
                    // session.
                    await RelayService.Instance.DisconnectAsync().ConfigureAwait(false);
                    if (generation != Volatile.Read(ref _realtimeGeneration))
                    {
                        return;
                    }
                    await RelayService.Instance.ConnectWithRelaySessionAsync(
                        relayUrl,
                        relaySession,
                        connectionId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are only logged. Polling keeps running, so IsConnected stays true.
                    _logger.Warning("Realtime relay connection failed; HTTPS backup remains active: " + ex.Message);
                }
                finally
                {
                    _connectionGate.Release();
                }
            });
        }

        private void StartPollingFallback(string datumApiBaseUrl, string sessionToken)
        {
            if (string.IsNullOrWhiteSpace(datumApiBaseUrl) || string.IsNullOrWhiteSpace(sessionToken))
            {
                throw new InvalidOperationException("HTTPS fallback requires a Datum plugin session.");
            }

            // Any earlier loop is cancelled first, so at most one loop holds a live token.
            StopPollingFallback();
            _pollingCancellation = new CancellationTokenSource();
            _isPollingActive = true;
            // The loop receives the token of the source created just above. Its finally block
            // compares that token with the current source to learn whether it is still the active
            // loop.
            var pollingToken = _pollingCancellation.Token;
            _pollingTask = Task.Run(() => PollCommandsAsync(datumApiBaseUrl, sessionToken, pollingToken));
            _logger.Info("Started Datum HTTPS polling backup.");
            PublishStatus("Connected - HTTPS backup active; registering realtime", true);
        }

        private void StopPollingFallback()
        {
            try
            {
                // Errors from Cancel are swallowed so the fields below are always reset.
                _pollingCancellation?.Cancel();
            }
            catch
            {
            }
            _pollingCancellation?.Dispose();
            _pollingCancellation = null;
            // The task is not awaited; the loop ends by itself once it observes cancellation.
            _pollingTask = null;
            _isPollingActive = false;
        }

        /// <summary>
        /// Merges relay status into the combined status. A registered relay wins. While polling,
        /// relay failures are shown as realtime issues but the connected flag stays true; for
        /// example, relay "Disconnected" becomes "Connected via HTTPS backup; realtime issue:
        /// Disconnected". Without polling, the relay status passes through unchanged.
        /// </summary>
        private void HandleRelayStatusChanged(string status, bool isRealtimeConnected)
        {
            if (RelayService.Instance.IsRegistered)
            {
                PublishStatus("Connected - realtime WebSocket ready", true);
                return;
            }

            if (_isPollingActive)
            {
                if (status.StartsWith("Connection failed", StringComparison.OrdinalIgnoreCase)
                    || status.StartsWith("Registration failed", StringComparison.OrdinalIgnoreCase)
                    || status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
                    || status.Equals("Disconnected", StringComparison.OrdinalIgnoreCase))
                {
                    PublishStatus("Connected via HTTPS backup; realtime issue: " + status, true);
                }
                else
                {
                    PublishStatus("Connected - HTTPS backup active; registering realtime", true);
                }
                return;
            }

            PublishStatus(status, isRealtimeConnected);
        }

        /// <summary>
        /// Called from background tasks as well as callers, so OnStatusChanged handlers run on
        /// whichever thread raised the change.
        /// </summary>
        private void PublishStatus(string status, bool isConnected)
        {
            _statusMessage = status;
            OnStatusChanged?.Invoke(status, isConnected);
        }

        private async Task PollCommandsAsync(string datumApiBaseUrl, string sessionToken, CancellationToken cancellationToken)
        {
            var baseUri = new Uri(datumApiBaseUrl.TrimEnd('/') + "/");
            var pullUri = new Uri(baseUri, "api/revit/plugin/commands/pull");
            var resultUri = new Uri(baseUri, "api/revit/plugin/commands/result");

            try
            {
            // A result left on disk by an earlier loop is sent before any new work is pulled. If
            // that delivery fails, the loop ends without pulling.
            var pendingResult = LoadPendingResult();
            if (pendingResult != null)
            {
                var pendingDelivered = await SubmitResultWithRetryAsync(
                    resultUri,
                    sessionToken,
                    pendingResult,
                    cancellationToken).ConfigureAwait(false);
                if (!pendingDelivered)
                {
                    PublishStatus("Command result delivery is pending; reconnecting is required", false);
                    return;
                }
                ClearPendingResult();
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var pullRequest = new HttpRequestMessage(HttpMethod.Get, pullUri);
                    pullRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    var pullResponse = await HttpClient.SendAsync(pullRequest, cancellationToken);
                    var pullBody = await pullResponse.Content.ReadAsStringAsync();

                    if (!pullResponse.IsSuccessStatusCode)
                    {
                        _logger.Warning($"Datum command pull failed ({(int)pullResponse.StatusCode}): {pullBody}");
                        // A 401 or 403 ends the loop and hands over to MarkSessionExpired. Other
                        // failures wait 5 seconds and pull again.
                        if (pullResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized
                            || pullResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            MarkSessionExpired();
                            return;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                        continue;
                    }

                    var json = JObject.Parse(pullBody);
                    // A missing or non-array "jobs" field counts as no work.
                    var jobs = json["jobs"] as JArray ?? new JArray();
                    // More than one job throws; the catch below logs it, waits 5 seconds and pulls
                    // again, so commands only ever run one per pull.
                    if (jobs.Count > 1)
                    {
                        throw new InvalidOperationException("Datum returned more than one claimed command; refusing unsafe batch execution.");
                    }

                    foreach (var jobToken in jobs)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Non-object entries and entries without an id or command name are
                        // skipped, and no result is sent for them.
                        if (!(jobToken is JObject job))
                        {
                            continue;
                        }

                        var jobId = job["id"]?.ToString();
                        var commandName = job["commandName"]?.ToString();
                        var payload = job["payload"] as JObject ?? new JObject();

                        if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(commandName))
                        {
                            continue;
                        }

                        var commandResponse = await RelayService.Instance.ExecuteCommandForDatumAsync(commandName, payload, jobId);
                        // Fields may be wrapped in "payload" or sit at the top level. A missing
                        // "success" counts as false. "error" may be a string or an object with
                        // "message"; for example, {"error":{"message":"x"}} yields "x".
                        var responsePayload = commandResponse["payload"] as JObject ?? commandResponse;
                        var success = responsePayload["success"]?.Value<bool>() ?? false;
                        var errorToken = responsePayload["error"];
                        var errorMessage = errorToken?.Type == JTokenType.String
                            ? errorToken.ToString()
                            : errorToken?["message"]?.ToString();

                        var resultRequestBody = new JObject
                        {
                            ["jobId"] = jobId,
                            ["success"] = success,
                            ["result"] = responsePayload["result"],
                            ["error"] = errorMessage,
                        };

                        // Written to disk before upload so that, if the process ends mid-upload,
                        // the next loop start re-sends it through LoadPendingResult.
                        var resultPersisted = TrySavePendingResult(resultRequestBody);
                        var delivered = await SubmitResultWithRetryAsync(
                            resultUri,
                            sessionToken,
                            resultRequestBody,
                            cancellationToken).ConfigureAwait(false);
                        // On failed delivery, polling is flagged inactive and the loop stops. The
                        // file stays if it was written, and a 401 or 403 will already have
                        // scheduled reauthentication.
                        if (!delivered)
                        {
                            PublishStatus(
                                resultPersisted
                                    ? "Command result delivery is pending; reconnecting is required"
                                    : "Command result delivery failed; recovery is required",
                                false);
                            _isPollingActive = false;
                            return;
                        }
                        // Deleted only after the server accepted the result.
                        ClearPendingResult();
                    }

                    // Waits 1 second after handling a job and 2 seconds when idle.
                    await Task.Delay(TimeSpan.FromSeconds(jobs.Count > 0 ? 1 : 2), cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warning("Datum HTTPS polling error: " + ex.Message);
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
            }
            finally
            {
                // Only the loop whose token belongs to the current source clears the flag, so an
                // old loop finishing after a restart cannot mark the new loop inactive.
                if (_pollingCancellation != null && _pollingCancellation.Token == cancellationToken)
                {
                    _isPollingActive = false;
                }
            }
        }

        /// <summary>
        /// Makes up to three posts and returns true on any success status. A 401 or 403 stops at
        /// once after scheduling reauthentication. Other statuses, transport errors and timeouts
        /// each use up one attempt, while cancellation of the caller's token propagates as an
        /// exception.
        /// </summary>
        private async Task<bool> SubmitResultWithRetryAsync(
            Uri resultUri,
            string sessionToken,
            JObject resultRequestBody,
            CancellationToken cancellationToken)
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var resultRequest = new HttpRequestMessage(HttpMethod.Post, resultUri)
                    {
                        Content = new StringContent(resultRequestBody.ToString(Formatting.None), Encoding.UTF8, "application/json")
                    };
                    resultRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);

                    var resultResponse = await HttpClient.SendAsync(resultRequest, cancellationToken).ConfigureAwait(false);
                    var resultBody = await resultResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (resultResponse.IsSuccessStatusCode)
                    {
                        return true;
                    }

                    _logger.Warning($"Datum command result upload failed ({(int)resultResponse.StatusCode}), attempt {attempt}/3: {resultBody}");
                    if (resultResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || resultResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        MarkSessionExpired();
                        return false;
                    }
                }
                catch (HttpRequestException ex)
                {
                    _logger.Warning($"Datum command result transport failed, attempt {attempt}/3: {ex.Message}");
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.Warning($"Datum command result transport timed out, attempt {attempt}/3.");
                }

                if (attempt < 3)
                {
                    // The delay grows with each attempt: 2 seconds after the first, 4 after the
                    // second, and none after the third.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken).ConfigureAwait(false);
                }
            }

            return false;
        }

        /// <summary>
        /// Writes to a ".tmp" file, then moves it into place, so a crash mid-write never leaves a
        /// partial file at the main path. Returns false on any error, and the caller still uploads.
        /// </summary>
        private bool TrySavePendingResult(JObject result)
        {
            try
            {
                var path = GetPendingResultPath();
                var directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var temporaryPath = path + ".tmp";
                File.WriteAllText(temporaryPath, result.ToString(Formatting.None), Encoding.UTF8);
                // File.Move without overwrite fails if the target exists, so the old file is
                // deleted first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temporaryPath, path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning("Could not persist a pending command result: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null when no file exists. Unreadable JSON throws to the caller, which is outside
        /// the loop's inner catch.
        /// </summary>
        private JObject LoadPendingResult()
        {
            var path = GetPendingResultPath();
            if (!File.Exists(path))
            {
                return null;
            }

            return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Delete errors are ignored. A leftover file is re-sent the next time a polling loop
        /// starts.
        /// </summary>
        private void ClearPendingResult()
        {
            try
            {
                var path = GetPendingResultPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same instance-id rule as BuildProcessDeviceId, falling back to the process id,
        /// so each Revit process keeps its own pending result under LocalApplicationData.
        /// </summary>
        private static string GetPendingResultPath()
        {
            var instanceId = LocalBridgeService.Instance.InstanceId;
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                instanceId = Environment.ProcessId.ToString();
            }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "revit-mcp-plugin",
                "pending-command-result-" + instanceId + ".json");
        }

        private void MarkSessionExpired()
        {
            // Session state is cleared at once so polling no longer counts toward IsConnected.
            _isPollingActive = false;
            _sessionToken = null;
            _connectionId = null;
            PublishStatus("Datum session expired; reconnecting", false);

            // Only the first caller schedules reconnection; later callers return after the status
            // update.
            if (Interlocked.Exchange(ref _reauthenticationScheduled, 1) != 0)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // Disconnect comes first because ConnectAsync returns early while IsConnected
                    // is true, for example while the relay is still registered.
                    await DisconnectAsync().ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    await ConnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Datum session reauthentication failed: " + ex.Message);
                    PublishStatus("Datum session expired; reconnect required", false);
                }
                finally
                {
                    // Reset in finally so a later expiry can schedule reconnection again.
                    Interlocked.Exchange(ref _reauthenticationScheduled, 0);
                }
            });
        }
    }
}
