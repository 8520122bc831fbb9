/*
 * Loads the publisher's licensing settings from an embedded JSON resource and checks RSA-signed
 * license envelopes against them. PublisherSettings checks the server URL, client id and RSA
 * public key, and leaves Error set, so Ready is false, when any check fails. LicenseLease provides
 * base64url Encode/Decode and a bounded, strict JSON Parse, which both classes use. Verify parses
 * an envelope, checks the signature over the raw payload bytes, and then checks the claims against
 * the caller's issuer, subject, device and current time. Every format, crypto or claim failure in
 * Verify becomes one InvalidDataException with a single user-facing message.
 */
namespace revit_mcp_plugin.Licensing
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    internal sealed class PublisherSettings
    {
        /// <summary>
        /// Assigned after the URL and client id pass, and before the key size check, so a key that
        /// is too small still leaves Key set while Ready stays false.
        /// </summary>
        internal RSAParameters Key { get; private set; }
        internal string ServerUrl { get; private set; } = "";
        internal string ClientId { get; private set; } = "";
        /// <summary>
        /// Cleared only at the very end of a successful constructor, so every early return or
        /// caught exception leaves this message in place.
        /// </summary>
        internal string Error { get; private set; } = "The publisher has not configured licensing yet. See the BelviLin licensing setup guide.";
        internal PublisherSettings(JObject value)
        {
            try
            {
                ServerUrl = value.Value<string>("serverUrl"); ClientId = value.Value<string>("clientId");
                if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var url) || url.Scheme != "https" || !url.IsDefaultPort || url.AbsolutePath != "/" || (url.Query + url.Fragment + url.UserInfo).Length != 0 || string.IsNullOrWhiteSpace(ClientId) || ClientId.Length > 256) return;
                ServerUrl = url.GetLeftPart(UriPartial.Authority);
                // A missing modulus or exponent makes Decode throw FormatException, which the
                // catch below absorbs.
                Key = new RSAParameters { Modulus = LicenseLease.Decode(value.Value<string>("modulus")), Exponent = LicenseLease.Decode(value.Value<string>("exponent")) };
                using var rsa = RSA.Create();
                rsa.ImportParameters(Key);
                if (rsa.KeySize < 2048) return;
                Error = null;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is CryptographicException || e is InvalidCastException) { }
        }
        internal bool Ready => Error == null;
        /// <summary>
        /// A missing resource or unreadable or invalid JSON yields settings built from an empty
        /// object, which are not Ready and carry the default error, instead of throwing.
        /// </summary>
        internal static PublisherSettings Load()
        {
            using var stream = typeof(PublisherSettings).Assembly.GetManifestResourceStream("revit_mcp_plugin.Licensing.publisher.json");
            if (stream == null) return new PublisherSettings(new JObject());
            try { using var reader = new StreamReader(stream); return new PublisherSettings(LicenseLease.Parse(reader.ReadToEnd())); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is JsonException) { return new PublisherSettings(new JObject()); }
        }
    }
    internal sealed class LicenseLease
    {
        internal string Subject { get; private set; }
        internal string Email { get; private set; }
        internal string Brand { get; private set; }
        internal long Issued { get; private set; }
        internal long Expires { get; private set; }
        /// <summary>
        /// Produces base64url without padding: bytes FB FF give "+/8=" in standard base64, which
        /// becomes "-_8".
        /// </summary>
        internal static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        internal static byte[] Decode(string value)
        {
            if (value == null || value.Length > 32768) throw new FormatException();
            string text = value.Replace('-', '+').Replace('_', '/');
            // Pads back to a multiple of four, so "-_8" becomes "+/8=" because (3+3)/4*4 is 4;
            // malformed input makes FromBase64String throw FormatException.
            return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
        }
        /// <summary>
        /// Rejects input over 32768 characters, nesting deeper than 8 and duplicate property names,
        /// and keeps date-like strings as plain strings; a root that is not an object makes
        /// JObject.Load throw.
        /// </summary>
        internal static JObject Parse(string value)
        {
            if (value == null || value.Length > 32768) throw new InvalidDataException("Invalid license response.");
            using var reader = new JsonTextReader(new StringReader(value)) { MaxDepth = 8, DateParseHandling = DateParseHandling.None };
            var result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Any token after the top-level object counts as trailing content, so "{}{}" fails.
            if (reader.Read()) throw new InvalidDataException("Invalid license response.");
            return result;
        }
        /// <summary>
        /// Returns the value only when the property is a JSON string; a number, boolean, null or
        /// missing property gives null, so "sub": 123 never matches a subject.
        /// </summary>
        static string Text(JObject value, string name) => value[name] is JValue item && item.Type == JTokenType.String ? (string)item.Value : null;
        /// <summary>
        /// Subject and device must be non-empty, and the envelope's sub and deviceId must equal
        /// them exactly.
        /// </summary>
        internal static LicenseLease Verify(string envelope, RSAParameters key, string issuer, string subject, string device, long now)
        {
            try
            {
                var root = Parse(envelope);
                var payload = Decode(root.Value<string>("payload"));
                using var rsa = RSA.Create();
                rsa.ImportParameters(key);
                // The signature covers the exact decoded payload bytes (PKCS#1 v1.5, SHA-256), and
                // it is checked before the payload is parsed as claims.
                if (!rsa.VerifyData(payload, Decode(root.Value<string>("signature")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException();
                var claims = Parse(Encoding.UTF8.GetString(payload));
                var claimEmail = Text(claims, "email");
                // The claims must also carry a fixed aud, an iss equal to issuer, an emailVerified
                // that is a JSON true, and iat and exp that are JSON integers.
                var claimBrand = Text(claims, "brand");
                // Brand must match the email domain: "belvilin.studio" (any case) requires
                // "BelviLin", every other domain "Syberio"; the email needs exactly one "@".
                if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(device) || Text(claims, "aud") != "syberio-revit" || Text(claims, "iss") != issuer || Text(claims, "sub") != subject || Text(claims, "deviceId") != device || !(claims["emailVerified"] is JValue verified && verified.Type == JTokenType.Boolean) || !(bool)verified.Value || string.IsNullOrEmpty(claimEmail) || claimEmail.Split('@').Length != 2 || claimBrand != (claimEmail.Split('@')[1].Equals("belvilin.studio", StringComparison.OrdinalIgnoreCase) ? "BelviLin" : "Syberio") || !(claims["iat"] is JValue issuedToken && issuedToken.Type == JTokenType.Integer) || !(claims["exp"] is JValue expiresToken && expiresToken.Type == JTokenType.Integer)) throw new InvalidDataException();
                var issued = claims.Value<long>("iat");
                var expires = claims.Value<long>("exp");
                // iat and exp use the same units as now: with now=1000, iat may be at most 1300,
                // exp must exceed both now and iat, and the lifetime is capped at 604800, which is
                // seven days counted in seconds.
                if (issued < 0 || issued > now + 300 || expires <= now || expires <= issued || expires - issued > 604800) throw new InvalidDataException();
                return new LicenseLease { Subject = subject, Email = claimEmail, Brand = claimBrand, Issued = issued, Expires = expires };
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is CryptographicException || e is InvalidDataException || e is ArgumentException || e is OverflowException) { throw new InvalidDataException("The license is invalid, expired or belongs to another Autodesk account or device."); }
        }
    }
}
