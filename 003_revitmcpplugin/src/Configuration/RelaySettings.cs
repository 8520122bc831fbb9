using System;
using System.IO;
using Newtonsoft.Json;

namespace revit_mcp_plugin.Configuration
{
    /// <summary>
    /// Settings of the relay and Datum connection, kept as JSON in the user's local app data
    /// (revit-mcp-plugin\relay-settings.json). Instance loads the file once per process.
    /// </summary>
    public sealed class RelaySettings
    {
        private static readonly object Gate = new object();
        private static RelaySettings _instance;

        public bool AutoConnect { get; set; }
        public string PairingToken { get; set; }
        public string DatumApiBaseUrl { get; set; }
        public string DeviceId { get; set; } = Environment.MachineName;
        public string DeviceName { get; set; } = Environment.MachineName;
        public string PluginVersion { get; set; } = typeof(RelaySettings).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        public string LastConnectionId { get; set; }
        public string LastTransport { get; set; }

        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "revit-mcp-plugin", "relay-settings.json");

        public static RelaySettings Instance
        {
            get
            {
                lock (Gate)
                {
                    if (_instance != null) return _instance;
                    try
                    {
                        // A missing or unreadable file starts from the defaults.
                        if (File.Exists(FilePath)) _instance = JsonConvert.DeserializeObject<RelaySettings>(File.ReadAllText(FilePath));
                    }
                    catch (Exception) { }
                    return _instance ??= new RelaySettings();
                }
            }
        }

        public void Save()
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented));
                File.Move(temp, FilePath, true);
            }
        }

        /// <summary>The Datum API address; none is built in, so an unset one is an error.</summary>
        public string GetDatumApiBaseUrl()
        {
            if (string.IsNullOrWhiteSpace(DatumApiBaseUrl)) throw new InvalidOperationException("The Datum address is not set. Open Settings and save the connection first.");
            return DatumApiBaseUrl.Trim();
        }
    }
}
