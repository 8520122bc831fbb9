/*
 * Handles the load_family request. It reads a family file path and two flags from the JSON
 * parameters, hands them to LoadFamilyEventHandler, then raises its ExternalEvent through the
 * bounded wait in NudgingCommandBase. On completion the handler's Result is returned, and on
 * timeout the structured result from TimedOut is returned instead. A static lock serializes the
 * calls, so only one load runs through this class at a time.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Base;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Commands
{
    /// <summary>
    /// MCP command for loading RFA family files into the current Revit document
    /// </summary>
    public class LoadFamilyCommand : NudgingCommandBase
    {
        /// <summary>
        /// Static, so it is shared by every LoadFamilyCommand instance; none of the other commands
        /// here take a lock.
        /// </summary>
        private static readonly object _executionLock = new object();
        private LoadFamilyEventHandler _handler => (LoadFamilyEventHandler)Handler;

        public override string CommandName => "load_family";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uiApp">UIApplication instance</param>
        public LoadFamilyCommand(UIApplication uiApp)
            : base(new LoadFamilyEventHandler(), uiApp)
        {
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        /// <param name="parameters">JSON parameters containing the file path and options</param>
        /// <param name="requestId">Request ID</param>
        /// <returns>Result object containing load status and family information</returns>
        public override object Execute(JObject parameters, string requestId)
        {
            lock (_executionLock)
            {
                try
                {
                    var path = parameters?["path"]?.Value<string>();
                    // Missing flags default to activating all symbols and not overwriting. A token
                    // that is not a boolean makes Value<bool> throw, and the catch below wraps
                    // that exception.
                    var activateAllSymbols = parameters?["activateAllSymbols"]?.Value<bool>() ?? true;
                    var overwriteExisting = parameters?["overwriteExisting"]?.Value<bool>() ?? false;

                    if (string.IsNullOrWhiteSpace(path))
                        throw new ArgumentException("load_family requires 'path'");

                    _handler.SetParameters(path, activateAllSymbols, overwriteExisting);

                    if (RaiseAndWaitForCompletion(60000))
                        return _handler.Result;

                    return TimedOut("load_family timed out after 60s waiting for the Revit ExternalEvent. Check Revit for a modal dialog blocking the event queue.");
                }
                catch (Exception ex)
                {
                    // Failures raised by the wait arrive here too, so a handler error reads as
                    // "load_family failed: Command failed: ..."; only the message is kept, not the
                    // inner exception.
                    throw new Exception($"load_family failed: {ex.Message}");
                }
            }
        }
    }
}
