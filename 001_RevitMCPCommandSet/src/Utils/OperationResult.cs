/*
 * A two-part command reply, such as (success, message) from set_active_view and
 * capture_view_screenshot.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet
{
    /// <summary>
    /// A reply made of an outcome and a message.
    /// </summary>
    public class OperationResult<T1, T2>
    {
        public OperationResult(T1 success, T2 message)
        {
            Success = success;
            Message = message;
        }

        [JsonProperty("success")]
        public T1 Success { get; }

        [JsonProperty("message")]
        public T2 Message { get; }
    }
}
