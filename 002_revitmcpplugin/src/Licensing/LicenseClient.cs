/*
 * Keeps a per-user license lease on this machine. It loads and checks a state file encrypted for
 * the current Windows user, signs in through an authorization-code flow with PKCE on a loopback
 * listener, and trades the code or a stored refresh token for a signed lease from the license
 * server. Exchange is the one method that posts to the server and rewrites the state JObject,
 * which holds the device id, subject, refresh token, lease and last-seen time. The gate lock
 * guards that state, and the operation semaphore lets only one sign-in, refresh or sign-out run at
 * a time. Current checks the saved lease offline, so access checks need no network call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Licensing;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace revit_mcp_plugin.Licensing {
    internal sealed class LicenseClient : IDisposable {
        /// <summary>
        /// This is the redirect URI sent to the authorize endpoint and also the listener prefix, so
        /// both must stay identical, including the trailing slash; SignInAsync compares the request
        /// path against its path.
        /// </summary>
        internal const string Callback = "http://127.0.0.1:43821/callback/";
        private readonly string file;
        private readonly HttpClient http;
        /// <summary>
        /// Held for the whole of each sign-in, refresh or sign-out, so their server calls and state
        /// rewrites do not interleave; unlike gate, it can be awaited.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A short synchronous lock around reads and writes of state and nextRefresh; it is never
        /// held across an await.
        /// </summary>
        private readonly object gate = new object();
        private JObject state;
        /// <summary>
        /// The earliest UTC time at which RefreshWhenDue tries again; the default MinValue lets the
        /// first call through.
        /// </summary>
        private DateTime nextRefresh;
        internal PublisherSettings Settings { get; }
        internal string Message { get; private set; } = "Sign in to Autodesk to check your BelviLin license.";

        internal LicenseClient(PublisherSettings settings, string folder, HttpMessageHandler handler = null) {
            Settings = settings;
            file = Path.Combine(folder, "account.bin");
            var innerHandler = handler;
            // The default handler turns off redirects and cookies; a handler passed in by the
            // caller is used as given.
            if (handler == null) innerHandler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            // A response larger than 32 KB makes the read fail rather than being buffered.
            http = new HttpClient(innerHandler) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 32 * 1024 };
            // A fresh device id, used when no saved file exists or the file fails to load; a
            // successful load replaces it.
            state = new JObject { ["deviceId"] = Guid.NewGuid().ToString("D") };
            if (File.Exists(file)) {
                try {
                    var info = new FileInfo(file);
                    // Files over 64 KB are rejected before decryption.
                    if (info.Length > 64 * 1024) throw new InvalidDataException();
                    // Only the same Windows user can decrypt the file, so one copied from another
                    // account throws CryptographicException and counts as unreadable.
                    var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                    var saved = LicenseLease.Parse(Encoding.UTF8.GetString(bytes));
                    Guid savedDevice;
                    // Each field must have the expected JSON type when present, and refresh tokens
                    // longer than 8192 characters or a negative lastSeen are rejected, so later
                    // Value<T> calls read well-formed data.
                    if (saved["deviceId"] == null || saved["deviceId"].Type != JTokenType.String
                        || !Guid.TryParseExact(saved.Value<string>("deviceId"), "D", out savedDevice)
                        || (saved["subject"] != null && saved["subject"].Type != JTokenType.String)
                        || (saved["refreshToken"] != null && (saved["refreshToken"].Type != JTokenType.String || saved.Value<string>("refreshToken").Length > 8192))
                        || (saved["lastSeen"] != null && (saved["lastSeen"].Type != JTokenType.Integer || saved.Value<long>("lastSeen") < 0))
                        || (saved["lease"] != null && saved["lease"].Type != JTokenType.Object)) throw new InvalidDataException();
                    state = saved;
                } catch (Exception ex) when (ex is IOException || ex is InvalidDataException
                    || ex is CryptographicException || ex is JsonException || ex is OverflowException) {
                    // On a bad file the fresh state is kept, so the user starts signed out with a
                    // new device id.
                    Message = "The saved account could not be read. Sign in again.";
                }
            }
            Guid id;
            if (!Guid.TryParseExact(state.Value<string>("deviceId"), "D", out id))
                state = new JObject { ["deviceId"] = Guid.NewGuid().ToString("D") };
            // A configuration error takes priority in the startup message; otherwise the message
            // reports a saved lease that still verifies.
            if (!settings.Ready) Message = settings.Error;
            else { var lease = Current(state.Value<string>("subject")); if (lease != null) Message = Licensed(lease); }
        }

        /// <summary>
        /// Returns the lease only when the stored subject matches the caller's, a lease is stored
        /// and the clock has not gone back.
        /// </summary>
        internal LicenseLease Current(string subject) {
            lock (gate) {
                if (!Settings.Ready || state.Value<string>("subject") != subject || state["lease"] == null) return null;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var seen = state.Value<long?>("lastSeen");
                // Example: with lastSeen 1000 and now 690, 690 < 700, so the result is null. When
                // lastSeen is absent this check is skipped.
                if (now < seen - 300 && seen.HasValue) return null;
                // An InvalidDataException from Verify becomes null, so callers see no access
                // rather than an error.
                try { return LicenseLease.Verify(state["lease"].ToString(), Settings.Key, Settings.ServerUrl, subject, state.Value<string>("deviceId"), now); }
                catch (InvalidDataException) { return null; }
            }
        }
        internal bool HasAccess(string subject) => Current(subject) != null;
        internal string Brand(string subject) => "BelviLin";
        /// <summary>
        /// Throws with sign-in guidance plus the latest Message when the subject has no valid
        /// lease.
        /// </summary>
        internal void Require(string subject) {
            if (!HasAccess(subject)) throw new UnauthorizedAccessException(Settings.Ready ? "Open Account & License and sign in with the same Autodesk account used in Revit. " + Message : Settings.Error);
        }
        internal void RefreshWhenDue(string subject) {
            lock (gate) {
                if (!Settings.Ready || string.IsNullOrEmpty(subject) || state.Value<string>("subject") != subject
                    || state["refreshToken"] == null || DateTime.UtcNow < nextRefresh) return;
                // This is set before the refresh starts, so a failed refresh is not retried for 24
                // hours.
                nextRefresh = DateTime.UtcNow.AddHours(24);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var last = state.Value<long?>("lastSeen");
                // lastSeen only moves forward, so a clock set backward never lowers it.
                if (now >= last && last.HasValue) {
                    state["lastSeen"] = now;
                    Save();
                }
            }
            // Runs outside the gate lock and is not awaited; RefreshAsync takes the operation
            // semaphore itself.
            RefreshQuietly(subject);
        }
        /// <summary>
        /// Exceptions are swallowed here; RefreshAsync has already copied errors from its try block
        /// into Message.
        /// </summary>
        private async Task RefreshQuietly(string subject) { try { await RefreshAsync(subject, null, CancellationToken.None).ConfigureAwait(false); } catch (Exception) { } }

        internal async Task SignInAsync(string subject, CancellationToken cancel) {
            if (!Settings.Ready) throw new InvalidOperationException(Settings.Error);
            if (string.IsNullOrEmpty(subject)) throw new InvalidOperationException("Sign in to Autodesk in Revit first.");
            await operation.WaitAsync(cancel);
            try {
                // The verifier stays in memory. Only its SHA-256 challenge goes into the browser
                // URL, and the verifier is sent to the license server together with the code.
                string verifier = RuntimeCompat.NewToken();
                // A random state value that ties the callback to this sign-in attempt.
                string expectedState = RuntimeCompat.NewToken();
                using (var hash = SHA256.Create()) {
                    string challenge = LicenseLease.Encode(hash.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                    using (var listener = new HttpListener()) {
                        listener.Prefixes.Add(Callback);
                        // Start throws HttpListenerException if the port is taken, and the catch
                        // below turns that into the port message.
                        listener.Start();
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                            timeout.CancelAfter(TimeSpan.FromMinutes(5));
                            // Stopping the listener on cancel or after five minutes makes the
                            // pending GetContextAsync fail, which ends the loop.
                            using (timeout.Token.Register(() => listener.Stop())) {
                                string url = "https://developer.api.autodesk.com/authentication/v2/authorize?response_type=code"
                                    + "&client_id=" + Uri.EscapeDataString(Settings.ClientId) + "&redirect_uri=" + Uri.EscapeDataString(Callback)
                                    + "&scope=user-profile%3Aread&state=" + expectedState
                                    + "&code_challenge=" + challenge + "&code_challenge_method=S256";
                                // Opens the authorize URL in the default browser.
                                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                                Message = "Complete sign-in in your browser. You can cancel here.";
                                // Loops until a callback with the right state arrives; other
                                // requests get 400 and are ignored.
                                while (true) {
                                    var context = await listener.GetContextAsync();
                                    var request = context.Request;
                                    // The state must appear exactly once and match byte for byte
                                    // through FixedEquals, and the sender must be a loopback
                                    // address.
                                    bool valid = request.HttpMethod == "GET" && request.Url.AbsolutePath == "/callback/"
                                        && request.QueryString.GetValues("state")?.Length == 1
                                        && RuntimeCompat.FixedEquals(Encoding.ASCII.GetBytes(request.QueryString["state"] ?? ""), Encoding.ASCII.GetBytes(expectedState))
                                        && IPAddress.IsLoopback(request.RemoteEndPoint.Address);
                                    // The browser gets its reply before the code is exchanged, so
                                    // the page does not wait on the server.
                                    context.Response.StatusCode = valid ? 200 : 400;
                                    context.Response.ContentType = "text/plain; charset=utf-8";
                                    context.Response.Headers["Cache-Control"] = "no-store";
                                    byte[] reply = Encoding.UTF8.GetBytes(valid ? "Sign-in received. Return to Revit; you can close this page." : "Invalid sign-in callback.");
                                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                                    context.Response.Close();
                                    if (!valid) continue;
                                    // A callback that passes the check but carries an error
                                    // parameter ends sign-in as cancelled.
                                    if (!string.IsNullOrEmpty(request.QueryString["error"])) throw new OperationCanceledException("Autodesk sign-in was declined.");
                                    string code = request.QueryString["code"];
                                    if (request.QueryString.GetValues("code")?.Length != 1 || string.IsNullOrEmpty(code) || code.Length > 4096) throw new InvalidDataException("Invalid Autodesk sign-in callback.");
                                    // The linked token also covers the server call, so the
                                    // five-minute limit and the caller's cancellation both apply
                                    // to it.
                                    await Exchange(subject, new JObject { ["code"] = code, ["verifier"] = verifier }, timeout.Token);
                                    return;
                                }
                            }
                        }
                    }
                }
            } catch (Exception error) {
                // Every failure is put in Message before it is rethrown; listener errors,
                // including the stop on timeout or cancel, get the port text.
                Message = error is HttpListenerException ? "Sign-in was cancelled or callback port 43821 is unavailable. Try again." : error.Message;
                throw;
            } finally { operation.Release(); }
        }

        /// <summary>
        /// activationCode is optional; when given, it is trimmed and sent along with the stored
        /// refresh token.
        /// </summary>
        internal async Task RefreshAsync(string subject, string activationCode, CancellationToken cancel) {
            if (!Settings.Ready) throw new InvalidOperationException(Settings.Error);
            await operation.WaitAsync(cancel);
            try {
                JObject body;
                lock (gate) {
                    // Needs a stored refresh token for the same subject; otherwise it throws, and
                    // the catch copies the text into Message.
                    if (string.IsNullOrEmpty(subject) || state.Value<string>("subject") != subject || state["refreshToken"] == null) throw new InvalidOperationException("Sign in with the Autodesk account currently used in Revit first.");
                    body = new JObject { ["refreshToken"] = state.Value<string>("refreshToken") };
                }
                if (!string.IsNullOrWhiteSpace(activationCode)) body["activationCode"] = activationCode.Trim();
                await Exchange(subject, body, cancel);
            } catch (Exception error) {
                Message = error.Message;
                throw;
            } finally { operation.Release(); }
        }

        /// <summary>
        /// Maps the server's status onto the state. A 401 clears the credentials, a 409 or 403 may
        /// rotate the refresh token, other failures keep the state, and success stores the verified
        /// lease.
        /// </summary>
        private async Task Exchange(string subject, JObject body, CancellationToken cancel) {
            // The device id is added to every request body here, so callers do not supply it.
            lock (gate) { body["deviceId"] = state.Value<string>("deviceId"); }
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = await http.PostAsync(Settings.ServerUrl + "/v1/lease", content, cancel).ConfigureAwait(false)) {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Parsed before the status is checked, because the 409 and 403 branches read
                // subject, refreshToken and message from it.
                var value = LicenseLease.Parse(text);
                lock (gate) {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        state.Remove("lease"); state.Remove("refreshToken"); Save();
                        throw new UnauthorizedAccessException("Sign in to Autodesk again.");
                    }
                    // On a conflict with a matching subject, the rotated refresh token is stored
                    // but the lease is kept, and the server message is reported.
                    if (response.StatusCode == HttpStatusCode.Conflict && value.Value<string>("subject") == subject && value["refreshToken"]?.Type == JTokenType.String) {
                        state["refreshToken"] = value["refreshToken"]; Save();
                        throw new HttpRequestException(value.Value<string>("message") ?? "The code has not been used.");
                    }
                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        // Forbidden always removes the lease, and keeps a new refresh token only
                        // when the server echoes the same subject.
                        if (value.Value<string>("subject") == subject && value["refreshToken"]?.Type == JTokenType.String) {
                            state["subject"] = subject; state["refreshToken"] = value["refreshToken"];
                        }
                        state.Remove("lease"); Save();
                        throw new UnauthorizedAccessException(value.Value<string>("message") ?? "Your account does not have access.");
                    }
                    // Other failures leave the state as it is; the message says whether the stored
                    // lease still verifies.
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException("License service unavailable. " + (HasAccess(subject) ? "Your signed offline license is still valid." : "Connect to the internet and try again."));
                    // Verified before anything is written, so a lease that fails throws and is
                    // never saved.
                    var lease = LicenseLease.Verify(value["lease"]?.ToString(), Settings.Key, Settings.ServerUrl, subject, state.Value<string>("deviceId"), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    if (value["refreshToken"]?.Type != JTokenType.String || value.Value<string>("refreshToken").Length > 8192) throw new InvalidDataException("Invalid license response.");
                    // All four fields are written together and saved once.
                    state["subject"] = subject; state["refreshToken"] = value["refreshToken"]; state["lease"] = value["lease"]; state["lastSeen"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); Save();
                    nextRefresh = DateTime.UtcNow.AddHours(24);
                    Message = Licensed(lease);
                }
            }
        }
        /// <summary>
        /// Expires is read as Unix seconds and shown in local time with the short date-time
        /// pattern.
        /// </summary>
        private static string Licensed(LicenseLease lease) { return "Licensed as " + lease.Email + ". Offline access until " + DateTimeOffset.FromUnixTimeSeconds(lease.Expires).LocalDateTime.ToString("g") + "."; }
        /// <summary>
        /// Writes to a randomly named temporary file, then replaces or moves it onto the real file,
        /// so an interrupted write leaves the old file whole. The finally removes the temporary
        /// file if the swap failed.
        /// </summary>
        private void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(state.ToString(Formatting.None)), null, DataProtectionScope.CurrentUser);
            string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            try {
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        internal async Task SignOutAsync() {
            await operation.WaitAsync();
            // Keeps only the device id, so a later sign-in reuses it while the subject, token and
            // lease are dropped.
            try { lock (gate) { state = new JObject { ["deviceId"] = state["deviceId"] }; Save(); Message = "Signed out of BelviLin. Your Autodesk session in Revit is unchanged."; } }
            finally { operation.Release(); }
        }
        public void Dispose() { http.Dispose(); }
        /// <summary>
        /// A process-wide instance created when the type initializes, storing its state under the
        /// user's local application data folder.
        /// </summary>
        internal static LicenseClient Shared { get; } = new LicenseClient(PublisherSettings.Load(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitChat", "data", "licensing"));
    }
}
