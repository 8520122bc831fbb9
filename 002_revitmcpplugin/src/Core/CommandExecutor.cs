/*
 * Runs one JSON-RPC request against the registry: finds the command by method name, sets the
 * hooks a guarded command asks for (cancellation from the request's connection, auto-approval
 * from the assistant's approval setting), runs it on the calling thread (never Revit's: the
 * command raises its ExternalEvent and waits) and wraps the result or the failure as a JSON-RPC
 * reply. InFlight counts the requests running, so a hot reload waits for them.
 */
using System;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.API.Models.JsonRPC;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Executes commands from the registry for every transport (socket, cloud link, relay).
    /// </summary>
    public class CommandExecutor
    {
        private static int _inFlight;
        private static readonly AsyncLocal<Func<bool>> RequestCancelled = new AsyncLocal<Func<bool>>();
        private static volatile bool _automaticApproval;

        private readonly ICommandRegistry _registry;
        private readonly ILogger _logger;

        public CommandExecutor(ICommandRegistry registry, ILogger logger)
        {
            _registry = registry;
            _logger = logger;
        }

        /// <summary>Requests running right now.</summary>
        public static int InFlight => Volatile.Read(ref _inFlight);

        /// <summary>
        /// The assistant's approval setting: when on, model changes run without the approval
        /// dialog. The chat pane sets it through its approval setter.
        /// </summary>
        public static bool AutomaticApproval
        {
            get => _automaticApproval;
            set => _automaticApproval = value;
        }

        /// <summary>
        /// Runs <paramref name="body"/> with <paramref name="isCancelled"/> as the cancellation of
        /// the requests it executes (e.g. the socket connection closed).
        /// </summary>
        internal static T WithCancellation<T>(Func<bool> isCancelled, Func<T> body)
        {
            var previous = RequestCancelled.Value;
            RequestCancelled.Value = isCancelled;
            try { return body(); }
            finally { RequestCancelled.Value = previous; }
        }

        public string ExecuteCommand(JsonRPCRequest request)
        {
            Interlocked.Increment(ref _inFlight);
            try
            {
                if (!_registry.TryGetCommand(request.Method, out IRevitCommand command))
                {
                    return JsonRpcDispatch.CreateErrorResponse(request.Id, -32601, "Method not found: " + request.Method);
                }
                JObject parameters = request.Params as JObject ?? new JObject();
                SetHooks(command, parameters);
                object result = command.Execute(parameters, request.Id);
                return new JsonRPCSuccessResponse
                {
                    Id = request.Id,
                    Result = result == null ? JValue.CreateNull() : result as JToken ?? JToken.FromObject(result)
                }.ToJson();
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                _logger?.Error("Command {0} failed: {1}", request.Method, inner.Message);
                return JsonRpcDispatch.CreateErrorResponse(request.Id, -32603, inner.Message);
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        /// <summary>
        /// A guarded command (one with IsCancelled / CanAutoApprove hooks) fails closed until they
        /// are set; they are set per request. Its licence check goes through LicenseAccess.
        /// </summary>
        private static void SetHooks(IRevitCommand command, JObject parameters)
        {
            Func<bool> cancelled = RequestCancelled.Value ?? (() => false);
            Set(command, "IsCancelled", cancelled);
            Set(command, "CanAutoApprove", new Func<bool>(() => _automaticApproval));
            Set(command, "RequestSummary", parameters.ToString());
            Set(command, "EnsureLicensed", new Action<Autodesk.Revit.UI.UIApplication>(Licensing.LicenseAccess.Require));
        }

        private static void Set(object target, string name, object value)
        {
            PropertyInfo p = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanWrite && p.PropertyType.IsInstanceOfType(value)) p.SetValue(target, value);
        }
    }
}
