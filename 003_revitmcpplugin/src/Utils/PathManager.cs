/*
 * Where the add-in's files are. In the versioned layout (the add-in runs from
 * <data>\versions\<version>\, see VeldaVio.Layout) the data folder is <data> and the active payload
 * starts as the running version's folder. Outside it (a developer build, an install from before
 * the loader) everything sits beside the add-in: the data folder is the add-in's folder and the
 * payload is the add-in's folder with its Commands\ beside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using VeldaVio;

namespace revit_mcp_plugin.Utils
{
    public static class PathManager
    {
        private static volatile string _activePayload;

        /// <summary>The folder RevitMCPPlugin.dll runs from.</summary>
        public static string RunningDirectory => Path.GetDirectoryName(typeof(PathManager).Assembly.Location);

        public static bool IsVersionedLayout => Layout.VersionOf(RunningDirectory) != null;

        /// <summary>The running version: the versions\ folder name, else the assembly's version.</summary>
        public static string RunningVersion =>
            Layout.VersionOf(RunningDirectory) ?? typeof(PathManager).Assembly.GetName().Version.ToString();

        public static string GetAppDataDirectoryPath() => Layout.DataDirFor(RunningDirectory);

        public static string GetVersionsDirectoryPath() => Path.Combine(GetAppDataDirectoryPath(), Layout.VersionsFolder);

        public static string GetPendingDirectoryPath() => Path.Combine(GetAppDataDirectoryPath(), Layout.PendingFolder);

        public static string GetInstallStatePath() => Path.Combine(GetAppDataDirectoryPath(), Layout.CurrentFile);

        public static string GetLogsDirectoryPath()
        {
            string dir = Path.Combine(GetAppDataDirectoryPath(), "Logs");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The registry file PayloadRegistry builds and ConfigurationManager reads.</summary>
        public static string GetCommandRegistryFilePath(bool ensureDirectory)
        {
            string dir = GetAppDataDirectoryPath();
            if (ensureDirectory) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "commandRegistry.json");
        }

        /// <summary>The active payload's folder (payload.json, Commands\, panel\).</summary>
        public static string GetPayloadDirectoryPath() => _activePayload ?? RunningDirectory;

        public static string GetPayloadCommandsDirectoryPath() => Path.Combine(GetPayloadDirectoryPath(), "Commands");

        public static string GetPanelDirectoryPath() => Path.Combine(GetPayloadDirectoryPath(), "panel");

        /// <summary>Points the active payload at another version folder (after a hot apply).</summary>
        public static void SetActivePayload(string payloadDirectory)
        {
            _activePayload = payloadDirectory;
        }

        /// <summary>
        /// The active payload's version: its versions\ folder name. Outside the versioned layout the
        /// payload is the build beside the add-in, named by the add-in's version and a fingerprint
        /// of its Commands\ (command.json files and DLLs), so a rebuilt command set counts as new.
        /// </summary>
        public static string ActivePayloadVersion
        {
            get
            {
                string dir = GetPayloadDirectoryPath();
                string version = Layout.VersionOf(dir);
                if (version != null) return version;
                if (IsVersionedLayout) return null;
                string commands = GetPayloadCommandsDirectoryPath();
                if (!Directory.Exists(commands)) return null;
                var text = new StringBuilder();
                foreach (var f in Directory.GetFiles(commands, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var info = new FileInfo(f);
                    text.Append(f).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
                }
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
                return RunningVersion + "-dev." + Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
            }
        }
    }
}
