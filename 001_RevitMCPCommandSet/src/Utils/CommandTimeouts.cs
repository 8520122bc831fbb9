/*
 * Decides how long a queued command may wait before its reply is treated as timed out, and shapes
 * the reply when that happens. A process-wide override is read from the environment once, when the
 * type is first initialised, and Resolve lets that override replace any per-command default.
 * CodeWaitMs turns a caller's optional timeout_seconds into milliseconds and reports whether the
 * caller set it. TimedOutResult builds the timed-out payload and adds a pick-in-model hint when an
 * AppDomain data slot says a pick is open.
 */
using System;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Tunable wall time for the MCP <c>ExternalEvent</c> queue.
    /// </summary>
    /// <remarks>
    /// Every tool from every SDK process shares ONE out-of-process queue in the Revit process,
    /// so a handler that stalls holds the whole channel (the clearest case: the IFC
    /// export's 90 s bound could not fire because its blocking
    /// <c>Document.Export</c> does not pump the external-event queue - it is now bounded).
    /// The SDK's queue wait stays ABOVE the handler's own bound so a handler that overruns
    /// still gets to deliver its own diagnosis through the reply channel - a queue-level
    /// backstop must exist here, but it cannot preempt a blocking native Revit API call;
    /// every native call short enough to matter must carry its own guard.
    ///
    /// <para>Override process-wide with the <c>GARDETEC_COMMAND_TIMEOUT_MS</c> environment
    /// variable (read once at static initialisation). This is the runtime equivalent of the
    /// compile-time <c>RevitMCPOptions.Timeout*</c> constants, which stay authoritative when
    /// the variable is unset.</para>
    /// </remarks>
    public static class CommandTimeouts
    {
        /// <summary>Environment variable overriding the queue wait for EVERY command, in ms.</summary>
        public const string EnvVar = "GARDETEC_COMMAND_TIMEOUT_MS";

        /// <summary>
        /// <c>true</c> while a Gardetec pick-in-model mark is live, published as an
        /// <c>AppDomain</c> data slot so the SDK's reply encoder can label a timeout. The key
        /// string is the contract: the SDK side reads it reflectively and behaves exactly as
        /// before when the slot is absent.
        /// </summary>
        public const string PickDataKey = "Gardetec.PickInProgress";

        /// <summary>
        /// Caller-supplied queue wait for <c>execute_revit_code</c>: your own
        /// statement that a long-running snippet is worth waiting for, so the requested wall
        /// time -- not the env/compile-time default -- becomes the queue wait. A compile wait
        /// is free (Roslyn never enters the document) and Revit stays pumping throughout.
        /// </summary>
        public const int CodeDefaultSeconds = 60;

        /// <summary>Hard ceiling for a caller-supplied <c>timeout_seconds</c>, in seconds.</summary>
        public const int CodeMaxSeconds = 900;

        /// <summary>Process-wide override, or null - resolved once; the override is read once too.</summary>
        public static int? Override { get { return _override; } }

        /// <summary>The wait for a command whose compiled default is <paramref name="commandDefaultMs"/> ms.</summary>
        public static int Resolve(int commandDefaultMs)
        {
            // The override, when present, replaces every command's compiled default. With
            // GARDETEC_COMMAND_TIMEOUT_MS set to 120000, both Resolve(30000) and Resolve(60000)
            // return 120000; with it unset, each call returns its own argument.
            return _override ?? commandDefaultMs;
        }

        /// <summary>
        /// The queue wait for one <c>execute_revit_code</c> handler call. With
        /// <paramref name="timeoutSeconds"/> unset the semantics are unchanged (the
        /// env/compile-time default, <paramref name="explicitWait"/> false) - the process-wide
        /// override stays authoritative in that case, so an OVERRIDE deployment is never
        /// second-guessed per call. With it set, the caller's wall time owns the wait:
        /// <paramref name="explicitWait"/> comes back true so the bridge skips its fail-fast
        /// health precheck for the call (a deliberately slow command must not be refused
        /// because the dialog poll is momentarily stale). Throws
        /// <see cref="ArgumentException"/> for a value that is not a whole number of
        /// 1..<see cref="CodeMaxSeconds"/>.
        /// </summary>
        public static int CodeWaitMs(object timeoutSeconds, out bool explicitWait)
        {
            // Starts false, so the default path and every throwing path leave it false; only a
            // value that passes validation sets it true.
            explicitWait = false;
            if (timeoutSeconds == null)
            {
                // With no caller value, the 60000 ms default goes through Resolve, so a
                // process-wide override still replaces it on this path.
                return Resolve(60000);
            }

            double v;
            // Only boxed numeric types are accepted; anything else, including a numeric string
            // such as "30", falls through to the throw below. Each accepted type is widened to
            // double so that one range check covers them all.
            if (timeoutSeconds is int) v = (int)timeoutSeconds;
            else if (timeoutSeconds is long) v = (long)timeoutSeconds;
            else if (timeoutSeconds is double) v = (double)timeoutSeconds;
            else if (timeoutSeconds is float) v = (float)timeoutSeconds;
            else if (timeoutSeconds is decimal) v = (double)(decimal)timeoutSeconds;
            else throw new ArgumentException("timeout_seconds must be a whole number of seconds from 1 to "
                                             + CodeMaxSeconds + " (got '" + timeoutSeconds + "').");

            // Exactly what the command's JSON-schema says: "integer" 1..900 - so a wrapper
            // that validated against the schema never hits the backstop.
            if (double.IsNaN(v) || double.IsInfinity(v) || v != Math.Floor(v) || v < 1 || v > CodeMaxSeconds)
            {
                // Reached for NaN, infinities, fractions and out-of-range values. For example, 2.5
                // fails the Math.Floor test and 0 or 901 fail the bounds, while 900.0 passes as a
                // whole double.
                throw new ArgumentException("timeout_seconds must be a whole number of seconds from 1 to "
                                            + CodeMaxSeconds + " (got "
                                            + v.ToString(CultureInfo.InvariantCulture) + ").");
            }

            // Only a value that passed every check marks the wait as explicit.
            explicitWait = true;
            // Trace: 120 becomes 120000 ms, and the maximum of 900 becomes 900000 ms, well inside
            // int range. The override is not applied on this path, so an explicit caller value
            // always wins over it.
            return (int)v * 1000;
        }

        /// <summary>Suffix so an error naming the wall and the queue guarantee says so.</summary>
        public static object TimedOutResult(string commandName, int timeoutMs, string message)
        {
            // The retry caution is appended to every message, whatever the caller's own text says.
            var full = message + " (Revit did not run the handler within " + timeoutMs
                       + " ms; it may still run later, so verify the model before retrying a write)";
            if (PickInProgress())
            {
                // The likeliest cause of a stall is a modal pick mark the agent orphaned.
                // Say so in the payload, since the wrapper reads the structured
                // error rather than our process's AppDomain flags.
                full += " (a Gardetec 'Pick in model' is still open in Revit — press Finish or Esc)";
            }
            // isError stays false while timed_out is true. The anonymous object's property names
            // become the payload keys, and since the payload has no not_run or recovery key,
            // ExportWaitRules.WithExpectedPath treats it as a plain wait timeout.
            return new { isError = false, timed_out = true, command = commandName, timeoutMs, error = full };
        }

        /// <summary>
        /// Reads the AppDomain slot published under PickDataKey. An absent slot, a non-bool value
        /// and false all read as no pick, and any exception during the read is swallowed so the
        /// timeout reply is still built.
        /// </summary>
        private static bool PickInProgress()
        {
            try
            {
                return AppDomain.CurrentDomain.GetData(PickDataKey) is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once, from the _override initialiser. An unset or blank variable gives null, "
        /// 45000 " gives 45000 after trimming, and "0", "-1" or "abc" give null.
        /// </summary>
        private static int? ReadOverride()
        {
            string env;
            // If reading the environment throws, for instance on a security refusal, that is
            // treated as no override.
            try { env = Environment.GetEnvironmentVariable(EnvVar); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(env)) return null;
            // A bad or non-positive value reads as no override - never a crash, never a zero
            // timeout that would fail every command at birth.
            return int.TryParse(env.Trim(), out var ms) && ms > 0 ? (int?)ms : null;
        }

        /// <summary>
        /// The only static field whose value comes from running code. Everything else in the class
        /// is a constant, so its initialiser has no ordering dependency, and the value stays fixed
        /// for the life of the process.
        /// </summary>
        private static readonly int? _override = ReadOverride();
    }
}
