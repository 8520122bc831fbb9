/*
 * Links a resolved local file into the model through the event handler and waits up to five
 * minutes for it. Requests are serialized with a lock shared by every instance. Errors come back
 * as a failure dictionary, scrubbed by the handler once a file has been resolved.
 */
using System;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Files;
using RevitMCPCommandSet.Services.Files;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Files
{
    /// <summary>
    /// link_local_file — link a local CAD/BIM file into the model in one call.
    /// </summary>
    public class LinkLocalFileCommand : NudgingCommandBase
    {
        /// <summary>
        /// Static, so it serializes link requests across all instances of this command, not just
        /// within one.
        /// </summary>
        private static readonly object ExecutionLock = new object();

        private LinkLocalFileEventHandler _handler
            => (LinkLocalFileEventHandler)Handler;

        public LinkLocalFileCommand(UIApplication uiApp)
            : base(new LinkLocalFileEventHandler(), uiApp)
        {
        }

        public override string CommandName => "link_local_file";

        public override object Execute(JObject parameters, string requestId)
        {
            // One link request at a time, so a later request cannot overwrite
            // the handler's parameters or Result while an earlier one is
            // still completing.
            lock (ExecutionLock)
            {
                var info = LinkLocalFileInfo.From(parameters);
                LocalFile file = null;

                try
                {
                    // If Resolve throws, file stays null and the catch returns ex.Message
                    // unscrubbed; once it succeeds, errors go through the handler's Scrub.
                    file = LocalFileAccess.Resolve(info.FileRefId);
                    _handler.SetParameters(info, file);
                    // Longer than a model load's 30s: linking a large file
                    // can take a while.
                    if (RaiseAndWaitForCompletion(300_000))
                        return _handler.Result;

                    // A timeout is not reported as a failed link, because the link may still
                    // complete; the notice asks the caller to check before retrying.
                    return TimedOut(
                        "link_local_file timed out waiting for Revit; "
                        + "a large file may still be linking. Check manage_links "
                        + "or the model before trying again");
                }
                catch (Exception ex)
                {
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["error"] = file != null ? _handler.Scrub(ex.Message) : ex.Message,
                        ["txn"] = null,
                        ["warnings"] = new System.Collections.Generic.List<string>(),
                    };
                }
            }
        }
    }
}
