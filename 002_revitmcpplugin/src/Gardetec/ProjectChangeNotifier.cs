/*
 * Debounces project observations on a timer and posts a bridge.project.changed message when the
 * latest project's key differs from the last one posted. Note stores a deep copy under the lock
 * and restarts a one-shot timer. Flush runs on a thread-pool thread: it takes the pending snapshot
 * and records its key under the lock, then posts outside the lock. The post delegate is fetched at
 * flush time, so the target can change, or be absent, between observations.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// Coalesces project-change observations into the chat bridge's
    /// <c>bridge.project.changed</c> event.
    ///
    /// Several document events can fire together for one change; the panel
    /// hears about a project once, after a quiet period, and only when its
    /// key differs from the one last announced. Free of Revit types.
    /// </summary>
    internal sealed class ProjectChangeNotifier
    {
        internal const int DefaultDebounceMs = 250;

        private readonly int _debounceMs;
        /// <summary>
        /// Asked for the current sender on each flush. If it returns null, nothing is sent,
        /// although the key has already been recorded as announced.
        /// </summary>
        private readonly Func<Action<string>> _post;
        private readonly Action<string, string> _onWarning;
        private Timer _timer;
        /// <summary>
        /// Separates "a snapshot is waiting" from _pending being null, because a null project is
        /// itself a valid observation.
        /// </summary>
        private bool _hasPending;
        private JObject _pending;
        private string _announcedKey;
        private readonly object _gate = new object();

        internal ProjectChangeNotifier(int debounceMs, Func<Action<string>> post, Action<string, string> onWarning)
        {
            _debounceMs = debounceMs;
            _post = post;
            _onWarning = onWarning;
        }

        /// <summary>The key the panel was last told about; null until one is announced.</summary>
        internal string AnnouncedKey
        {
            get
            {
                lock (_gate)
                {
                    return _announcedKey;
                }
            }
        }

        /// <summary>
        /// Record a snapshot observation as the latest state and (re)start the
        /// quiet timer. Only the post runs after the quiet.
        /// </summary>
        internal void Note(JObject project)
        {
            lock (_gate)
            {
                // Deep-cloned so that later changes to the caller's object cannot alter what is
                // announced.
                _pending = project == null ? null : (JObject)project.DeepClone();
                // With nothing pending, an observation whose key matches the announced one starts
                // no timer. Once something is pending, every observation restarts the quiet
                // period, including one back to the announced key, which Flush then drops as
                // unchanged. Example: after A is announced, B and then A within 250 ms leads to no
                // post.
                if (!_hasPending && ProjectIdentity.KeyOf(_pending) == _announcedKey) return;
                _hasPending = true;
                // The timer is one-shot because its period is Infinite, so each Change schedules a
                // single Flush _debounceMs from now.
                if (_timer == null) _timer = new Timer(Flush, null, _debounceMs, Timeout.Infinite);
                else _timer.Change(_debounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stop debouncing and forget the latest observation. The announced key
        /// survives so the same document is not re-announced.
        /// </summary>
        internal void Dispose()
        {
            lock (_gate)
            {
                try { _timer?.Dispose(); } catch (Exception) { /* already gone */ }
                // A Note after Dispose creates a fresh timer, because _timer is null again.
                _timer = null;
                _hasPending = false;
                _pending = null;
            }
        }

        private void Flush(object state)
        {
            JObject project;
            Action<string> post;
            JObject payload;
            lock (_gate)
            {
                // A Flush from a timer that fired before Dispose, or after another Flush already
                // ran, finds nothing pending and returns.
                if (!_hasPending) return;
                _hasPending = false;
                project = _pending;
                string key = ProjectIdentity.KeyOf(project);
                if (key == _announcedKey) return; // already announced
                // The key is recorded inside the lock before posting, so a concurrent Flush cannot
                // announce the same key twice.
                _announcedKey = key;
            }

            post = _post();
            if (post == null) return;

            // A null project is sent as an explicit JSON null.
            payload = new JObject { ["type"] = "bridge.project.changed", ["project"] = project ?? (JToken)JValue.CreateNull() };

            try
            {
                post(payload.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // Exceptions from the post are reported to _onWarning as a format string and an
                // argument, and are never rethrown on the timer thread.
                if (_onWarning != null) _onWarning("Gardetec chat bridge could not post the project change: {0}", ex.Message);
            }
        }
    }
}
