/*
 * Exchanges newline-delimited JSON messages over a reader and writer pair, matching replies to
 * outstanding requests by id. Start launches one background read loop that splits incoming text on
 * '\n' and parses each line. A line with a "method" field is raised through Message; any other
 * line completes the pending request whose id it carries. RequestAsync registers a completion
 * under a fresh numeric id, sends through SendAsync (whose semaphore keeps lines from
 * interleaving), then waits for the reply, its timeout or closure. Close runs once: it cancels the
 * shared lifetime token, fails every pending request, disposes both streams and raises Closed when
 * given a reason.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Chat
{
    public sealed class JsonRpcPeer : IDisposable
    {
        /// <summary>
        /// Cap on one buffered incoming line, counted in characters: 8,388,608.
        /// </summary>
        private const int MaximumResponseLength = 8 * 1024 * 1024;
        /// <summary>
        /// Keeps two SendAsync calls from interleaving their lines. Close also takes it before
        /// disposing the writer, so a write in progress finishes first.
        /// </summary>
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Outstanding requests keyed by id text. An entry is removed by Dispatch when its reply
        /// arrives, by RequestAsync's finally, or by Close.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JToken>> pending =
            new ConcurrentDictionary<string, TaskCompletionSource<JToken>>();
        /// <summary>
        /// Cancelled by Close and linked into every send, request wait and read, so all of them
        /// stop when the peer closes.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        private int nextId;
        /// <summary>
        /// Set to 1 with Interlocked.Exchange, so only the first Start call sees 0; disposed is
        /// handled the same way by Close.
        /// </summary>
        private int started;
        private int disposed;

        public event Action<JObject> Message;
        public event Action<string> Closed;

        public JsonRpcPeer(StreamReader reader, StreamWriter writer)
        {
            this.reader = reader;
            this.writer = writer;
        }

        public void Start()
        {
            ThrowIfClosed();
            // Only the first call launches the read loop; later calls do nothing, and a call after
            // Close throws.
            if (Interlocked.Exchange(ref started, 1) == 0)
            {
                Task.Run(ReadAsync);
            }
        }

        public async Task<JToken> RequestAsync(string method, object parameters, int timeoutSeconds = 45)
        {
            ThrowIfClosed();
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, lifetime.Token))
            {
            // Ids run "1", "2", and so on; the text form is the dictionary key.
            string id = Interlocked.Increment(ref nextId).ToString(CultureInfo.InvariantCulture);
            // Continuations run asynchronously, so completing this from the read loop doesn't run
            // the caller's code inline on the reader.
            var completion = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so a reply that arrives immediately still finds its
            // entry.
            pending[id] = completion;
            try
            {
                // The id is sent as a JSON number; Dispatch turns the reply's id back into text,
                // so a reply id of 5 matches the key "5".
                await SendAsync(new { id = int.Parse(id, CultureInfo.InvariantCulture), method, @params = parameters }, cancellation.Token)
                    .ConfigureAwait(false);
                return await RuntimeCompat.WaitAsync(completion.Task, cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // A timed-out request may still get a late reply, and its outcome is unknown, so
                // the whole peer is closed rather than reused.
                Close("AI request timed out. Reconnect before continuing; no action was retried.");
                throw new TimeoutException("AI request timed out; its result is unknown. No action was retried.");
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation comes from the lifetime token, which only Close cancels.
                throw new IOException("AI connection is closed.");
            }
            finally
            {
                TaskCompletionSource<JToken> ignored;
                // Runs on every path, so a reply arriving after a timeout or failure finds no
                // entry and is dropped by Dispatch.
                pending.TryRemove(id, out ignored);
            }
            }
        }

        public async Task SendAsync(object message, CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfClosed();
            string line = JsonConvert.SerializeObject(message);
            // Rejects serialized messages over 1,048,576 characters before taking the lock.
            if (line.Length > 1024 * 1024) throw new InvalidDataException("AI request is too large.");
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken))
            {
                await writeLock.WaitAsync(cancellation.Token).ConfigureAwait(false);
                try
                {
                    // Checked again after the lock is acquired, because Close may have run while
                    // this call waited.
                    ThrowIfClosed();
                    await RuntimeCompat.WaitAsync(writer.WriteLineAsync(line), cancellation.Token).ConfigureAwait(false);
                    await RuntimeCompat.WaitAsync(writer.FlushAsync(), cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A write cut off midway can leave part of a line on the stream, so the peer
                    // is closed instead of sending more after it.
                    Close("AI send canceled or timed out. Reconnect before continuing; no action was retried.");
                    throw;
                }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException)
                {
                    Close("AI connection interrupted while sending. No action was retried.");
                    throw;
                }
                finally
                {
                    writeLock.Release();
                }
            }
        }

        private async Task ReadAsync()
        {
            // Kept when the stream ends or the read is cancelled; a failure replaces it with the
            // exception's message.
            var reason = "AI connection closed. You can reconnect; no action was retried.";
            try
            {
                var buffer = new char[4096];
                var line = new StringBuilder();
                while (true)
                {
                    int count = await RuntimeCompat.WaitAsync(reader.ReadAsync(buffer, 0, buffer.Length), lifetime.Token)
                        .ConfigureAwait(false);
                    // Zero characters read means the other side closed the stream.
                    if (count == 0) break;
                    int offset = 0;
                    while (offset < count)
                    {
                        int newline = Array.IndexOf(buffer, '\n', offset, count - offset);
                        int end = newline < 0 ? count : newline;
                        int length = end - offset;
                        // Written as a subtraction so the check can't overflow. For example, with
                        // 8,388,600 characters buffered and 10 more, 8,388,600 > 8,388,598 and the
                        // line is rejected.
                        if (line.Length > MaximumResponseLength - length)
                            throw new InvalidDataException("AI response is too large.");
                        line.Append(buffer, offset, length);
                        if (newline >= 0)
                        {
                            // TrimEnd('\r') lets CRLF line endings parse the same as LF.
                            Dispatch(line.ToString().TrimEnd('\r'));
                            line.Clear();
                        }
                        // Steps past the newline. With no newline, end equals count, so offset
                        // becomes count + 1 and the loop exits, leaving the partial line buffered
                        // for the next read.
                        offset = end + 1;
                    }
                }
                // Text left without a final newline is still dispatched at end of stream.
                if (line.Length > 0) Dispatch(line.ToString().TrimEnd('\r'));
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { reason = "AI connection interrupted: " + error.Message; }
            finally
            {
                // Every exit path closes the peer, so pending requests fail instead of waiting
                // forever.
                Close(reason);
            }
        }

        private void Dispatch(string line)
        {
            // Invalid JSON or a non-object line throws out of the read loop, which closes the peer
            // with that error's message.
            var message = JObject.Parse(line);
            // Lines carrying "method" are messages initiated by the other side; their handlers run
            // on the read loop.
            if (message["method"] != null)
            {
                Message?.Invoke(message);
                return;
            }

            var id = message["id"]?.ToString();
            TaskCompletionSource<JToken> completion;
            // Replies without an id, or with an id no longer pending, are ignored.
            if (id == null || !pending.TryRemove(id, out completion)) return;
            var error = message["error"];
            // An "error" of JSON null counts as success. An object error supplies its "message"
            // field; any other error value is used as text.
            if (error != null && error.Type != JTokenType.Null)
                completion.TrySetException(new IOException((error.Type == JTokenType.Object ? error["message"]?.ToString() : error.ToString()) ?? "AI request failed."));
            else completion.TrySetResult(message["result"] ?? JValue.CreateNull());
        }

        private void ThrowIfClosed()
        {
            if (Volatile.Read(ref disposed) != 0) throw new IOException("AI connection is closed.");
        }

        private void Close(string reason)
        {
            // Only the first caller proceeds; every later call returns at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Cancelling first stops the read loop, waiting requests and sends that are blocked on
            // the lock.
            lifetime.Cancel();
            foreach (var pair in pending)
            {
                TaskCompletionSource<JToken> completion;
                // TryRemove makes sure each completion is failed once, even while Dispatch or
                // RequestAsync remove entries at the same time.
                if (pending.TryRemove(pair.Key, out completion))
                    completion.TrySetException(new IOException("AI connection is closed."));
            }
            // Disposing the underlying streams ends reads and writes that are blocked on them.
            try { reader.BaseStream.Dispose(); } catch (IOException) { }
            try { writer.BaseStream.Dispose(); } catch (IOException) { }
            // Disposing the writer waits for writeLock on a background task, so a send in progress
            // releases first and Close itself doesn't block.
            Task.Run(async () =>
            {
                await writeLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    try { writer.Dispose(); }
                    catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
                }
                finally
                {
                    writeLock.Release();
                }
                try { reader.Dispose(); }
                catch (IOException) { }
            });
            // Dispose passes null, so disposing never raises Closed. Exceptions thrown by handlers
            // are swallowed.
            if (reason != null)
            {
                try { Closed?.Invoke(reason); }
                catch { }
            }
        }

        public void Dispose()
        {
            Close(null);
        }
    }
}
