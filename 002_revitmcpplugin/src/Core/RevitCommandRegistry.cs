/*
 * The commands the add-in can run, by command name. The whole map is swapped at once (ReplaceAll),
 * so a lookup sees either the old command set or the new one, never a mix; the replaced commands
 * are disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The command registry the socket service, the cloud link and the relay dispatch through.
    /// Names match exactly (ordinal).
    /// </summary>
    public class RevitCommandRegistry : ICommandRegistry
    {
        private volatile Dictionary<string, IRevitCommand> _commands = new Dictionary<string, IRevitCommand>(StringComparer.Ordinal);

        public bool TryGetCommand(string commandName, out IRevitCommand command)
        {
            command = null;
            return commandName != null && _commands.TryGetValue(commandName, out command);
        }

        public int GetCommandCount() => _commands.Count;

        public IEnumerable<string> GetRegisteredCommands() => _commands.Keys.ToList();

        /// <summary>Swaps in a whole new command set and disposes the commands it replaces.</summary>
        public void ReplaceAll(Dictionary<string, IRevitCommand> map)
        {
            var old = _commands;
            _commands = new Dictionary<string, IRevitCommand>(map ?? new Dictionary<string, IRevitCommand>(), StringComparer.Ordinal);
            foreach (var command in old.Values.Except(_commands.Values).OfType<IDisposable>())
            {
                try { command.Dispose(); } catch { }
            }
        }
    }
}
