/*
 * The add-in's configuration as ConfigurationManager loads it: the service settings and the
 * command registry's entries. CommandConfig and DeveloperInfo round-trip through JSON (the
 * registry file, command.json's "developer").
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace revit_mcp_plugin.Configuration
{
    /// <summary>Settings plus the registered commands.</summary>
    public class FrameworkConfig
    {
        public ServiceSettings Settings { get; set; } = new ServiceSettings();
        public List<CommandConfig> Commands { get; set; } = new List<CommandConfig>();
    }

    /// <summary>The link settings the settings page edits.</summary>
    public class ServiceSettings
    {
        /// <summary>"local", "cloud" or "both"; anything else means local.</summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "local";

        /// <summary>The cloud link's endpoint.</summary>
        [JsonProperty("cloudUrl")]
        public string CloudUrl { get; set; } = "wss://mcp.gardetec.example/link";

        /// <summary>The licence key sealed with ProtectedKey (DPAPI, base64).</summary>
        [JsonProperty("licenceKeyProtected")]
        public string LicenceKeyProtected { get; set; } = "";
    }

    /// <summary>One entry of the command registry.</summary>
    public class CommandConfig
    {
        [JsonProperty("commandName")]
        public string CommandName { get; set; }

        /// <summary>Relative to the Commands folder, e.g. Set\{VERSION}\Set.dll.</summary>
        [JsonProperty("assemblyPath")]
        public string AssemblyPath { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonProperty("supportedRevitVersions")]
        public string[] SupportedRevitVersions { get; set; } = new string[0];

        [JsonProperty("developer")]
        public DeveloperInfo Developer { get; set; } = new DeveloperInfo();

        [JsonProperty("description")]
        public string Description { get; set; } = "";
    }

    /// <summary>Who made a command set, as its command.json names them.</summary>
    public class DeveloperInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("website")]
        public string Website { get; set; } = "";
    }
}
