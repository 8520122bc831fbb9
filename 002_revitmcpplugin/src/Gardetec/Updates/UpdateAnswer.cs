/*
 * Defines the data the updater reads from JSON: the site's update answer, a version's payload.json
 * and the components object both of them carry. Each parser is lenient field by field: a missing
 * or wrongly typed field becomes null or zero, and only text that does not parse as a JSON object
 * makes the whole result null. UpdateKind (UpdateKind.cs) names the outcomes Apply acts on.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec.Updates
{
    /// <summary>The payload manifest's components; a field is null when it is absent or not a string.</summary>
    internal sealed class Components
    {
        public string Core;
        public string Commandset;
        public string Panel;

        /// <summary>
        /// Example: {"core":"2.1","panel":5} gives Core "2.1", Commandset null and Panel null. A
        /// token that is not an object, including a null token, gives null Components.
        /// </summary>
        internal static Components From(JToken token)
        {
            var json = token as JObject;
            return json == null ? null : new Components
            {
                Core = json["core"] != null && json["core"].Type == JTokenType.String ? (string)json["core"] : null,
                Commandset = json["commandset"] != null && json["commandset"].Type == JTokenType.String ? (string)json["commandset"] : null,
                Panel = json["panel"] != null && json["panel"].Type == JTokenType.String ? (string)json["panel"] : null,
            };
        }
    }

    /// <summary>A version's payload.json: its own version, the Revit it was built for and what its components are.</summary>
    internal sealed class PayloadInfo
    {
        public string Version;
        /// <summary>
        /// Read with ToString, so a number 2025 and a string "2025" both come out as the text 2025.
        /// </summary>
        public string Revit;
        public Components Components;

        /// <summary>
        /// Returns null when the text is not a JSON object; otherwise each field is filled
        /// independently of the others.
        /// </summary>
        internal static PayloadInfo Parse(string json)
        {
            try
            {
                var root = JObject.Parse(json);
                return new PayloadInfo
                {
                    Version = root["version"] != null && root["version"].Type == JTokenType.String ? (string)root["version"] : null,
                    Revit = root["revit"] == null ? null : root["revit"].ToString(),
                    Components = Components.From(root["components"]),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A missing file or a read error gives null, the same as unreadable JSON, so callers test
        /// a single value.
        /// </summary>
        internal static PayloadInfo Read(string path)
        {
            try
            {
                return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// What the update feed answered, parsed. UN-TRUSTED until the download's checksum matches: the feed is the site's own answer, and
    /// the checksum of what is downloaded is the thing that is checked (CheckDownload), not the fields the answer names.
    /// </summary>
    internal sealed class UpdateAnswer
    {
        public string Version;
        public string Revit;
        public string Url;
        public string Sha256;
        public long Size;
        /// <summary>The signature the download is checked against (UpdateRules.CheckDownload).</summary>
        public string Signature;
        /// <summary>The manifest components the feed names for this payload.</summary>
        public Components Components;

        /// <summary>Null when the answer is not JSON; <paramref name="error"/> says why.</summary>
        internal static UpdateAnswer Parse(string json, out string error)
        {
            error = null;
            try
            {
                var root = JObject.Parse(json);
                // Stays 0 when the field is absent or is not a number.
                long size = 0;
                JToken sizeToken = root["size"];
                // Both integer and float tokens are accepted; a float goes through the explicit
                // JToken-to-long conversion.
                if (sizeToken != null && (sizeToken.Type == JTokenType.Integer || sizeToken.Type == JTokenType.Float))
                    size = (long)sizeToken;

                // Every field may be absent; an absent one is left null.
                return new UpdateAnswer
                {
                    Version = Str(root["version"]),
                    Revit = root["revit"] == null ? null : root["revit"].ToString(),
                    Url = Str(root["url"]),
                    Sha256 = Str(root["sha256"]),
                    Size = size,
                    Signature = Str(root["signature"]),
                    Components = Components.From(root["components"]),
                };
            }
            catch (Exception ex)
            {
                // Any parse failure lands here, including a JSON array at the top level; only the
                // exception's type is kept in the error text.
                error = "the answer is not JSON (" + ex.GetType().Name + ")";
                return null;
            }
        }

        /// <summary>
        /// Only string tokens count, so a number given for url or sha256 reads as null rather than
        /// as its text.
        /// </summary>
        private static string Str(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }
    }
}
