/*
 * Turns the configured command list into command instances. For each enabled entry that supports
 * the running Revit year it loads the entry's DLL through CommandAssemblyLoader (resolving
 * {VERSION} to the year), makes one instance of every command type of that DLL with the
 * UIApplication, and keeps the one whose CommandName the entry names. Instances nobody asked for
 * are disposed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Utils;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Builds the command map from the configuration and the command-set DLLs.
    /// </summary>
    public class CommandManager
    {
        private readonly RevitCommandRegistry _registry;
        private readonly ILogger _logger;
        private readonly ConfigurationManager _config;
        private readonly UIApplication _uiApp;

        public CommandManager(RevitCommandRegistry registry, ILogger logger, ConfigurationManager config, UIApplication uiApp)
        {
            _registry = registry;
            _logger = logger;
            _config = config;
            _uiApp = uiApp;
        }

        /// <summary>Fills the registry from the configured commands of the active payload.</summary>
        public void LoadCommands()
        {
            var map = BuildCommandMap(PathManager.GetPayloadCommandsDirectoryPath(), _config.EnsureConfig().Commands);
            _registry.ReplaceAll(map);
            _logger.Info("{0} commands loaded for Revit {1}.", map.Count, _uiApp.Application.VersionNumber);
        }

        public Dictionary<string, IRevitCommand> BuildCommandMap(string commandsDir, List<CommandConfig> payload)
        {
            string year = _uiApp.Application.VersionNumber;
            var map = new Dictionary<string, IRevitCommand>(StringComparer.Ordinal);
            var byDll = new Dictionary<string, Dictionary<string, IRevitCommand>>(StringComparer.OrdinalIgnoreCase);
            foreach (CommandConfig entry in payload ?? new List<CommandConfig>())
            {
                if (entry == null || !entry.Enabled || string.IsNullOrEmpty(entry.CommandName) || string.IsNullOrEmpty(entry.AssemblyPath)) continue;
                if (entry.SupportedRevitVersions != null && entry.SupportedRevitVersions.Any() && !entry.SupportedRevitVersions.Contains(year)) continue;
                if (map.ContainsKey(entry.CommandName)) continue;

                string relative = entry.AssemblyPath.Replace("{VERSION}", year).Replace('\\', Path.DirectorySeparatorChar);
                string dll = Path.GetFullPath(Path.Combine(commandsDir, relative));
                if (!byDll.TryGetValue(dll, out var commands))
                {
                    commands = LoadDll(dll);
                    byDll[dll] = commands;
                }
                if (commands.TryGetValue(entry.CommandName, out IRevitCommand command)) map[entry.CommandName] = command;
                else _logger.Warning("Command {0} is not in {1}; skipped.", entry.CommandName, dll);
            }
            // Instances of a DLL that no entry asked for are let go.
            foreach (var command in byDll.Values.SelectMany(c => c.Values).Except(map.Values).OfType<IDisposable>())
            {
                try { command.Dispose(); } catch { }
            }
            return map;
        }

        /// <summary>One instance of every public command type of the DLL, by CommandName.</summary>
        private Dictionary<string, IRevitCommand> LoadDll(string dll)
        {
            var commands = new Dictionary<string, IRevitCommand>(StringComparer.Ordinal);
            if (!File.Exists(dll))
            {
                _logger.Warning("Command assembly {0} is missing.", dll);
                return commands;
            }
            Type[] types;
            try
            {
                types = CommandAssemblyLoader.Load(dll, _logger).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Error("Command assembly {0} could not be loaded: {1}", dll, ex.Message);
                return commands;
            }
            foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && t.IsPublic && typeof(IRevitCommand).IsAssignableFrom(t)))
            {
                ConstructorInfo ctor = type.GetConstructor(new[] { typeof(UIApplication) });
                if (ctor == null) continue;
                try
                {
                    var command = (IRevitCommand)ctor.Invoke(new object[] { _uiApp });
                    if (!commands.ContainsKey(command.CommandName)) commands[command.CommandName] = command;
                    else (command as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Error("Command {0} could not be created: {1}", type.FullName, (ex.InnerException ?? ex).Message);
                }
            }
            return commands;
        }
    }
}
