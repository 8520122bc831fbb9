// Stands in for the RevitMCPSDK package: lookup of registered commands by name.
namespace RevitMCPSDK.API.Interfaces
{
    /// <summary>
    /// The commands the add-in has loaded, looked up by command name.
    /// </summary>
    public interface ICommandRegistry
    {
        bool TryGetCommand(string commandName, out IRevitCommand command);
    }
}
