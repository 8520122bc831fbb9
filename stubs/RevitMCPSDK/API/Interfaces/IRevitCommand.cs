// Stands in for the RevitMCPSDK package: the command contract the add-in dispatches to.
using Newtonsoft.Json.Linq;

namespace RevitMCPSDK.API.Interfaces
{
    /// <summary>
    /// An MCP command: the add-in finds it by CommandName and calls Execute with the request's
    /// parameters and id.
    /// </summary>
    public interface IRevitCommand
    {
        string CommandName { get; }

        object Execute(JObject parameters, string requestId);
    }
}
