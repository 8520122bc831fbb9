/*
 * Keeps an in-memory table of files the user attached, each under a random opaque id, and decides
 * for each file whether it is uploaded with a message or left on disk to be read in place.
 * Register checks a path and then either returns the existing entry for that path or adds a new
 * one. AddAll runs Register over a batch and builds the panel event from Describe, which leaves
 * the path out. The static constructor publishes ResolveJson, ScrubText and RememberDerived as
 * delegates in AppDomain data slots, so other code reaches them by key rather than by type.
 * ScrubText reads both the attachment table and the derived-path set, so any path that Register or
 * RememberDerived has added is masked in later outgoing text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Utils;
using RevitMCPSDK.API.Base;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The attached-file facts Gardetec needs, in one place.
    ///
    /// A file's path is never shown to the model:
    ///
    /// - <see cref="Register"/> resolves a user-chosen path to an opaque id,
    ///   and <see cref="ResolveJson"/> hands the path back only to whoever
    ///   asks with that id.
    ///
    /// - <see cref="ScrubText"/> is handed strings bound for the AI and removes
    ///   every known or derived local path from them. Separators are matched
    ///   loosely, so a path embedded in a serialised, JSON-escaped result is
    ///   scrubbed too.
    ///
    /// - <see cref="RememberDerived"/> records paths Gardetec derived rather than
    ///   had attached, so those are scrubbed as well.
    /// </summary>
    internal static class LocalFileRegistry
    {
        /// <summary>AppDomain data slot for the JSON resolver.</summary>
        internal const string ResolverDataKey = "Gardetec.LocalFiles.Resolve";

        /// <summary>AppDomain data slot for the scrubbing function.</summary>
        internal const string ScrubDataKey = "Gardetec.LocalFiles.Scrub";

        /// <summary>AppDomain data slot for the register-a-derived-path function.</summary>
        internal const string RememberDataKey = "Gardetec.LocalFiles.Remember";

        /// <summary>
        /// The most derived paths remembered. The cap only keeps a pathological
        /// write loop from growing the remembered set without limit.
        /// </summary>
        internal const int MaxDerived = 2000;

        /// <summary>Most bytes one attachment may carry (2 GB).</summary>
        internal const long MaxBytes = 2L * 1024L * 1024L * 1024L;

        /// <summary>Attachments one Revit session may hold at once.</summary>
        internal const int MaxEntries = 1000;

        /// <summary>Image uploads above this go in locally rather than being rejected.</summary>
        internal const long MaxImageUploadBytes = 5L * 1024L * 1024L;

        /// <summary>PDF uploads above this go in locally.</summary>
        internal const long MaxPdfUploadBytes = 7000000L;

        /// <summary>Document uploads above this go in locally (same limit as PDF).</summary>
        internal const long MaxDocumentUploadBytes = 7000000L;

        /// <summary>Below the ceiling the file rides the message like any upload.</summary>
        internal const string RouteUpload = "upload";

        /// <summary>Too large to upload: it stays on this PC and is read in place.</summary>
        internal const string RouteLocal = "local";

        /// <summary>
        /// Extensions are stored without the dot and compared case-insensitively, matching what
        /// ExtensionOf returns. Register checks this set before it touches the file system.
        /// </summary>
        private static readonly HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Programs, scripts, shortcuts: nothing for a drawing assistant to read,
            // and an accidentally dropped .exe should not travel.
            "exe", "dll", "bat", "cmd", "ps1", "vbs", "js", "msi", "scr", "com", "lnk"
        };

        /// <summary>
        /// Image extensions, which RouteFor measures against MaxImageUploadBytes. RouteFor tests
        /// pdf separately, so pdf appears in neither set.
        /// </summary>
        private static readonly HashSet<string> ImageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "png", "jpg", "jpeg", "gif", "webp"
        };

        /// <summary>
        /// Text and office formats that share the PDF ceiling in RouteFor. Any extension outside
        /// these sets, other than pdf, is always routed local.
        /// </summary>
        private static readonly HashSet<string> DocumentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "csv", "tsv", "xlsx", "docx", "json", "xml", "txt", "md", "ifc", "dxf"
        };

        /// <summary>
        /// Attachment table keyed by FileRefId with ordinal comparison, so ids match exactly.
        /// Lookups by path scan the values instead. Clear empties it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> Entries
            = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// Every local path Gardetec derived rather than had chosen, keyed by its
        /// full path. Memory only.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> Derived
            = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registering one path twice must not grow the registry twice, so
        /// lookup and insert happen under this lock.
        /// </summary>
        private static readonly object RegisterGate = new object();

        /// <summary>The plugin's logger.</summary>
        private static readonly Logger Log = new Logger();

        /// <summary>
        /// Runs once, before the first use of any member, so the delegates are published as soon as
        /// anything touches the class.
        /// </summary>
        static LocalFileRegistry()
        {
            Publish();
        }

        /// <summary>
        /// Publish the resolver, scrubber and remember delegates in the
        /// AppDomain's data slots. Idempotent; the static constructor calls it.
        /// </summary>
        internal static void Publish()
        {
            // Any exception is logged and swallowed, so a failure here does not escape the static
            // constructor as a type-initialisation error.
            try
            {
                // Binding the method groups to typed locals first means each slot holds a Func or
                // Action of a known shape, which a reader can cast back.
                Func<string, string> resolve = ResolveJson;
                Func<string, string> scrub = ScrubText;
                Action<string> remember = RememberDerived;
                AppDomain.CurrentDomain.SetData(ResolverDataKey, resolve);
                AppDomain.CurrentDomain.SetData(ScrubDataKey, scrub);
                AppDomain.CurrentDomain.SetData(RememberDataKey, remember);
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec files: the registry resolver could not be published: {0}", ex.Message);
            }
        }

        /// <param name="fileName">Bare name or full path; the text after the final dot, lower-cased.</param>
        internal static string ExtensionOf(string fileName)
        {
            // A null name becomes empty. Example: C:\a\Plan.PDF gives .PDF and then pdf. A name
            // with no dot, or one ending in a dot, gives no extension.
            string ext = Path.GetExtension(fileName ?? "");
            return string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.').ToLowerInvariant();
        }

        internal static bool IsBlocked(string ext)
        {
            // Expects the lower-case, dot-free form that ExtensionOf produces, although the set
            // ignores case anyway. A null extension is looked up as empty and so is not blocked.
            return Blocked.Contains(ext ?? "");
        }

        /// <summary>
        /// Where a file goes on attach: through the send path, or locally for
        /// the model to read from disk at its request.
        /// </summary>
        internal static string RouteFor(string ext, long bytes)
        {
            // Each limit is inclusive: a png of exactly 5,242,880 bytes uploads, and one byte more
            // goes local. The pdf comparison is case-sensitive, so ext must already be lower-case,
            // as ExtensionOf returns it.
            if (ImageTypes.Contains(ext))
                return bytes <= MaxImageUploadBytes ? RouteUpload : RouteLocal;
            if (ext == "pdf")
                return bytes <= MaxPdfUploadBytes ? RouteUpload : RouteLocal;
            if (DocumentTypes.Contains(ext))
                return bytes <= MaxDocumentUploadBytes ? RouteUpload : RouteLocal;
            // Unrecognised types are never uploaded.
            return RouteLocal;
        }

        /// <summary>Resolve a user-chosen path, or refuse it with a reason fit to show.</summary>
        internal static Outcome Register(string path)
        {
            // Declared outside the try so that the catch can still report whatever name and
            // extension were worked out before a failure.
            string name = "";
            string ext = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return Refuse("", "", "The file has no path on this PC.");
                }

                // GetFullPath makes a relative path absolute against the current directory and
                // normalises it. The stored path is what duplicate checks and scrubbing compare
                // against. If GetFullPath throws on a malformed path, the catch turns that into a
                // refusal.
                string full = Path.GetFullPath(path);
                name = Path.GetFileName(full);
                ext = ExtensionOf(name);
                // The extension check comes before any disk access, so a blocked type is refused
                // even when the file does not exist.
                if (IsBlocked(ext))
                {
                    return Refuse(name, ext, "." + ext + " files are never accepted: Gardetec does not take programs or scripts.");
                }

                // Without this check, a folder would fail FileInfo.Exists and be refused with the
                // misleading "no longer on this PC" reason.
                if (Directory.Exists(full))
                {
                    return Refuse(name, ext, "That is a folder; attach the files inside it.");
                }

                var info = new FileInfo(full);
                if (!info.Exists)
                {
                    return Refuse(name, ext, "The file is no longer on this PC.");
                }

                // A file of exactly MaxBytes is still accepted.
                if (info.Length > MaxBytes)
                {
                    return Refuse(name, ext, "The file is over 2 GB, the most Gardetec accepts.");
                }

                // The gate is held across the lookup, the count check and the insert. This stops
                // two threads registering the same new path from both missing it and adding two
                // ids.
                lock (RegisterGate)
                {
                    // The same path twice (a drop plus the folder picker) keeps its id.
                    Entry existing = Entries.Values.FirstOrDefault(delegate(Entry e)
                    {
                        // A linear scan over at most MaxEntries entries, matching the full path
                        // without regard to case.
                        return string.Equals(e.Path, full, StringComparison.OrdinalIgnoreCase);
                    });
                    if (existing != null)
                    {
                        // A repeat refreshes the size and route, since the file may have changed
                        // since it was first registered. The id, name, ext and AddedAt keep their
                        // first values.
                        existing.Bytes = info.Length;
                        existing.Route = RouteFor(existing.Ext, info.Length);
                        return new Outcome { Entry = existing, Name = existing.Name, Ext = existing.Ext };
                    }

                    // Checked only for new paths, so registering a path that is already known
                    // still succeeds when the table is full.
                    if (Entries.Count >= MaxEntries)
                    {
                        return Refuse(name, ext, "This Revit session already holds " + MaxEntries + " attached files; restart Revit to clear them.");
                    }

                    // AddedAt is in UTC, so the round-trip format that ResolveJson writes ends
                    // with a Z.
                    var entry = new Entry
                    {
                        FileRefId = NewId(),
                        Path = full,
                        Name = name,
                        Ext = ext,
                        Bytes = info.Length,
                        AddedAt = DateTime.UtcNow,
                        Route = RouteFor(ext, info.Length)
                    };
                    // Uses the indexer rather than TryAdd because NewId has already confirmed the
                    // id is unused and the gate keeps other registrations out.
                    Entries[entry.FileRefId] = entry;
                    // This debug line carries the full path, which stays in the local log. The
                    // info line that AddAll writes carries no path.
                    Log.Debug("Gardetec files: registered {0} as {1}", full, entry.FileRefId);
                    return new Outcome { Entry = entry, Name = name, Ext = ext };
                }
            }
            catch (Exception ex)
            {
                // Only this PC's log sees the path; the user gets a plain reason.
                Log.Debug("Gardetec files: could not register {0}: {1}", path, ex.Message);
                // Every unexpected failure, including GetFullPath or FileInfo throwing, ends as a
                // refusal rather than an exception passed to the caller.
                return Refuse(name, ext, "Gardetec could not read that file's details on this PC.");
            }
        }

        internal static Entry Get(string fileRefId)
        {
            Entry entry;
            // A null id short-circuits to null before the dictionary lookup, which would throw on
            // a null key.
            return fileRefId != null && Entries.TryGetValue(fileRefId, out entry) ? entry : null;
        }

        internal static int Count
        {
            get { return Entries.Count; }
        }

        internal static void Clear()
        {
            // Removes attachments only. Paths in Derived stay remembered and are still scrubbed.
            Entries.Clear();
        }

        /// <summary>
        /// JSON-string hook published for the bridge. The path leaves this
        /// method as a value to be read, never as part of a sentence.
        /// </summary>
        internal static string ResolveJson(string fileRefId)
        {
            // Returns null for an unknown or null id, so a caller can tell a missing entry apart
            // from any JSON result.
            Entry entry = Get(fileRefId);
            if (entry == null)
            {
                return null;
            }

            // Unlike Describe, this object carries the path and AddedAt but not the route.
            // Formatting.None keeps it on one compact line.
            return new JObject
            {
                ["fileRefId"] = entry.FileRefId,
                ["path"] = entry.Path,
                ["name"] = entry.Name,
                ["ext"] = entry.Ext,
                ["bytes"] = entry.Bytes,
                ["addedAt"] = entry.AddedAt.ToString("o")
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// Remember a local path Gardetec derived, so <see cref="ScrubText"/>
        /// removes it too. Capped at <see cref="MaxDerived"/>; idempotent.
        /// </summary>
        internal static void RememberDerived(string path)
        {
            // Blank input is ignored rather than resolved against the current directory.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // Normalised the same way Register normalises, so a derived path and an attached
                // path that name the same file collapse into one when ScrubText removes
                // duplicates.
                string full = Path.GetFullPath(path);
                // Once the set holds MaxDerived paths, new paths are dropped without notice. A
                // path already in the set is still written, which leaves the count unchanged.
                if (Derived.Count < MaxDerived || Derived.ContainsKey(full))
                {
                    // The byte value is never read; the dictionary serves only as a concurrent
                    // set.
                    Derived[full] = 0;
                }
            }
            catch (Exception)
            {
                // A path that cannot be resolved cannot be matched either.
            }
        }

        /// <summary>
        /// Strip every attached path from outbound text. Only paths this
        /// session knows belong to local files are touched, so an ordinary
        /// sentence is returned unchanged and byte-for-byte intact.
        /// </summary>
        internal static string ScrubText(string text)
        {
            // Null and empty text pass through unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            try
            {
                // Every path this session knows is a local file: the attachments
                // and the paths that were derived.
                var paths = Entries.Values.Select(delegate(Entry e) { return e.Path; })
                    .Concat(Derived.Keys)
                    .Where(delegate(string p) { return !string.IsNullOrEmpty(p); })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The attachment and derived paths are gathered once per call, so a path
                // registered while a scrub runs is matched only on a later call. With no known
                // paths, the same string instance is returned.
                if (paths.Count == 0)
                {
                    return text;
                }

                string scrubbed = text;

                // Longest paths first: a path nested inside another is replaced whole.
                foreach (string path in paths.OrderByDescending(delegate(string p) { return p.Length; }))
                {
                    // The file name serves as a cheap prefilter. Every match of the full path ends
                    // in the name, so when the name is absent the regex is skipped.
                    string name = Path.GetFileName(path);
                    if (string.IsNullOrEmpty(name) || scrubbed.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Each file path is replaced by its bare name, so the model still sees which
                    // file is meant. Both C:\Jobs\A\plan.pdf and its JSON-escaped form with
                    // doubled backslashes become plan.pdf.
                    scrubbed = ReplacePath(scrubbed, path, name);
                }

                // Then the folders holding them, longest first, replaced by a
                // neutral marker. Drive roots are left alone.
                foreach (string dir in paths
                    .Select(delegate(string p) { return Path.GetDirectoryName(p); })
                    .Where(delegate(string d) { return !string.IsNullOrEmpty(d) && d.Length > 3; })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(delegate(string d) { return d.Length; }))
                {
                    // The Length > 3 filter drops drive roots such as C:\ (three characters) as
                    // well as empty directory names. File paths are already reduced to names at
                    // this point, so this pass only meets folders mentioned on their own or paths
                    // to other files in them. Example: with C:\Jobs\A\plan.pdf known,
                    // C:\Jobs\A\notes.txt becomes (folder on this PC)\notes.txt.
                    string leaf = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(leaf) || scrubbed.IndexOf(leaf, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // Longest folders go first, so C:\Jobs\A is replaced before C:\Jobs. In the
                    // other order the text would become (folder on this PC)\A and C:\Jobs\A would
                    // no longer match.
                    scrubbed = ReplacePath(scrubbed, dir, "(folder on this PC)");
                }

                return scrubbed;
            }
            catch (Exception ex)
            {
                // Failing open is right here: a crash must not swallow the chat.
                // Nothing path-like is logged.
                Log.Debug("Gardetec files: scrub failed: {0}", ex.Message);
                return text;
            }
        }

        /// <summary>
        /// Replace <paramref name="path"/> in <paramref name="text"/>, case-insensitively
        /// and whatever run of slashes or backslashes separates its parts.
        /// </summary>
        private static string ReplacePath(string text, string path, string replacement)
        {
            // Forward slashes are first turned into backslashes, Regex.Escape then doubles each
            // backslash, and each escaped backslash becomes [\\/]+. Example: C:\Jobs\plan.pdf
            // becomes the pattern C:[\\/]+Jobs[\\/]+plan\.pdf, which matches C:/Jobs/plan.pdf and
            // the doubled-backslash JSON form alike.
            // The trailing lookahead stops a match that would end partway through a longer name,
            // such as C:\Jobs\A inside C:\Jobs\AB or plan.pdf inside plan.pdf.bak.
            string pattern = Regex.Escape(path.Replace('/', '\\')).Replace(@"\\", @"[\\/]+") + @"(?![\w-]|\.\w)";
            // Any $ in the replacement is doubled, so Regex.Replace inserts it literally instead
            // of reading it as a group reference. A null replacement becomes empty.
            return Regex.Replace(text, pattern, (replacement ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>The safe fields the panel and bridge may see; the path is not one of them.</summary>
        internal static JObject Describe(Entry entry)
        {
            // Includes the route, which ResolveJson leaves out, so the panel can show per file
            // whether it uploads or stays local.
            return new JObject
            {
                ["fileRefId"] = entry.FileRefId,
                ["name"] = entry.Name,
                ["ext"] = entry.Ext,
                ["bytes"] = entry.Bytes,
                ["route"] = entry.Route
            };
        }

        /// <summary>
        /// Turn a batch of picked/dropped/pasted paths into the event the panel
        /// hears: the ones Gardetec can use, and the ones it refuses with a reason.
        /// </summary>
        internal static JObject AddAll(IEnumerable<string> paths, bool cancelled)
        {
            var files = new JArray();
            var refused = new JArray();
            // Holds the ids already added in this batch. A path listed twice, or two spellings
            // that resolve to one full path, therefore produce a single entry.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null batch is treated as empty and produces a payload with an empty files array.
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                // Each path is registered on its own, so a refusal for one path does not stop the
                // rest.
                Outcome outcome = Register(path);
                if (outcome.Entry != null)
                {
                    // id is the entry's own; the same path twice keeps one chip.
                    if (!seen.Add(outcome.Entry.FileRefId))
                    {
                        continue;
                    }

                    JObject described = Describe(outcome.Entry);
                    files.Add(described);

                    // One line per file added, never the path: the name, the type,
                    // and where the file goes (upload or stay local).
                    Log.Info("{0}", AddedLogLine(described));
                    continue;
                }

                // A refusal keeps the name and ext, which may be empty if the failure came before
                // they were worked out, plus the reason Register chose.
                var skip = new JObject
                {
                    ["name"] = outcome.Name,
                    ["ext"] = outcome.Ext,
                    ["reason"] = outcome.Reason
                };
                refused.Add(skip);
                Log.Info("{0}", RefusedLogLine(skip));
            }

            var payload = new JObject
            {
                ["type"] = "bridge.files.added",
                ["files"] = files
            };
            // The refused and cancelled fields appear only when they apply, so a consumer must
            // read their absence as none and false.
            if (refused.Count > 0)
            {
                payload["refused"] = refused;
            }

            if (cancelled)
            {
                // Not an error: the user closed the picker.
                payload["cancelled"] = true;
            }

            return payload;
        }

        /// <summary>The one diagnostic line an added file logs; no path.</summary>
        internal static string AddedLogLine(JObject described)
        {
            // Fields are read back from the JSON that Describe built rather than from the entry,
            // so this log line and the panel event always agree.
            return string.Format(
                "Gardetec files: added {0} {1} (ext {2}, {3} bytes, route {4})",
                (string)described["fileRefId"],
                (string)described["name"],
                (string)described["ext"],
                (long)described["bytes"],
                (string)described["route"]);
        }

        /// <summary>
        /// The one diagnostic line a refused file logs: name, ext and the
        /// user-facing reason.
        /// </summary>
        internal static string RefusedLogLine(JObject refusal)
        {
            // Built from the same refusal object that AddAll sends, so the log states the same
            // reason the user sees.
            return string.Format(
                "Gardetec files: refused {0} (ext {1}): {2}",
                (string)refusal["name"],
                (string)refusal["ext"],
                (string)refusal["reason"]);
        }

        private static Outcome Refuse(string name, string ext, string reason)
        {
            // An Outcome with no Entry; AddAll tells refusals apart from successes by that null.
            return new Outcome { Name = name ?? "", Ext = ext ?? "", Reason = reason };
        }

        private static string NewId()
        {
            // Six random bytes become twelve lower-case hex digits after an f_ prefix, for example
            // f_0a1b2c3d4e5f.
            var bytes = new byte[6];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // The loop repeats only when a candidate collides with an existing id. With at
                // most MaxEntries ids among 2^48 possible values, a retry is rare.
                while (true)
                {
                    rng.GetBytes(bytes);
                    string candidate = "f_" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    if (!Entries.ContainsKey(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }

        /// <summary>
        /// One mutable record per attachment. Register updates Bytes and Route in place on a
        /// repeat, so anyone holding the Entry sees the new values.
        /// </summary>
        internal sealed class Entry
        {
            internal string FileRefId;
            internal string Path;
            internal string Name;
            internal string Ext;
            internal long Bytes;
            internal DateTime AddedAt;
            internal string Route;
        }

        /// <summary>
        /// On success Entry is set; on refusal Reason is set. Name and Ext are filled in both
        /// cases, as far as they are known.
        /// </summary>
        internal sealed class Outcome
        {
            internal Entry Entry;
            internal string Name;
            internal string Ext;
            internal string Reason;
        }
    }
}
