/*
 * Builds a JSON object holding a key and a display title for the open project, so the same
 * document yields the same key each time it is opened. The key's basis falls back from the
 * creation GUID to a hash of the path and then to the title. Each basis has its own prefix, so
 * keys from different bases never coincide. Both the key and the title are clamped to MaxLength,
 * and ProjectChangeNotifier reads the key back through KeyOf.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The stable identity of the project the chat is talking about, derived
    /// from what is open in Revit.
    ///
    /// Derived, not persisted: reopening the project reattaches by deriving the
    /// same key again, so the key moves with the Revit document.
    /// </summary>
    internal static class ProjectIdentity
    {
        /// <summary>Cap on the length of the key and the title.</summary>
        internal const int MaxLength = 200;
        /// <summary>Stable key and human title for a Revit project snapshot.</summary>
        internal static JObject Describe(string creationGuid, string pathName, string docTitle)
        {
            string title = Title(docTitle);
            string basis;

            // The creation GUID comes first, then the path, and the title last:
            // a user-chosen title is the weakest identity. It is still always
            // computable, so a key always exists.
            string guid = NormalizeGuid(creationGuid);
            if (guid != null)
            {
                basis = "cg:" + guid;
            }
            else if (!string.IsNullOrWhiteSpace(pathName))
            {
                // The path is lower-cased before hashing, so paths that differ only in case share
                // a key. Only the first 32 hex digits (128 bits) are kept, and the path itself
                // never appears in the key.
                basis = "path:" + Sha256Hex(pathName.ToLowerInvariant()).Substring(0, 32);
            }
            else
            {
                // Documents that have neither a usable GUID nor a path share a key whenever their
                // titles match.
                basis = "doc:" + title;
            }

            // Clamping affects only the doc: basis in practice, because a cg: key is 39 characters
            // and a path: key is 37.
            return new JObject
            {
                ["key"] = Clamp(basis),
                ["title"] = title
            };
        }

        /// <summary>Strip a trailing .rvt from the document title, for display.</summary>
        internal static string Title(string docTitle)
        {
            // Null becomes empty. Example: " Tower.RVT " is trimmed and loses its suffix, giving
            // Tower.
            string title = (docTitle ?? "").Trim();
            if (title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
                title = title.Substring(0, title.Length - 4);
            }

            return Clamp(title);
        }

        // The empty GUID is "not known": binding on it would give every such
        // document the same key.
        internal static string NormalizeGuid(string creationGuid)
        {
            Guid guid;
            if (string.IsNullOrWhiteSpace(creationGuid)
                || !Guid.TryParse(creationGuid.Trim(), out guid)
                || guid == Guid.Empty)
            {
                return null;
            }

            // TryParse accepts several layouts, with or without braces. Rewriting in the
            // lower-case hyphenated D form makes all of them produce one key.
            return guid.ToString("D").ToLowerInvariant();
        }

        internal static string KeyOf(JObject project)
        {
            // Returns null for a null project or one without a key. A key that is present is
            // returned in its string form.
            JToken key = project == null ? null : project["key"];
            return key == null ? null : key.ToString();
        }

        private static string Clamp(string text)
        {
            // Every caller in this class passes a non-null string here.
            return text.Length > MaxLength ? text.Substring(0, MaxLength) : text;
        }

        private static string Sha256Hex(string text)
        {
            // Lower-case hex of the SHA-256 digest of the UTF-8 bytes.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                {
                    hex.Append(b.ToString("x2"));
                }

                return hex.ToString();
            }
        }
    }
}
