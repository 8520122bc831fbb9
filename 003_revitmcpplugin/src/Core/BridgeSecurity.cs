/*
 * Provides the hashing and keyed-hash steps of a shared-secret handshake. A transcript object is
 * reduced to a canonical string and a SHA-256 hex digest, which then feeds HMAC proofs and
 * session-key derivation under a 32-byte secret decoded from unpadded base64url. Proofs are
 * compared with a constant-time check. Every member is static and keeps no state, so calls may
 * come in any order.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Challenge/transcript authentication primitives for the bridge, built only on
    /// SHA-256 and HMAC-SHA256.
    /// </summary>
    internal static class BridgeSecurity
    {
        /// <summary>
        /// Hashes the canonical form, so two transcripts with the same members in a different key
        /// order give the same 64-character lowercase hex digest.
        /// </summary>
        public static string ComputeTranscriptHash(JObject transcript)
        {
            using var sha256 = SHA256.Create();
            return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(Canonicalize(transcript))));
        }

        public static string ComputeProof(byte[] secret, string label, string transcriptHash)
        {
            using var hmac = new HMACSHA256(secret);
            // The proof covers the label and the hash joined by a colon, so a proof made for one
            // label does not match another label over the same transcript; the 32-byte MAC becomes
            // 43 base64url characters.
            byte[] payload = Encoding.UTF8.GetBytes(label + ":" + transcriptHash);
            return Base64Url(hmac.ComputeHash(payload));
        }

        /// <summary>
        /// Derives a handshake key whose final use requires the shared secret.
        /// The first HMAC is keyed with the public transcript and is therefore never
        /// a useful password-equivalent by itself.
        /// </summary>
        public static byte[] DeriveSessionKey(byte[] secret, byte[] transcriptHash, string label)
        {
            using var transcriptHmac = new HMACSHA256(transcriptHash);
            // The secret is the message and the transcript hash is the key; the 32-byte result
            // then keys a second HMAC over the label.
            byte[] intermediate = transcriptHmac.ComputeHash(secret);
            using var labelHmac = new HMACSHA256(intermediate);
            // The label bytes are followed by a NUL and a 0x01 byte before hashing; the output is
            // always 32 bytes.
            return labelHmac.ComputeHash(Encoding.UTF8.GetBytes(label + "\0\x01"));
        }

        public static bool FixedTimeEquals(string left, string right)
        {
            if (left == null || right == null)
                return false;

            byte[] leftBytes = Encoding.UTF8.GetBytes(left);
            byte[] rightBytes = Encoding.UTF8.GetBytes(right);
            // Strings are compared as UTF-8 bytes; once the lengths match, the comparison time
            // does not depend on where the bytes differ.
            return leftBytes.Length == rightBytes.Length
                && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }

        public static bool TryDecodeSecret(string value, out byte[] secret)
        {
            secret = null;
            // Only 43 characters are accepted, which is the unpadded base64url length of 32 bytes.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 43)
                return false;

            try
            {
                // Maps the characters back to the standard alphabet and restores the single pad:
                // 43 + 1 = 44 characters, or 11 groups giving 33 bytes less one for the pad, so 32
                // bytes. Invalid characters raise FormatException, which is reported as false.
                string standardBase64 = value.Replace('-', '+').Replace('_', '/') + "=";
                secret = Convert.FromBase64String(standardBase64);
                return secret.Length == 32;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string Canonicalize(JToken token)
        {
            if (token is JObject obj)
            {
                // Keys are sorted ordinally and escaped with JsonConvert.ToString, and no
                // whitespace is emitted, so {"b":1,"a":[2]} becomes {"a":[2],"b":1}; array order
                // is kept as is.
                var entries = obj.Properties()
                    .OrderBy(property => property.Name, StringComparer.Ordinal)
                    .Select(property => JsonConvert.ToString(property.Name) + ":" + Canonicalize(property.Value));
                return "{" + string.Join(",", entries) + "}";
            }

            if (token is JArray arr)
                return "[" + string.Join(",", arr.Select(Canonicalize)) + "]";

            // Primitives use Json.NET's compact rendering, so strings come out quoted and escaped.
            return token.ToString(Formatting.None);
        }

        private static string Base64Url(byte[] bytes)
        {
            // Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_',
            // the inverse of the mapping in TryDecodeSecret.
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static string ToHex(byte[] bytes)
        {
            // Two lowercase hex digits per byte.
            return string.Concat(bytes.Select(value => value.ToString("x2")));
        }
    }
}
