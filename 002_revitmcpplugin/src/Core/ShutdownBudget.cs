/*
 * Gives the shutdown steps one shared time allowance: the clock is read once at construction, and
 * each later wait calls For with its own cap to get the smaller of that cap and the time left.
 */
using System.Diagnostics;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The shutdown budget: one wall-clock allowance. Each wait draws its
    /// share from the remainder, so shutdown stays within (or close to)
    /// TotalMs no matter how much time earlier steps burned. Once the budget
    /// is spent, a wait becomes an immediate, non-blocking exit.
    /// </summary>
    public sealed class ShutdownBudget
    {
        internal const int DefaultTotalMs = 1500;
        /// <summary>Cap on the wait while the window closes.</summary>
        internal const int CloseCapMs = 400;
        /// <summary>Cap on the off-thread drain loop.</summary>
        internal const int LoopCapMs = 300;
        /// <summary>
        /// These caps apply only when a budget exists; callers holding none get their normal wait
        /// through Wait.
        /// </summary>
        internal const int ListenerCapMs = 200;

        private readonly System.Func<long> _nowMs;
        private readonly long _startMs;

        internal int TotalMs { get; }

        // nowMs defaults to a Stopwatch; a fake clock can be injected.
        internal ShutdownBudget(int totalMs = DefaultTotalMs, System.Func<long> nowMs = null)
        {
            TotalMs = totalMs;
            if (nowMs == null)
            {
                var sw = Stopwatch.StartNew();
                nowMs = () => sw.ElapsedMilliseconds;
            }
            _nowMs = nowMs;
            // The start is read through the same clock, so a fake clock only needs consistent
            // relative values.
            _startMs = _nowMs();
        }

        /// <summary>Ms since construction.</summary>
        internal long ElapsedMs => _nowMs() - _startMs;

        /// <summary>
        /// The result is clamped at zero, so an overrun gives 0 rather than a negative wait. For
        /// example, at 1300 ms elapsed of 1500, For(400) returns min(400, 200) = 200; at 1700 ms it
        /// returns 0.
        /// </summary>
        internal int RemainingMs => (int)System.Math.Max(0, TotalMs - ElapsedMs);

        /// <summary>How long a wait capped at <paramref name="capMs"/> should
        /// actually block now: min(cap, remaining) — 0 once the budget is
        /// spent.</summary>
        internal int For(int capMs) => System.Math.Max(0, System.Math.Min(capMs, RemainingMs));

        /// <summary>Static convenience for callers that may hold no budget:
        /// the unbudgeted normalMs, or the budget's clipped wait when one is
        /// shutting down.</summary>
        internal static int Wait(ShutdownBudget budget, int normalMs, int shutdownCapMs) =>
            budget == null ? normalMs : budget.For(shutdownCapMs);
    }
}
