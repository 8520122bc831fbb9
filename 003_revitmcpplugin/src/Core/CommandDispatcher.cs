/*
 * Runs named commands from a registry one at a time and returns exactly one JSON reply per command
 * ID. A call first checks a bounded journal of past replies, then joins or starts a single shared
 * execution for that ID. The execution waits on a one-slot semaphore, hides settings windows, runs
 * the handler on the thread pool, restores the windows and journals the reply. Only after that is
 * the in-flight entry removed. Because the journal is written before removal, a retry arriving at
 * any point finds either the running execution or the stored reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Executes Revit commands in deterministic order and guarantees one response per command ID.
    /// Revit APIs are single-threaded, so concurrency belongs outside the API boundary. This class
    /// serializes actual execution while deduplicating retried requests.
    /// </summary>
    public sealed class CommandDispatcher
    {
        /// <summary>
        /// Number of replies kept; when a 257th is stored, the oldest ID is dropped and a retry of
        /// that ID would run the command again.
        /// </summary>
        private const int JournalCapacity = 256;

        private readonly ICommandRegistry _registry;
        private readonly ILogger _logger;
        private readonly Func<List<Window>> _hideSettingsWindows;
        private readonly Action<List<Window>> _restoreSettingsWindows;
        /// <summary>
        /// Allows one handler at a time across all IDs.
        /// </summary>
        private readonly SemaphoreSlim _executionLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One entry per ID that is currently running; callers only read Value on the stored Lazy,
        /// so a wrapper that loses a GetOrAdd race is never started.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<JObject>>> _inFlight =
            new ConcurrentDictionary<string, Lazy<Task<JObject>>>(StringComparer.Ordinal);
        private readonly object _journalLock = new object();
        /// <summary>
        /// Stored replies keyed by ID; _journalOrder holds the IDs in insertion order for eviction,
        /// and both are guarded by _journalLock.
        /// </summary>
        private readonly Dictionary<string, JObject> _journal =
            new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly Queue<string> _journalOrder = new Queue<string>();

        public CommandDispatcher(
            ICommandRegistry registry,
            ILogger logger,
            Func<List<Window>> hideSettingsWindows,
            Action<List<Window>> restoreSettingsWindows)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Either window callback may be null, in which case that step is skipped.
            _hideSettingsWindows = hideSettingsWindows;
            _restoreSettingsWindows = restoreSettingsWindows;
        }

        public Task<JObject> DispatchAsync(
            string command,
            JObject parameters,
            string commandId,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(commandId))
                throw new ArgumentException("A command ID is required.", nameof(commandId));

            // Replies are handed out as deep clones, so a caller that edits its copy cannot change
            // what later retries see.
            lock (_journalLock)
            {
                // Return the same response body for a retried command instead of repeating
                // model/document mutation after a timeout or connection loss.
                if (_journal.TryGetValue(commandId, out JObject replay))
                    return Task.FromResult((JObject)replay.DeepClone());
            }

            // Concurrent calls with the same ID share one Lazy and therefore one execution; the
            // command, parameters and cancellation token of the first caller are used, and the
            // arguments of later callers are ignored.
            var execution = _inFlight.GetOrAdd(
                commandId,
                _ => new Lazy<Task<JObject>>(
                    () =>
                    {
                        lock (_journalLock)
                        {
                            if (_journal.TryGetValue(commandId, out JObject journaled))
                                return Task.FromResult((JObject)journaled.DeepClone());
                        }
                        return ExecuteAndJournalAsync(command, parameters ?? new JObject(), commandId, cancellationToken);
                    },
                    LazyThreadSafetyMode.ExecutionAndPublication));

            // Reading Value starts the execution on first access; every caller then awaits the
            // same task.
            return AwaitAndRemoveAsync(commandId, execution.Value);
        }

        private async Task<JObject> AwaitAndRemoveAsync(string commandId, Task<JObject> task)
        {
            try
            {
                return await task.ConfigureAwait(false);
            }
            finally
            {
                // This runs after ExecuteAndJournalAsync has already journaled the reply, so there
                // is no gap in which a retry would run the command again; callers after the first
                // just find nothing to remove.
                _inFlight.TryRemove(commandId, out _);
            }
        }

        private async Task<JObject> ExecuteAndJournalAsync(
            string command,
            JObject parameters,
            string commandId,
            CancellationToken cancellationToken)
        {
            // If cancellation comes while waiting here, the exception leaves the method before the
            // try, so no reply is journaled and the semaphore is not released, because it was
            // never taken.
            await _executionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            List<Window> hiddenWindows = null;
            JObject response;

            try
            {
                if (!_registry.TryGetCommand(command, out IRevitCommand handler))
                {
                    response = Error(
                        commandId,
                        "METHOD_NOT_FOUND",
                        "Method '" + command + "' not found");
                }
                else
                {
                    // Modal settings dialogs would otherwise block Revit's UI thread
                    // while the command runs.
                    hiddenWindows = _hideSettingsWindows?.Invoke();
                    // The 50 ms pause happens only when at least one window was hidden.
                    if (hiddenWindows != null && hiddenWindows.Count > 0)
                        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                    // The handler runs on a thread-pool thread; the token only keeps it from being
                    // scheduled, and any exception it throws reaches the catches below and becomes
                    // an error reply.
                    object result = await Task.Run(() => handler.Execute(parameters, commandId), cancellationToken)
                        .ConfigureAwait(false);
                    response = Success(commandId, result);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay or before the handler is scheduled gives this
                // reply, which is journaled like any other, so a retry with this ID gets the same
                // cancellation.
                response = Error(
                    commandId,
                    "CANCELLED_BEFORE_DISPATCH",
                    "Command was cancelled before completion");
            }
            catch (TimeoutException ex)
            {
                response = Error(commandId, "TIMEOUT", ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(
                    "Command dispatcher failed for '" + command + "': " + ex.Message);
                // Any other failure becomes EXECUTION_ERROR with the exception message, and only
                // this case is logged.
                response = Error(commandId, "EXECUTION_ERROR", ex.Message);
            }
            finally
            {
                try
                {
                    // Restore gets the list returned by hide, or null when the command was not
                    // found or there was no hide callback; a restore failure is only logged, so it
                    // cannot replace the reply.
                    _restoreSettingsWindows?.Invoke(hiddenWindows);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Could not restore settings windows: " + ex.Message);
                }

                // The lock is released only after the windows are restored, so the next command
                // does not start while they are being brought back.
                _executionLock.Release();
            }

            lock (_journalLock)
            {
                // Every reply, success or error, is stored as a separate clone, because the
                // original object is returned to the caller.
                _journal[commandId] = (JObject)response.DeepClone();
                _journalOrder.Enqueue(commandId);
                // First-in, first-out eviction: with 256 replies stored, adding one more removes
                // the ID that was enqueued first.
                while (_journalOrder.Count > JournalCapacity)
                    _journal.Remove(_journalOrder.Dequeue());
            }

            return response;
        }

        private static JObject Success(string commandId, object result)
        {
            return new JObject
            {
                ["id"] = commandId,
                ["success"] = true,
                ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result)
            };
        }

        private static JObject Error(string commandId, string code, string message)
        {
            // Error replies set success to false, carry the message under error and the fixed code
            // string under code.
            return new JObject
            {
                ["id"] = commandId,
                ["success"] = false,
                ["error"] = message,
                ["code"] = code
            };
        }
    }
}
