/*
 * Converts a bind_shared_parameters request into a BindSharedParametersInfo, gives it to a
 * BindSharedParametersEventHandler and waits up to 15 seconds for its result. A null request
 * becomes a default request object, so the handler always gets an object to act on. A timeout
 * returns TimedOut's envelope, and exceptions are rethrown with the prefix "Failed to bind shared
 * parameters".
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Parameters;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Services.Parameters;
using System;

namespace RevitMCPCommandSet.Commands.Parameters
{
    /// <summary>
    /// Binds shared parameters to categories or reports current shared parameter bindings.
    /// </summary>
    public class BindSharedParametersCommand : NudgingCommandBase
    {
        private BindSharedParametersEventHandler _handler => (BindSharedParametersEventHandler)Handler;
        public override string CommandName => "bind_shared_parameters";

        public BindSharedParametersCommand(UIApplication uiApp)
            : base(new BindSharedParametersEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            try
            {
                // A null request yields a new BindSharedParametersInfo; whether that default binds
                // anything or only reports is decided by the handler.
                var request = parameters?.ToObject<BindSharedParametersInfo>()
                              ?? new BindSharedParametersInfo();

                _handler.SetParameters(request);
                // The 15000 ms window is short compared with the network builders' 110 seconds.
                if (RaiseAndWaitForCompletion(15000))
                {
                    return _handler.Result;
                }

                return TimedOut("Bind shared parameters operation timed out");
            }
            catch (Exception ex)
            {
                // The rethrow keeps the message text only.
                throw new Exception($"Failed to bind shared parameters: {ex.Message}");
            }
        }
    }
}
