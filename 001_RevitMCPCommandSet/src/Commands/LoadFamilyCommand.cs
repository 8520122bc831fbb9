/*
 * Loads a family file into the model. Execute checks for a path, passes it and the two flags to
 * its handler, raises that handler on Revit's thread through the base class, and returns the
 * handler's Result. A static lock makes calls run one at a time across all instances, so a second
 * call cannot replace the handler's parameters while the first is still waiting.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands
{
    public class LoadFamilyCommand : NudgingCommandBase
    {
        private static readonly object _executionLock = new object();
        private LoadFamilyEventHandler _handler => (LoadFamilyEventHandler)Handler;
        public override string CommandName => "load_family";

        public LoadFamilyCommand(UIApplication uiApp)
            : base(new LoadFamilyEventHandler(), uiApp)
        {
        }

        public override object Execute(JObject parameters, string requestId)
        {
            lock (_executionLock)
            {
                try
                {
                    var path = parameters?["path"]?.Value<string>();
                    // activateAllSymbols defaults to true and overwriteExisting to false when they
                    // are missing or parameters is null.
                    bool activate = parameters?["activateAllSymbols"]?.Value<bool>() ?? true;
                    bool overwrite = parameters?["overwriteExisting"]?.Value<bool>() ?? false;
                    // Rejecting an empty path here means no event is raised for it.
                    if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("load_family requires 'path'");

                    _handler.SetParameters(path, activate, overwrite);
                    bool completed = RaiseAndWaitForCompletion(60000);
                    if (!completed)
                    {
                        return TimedOut("load_family timed out after 60s waiting for the Revit ExternalEvent. Check Revit for a modal dialog blocking the event queue.");
                    }
                    return _handler.Result;
                }
                catch (Exception ex)
                {
                    throw new Exception($"load_family failed: {ex.Message}");
                }
            }
        }
    }
}
