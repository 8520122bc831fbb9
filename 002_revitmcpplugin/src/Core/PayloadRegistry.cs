/*
 * Rebuilds the command registry file from the command.json in each command set directory of the
 * active payload, keeping disabled flags by command name. SyncAtStartup compares the registry's
 * payloadVersion marker and command list with the active version, and calls Rebuild only when they
 * are stale. Rebuild reads the existing entries, gets the new list from Compute, and writes it
 * through a temporary file. Compute walks the set directories in name order and hands each
 * command.json to FromCommandJson. It passes in a file-existence check and a warning callback, so
 * the parsing step touches no disk itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The active command list is the command registry file. With Gardetec it is
    /// *derived*: each command set directory of the payload carries a
    /// command.json, and this class unions them into the registry.
    ///
    /// Invariants:
    ///  - Settings survive. A command that was disabled stays disabled by
    ///    command name; new entries are enabled. Unknown registry fields
    ///    (e.g. appVersion) survive too — we edit the JSON document, not the
    ///    typed object.
    ///  - A command whose assembly is missing for the running Revit year is
    ///    skipped with a warning; if no command is left, the registry is not
    ///    touched.
    ///
    /// Nothing here touches the Revit API; a stale payloadVersion marker
    /// just means a rebuild on the next startup.
    /// </summary>
    internal static class PayloadRegistry
    {
        /// <summary>
        /// Startup sync: rebuild from the payload when the registry's
        /// payloadVersion marker differs from the active payload version,
        /// or when no marker or no commands are present yet.
        /// </summary>
        internal static void SyncAtStartup(string revitYear, ILogger log)
        {
            // Any exception is logged and swallowed so startup continues with the registry as it
            // was. This includes malformed registry JSON from ReadRegistry and IO failures in
            // Rebuild.
            try
            {
                string version = PathManager.ActivePayloadVersion;
                if (version == null) return; // no active payload: nothing to sync

                string registryPath = PathManager.GetCommandRegistryFilePath(true);
                var doc = ReadRegistry(registryPath);
                // Case is ignored, so "1.2-RC" matches "1.2-rc". A missing marker casts to null
                // and never matches. An empty commands array forces a rebuild even when the marker
                // matches.
                bool upToDate = string.Equals((string)doc["payloadVersion"], version, StringComparison.OrdinalIgnoreCase)
                    && doc["commands"] is JArray { Count: > 0 };
                if (upToDate) return;

                Rebuild(PathManager.GetPayloadCommandsDirectoryPath(), version, revitYear, log);
            }
            catch (Exception ex)
            {
                log.Error("Gardetec updates: the command list could not be rebuilt from the payload: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the registry from the payload's command directories.
        /// Writes atomically (tmp + Replace) to the registry file.
        /// </summary>
        internal static void Rebuild(string payloadCommandsDir, string version, string revitYear, ILogger log)
        {
            // The registry is read again here because Rebuild can also be called on its own, not
            // only from SyncAtStartup.
            string registryPath = PathManager.GetCommandRegistryFilePath(true);
            var doc = ReadRegistry(registryPath);

            // The existing entries are used only to learn which command names are disabled. A
            // missing or non-array commands node gives an empty list, so every computed command
            // comes out enabled.
            var existing = doc["commands"] is JArray arr
                ? arr.ToObject<List<CommandConfig>>() ?? new List<CommandConfig>()
                : new List<CommandConfig>();

            var computed = Compute(payloadCommandsDir, revitYear, existing, log);
            // Returning before the write also leaves payloadVersion unchanged, so SyncAtStartup
            // tries again on the next startup.
            if (computed.Count == 0)
            {
                log.Warning(
                    "Gardetec updates: payload {0} lists no commands for Revit {1}; the registry is left as it was.",
                    version, revitYear);
                return;
            }

            // Only commands and payloadVersion are replaced; every other top-level property of the
            // parsed document is written back as read.
            doc["commands"] = JArray.FromObject(computed);
            doc["payloadVersion"] = version;

            // The text goes to a sibling .tmp file first, so a failed write leaves the registry
            // intact. File.Replace swaps the file in without a backup. File.Move handles the first
            // creation, because Replace needs an existing destination.
            string tmp = registryPath + ".tmp";
            File.WriteAllText(tmp, doc.ToString(Formatting.Indented));
            if (File.Exists(registryPath)) File.Replace(tmp, registryPath, null);
            else File.Move(tmp, registryPath);

            log.Info("Gardetec updates: command list rebuilt from payload {0} ({1} commands); settings untouched.",
                version, computed.Count);
        }

        private static JObject ReadRegistry(string path) =>
            File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();

        /// <summary>
        /// The pure computation: union the validated command entries across
        /// every set directory under <paramref name="payloadCommandsDir"/>,
        /// keeping commands disabled that are disabled in
        /// <paramref name="existing"/> (by command name; all others are enabled).
        ///
        /// A command only counts if its assemblyPath (relative to the set
        /// dir's Revit year folder) exists; otherwise a warning is logged.
        /// </summary>
        internal static List<CommandConfig> Compute(
            string payloadCommandsDir,
            string revitYear,
            IEnumerable<CommandConfig> existing,
            ILogger log)
        {
            // Ordinal comparison means a disabled name must match exactly, including case. A null
            // CommandName may enter the set, but it never matches because FromCommandJson skips
            // empty names.
            var disabled = new HashSet<string>(
                (existing ?? Enumerable.Empty<CommandConfig>())
                    .Where(c => c != null && !c.Enabled)
                    .Select(c => c.CommandName),
                StringComparer.Ordinal);

            var result = new List<CommandConfig>();
            if (!Directory.Exists(payloadCommandsDir)) return result;

            // Sorting names case-insensitively makes the winner of a command-name collision
            // independent of the order the file system returns.
            foreach (string setDir in Directory.GetDirectories(payloadCommandsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                string jsonPath = Path.Combine(setDir, "command.json");
                if (!File.Exists(jsonPath)) continue; // set without command.json: ships nothing to the registry

                string setName = Path.GetFileName(setDir);
                string commandJson = File.ReadAllText(jsonPath);
                // The check resolves the assembly under the set's year folder. For example,
                // assemblyPath Tools.dll with year 2025 looks for setDir\2025\Tools.dll.
                var entries = FromCommandJson(setName, commandJson, revitYear,
                    assembly => File.Exists(Path.Combine(setDir, revitYear, assembly)),
                    disabled,
                    missing => log.Warning(
                        "Gardetec updates: {0} names {1}, which is not in {2}\\{3}; skipped.",
                        jsonPath, missing, setName, revitYear));
                // The name check is ordinal, so duplicates inside one set are dropped after the
                // first as well.
                foreach (var e in entries)
                    if (!result.Any(r => r.CommandName == e.CommandName)) result.Add(e); // first set wins on a collision
            }
            return result;
        }

        /// <summary>
        /// The codec: parse one command.json of a set dir into registry
        /// entries — the payload schema (developer / commands[/assemblyPath,
        /// description]) to the registry schema (CommandConfig + developer).
        /// Pure by construction: <paramref name="assemblyExists"/> and
        /// <paramref name="missing"/> are seams.
        /// </summary>
        internal static List<CommandConfig> FromCommandJson(
            string setName,
            string commandJson,
            string revitYear,
            Func<string, bool> assemblyExists,
            ISet<string> disabled,
            Action<string> missing)
        {
            var result = new List<CommandConfig>();
            // Malformed JSON throws here and the exception propagates out of Compute and Rebuild.
            var doc = JObject.Parse(commandJson);
            var developer = doc["developer"] is JObject dev
                ? dev.ToObject<DeveloperInfo>()
                : new DeveloperInfo();

            // A document without a commands array yields no entries rather than an error.
            if (!(doc["commands"] is JArray commands)) return result;

            foreach (var cmd in commands)
            {
                string name = (string)cmd["commandName"];
                if (string.IsNullOrEmpty(name)) continue;

                string assembly = (string)cmd["assemblyPath"];
                // A set named Tools with no assemblyPath looks for Tools.dll.
                if (string.IsNullOrEmpty(assembly)) assembly = setName + ".dll";

                if (!assemblyExists(assembly))
                {
                    missing?.Invoke(assembly);
                    continue;
                }

                // Each entry lists only the running year as supported, and its path is relative to
                // the set: set Tools with Tools.dll becomes Tools\{VERSION}\Tools.dll. All entries
                // from one set share one DeveloperInfo instance.
                result.Add(new CommandConfig
                {
                    CommandName = name,
                    // {VERSION} stays literal; it is substituted later.
                    AssemblyPath = setName + "\\{VERSION}\\" + assembly,
                    Enabled = disabled == null || !disabled.Contains(name),
                    SupportedRevitVersions = new[] { revitYear },
                    Developer = developer ?? new DeveloperInfo(),
                    Description = (string)cmd["description"] ?? ""
                });
            }
            return result;
        }
    }
}
