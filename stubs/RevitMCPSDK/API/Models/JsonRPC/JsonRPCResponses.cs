// Stands in for the RevitMCPSDK package: JSON-RPC 2.0 success and error replies.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPSDK.API.Models.JsonRPC
{
    /// <summary>
    /// A reply carrying the command's result.
    /// </summary>
    public class JsonRPCSuccessResponse
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("result")]
        public JToken Result { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

    /// <summary>
    /// A reply carrying an error instead of a result.
    /// </summary>
    public class JsonRPCErrorResponse
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("error")]
        public JsonRPCError Error { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

    /// <summary>
    /// The error of a JSON-RPC reply: a standard code, a message and optional data.
    /// </summary>
    public class JsonRPCError
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Data { get; set; }
    }
}
