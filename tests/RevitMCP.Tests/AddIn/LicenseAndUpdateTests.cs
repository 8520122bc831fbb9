/*
 * Tests the licensing and update code without a network. LicenseLease.Verify gets leases signed
 * here with throwaway RSA keys, and LicenseClient.Shared is checked with no publisher settings.
 * ReleaseUpdate is fed canned HTTP replies by an in-memory handler: one release is walked from
 * latest.json through the checksum file to the installer on disk. UpdateCenter is checked last
 * through its shared static State and Message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Chat;
using revit_mcp_plugin.Licensing;
using Xunit;

namespace RevitMCP.Tests.AddIn
{
    public class LicenseAndUpdateTests
    {
        /// <summary>
        /// The issuer, subject and device every lease carries and that Verify is told to expect;
        /// only the sub case departs from them.
        /// </summary>
        const string Issuer = "https://licence.test", Subject = "revit-user", Device = "6f1c2b1e-8d0a-4d4e-9a55-2b8f0f2d7c11";

        /// <summary>
        /// Builds a lease as Verify reads it. The payload is the claims' UTF-8 bytes, and the
        /// signature is an RSA PKCS#1 SHA-256 signature over those same bytes; both go through
        /// LicenseLease.Encode. The bytes signed must be exactly the bytes encoded, or even a valid
        /// key's signature fails.
        /// </summary>
        static string Lease(RSA signer, long iat, long exp, string brand = "Syberio", string sub = Subject)
        {
            var claims = new JObject { ["aud"] = "syberio-revit", ["iss"] = Issuer, ["sub"] = sub, ["deviceId"] = Device, ["emailVerified"] = true, ["email"] = "a@b.example", ["brand"] = brand, ["iat"] = iat, ["exp"] = exp };
            byte[] payload = Encoding.UTF8.GetBytes(claims.ToString());
            return new JObject { ["payload"] = LicenseLease.Encode(payload), ["signature"] = LicenseLease.Encode(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }.ToString();
        }

        [Fact]
        public void LeaseVerifyRefusesBadForgedExpiredAndOverlongLeases()
        {
            using RSA key = RSA.Create(2048), other = RSA.Create(2048);
            RSAParameters publicKey = key.ExportParameters(false);
            // All lease times are offsets from this one instant, which is also passed to Verify as
            // the current time, so no case depends on the clock moving. Example: the overlong
            // lease runs from now-60 to now+8*86400, eight days against the seven in its note.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Each lease breaks one rule while the others hold, so each InvalidDataException comes
            // from that rule alone.
            foreach (string lease in new[]
            {
                "not json",
                Lease(other, now - 60, now + 3600),                 // signed by another key
                Lease(key, now - 7200, now - 60),                   // expired
                Lease(key, now - 60, now + 8 * 86400),              // longer than seven days
                Lease(key, now + 3600, now + 7200),                 // issued in the future
                Lease(key, now - 60, now + 3600, brand: "BelviLin"),// brand does not match the e-mail domain
                Lease(key, now - 60, now + 3600, sub: "someone-else"),
            })
                Assert.Throws<InvalidDataException>(() => LicenseLease.Verify(lease, publicKey, Issuer, Subject, Device, now));
        }

        [Fact]
        public void ClientWithoutPublisherSettingsGrantsNothing()
        {
            // Here the shared client has no publisher settings: access is refused, and Require's
            // exception message is the client's Settings.Error text.
            LicenseClient client = LicenseClient.Shared;
            Assert.False(client.Settings.Ready);
            Assert.False(client.HasAccess(Subject));
            Assert.StartsWith("The publisher has not configured licensing yet", client.Message);
            var refused = Assert.Throws<UnauthorizedAccessException>(() => client.Require(Subject));
            Assert.Equal(client.Settings.Error, refused.Message);
            Assert.Throws<InvalidOperationException>(() => client.RefreshAsync(Subject, "CODE", CancellationToken.None).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Answers every request at once from the given function, so ReleaseUpdate runs without a
        /// network; the function can pick a reply by the request path.
        /// </summary>
        sealed class Server : HttpMessageHandler
        {
            readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
            public Server(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
        }

        static HttpResponseMessage Text(string body, HttpStatusCode code = HttpStatusCode.OK) => new HttpResponseMessage(code) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body)) };

        /// <summary>
        /// latest.json text for one release with two assets under
        /// releases.example/releases/&lt;tag&gt;/. The default installer size 5 is the length of
        /// "setup" below. The default 85 is one checksum line: 64 hex digits, a two-character
        /// separator, the 18-character installer name and a newline.
        /// </summary>
        static string Latest(string tag, bool draft = false, string url = null, int size = 5, int sums = 85) =>
            new JObject { ["draft"] = draft, ["prerelease"] = false, ["tag_name"] = tag, ["assets"] = new JArray(
                new JObject { ["name"] = "BelviLin-Setup.exe", ["browser_download_url"] = url ?? "https://releases.example/releases/" + tag + "/BelviLin-Setup.exe", ["size"] = size },
                new JObject { ["name"] = "SHA256SUMS.txt", ["browser_download_url"] = "https://releases.example/releases/" + tag + "/SHA256SUMS.txt", ["size"] = sums }) }.ToString();

        /// <summary>
        /// Runs CheckAsync as version 0.3.1 against one canned reply. It folds the outcome into one
        /// value: null when nothing newer is offered, an Exception "newer" when a release comes
        /// back, or the InvalidDataException raised.
        /// </summary>
        static async Task<Exception> Check(string latest, HttpStatusCode code = HttpStatusCode.OK)
        {
            using var update = new ReleaseUpdate(new Server(_ => Text(latest, code)));
            try { return await update.CheckAsync(new Version("0.3.1"), CancellationToken.None) == null ? null : new Exception("newer"); }
            catch (InvalidDataException error) { return error; }
        }

        [Fact]
        public async Task LatestJsonRules()
        {
            Assert.Contains("update service is not available", (await Check("", HttpStatusCode.NotFound)).Message);
            Assert.Null(await Check(Latest("v0.4.0", draft: true)));
            Assert.Null(await Check(Latest("v0.3.1")));
            // A draft or the same version offers nothing, while a leading zero in "v0.04.0", an
            // installer URL on another host, or a zero size is refused.
            Assert.Equal("Invalid stable release version.", (await Check(Latest("v0.04.0"))).Message);
            Assert.Equal("Invalid release asset: BelviLin-Setup.exe", (await Check(Latest("v0.4.0", url: "https://elsewhere.example/BelviLin-Setup.exe"))).Message);
            Assert.Equal("Release asset is too large or empty.", (await Check(Latest("v0.4.0", size: 0))).Message);
            Assert.Equal("newer", (await Check(Latest("v0.4.0"))).Message);
        }

        [Fact]
        public async Task Sha256SumsRules()
        {
            byte[] installer = Encoding.ASCII.GetBytes("setup");
            string good = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(), bad = new string('0', 64);
            // A fresh folder per run keeps earlier downloads out; it is deleted only when every
            // assertion before it passes.
            string folder = Path.Combine(Path.GetTempPath(), "addin-updates-" + Guid.NewGuid().ToString("N"));
            async Task<string> Download(string sums)
            {
                // Replies by path: latest.json declares the checksum file's size as the length of
                // the sums text, so declared and served sizes always agree; any other path gets
                // the installer bytes.
                using var update = new ReleaseUpdate(new Server(r => r.RequestUri.AbsolutePath.EndsWith("latest.json") ? Text(Latest("v0.4.0", sums: sums.Length))
                    : r.RequestUri.AbsolutePath.EndsWith("SHA256SUMS.txt") ? Text(sums) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) }));
                var release = await update.CheckAsync(new Version("0.3.1"), CancellationToken.None);
                // Gives "verified" only when the download and the opening of the verified
                // installer both pass; the opened handle is disposed at once.
                try { string path = await update.DownloadAsync(release, folder, CancellationToken.None); using (await update.OpenVerifiedInstallerAsync(path, CancellationToken.None)) return "verified"; }
                catch (InvalidDataException error) { return error.Message; }
            }
            // Two lines for the installer, one text-mode and one binary-mode, count as duplicate;
            // a file with no installer line counts as missing.
            Assert.Equal("Missing or duplicate installer checksum.", await Download(good + "  BelviLin-Setup.exe\n" + good + " *BelviLin-Setup.exe\n"));
            Assert.Equal("Missing or duplicate installer checksum.", await Download(good + "  Other.exe\n"));
            Assert.Equal("Installer checksum verification failed.", await Download(bad + "  BelviLin-Setup.exe\n"));
            // The '*' binary-mode marker before the name is accepted.
            Assert.Equal("verified", await Download(good + " *BelviLin-Setup.exe\n"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task UpdateCenterCheckEndsFailedOnThePlaceholderChannel()
        {
            // The host's own first check may hold UpdateCenter's gate; a call then returns at once.
            for (int i = 0; i < 300 && UpdateCenter.State is "idle" or "checking"; i++) { await UpdateCenter.CheckAsync(true); await Task.Delay(100); }
            // The loop allows up to 300 rounds 100 ms apart, about 30 seconds, for State to leave
            // idle and checking.
            Assert.Equal("failed", UpdateCenter.State);
            Assert.StartsWith("Updates unavailable. ", UpdateCenter.Message);
        }
    }
}
