// Stands in for the RevitMCPSDK package: a JSON-RPC 2.0 request as the add-in reads it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPSDK.API.Models.JsonRPC
{
    /// <summary>
    /// One JSON-RPC 2.0 request: the method is the command name, params its parameters.
    /// </summary>
    public class JsonRPCRequest
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params")]
        public JToken Params { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// A request is valid when it names version 2.0 and a method.
        /// </summary>
        public bool IsValid()
        {
            return JsonRpc == "2.0" && !string.IsNullOrWhiteSpace(Method);
        }
    }
}
