/*
 * The result a typed event handler hands back to its command: whether it worked, a message for
 * the assistant, and the handler's response value.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    /// <summary>
    /// A handler's outcome with its response of type T.
    /// </summary>
    public class AIResult<T>
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("response")]
        public T Response { get; set; }
    }
}
