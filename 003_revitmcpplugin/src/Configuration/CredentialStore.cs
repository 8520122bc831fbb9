using System;
using System.IO;
using revit_mcp_plugin.Core;

namespace revit_mcp_plugin.Configuration
{
    /// <summary>
    /// The Datum plugin credential (API key and its id) and the desktop bridge secret, each sealed
    /// for the current Windows user (ProtectedKey) in a file under the user's local app data
    /// (revit-mcp-plugin\credentials). A credential provisioned for one Revit instance is stored
    /// under its instance id; the one typed into Settings has no id, and an instance without its
    /// own key falls back to it.
    /// </summary>
    public static class CredentialStore
    {
        private const string ApiKey = "plugin-api-key";
        private const string CredentialId = "plugin-credential-id";
        private const string BridgeSecret = "bridge-secret";
        private static readonly object Gate = new object();

        public static string LoadPluginApiKey(string instanceId = null)
        {
            string key = Load(ApiKey, instanceId);
            return string.IsNullOrEmpty(key) && instanceId != null ? Load(ApiKey, null) : key;
        }

        public static void SavePluginApiKey(string apiKey) => Save(ApiKey, null, apiKey?.Trim());

        public static string LoadPluginCredentialId(string instanceId) => Load(CredentialId, instanceId);

        public static void SavePluginCredential(string apiKey, string credentialId, string instanceId)
        {
            Save(ApiKey, instanceId, apiKey);
            Save(CredentialId, instanceId, credentialId);
        }

        public static void ClearPluginApiKey(string instanceId)
        {
            Save(ApiKey, instanceId, null);
            Save(CredentialId, instanceId, null);
        }

        public static string LoadBridgeSecret(string instanceId) => Load(BridgeSecret, instanceId);

        public static void SaveBridgeSecret(string secret, string instanceId) => Save(BridgeSecret, instanceId, secret);

        public static void ClearBridgeSecret(string instanceId) => Save(BridgeSecret, instanceId, null);

        private static string PathOf(string name, string instanceId)
        {
            // Instance ids are GUIDs ("N"); anything else could leave the folder.
            if (instanceId != null && !Guid.TryParseExact(instanceId, "N", out _)) throw new ArgumentException("Invalid instance id.", nameof(instanceId));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "revit-mcp-plugin", "credentials", instanceId == null ? name : name + "-" + instanceId);
        }

        private static string Load(string name, string instanceId)
        {
            lock (Gate)
            {
                string path = PathOf(name, instanceId);
                return File.Exists(path) ? ProtectedKey.Unprotect(File.ReadAllText(path)) : null;
            }
        }

        /// <summary>An empty value removes the stored one.</summary>
        private static void Save(string name, string instanceId, string value)
        {
            lock (Gate)
            {
                string path = PathOf(name, instanceId);
                if (string.IsNullOrEmpty(value)) { File.Delete(path); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, ProtectedKey.Protect(value));
            }
        }
    }
}
