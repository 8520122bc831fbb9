using System.Collections.Generic;
using System.IO;
using revit_mcp_plugin.Configuration;

namespace revit_mcp_plugin.UI
{
    /// <summary>
    /// Command set for organizing and managing Revit commands.
    /// </summary>
    public class CommandSet
    {
        /// <summary>Name of the command set.</summary>
        public string Name { get; set; }
        /// <summary>Description of the command set.</summary>
        public string Description { get; set; }
        /// <summary>List of command configurations.</summary>
        public List<CommandConfig> Commands { get; set; } = new List<CommandConfig>();
        /// <summary>Initialize a new instance of the CommandSet class.</summary>
        public CommandSet() { }
    }

    /// <summary>
    /// Command registry in JSON format.
    /// </summary>
    public class CommandRegistryJson
    {
        /// <summary>List of commands.</summary>
        public List<CommandConfig> Commands { get; set; } = new List<CommandConfig>();
        /// <summary>Initialize a new instance of the CommandRegistryJson class.</summary>
        public CommandRegistryJson() { }
    }

    /// <summary>
    /// Command configuration in JSON format.
    /// </summary>
    public class CommandJson
    {
        /// <summary>Name of the command.</summary>
        public string Name { get; set; }
        /// <summary>Description of the command.</summary>
        public string Description { get; set; }
        /// <summary>Supported Revit versions.</summary>
        public List<string> SupportedRevitVersions { get; set; } = new List<string>();
        /// <summary>Developer information.</summary>
        public DeveloperInfo Developer { get; set; }
        /// <summary>List of commands.</summary>
        public List<CommandItemJson> Commands { get; set; } = new List<CommandItemJson>();
    }

    /// <summary>
    /// Individual command item in JSON format.
    /// </summary>
    public class CommandItemJson
    {
        /// <summary>Name of the command.</summary>
        public string CommandName { get; set; }
        /// <summary>Description of the command.</summary>
        public string Description { get; set; }
        /// <summary>Path to the assembly containing the command.</summary>
        public string AssemblyPath { get; set; }
    }
}
