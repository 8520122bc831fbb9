/*
 * Loads and saves the add-in's configuration: the service settings from settings.json in the data
 * folder, and the commands from the command registry file that PayloadRegistry builds. Saving
 * writes the settings and puts the commands back into the registry, keeping its other fields
 * (payloadVersion and the like).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Utils;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Configuration
{
    public class ConfigurationManager
    {
        private readonly ILogger _logger;
        private FrameworkConfig _config;

        public ConfigurationManager(ILogger logger)
        {
            _logger = logger;
        }

        private static string SettingsPath => Path.Combine(PathManager.GetAppDataDirectoryPath(), "settings.json");

        /// <summary>Reads both files; a missing file gives the defaults, a malformed one throws.</summary>
        public void LoadConfiguration()
        {
            var config = new FrameworkConfig();
            if (File.Exists(SettingsPath))
                config.Settings = JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(SettingsPath)) ?? new ServiceSettings();
            string registryPath = PathManager.GetCommandRegistryFilePath(false);
            if (File.Exists(registryPath) && JObject.Parse(File.ReadAllText(registryPath))["commands"] is JArray commands)
                config.Commands = commands.ToObject<List<CommandConfig>>() ?? new List<CommandConfig>();
            _config = config;
        }

        /// <summary>The loaded configuration, loading it first when that has not happened.</summary>
        public FrameworkConfig EnsureConfig()
        {
            if (_config == null) LoadConfiguration();
            return _config;
        }

        public void SaveConfiguration()
        {
            FrameworkConfig config = EnsureConfig();
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            WriteAtomically(SettingsPath, JsonConvert.SerializeObject(config.Settings, Formatting.Indented));

            string registryPath = PathManager.GetCommandRegistryFilePath(true);
            JObject registry = File.Exists(registryPath) ? JObject.Parse(File.ReadAllText(registryPath)) : new JObject();
            registry["commands"] = JArray.FromObject(config.Commands ?? new List<CommandConfig>());
            WriteAtomically(registryPath, registry.ToString(Formatting.Indented));
            _logger?.Info("Configuration saved.");
        }

        private static void WriteAtomically(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
