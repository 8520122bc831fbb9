/*
 * Checks a fixed release channel for a newer stable version, then downloads and verifies its
 * installer. CheckAsync reads latest.json and validates its flags, tag and asset list. It returns
 * null when nothing newer exists, or a ReleaseInfo with the exact sizes each download must have.
 * DownloadAsync uses that ReleaseInfo to fetch the checksum list, then writes the installer to a
 * .partial file, hashes it and renames it. It records each verified path with its expected hash.
 * OpenVerifiedInstallerAsync opens only recorded paths, and only if the file still hashes to that
 * value. Every request goes through GetAsync, which refuses redirects, and CopyBoundedAsync, which
 * enforces size limits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Chat
{
    /// <summary>
    /// Produced only by CheckAsync. Tag builds the asset URIs, and the two sizes are the exact byte
    /// counts DownloadAsync requires.
    /// </summary>
    public sealed class ReleaseInfo
    {
        internal ReleaseInfo(Version version, string tag, long installerSize, long checksumSize)
        {
            Version = version;
            Tag = tag;
            InstallerSize = installerSize;
            ChecksumSize = checksumSize;
        }

        public Version Version { get; }
        internal string Tag { get; }
        internal long InstallerSize { get; }
        internal long ChecksumSize { get; }
    }

    public sealed class ReleaseUpdate : IDisposable
    {
        /// <summary>
        /// Sent in the User-Agent header; callers pass the installed version to CheckAsync
        /// separately.
        /// </summary>
        public const string CurrentVersion = "0.3.1";
        private const string Channel = "https://releases.example";
        private const string Installer = "BelviLin-Setup.exe";
        private const string Checksums = "SHA256SUMS.txt";
        /// <summary>
        /// 500 MiB, which is 524,288,000 bytes.
        /// </summary>
        private const long InstallerLimit = 500L * 1024 * 1024;
        private readonly System.Net.Http.HttpClient client;

        /// <summary>
        /// Redirects are not followed here, so GetAsync sees any 3xx response and rejects it.
        /// </summary>
        public ReleaseUpdate()
            : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
        }

        /// <summary>
        /// Maps the full path of each installer this instance downloaded and verified to its
        /// expected SHA-256. Paths differing only in letter case share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> verifiedInstallers =
            new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal ReleaseUpdate(HttpMessageHandler handler)
        {
            // No client-wide timeout; each public method sets its own limit through a linked
            // cancellation token.
            client = new System.Net.Http.HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BelviLin/" + CurrentVersion);
        }

        public async Task<ReleaseInfo> CheckAsync(Version current, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
            // Ten seconds covers the whole check, including reading the body.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using (var response = await GetAsync(new Uri(Channel + "/latest.json"), timeout.Token).ConfigureAwait(false))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new InvalidDataException("The BelviLin update service is not available. Try again later.");
                response.EnsureSuccessStatusCode();
                using (var body = new MemoryStream())
                {
                    // The body is capped at 1 MiB, and no exact size is expected.
                    await CopyBoundedAsync(response, body, 1024 * 1024, null, timeout.Token).ConfigureAwait(false);
                    var release = JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
                    var draft = release["draft"];
                    var prerelease = release["prerelease"];
                    // Both flags must be present and real JSON booleans; a missing flag or a
                    // string such as "false" is rejected.
                    if (draft == null || draft.Type != JTokenType.Boolean || prerelease == null || prerelease.Type != JTokenType.Boolean)
                        throw new InvalidDataException("Invalid release flags.");
                    // Drafts and prereleases are treated the same as having no update.
                    if ((bool)release["draft"] || (bool)release["prerelease"]) return null;
                    var tagValue = release["tag_name"];
                    var tag = tagValue != null && tagValue.Type == JTokenType.String ? (string)release["tag_name"] : null;
                    Version version;
                    // The tag must look like "v1.2.3" with no leading zeros, so "v1.02.0" and
                    // "1.2.3" fail. It is then parsed without its "v".
                    if (tag == null || tag.Length > 40 ||
                        !Regex.IsMatch(tag, @"\Av(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z") ||
                        !Version.TryParse(tag.Substring(1), out version))
                        throw new InvalidDataException("Invalid stable release version.");
                    // Returns null when the release is the same as the installed version or older.
                    if (version <= current) return null;
                    var assets = release["assets"] as JArray;
                    if (assets == null) throw new InvalidDataException("Missing release assets.");
                    return new ReleaseInfo(version, tag, Asset(Installer, InstallerLimit), Asset(Checksums, 65536));

                    long Asset(string name, long limit)
                    {
                        // Names must match exactly, case included, and exactly one asset may carry
                        // each name.
                        var matches = assets.OfType<JObject>().Where(item =>
                        {
                            var n = item["name"];
                            return n != null && n.Type == JTokenType.String && (string)item["name"] == name;
                        }).ToArray();
                        if (matches.Length != 1) throw new InvalidDataException("Missing or duplicate release asset: " + name);
                        var item = matches[0];
                        var browserUrl = item["browser_download_url"];
                        var itemSize = item["size"];
                        // The listed download URL must equal the one AssetUri builds, and the size
                        // must be a JSON integer.
                        if (browserUrl == null || browserUrl.Type != JTokenType.String ||
                            (string)item["browser_download_url"] != AssetUri(tag, name).AbsoluteUri ||
                            itemSize == null || itemSize.Type != JTokenType.Integer)
                            throw new InvalidDataException("Invalid release asset: " + name);
                        var size = (long)item["size"];
                        // Sizes must be between 1 and the limit: 524,288,000 for the installer and
                        // 65,536 for the checksum list.
                        if (size <= 0 || size > limit)
                            throw new InvalidDataException("Release asset is too large or empty.");
                        return size;
                    }
                }
            }
            }
        }

        public async Task<string> DownloadAsync(ReleaseInfo release, string directory, CancellationToken cancellationToken)
        {
            if (release == null) throw new ArgumentNullException("release");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
            // Ten minutes covers both downloads and the hashing.
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            var token = timeout.Token;
            using (var sumsResponse = await GetAsync(AssetUri(release.Tag, Checksums), token).ConfigureAwait(false))
            {
                sumsResponse.EnsureSuccessStatusCode();
                using (var sumsBody = new MemoryStream())
                {
                    // Capped at 64 KiB, and the body must be exactly the size the release listing
                    // gave.
                    await CopyBoundedAsync(sumsResponse, sumsBody, 64L * 1024, release.ChecksumSize, token).ConfigureAwait(false);
                    // Exactly one line must name the installer, in the format "<64
                    // hex><space><space or *>BelviLin-Setup.exe". Other files' lines are ignored.
                    var hashes = Encoding.UTF8.GetString(sumsBody.ToArray()).Split('\n')
                        .Select(line => Regex.Match(line.TrimEnd('\r'), @"^([a-fA-F0-9]{64}) [ *]BelviLin-Setup\.exe$"))
                        .Where(match => match.Success).Select(match => match.Groups[1].Value).ToArray();
                    if (hashes.Length != 1) throw new InvalidDataException("Missing or duplicate installer checksum.");
                    Directory.CreateDirectory(directory);
                    // The version plus a new GUID makes each name unique, so FileMode.CreateNew
                    // never meets an existing file.
                    var destination = Path.Combine(Path.GetFullPath(directory), "BelviLin-Setup-" + release.Version + "-" + Guid.NewGuid().ToString("N") + ".exe");
                    // The installer stays under this name until its hash has matched.
                    var partial = destination + ".partial";
                    try
                    {
                        using (var response = await GetAsync(AssetUri(release.Tag, Installer), token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            // ReadWrite lets the same handle be read back for hashing, and
                            // FileShare.None keeps other handles off the file meanwhile.
                            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, true))
                            {
                                await CopyBoundedAsync(response, output, InstallerLimit, release.InstallerSize, token).ConfigureAwait(false);
                                // Rewinds so the hash covers the whole file.
                                output.Position = 0;
                                var hash = await RuntimeCompat.Sha256Async(output, token).ConfigureAwait(false);
                                // Compares the computed hash with the expected one decoded from
                                // its hex text.
                                if (!RuntimeCompat.FixedEquals(hash, RuntimeCompat.FromHex(hashes[0])))
                                    throw new InvalidDataException("Installer checksum verification failed.");
                            }
                        }
                        // Final cancellation check, so a cancelled call never publishes a file
                        // under its final name.
                        token.ThrowIfCancellationRequested();
                        File.Move(partial, destination);
                        // Recorded only after the rename. The key is already a full path, matching
                        // the lookup in OpenVerifiedInstallerAsync.
                        verifiedInstallers[destination] = RuntimeCompat.FromHex(hashes[0]);
                        return destination;
                    }
                    finally
                    {
                        // Removes the partial file after any failure. After a successful move it
                        // no longer exists, so nothing is deleted.
                        if (File.Exists(partial)) File.Delete(partial);
                    }
                }
            }
            }
        }

        public async Task<FileStream> OpenVerifiedInstallerAsync(string path, CancellationToken token)
        {
            byte[] expected;
            // Only paths this instance downloaded are accepted. The path is normalized with
            // GetFullPath first, so a relative form of the same path still matches.
            if (path == null || !verifiedInstallers.TryGetValue(Path.GetFullPath(path), out expected))
                throw new InvalidDataException("Download and verify this installer again before opening it.");
            // FileShare.Read stops others from writing while this stream is open, so content that
            // passes the check can't change while the caller holds it.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            try
            {
                // The size must be within 1..InstallerLimit, and the whole file is hashed again.
                if (stream.Length <= 0 || stream.Length > InstallerLimit ||
                    !RuntimeCompat.FixedEquals(await RuntimeCompat.Sha256Async(stream, token).ConfigureAwait(false), expected))
                    throw new InvalidDataException("The downloaded installer has changed. Download it again.");
                // Rewinds so the caller reads from the start.
                stream.Position = 0;
                return stream;
            }
            catch
            {
                // The caller owns the stream only when verification passes; on any failure it is
                // closed here.
                stream.Dispose();
                throw;
            }
        }

        private static Uri AssetUri(string tag, string name)
        {
            // Tag and name are inserted unescaped; CheckAsync has already restricted the tag to
            // the vN.N.N form.
            return new Uri($"{Channel}/releases/{tag}/{name}");
        }

        private async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // ResponseHeadersRead returns once headers arrive, so CopyBoundedAsync can stream
                // the body under its own limits.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                // Because redirects aren't followed, 3xx responses arrive here and are rejected.
                if (status >= 300 && status <= 399)
                {
                    response.Dispose();
                    throw new InvalidDataException("The update service returned an unexpected redirect.");
                }
                // The caller owns and disposes the response.
                return response;
            }
        }

        private static async Task CopyBoundedAsync(HttpResponseMessage response, Stream output,
            long limit, long? expected, CancellationToken token)
        {
            // When the token fires, the response is disposed, which tears down its content stream
            // and ends a read in progress.
            using (token.Register(response.Dispose))
            {
            var length = response.Content.Headers.ContentLength;
            // A missing Content-Length skips these checks. A declared 600,000,000 bytes fails
            // against the installer limit before any body is read.
            if (length > limit || expected.HasValue && length.HasValue && length != expected)
                throw new InvalidDataException("Unexpected release download size.");
            using (var input = await RuntimeCompat.WaitAsync(response.Content.ReadAsStreamAsync(), token).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    copied += count;
                    // Checked after every chunk, so an oversized body stops early even when no
                    // length header was sent.
                    if (copied > limit || expected.HasValue && copied > expected.Value)
                        throw new InvalidDataException("Release download exceeded its size limit.");
                    await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                }
                // A body that ends short fails. For example, an expected 1,000 bytes with 900
                // received throws here.
                if ((expected.HasValue && copied != expected.Value) || (length.HasValue && copied != length.Value))
                    throw new InvalidDataException("Incomplete release download.");
                }
            }
        }

        public void Dispose()
        {
            // Also disposes the handler passed to the constructor.
            client.Dispose();
        }
    }
}
