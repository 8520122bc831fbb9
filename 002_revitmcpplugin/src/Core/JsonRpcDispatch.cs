/*
 * Turns one JSON-RPC request string into one response string for either transport. The checks run
 * in a fixed order: parse and validate, the optional session token, the built-in meta/state query,
 * the code-execution refusal, executor presence, and finally the command executor itself. Errors
 * use the standard JSON-RPC codes: -32700 for unparsable text, -32600 for an invalid request or a
 * bad token, -32601 for the refused method, and -32603 for internal failures.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Models.JsonRPC;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The single per-request entrypoint shared by the loopback socket
    /// service and the cloud link.
    /// </summary>
    internal static class JsonRpcDispatch
    {
        /// <summary>
        /// The method that runs code against the Revit API. It is refused when
        /// the caller does not allow code execution (the cloud link); the
        /// loopback socket connection keeps full access.
        /// </summary>
        internal const string CodeExecutionMethod = "send_code_to_revit";

        /// <summary>
        /// Handles one JSON-RPC request and returns the response to send back, or null
        /// to send nothing. Framing differs per transport (newline-delimited for the
        /// socket server, WebSocket text messages for the cloud link), so each transport
        /// frames the returned JSON itself. A session-token mismatch always yields a
        /// reply no matter what was requested.
        /// </summary>
        internal static string Process(
            string requestJson,
            CommandExecutor executor,
            bool requireSessionToken,
            out bool closeAfter,
            bool allowCodeExecution = true)
        {
            closeAfter = false;

            JObject obj;
            JsonRPCRequest request;
            try
            {
                obj = JObject.Parse(requestJson);
                // A parse or shape error is answered with a null id because no id has been read
                // yet.
                request = obj.ToObject<JsonRPCRequest>();
                if (request == null || !request.IsValid())
                {
                    return CreateErrorResponse(null, -32600, "Invalid JSON-RPC request");
                }
            }
            catch (JsonException)
            {
                return CreateErrorResponse(null, -32700, "Invalid JSON");
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(null, -32603, "Internal error: " + ex.Message);
            }

            if (requireSessionToken)
            {
                // The token is read from the raw object, beside the JSON-RPC fields; a token that is
                // not a string counts as missing. It is checked before any method runs, meta/state
                // included.
                string token = obj["token"]?.Type == JTokenType.String ? (string)obj["token"] : null;
                if (!SessionToken.Matches(token))
                {
                    // Tells the transport to close after replying, so a caller with a wrong token
                    // gets one error and then loses the connection.
                    closeAfter = true;
                    return CreateErrorResponse(request.Id, -32600, "Unauthorized: missing or invalid session token");
                }
            }

            // meta/state is answered here without the executor, so it works before Initialize has
            // run. The name match is exact and case-sensitive.
            if (request.Method == "meta/state")
            {
                JsonRPCSuccessResponse okResponse = new JsonRPCSuccessResponse
                {
                    Id = request.Id,
                    Result = JToken.FromObject(DocumentState.Snapshot())
                };
                return okResponse.ToJson();
            }

            // Code execution is refused when the caller does not allow it.
            if (!allowCodeExecution && string.Equals(request.Method, CodeExecutionMethod, StringComparison.OrdinalIgnoreCase))
            {
                // The method name was matched case-insensitively above, so any casing of it is
                // refused.
                return CreateErrorResponse(request.Id, -32601,
                    "send_code_to_revit is not available over the Gardetec cloud link. " +
                    "It runs only from this PC, through the local socket.");
            }

            if (executor == null)
            {
                // Reached when the transport has no executor yet, for example a cloud link started
                // before Initialize.
                return CreateErrorResponse(request.Id, -32603, "Plugin is not initialized yet");
            }

            return executor.ExecuteCommand(request);
        }

        internal static string CreateErrorResponse(string id, int code, string message, object data = null)
        {
            // Data stays null unless the caller passes extra data.
            JsonRPCErrorResponse errorResponse = new JsonRPCErrorResponse
            {
                Id = id,
                Error = new JsonRPCError
                {
                    Code = code,
                    Message = message,
                    Data = data != null ? JToken.FromObject(data) : null
                }
            };
            return errorResponse.ToJson();
        }
    }
}
