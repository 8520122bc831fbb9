/*
 * Shuts down in a fixed order: the chat view first, then the loopback, cloud and chat links. Each
 * step runs through Step, so a step that throws does not stop the ones after it. All links share
 * one budget, and every step's outcome goes into one report line, which is logged and returned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using revit_mcp_plugin.Gardetec;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Closes the add-in's UI and stops its links within a shutdown budget, and reports
    /// how each step went.
    /// </summary>
    internal static class AddinShutdown
    {
        internal static string Run(ShutdownBudget budget, Func<string> closeUi, ILogger log)
        {
            log.Info("Gardetec shutdown: started (budget {0} ms).", budget.TotalMs);
            // A null closeUi is reported as "none" and not skipped, so the report always lists
            // four steps.
            var parts = new List<string>();

            // UI first, then the links.
            Step(parts, "chat view", () => closeUi != null ? closeUi() : "none");

            Step(parts, "loopback", () =>
            {
                if (!SocketService.Instance.IsRunning)
                {
                    return "not running";
                }
                SocketService.Instance.Stop(budget);
                return "stopped";
            });
            Step(parts, "cloud link", () =>
            {
                if (!CloudLink.Instance.IsRunning)
                {
                    return "not running";
                }
                // A false result from Stop is reported as the loop still ending, not as a failure,
                // and the next step still runs.
                return CloudLink.Instance.Stop(budget) ? "stopped" : "stopped, loop still ending";
            });
            Step(parts, "chat link", () =>
            {
                if (!ChatLink.Instance.IsRunning)
                {
                    return "not running";
                }
                return ChatLink.Instance.Stop(budget) ? "stopped" : "stopped, loop still ending";
            });

            long ms = budget.ElapsedMs;
            string report = "Gardetec shutdown: finished in " + ms + " ms; " + string.Join("; ", parts) + ".";
            // The elapsed time is read once, after all steps, so the log level and the figure in
            // the report always agree.
            if (ms > budget.TotalMs)
            {
                // A budget overrun is an operational signal, not a debug detail.
                log.Warning(report + " Over the " + budget.TotalMs + " ms budget.");
            }
            else
            {
                log.Info(report);
            }

            return report;
        }

        private static void Step(List<string> parts, string name, Func<string> step)
        {
            string outcome;
            try
            {
                outcome = step();
            }
            catch (Exception ex)
            {
                // An exception becomes the step's outcome text instead of propagating, so the
                // later steps still run and the report names what was thrown.
                outcome = "threw " + ex.GetType().Name + ": " + ex.Message;
            }

            parts.Add(name + ": " + outcome);
        }
    }
}
