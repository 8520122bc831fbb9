/*
 * Maps an add-in folder to its data root and version name, reads and writes the start marker that
 * records which version and process are still booting, and compares payload folders by their
 * payload.json bytes. DataDirFor builds on VersionOf. MarkerText writes the format that
 * ParseMarker reads back, and MarkerOwnedBy uses ParseMarker too, so all three agree on it.
 * StartupRules holds the one rule for when a boot may clear the marker.
 */
using System;
using System.IO;

namespace VeldaVio
{
    /// <summary>
    /// The on-disk layout under %ProgramData%\revit_mcp_plugin\:
    ///
    /// <code>
    /// versions\
    ///     1.0.0\                 an installed payload (payload.json, Commands\)
    /// pending\
    ///     1.2.3\                 an update waiting to be applied
    ///         .complete          the staged payload is whole
    /// current.json               { "version": "...", "previous": "...", "bad": [...] }
    /// booting.marker             version and process id of a start still in progress
    /// </code>
    /// </summary>
    internal static class Layout
    {
        internal const string DataFolderName = "revit_mcp_plugin";
        internal const string VersionsFolder = "versions";
        internal const string PendingFolder = "pending";
        internal const string CurrentFile = "current.json";
        internal const string MarkerFile = "booting.marker";
        internal const string CompleteFile = ".complete";
        internal const string PayloadFile = "payload.json";

        internal const string PluginDll = "RevitMCPPlugin.dll";
        internal const string PluginClass = "revit_mcp_plugin.Core.Application";

        /// <summary>
        /// The data root for an assembly folder: two levels up when the folder sits in
        /// versions\&lt;name&gt;\, otherwise the folder itself.
        /// </summary>
        internal static string DataDirFor(string assemblyDir)
        {
            // Example: for C:\ProgramData\revit_mcp_plugin\versions\1.0.0\ the trailing separator
            // is trimmed, the first GetDirectoryName gives ...\versions and the second gives
            // ...\revit_mcp_plugin; any folder that VersionOf rejects is returned unchanged as its
            // own data root.
            return VersionOf(assemblyDir) == null
                ? assemblyDir
                : Path.GetDirectoryName(Path.GetDirectoryName(TrimEnd(assemblyDir)));
        }

        /// <summary>
        /// Which version a folder is: the name if it sits in exactly 'ProgramData root\
        /// versions\', otherwise null (the beta layout).
        /// </summary>
        internal static string VersionOf(string assemblyDir)
        {
            if (string.IsNullOrEmpty(assemblyDir))
            {
                return null;
            }

            // Trimming first makes a trailing separator harmless: GetDirectoryName of "...\1.0.0\"
            // would otherwise return "...\1.0.0" itself, and GetFileName would return an empty
            // name.
            string dir = TrimEnd(assemblyDir);
            string parent = Path.GetDirectoryName(dir);
            // The parent's name is compared ignoring case, so "Versions" also counts; a root path
            // with no parent stops here.
            if (string.IsNullOrEmpty(parent)
                || !string.Equals(Path.GetFileName(parent), VersionsFolder, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Require a grandparent: a bare 'versions\1.0.0\' is not a real layout.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(parent)))
            {
                return null;
            }

            // A folder name that fails Versions.IsSafe, for example one containing a space, gives
            // null, so that folder is treated as outside the versioned layout.
            string name = Path.GetFileName(dir);
            return Versions.IsSafe(name) ? name : null;
        }

        private static string TrimEnd(string dir)
        {
            return dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // ---------------------------------------------------------------
        //  booting.marker
        // ---------------------------------------------------------------

        /// <summary>
        /// The marker carries the version AND the pid that wrote it, in that order.
        /// Markers with a version only still parse.
        /// </summary>
        internal static string MarkerText(string version, int processId)
        {
            // Example: version "1.2.3" and process 4321 give "1.2.3\n4321\n", two
            // newline-terminated lines in the order ParseMarker expects.
            return version + "\n" + processId + "\n";
        }

        internal static bool ParseMarker(string text, out string version, out int processId)
        {
            version = null;
            processId = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Carriage returns are dropped so a marker with CRLF line endings parses the same; the
            // first line must pass IsSafe or the whole marker is rejected.
            string[] lines = text.Replace("\r", "").Split('\n');
            string v = lines[0].Trim();
            if (!Versions.IsSafe(v))
            {
                return false;
            }

            version = v;
            if (lines.Length > 1)
            {
                // A missing or non-numeric second line leaves processId at 0 while still returning
                // true, which is how a version-only marker parses.
                int.TryParse(lines[1].Trim(), out processId);
            }

            return true;
        }

        /// <summary>
        /// True only when the marker names OURSELVES. A version match alone is not enough:
        /// an old process that outlives a promotion would otherwise delete the new one's
        /// marker, and the next bad start could then never fall back.
        /// </summary>
        internal static bool MarkerOwnedBy(string text, int processId)
        {
            // Requiring processId != 0 means a version-only marker, whose pid parses as 0, is
            // never owned by anyone, even when the caller passes 0.
            return ParseMarker(text, out string _, out int pid) && pid == processId && processId != 0;
        }

        // ---------------------------------------------------------------
        //  Payload bytes
        // ---------------------------------------------------------------

        /// <summary>
        /// Whether two payload folders hold the same content, compared by the bytes of
        /// their payload.json. A missing or empty payload.json never matches.
        /// </summary>
        internal static bool SamePayload(string folderA, string folderB)
        {
            try
            {
                string a = Path.Combine(folderA, PayloadFile);
                string b = Path.Combine(folderB, PayloadFile);
                if (!File.Exists(a) || !File.Exists(b))
                {
                    return false;
                }

                byte[] da = File.ReadAllBytes(a);
                byte[] db = File.ReadAllBytes(b);
                // Only da is checked for emptiness: SequenceEqual also requires equal lengths, so
                // an empty db cannot match a non-empty da; read errors fall to the catch and count
                // as different.
                return da.Length > 0 && da.AsSpan().SequenceEqual(db);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Startup behavior, named and pure.
    /// </summary>
    internal static class StartupRules
    {
        /// <summary>
        /// How long after start a surviving marker is still treated as "our boot is
        /// still running". Past it the marker is a leftover and must not be able to mask
        /// a crash forever.
        /// </summary>
        internal static readonly TimeSpan MarkerGrace = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Whether the boot may clear booting.marker: once the commands loaded, or once
        /// <paramref name="uptime"/> (how long this process has been alive) reaches
        /// <see cref="MarkerGrace"/>.
        /// </summary>
        internal static bool ShouldClearMarker(bool commandsLoaded, TimeSpan uptime)
        {
            // Example: at 30 s uptime with commands not loaded, the marker stays; from 120 s on it
            // may be cleared whatever the commands did.
            return commandsLoaded || uptime >= MarkerGrace;
        }
    }
}
