/*
 * Turns an opaque attached-file id into a checked file record, and keeps local paths out of text a
 * command returns. Resolve checks the id's shape and calls the lookup delegate the pane stored in
 * AppDomain data. It then parses that JSON and refuses blocked extensions, vanished files and
 * oversize files before returning a LocalFile. Scrub rewrites that file's path and any extra paths
 * to display names, then masks their folders. ScrubKnown and RememberDerived forward to delegates
 * the pane published, so derived paths join the pane's known set. Each AppDomain slot is optional
 * and is read again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The one door through which an MCP tool command reads a file the user attached.
    /// 
    /// A local-file command receives only an opaque file id; Resolve turns it back into a real path
    /// here, inside Revit, through a resolver the Gardetec pane publishes in AppDomain data under
    /// <see cref="ResolverDataKey"/>.  When nothing is published there is no local-file session, and
    /// an id is reported as not resolvable.
    /// </summary>
    public static class LocalFileAccess
    {
        /// <summary>
        /// AppDomain slot for a Func&lt;string, string&gt; that maps an id to a JSON record, or
        /// returns null for an unknown id; because Resolve reads it on every call, a resolver
        /// published later is still picked up.
        /// </summary>
        public const string ResolverDataKey = "Gardetec.LocalFiles.Resolve";

        /// <summary>
        /// AppDomain slot for the pane's scrubber (Func&lt;string, string&gt;), used by
        /// <see cref="ScrubKnown"/>.  With no published scrubber, text is returned unchanged.
        /// </summary>
        public const string ScrubDataKey = "Gardetec.LocalFiles.Scrub";

        /// <summary>
        /// AppDomain slot for the pane's remember method (Action&lt;string&gt;), used by
        /// <see cref="RememberDerived"/> so a command can add paths it derived from an attached file
        /// to the scrubber's known set.
        /// </summary>
        public const string RememberDataKey = "Gardetec.LocalFiles.Remember";

        /// <summary>The largest accepted file size (2 GB).</summary>
        public const long MaxBytes = 2147483648L;

        /// <summary>The id shape: f_ then 12 hex digits.</summary>
        private static readonly Regex IdPattern = new Regex("^f_[0-9a-f]{12}$", RegexOptions.CultureInvariant);

        /// <summary>Executables / scripts are never opened.</summary>
        private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "exe", "dll", "bat", "cmd", "ps1", "vbs", "js", "msi", "scr", "com", "lnk" };

        /// <summary>
        /// The pattern is anchored and case-sensitive, so f_0123456789ab passes while uppercase hex
        /// digits, surrounding spaces or a 13th digit fail; Resolve trims before calling this.
        /// </summary>
        public static bool IsValidId(string fileRefId) { return fileRefId != null && IdPattern.IsMatch(fileRefId); }

        /// <summary>
        /// Resolve an attached-file id to its path + metadata.  A missing id, a blocked extension, a
        /// file gone from disk or one over the size cap are all refused before a byte is read.
        /// Reads AppDomain data <see cref="ResolverDataKey"/> = Func&lt;string, string&gt;(id) → JSON
        /// { path, name, ext, bytes }, or null when the id is unknown to this Revit session.
        /// </summary>
        public static LocalFile Resolve(string fileRefId)
        {
            // A null id becomes empty, so the next check gives the "required" message instead of a
            // NullReferenceException; trimming lets an id pasted with stray spaces still match.
            string id = (fileRefId ?? "").Trim();
            if (id.Length == 0) throw new ArgumentException("fileRefId is required: the f_… id the Gardetec pane gave the attached file.");
            // Short caps the echoed id at 40 characters, so a long bogus value cannot flood the
            // error text.
            if (!IsValidId(id)) throw new ArgumentException("fileRefId '" + Short(id) + "' is not a Gardetec file id (f_ followed by 12 hex digits).");

            object published = null;
            // A failing GetData is swallowed, so an unreadable slot ends in the same "no files
            // attached" error as an empty one.
            try { published = AppDomain.CurrentDomain.GetData(ResolverDataKey); } catch (Exception) { }
            // The as-cast also turns a delegate of any other type into null, which counts as no
            // session.
            Func<string, string> lookup = published as Func<string, string>;
            if (lookup == null)
                throw new ArgumentException("No files are attached in this Revit session: files are registered when the user adds them in the Gardetec pane. Ask the user to attach the file there.");

            string json;
            // A resolver that throws is treated like one returning null: both give the unknown-id
            // error below.
            try { json = lookup(id); } catch (Exception) { json = null; }
            if (string.IsNullOrEmpty(json))
                throw new ArgumentException("Unknown fileRefId '" + id + "': it was attached in an earlier Revit session or never attached. Ask the user to attach the file again in the Gardetec pane.");

            JObject o = JObject.Parse(json);
            // Bytes from the record is only provisional; on success it is overwritten with the
            // size measured on disk.
            var file = new LocalFile
            {
                FileRefId = id,
                Path = (string)o["path"],
                Name = (string)o["name"],
                Ext = ((string)o["ext"] ?? "").ToLowerInvariant(),
                Bytes = o["bytes"] != null ? (long)o["bytes"] : 0L
            };
            // The checks run in the order extension, existence, size, so a blocked type is refused
            // even when the file is gone; no file is opened, since FileInfo.Length reads
            // file-system metadata.
            if (Blocked.Contains(file.Ext)) throw new ArgumentException("." + file.Ext + " files are never opened by Gardetec.");
            if (string.IsNullOrEmpty(file.Path) || !File.Exists(file.Path)) throw new ArgumentException("'" + file.Name + "' is no longer where it was attached from on this PC (moved, renamed or deleted). Ask the user to attach it again.");
            long onDisk = new FileInfo(file.Path).Length;
            // MaxBytes is 2^31 bytes and the test is strictly greater, so a file of exactly
            // 2147483648 bytes is still accepted.
            if (onDisk > MaxBytes) throw new ArgumentException("'" + file.Name + "' is over 2 GB, the most Gardetec accepts.");
            file.Bytes = onDisk; // the size NOW, not at attach time
            return file;
        }

        /// <summary>
        /// Replaces, case-insensitively, every known path for an attached file with its display name:
        /// <paramref name="file"/>'s own path and any <paramref name="extraPaths"/> the command knows.
        /// The folders holding those paths are replaced afterwards with a neutral marker.
        /// </summary>
        public static string Scrub(string text, LocalFile file, params string[] extraPaths)
        {
            // Null and empty text come back unchanged, so callers need no guard.
            if (text == null || text.Length == 0) return text;
            var pairs = new List<KeyValuePair<string, string>>();
            // Each pair maps a full path to the text that replaces it: the file's display name, or
            // for an extra path its last segment, so C:\Work\Job\plan.dwg becomes plan.dwg.
            if (file != null && !string.IsNullOrEmpty(file.Path)) pairs.Add(new KeyValuePair<string, string>(file.Path, file.Name));
            if (extraPaths != null) foreach (string p in extraPaths) if (!string.IsNullOrEmpty(p)) pairs.Add(new KeyValuePair<string, string>(p, Path.GetFileName(p)));

            // Parent folders of the known paths, longest first.
            IEnumerable<string> folders = pairs.Select(kv => Path.GetDirectoryName(kv.Key))
                                               .Where(d => !string.IsNullOrEmpty(d) && d.Length > 3) // never a drive root
                                               .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(d => d.Length).ToList();

            // Longest path first, so a path is never partly replaced by a shorter one.
            string outText = text;
            foreach (KeyValuePair<string, string> kv in pairs.OrderByDescending(kv => kv.Key.Length))
                outText = ReplacePath(outText, kv.Key, kv.Value);
            // Example: with C:\Work\Job\plan.dwg known, the file pass leaves plan.dwg, and only
            // other files under C:\Work\Job turn into (folder on this PC)\name; running folders
            // first would give (folder on this PC)\plan.dwg.
            foreach (string folder in folders) outText = ReplacePath(outText, folder, "(folder on this PC)"); // after: the file paths above are longer
            return outText;
        }

        /// <summary>
        /// Runs <paramref name="text"/> through the scrubber the pane published under
        /// <see cref="ScrubDataKey"/>.  No scrubber, or one that fails, leaves the text unchanged.
        /// </summary>
        public static string ScrubKnown(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Func<string, string> scrub = null;
            try { scrub = AppDomain.CurrentDomain.GetData(ScrubDataKey) as Func<string, string>; } catch (Exception) { }
            if (scrub == null) return text;
            // A scrubber that returns null or throws leaves the original text, so a failing pane
            // never blanks a result.
            try { return scrub(text) ?? text; } catch (Exception) { return text; }
        }

        /// <summary>
        /// Hands each non-empty path to the remember method the pane published under
        /// <see cref="RememberDataKey"/>.  Does nothing when none is published.
        /// </summary>
        public static void RememberDerived(params string[] paths)
        {
            Action<string> remember = null;
            try { remember = AppDomain.CurrentDomain.GetData(RememberDataKey) as Action<string>; } catch (Exception) { }
            // Paths go to the delegate one at a time; empty entries are skipped, and a call that
            // throws is ignored so the remaining paths are still remembered.
            if (remember == null || paths == null) return;
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                try { remember(path); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Replace <paramref name="path"/> (a Windows path — backslashes / slashes, case-insensitive)
        /// by <paramref name="replacement"/> wherever it appears: every literal char is regex-escaped
        /// and each separator (\ or /) matches a run of either separator.
        /// '$' inside the replacement is escaped so it cannot be read as a capture ref.
        /// </summary>
        private static string ReplacePath(string text, string path, string replacement)
        {
            // Forward slashes become backslashes first, so both spellings escape the same way.
            // Example: C:/Work\Job escapes to C:\\Work\\Job, and each escaped pair becomes [\\/]+,
            // so text reading C:\Work//Job also matches.
            string pattern = Regex.Escape(path.Replace('/', '\\')).Replace(@"\\", @"[\\/]+");
            return Regex.Replace(text, pattern,
                (replacement ?? "").Replace("$", "$$"),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Only called with the trimmed, non-null id from Resolve.
        /// </summary>
        private static string Short(string s) { return s.Length > 40 ? s.Substring(0, 40) + "…" : s; }
    }
}
