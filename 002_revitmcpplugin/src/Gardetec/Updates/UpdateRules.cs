/*
 * Pure checks for one update, each returning a refusal message or null, used roughly in this
 * order: IsAllowedOrigin and CheckAnswer vet the server's offer before any download,
 * ResolveDownloadUrl pins the download to the configured server, and CheckDownload matches size,
 * SHA-256 and an RSA signature from the keys TrustedKeys gathers. After extraction, SafeEntryPath
 * confines each zip entry to the payload root, CheckPayload matches payload.json to the offer, and
 * Classify decides how much of the staged update can take effect. AdoptInstead lets an already
 * staged, healthy version stand in for a server offer. No method keeps state or touches the
 * network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace revit_mcp_plugin.Gardetec.Updates
{
    /// <summary>
    /// The update rules as pure string-in answers-out functions.
    /// </summary>
    internal static class UpdateRules
    {
        /// <summary>A zip bigger than this is refused before extracting.</summary>
        internal const long MaxDownloadBytes = 200L * 1024 * 1024;

        /// <summary>The extracted payload may not be bigger than this.</summary>
        internal const long MaxExtractedBytes = 1024L * 1024 * 1024;

        // ------------------------------------------------------------- #4c

        /// <summary>
        /// The exact bytes a release is signed over. The format is the
        /// contract, so it stays a plain string.
        /// </summary>
        internal static string SignedString(string version, string revit, string sha256)
        {
            // The pipes and field order must match whatever produced the signature byte for byte,
            // and the sha256 goes in exactly as the answer spelled it, so a signature over
            // lowercase hex does not verify against an uppercase copy.
            return "gardetec-addin|" + version + "|" + revit + "|" + sha256;
        }

        /// <summary>Exactly 64 hex digits, in either case.</summary>
        internal static bool IsSha256Hex(string value)
        {
            // A null value or a length of 63 or 65 fails here, before any character is inspected.
            if (value == null || value.Length != 64)
                return false;
            foreach (char c in value)
            {
                bool digit = c >= '0' && c <= '9';
                bool hex = (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!digit && !hex)
                    return false;
            }
            return true;
        }

        /// <summary>Lowercase hex of a byte array, the form the update
        /// answer carries.</summary>
        internal static string Hex(byte[] bytes)
        {
            // Each byte becomes two lowercase digits, so 0x0A gives "0a" and a 32-byte digest
            // gives the 64 characters IsSha256Hex expects.
            StringBuilder text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                text.Append(b.ToString("x2"));
            return text.ToString();
        }

        /// <summary>
        /// Does the signature verify? Base64 standard OR base64url, padded or
        /// not: the url-safe symbols are mapped back to plus and slash and the
        /// text is re-padded with '=' to the next multiple of four. RSA with
        /// SHA-256 and PKCS1 v1.5 padding over the UTF-8 bytes of the signed
        /// string.</summary>
        internal static bool VerifySignature(string publicKeyXml,
                                             string signed,
                                             string signatureBase64)
        {
            try
            {
                // Missing inputs give false rather than an exception, so CheckDownload can simply
                // move on to its next key.
                if (string.IsNullOrWhiteSpace(publicKeyXml) || signed == null ||
                    string.IsNullOrWhiteSpace(signatureBase64))
                    return false;
                // Example: an unpadded base64url RSA-2048 signature is 342 characters; 342 % 4 is
                // 2, so the loop below appends two '=' to reach 344, which decodes to 256 bytes.
                string dashed = signatureBase64.Trim()
                    .Replace('-', '+').Replace('_', '/');
                while (dashed.Length % 4 != 0)
                    dashed += "=";
                byte[] signature = Convert.FromBase64String(dashed);
                using (RSA key = RSA.Create())
                {
                    // The key comes from RSA XML, so a key in any other format throws here and
                    // ends in the false below.
                    key.FromXmlString(publicKeyXml.Trim());
                    return key.VerifyData(Encoding.UTF8.GetBytes(signed),
                                          signature,
                                          HashAlgorithmName.SHA256,
                                          RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                // Malformed base64, unreadable key XML and crypto failures all come out as "does
                // not verify" and are never thrown to the caller.
                return false;
            }
        }

        /// <summary>
        /// The keys updates are trusted under, in the order to try them:
        /// the release key and the recovery key. Only for a dev build does
        /// the dev key join. Either one present is enough. With none present
        /// it returns an empty list and a refusal, and CheckDownload refuses
        /// every update.
        /// </summary>
        internal static List<string> TrustedKeys(string releaseKeyXml,
                                                 string recoveryKeyXml,
                                                 string devKeyXml,
                                                 bool devBuild,
                                                 out string refusal)
        {
            refusal = null;
            var keys = new List<string>();
            // The order set here is the order CheckDownload tries the keys in: release, then
            // recovery, then dev.
            if (!ReleaseKey.IsPlaceholder(releaseKeyXml))
                keys.Add(releaseKeyXml);
            // Contains compares whole strings, so a recovery key identical to the release key is
            // not added or tried twice.
            if (!ReleaseKey.IsPlaceholder(recoveryKeyXml) &&
                !keys.Contains(recoveryKeyXml))
                keys.Add(recoveryKeyXml);
            // On a non-dev build the dev key is ignored even when one is supplied.
            if (devBuild && !ReleaseKey.IsPlaceholder(devKeyXml) &&
                !keys.Contains(devKeyXml))
                keys.Add(devKeyXml);
            // The empty list is still returned, and CheckDownload treats it as its own refusal.
            if (keys.Count == 0)
            {
                refusal = devBuild
                    ? "neither a release key nor a recovery key is embedded and " +
                      "GARDETEC_UPDATE_DEV_PUBKEY holds no RSA XML key; every update " +
                      "is refused"
                    : "neither a release key nor a recovery key is embedded in this " +
                      "build (ReleaseKey.cs holds both placeholders); every update is " +
                      "refused";
            }
            return keys;
        }

        // ------------------------------------------------------------- #4a

        /// <summary>
        /// Which sites may be asked: https, or http on a loopback address.
        /// </summary>
        internal static bool IsAllowedOrigin(Uri siteOrigin)
        {
            // A relative Uri is rejected first, since reading Scheme on it would throw.
            if (siteOrigin == null || !siteOrigin.IsAbsoluteUri)
                return false;
            if (string.Equals(siteOrigin.Scheme, Uri.UriSchemeHttps,
                              StringComparison.OrdinalIgnoreCase))
                return true;
            return string.Equals(siteOrigin.Scheme, Uri.UriSchemeHttp,
                                 StringComparison.OrdinalIgnoreCase)
                && siteOrigin.IsLoopback;
        }

        /// <summary>
        /// Why an answer must be refused, before anything is downloaded, or
        /// null when it passes.
        /// </summary>
        internal static string CheckAnswer(UpdateAnswer answer,
                                           string revitYear,
                                           string currentVersion,
                                           VeldaVio.InstallState state)
        {
            if (answer == null)
                return "no answer";
            // The version is checked first because it is later compared, and is also used as a
            // folder name.
            if (!VeldaVio.Versions.IsSafe(answer.Version))
                return "the version is not a safe folder name";
            // The Revit year must match exactly and ordinally, so "2024" and "2024 " differ.
            if (!string.Equals(answer.Revit, revitYear, StringComparison.Ordinal))
                return "it is for Revit " + answer.Revit + ", not " + revitYear;
            // With no current version, as on a first install, any version that is otherwise valid
            // is accepted as newer.
            if (currentVersion != null &&
                VeldaVio.Versions.Compare(answer.Version, currentVersion) <= 0)
                return "it is not newer than " + currentVersion;
            // A version the install state marks as bad stays refused, even when it is newer.
            if (state != null && state.IsBad(answer.Version))
                return "it failed to start before and is never installed again";
            if (!IsSha256Hex(answer.Sha256))
                return "the sha256 is not 64 hex digits";
            if (string.IsNullOrWhiteSpace(answer.Signature))
                return "it carries no signature";
            // A size of zero is refused here, and the same 200 MB cap is checked again on the real
            // byte count after download.
            if (answer.Size <= 0 || answer.Size > MaxDownloadBytes)
                return "its size (" + answer.Size + " bytes) is outside 1 byte to 200 MB";
            return null;
        }

        /// <summary>
        /// A staged, healthy install may be adopted in place of a server
        /// offer. Returns the version to adopt, or null to go through the
        /// server as usual.
        /// 
        /// Healthy means state.json names it and it is not marked bad. It
        /// must be at least as new as the offer, newer than the active
        /// version, and its payload must be on disk.
        /// </summary>
        internal static string AdoptInstead(VeldaVio.InstallState state,
                                            string offeredVersion,
                                            string activeVersion,
                                            Func<string, bool> payloadOnDisk)
        {
            // A null state, an unsafe version name or a version marked bad all count as unhealthy.
            if (state == null || !VeldaVio.Versions.IsSafe(state.Version) ||
                state.IsBad(state.Version))
                return null;                                            // not healthy
            // Example: staged 1.4.0, offer 1.3.0, active 1.2.0 passes this test and the next one,
            // so 1.4.0 is adopted if its payload is on disk.
            if (VeldaVio.Versions.Compare(state.Version, offeredVersion) < 0)
                return null;                                            // older than the offer
            if (activeVersion != null &&
                VeldaVio.Versions.Compare(state.Version, activeVersion) <= 0)
                return null;                                            // no newer than the session
            // The payload callback runs last, only after the cheap checks pass, and a null
            // callback means nothing is adopted.
            return payloadOnDisk != null && payloadOnDisk(state.Version)
                ? state.Version : null;
        }

        /// <summary>
        /// Resolves the url the answer carries against the configured site
        /// origin, rejecting embedded userinfo, a different scheme, a
        /// different host, or a different port. Returned as an absolute URL;
        /// relative urls resolve against the origin.
        /// </summary>
        internal static Uri ResolveDownloadUrl(string url, Uri siteOrigin,
                                               out string error)
        {
            error = null;
            // The origin is checked before the url, so a refused origin wins over any url problem.
            if (!IsAllowedOrigin(siteOrigin))
            {
                error = "the site is not https (or http on this PC)";
                return null;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                error = "the answer has no url";
                return null;
            }
            Uri resolved;
            // A relative url such as "/d/x.zip" resolves against the origin, while an absolute url
            // comes out unchanged and must then pass the same-server test.
            if (!Uri.TryCreate(siteOrigin, url.Trim(), out resolved) ||
                !resolved.IsAbsoluteUri)
            {
                error = "the url is not an address";
                return null;
            }
            bool sameServer = string.IsNullOrEmpty(resolved.UserInfo) &&
                              string.Equals(resolved.Scheme, siteOrigin.Scheme,
                                            StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(resolved.Host, siteOrigin.Host,
                                            StringComparison.OrdinalIgnoreCase) &&
                              resolved.Port == siteOrigin.Port;
            if (!sameServer)
            {
                error = "the url is not on " + siteOrigin.GetLeftPart(UriPartial.Authority);
                return null;
            }
            return resolved;
        }

        /// <summary>
        /// Why a finished download must be rejected, or null when it passes:
        /// too big, a size other than the answer's, wrong sha256, or no key
        /// that verifies the signature. The first trusted key that verifies
        /// wins. No trusted key at all is a refusal.
        /// </summary>
        internal static string CheckDownload(UpdateAnswer answer,
                                              string computedSha256,
                                              long bytes,
                                              IList<string> keys)
        {
            // The real byte count is checked on its own, in addition to the size the answer
            // claimed.
            if (bytes > MaxDownloadBytes)
                return "it is larger than 200 MB";
            // The exact-size comparison only applies when the answer gave a positive size.
            if (answer.Size > 0 && bytes != answer.Size)
                return "it is " + bytes + " bytes, the answer said " + answer.Size;
            // The hex is compared case-insensitively, so the lowercase output of Hex matches an
            // uppercase sha256 in the answer.
            if (!string.Equals(computedSha256, answer.Sha256,
                               StringComparison.OrdinalIgnoreCase))
                return "its sha256 is " + computedSha256 + ", the answer said " + answer.Sha256;
            if (keys == null || keys.Count == 0)
                return "no release key is available";
            // The signed text is rebuilt from the answer's fields, so changing the version, the
            // Revit year or the hash changes the bytes the signature must cover.
            string signed = SignedString(answer.Version, answer.Revit, answer.Sha256);
            // The first key that verifies accepts the download, and the failure message below is
            // returned only after every key has failed.
            foreach (string xml in keys)
            {
                if (VerifySignature(xml, signed, answer.Signature))
                    return null;
            }
            return "the signature does not verify under the release key";
        }

        // ------------------------------------------------------------- #4d

        /// <summary>
        /// Is this payload.json the zip the answer promised: same version,
        /// same revit, and a readable component list?
        /// </summary>
        internal static string CheckPayload(PayloadInfo payload, UpdateAnswer answer,
                                             string revitYear)
        {
            if (payload == null)
                return "the zip has no readable payload.json";
            // Versions are compared with Versions.Same rather than ordinal string equality, while
            // the Revit year below is compared exactly.
            if (!VeldaVio.Versions.Same(payload.Version, answer.Version))
                return "payload.json names version " + payload.Version +
                       ", not " + answer.Version;
            if (!string.Equals(payload.Revit, revitYear, StringComparison.Ordinal))
                return "payload.json is for Revit " + payload.Revit + ", not " + revitYear;
            // A non-empty core hash is required here, which is also the least that Classify needs
            // to compare anything.
            if (payload.Components == null ||
                string.IsNullOrEmpty(payload.Components.Core))
                return "payload.json lists no components";
            return null;
        }

        /// <summary>
        /// What a staged update changes: nothing, the panel only, the
        /// commandset, or the core (which stays staged).
        /// </summary>
        internal static UpdateKind Classify(Components running, Components incoming)
        {
            // No component list to compare against means nothing has been
            // proven unchanged: leave it staged.
            if (running == null || incoming == null ||
                string.IsNullOrEmpty(running.Core) || string.IsNullOrEmpty(incoming.Core))
                return UpdateKind.Staged;
            // Any change to the core keeps the update staged, whatever else changed.
            if (!SameHash(running.Core, incoming.Core))
                return UpdateKind.Staged;
            // True when the commandset hash is unchanged; a hash that is empty on either side
            // counts as changed.
            bool hotCommand = SameHash(running.Commandset, incoming.Commandset);
            bool panelUnchanged = SameHash(running.Panel, incoming.Panel);
            // Core and commandset unchanged but a different panel gives PanelOnly. A changed
            // commandset gives HotCommandset whether or not the panel changed.
            return hotCommand && panelUnchanged
                ? UpdateKind.Nothing
                : hotCommand ? UpdateKind.PanelOnly : UpdateKind.HotCommandset;
        }

        /// <summary>
        /// Two empty values never match, so a component neither side lists is treated as changed.
        /// </summary>
        private static bool SameHash(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                   string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------- #4b

        /// <summary>
        /// Where one zip entry lands under the payload root, or null when
        /// that is not inside the root (../, an absolute path, a drive) or
        /// the path cannot be resolved.
        /// </summary>
        internal static string SafeEntryPath(string root, string entryName)
        {
            // An empty entry name gives null rather than the root itself.
            if (string.IsNullOrEmpty(entryName))
                return null;
            // Forward slashes from the zip are turned into the local separator before the rooted
            // checks, so "/x" is also caught.
            string relative = entryName.Replace('/', Path.DirectorySeparatorChar);
            // Any colon is refused, which covers drive letters like "C:x" as well as names like
            // "a:b". Rooted and backslash-led names would escape Path.Combine.
            if (relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative) ||
                relative.StartsWith("\\", StringComparison.Ordinal))
                return null;

            // The trailing separator keeps a sibling folder from passing the prefix test: with
            // root C:\p, C:\p2\x does not start with C:\p\.
            string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
            string full;
            try
            {
                // GetFullPath collapses "..", so with root C:\p the entry "a/../../x" becomes C:\x
                // and fails the prefix test below.
                full = Path.GetFullPath(Path.Combine(rootPrefix, relative));
            }
            catch (Exception)
            {
                // A path that cannot be resolved, for example one with invalid characters or one
                // that is too long, gives null instead of an exception.
                return null;
            }
            // Case-insensitive, as NTFS is case-insensitive by default.
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            // The returned path is absolute and always lies strictly under the root prefix.
            return full;
        }
    }
}
