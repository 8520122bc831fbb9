/*
 * Asks Revit's BasicFileInfo which version saved a local file and whether the file is workshared,
 * central or local, without opening a document. A caller sets the file with SetParameters, raises
 * the external event and blocks in WaitForCompletion; Revit then calls Execute, which fills Result
 * and signals. Result always has ok set to true, with either the header details or a note saying
 * the header could not be read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Reads a local file's saved-version header through Revit's own <see cref="BasicFileInfo"/> –
    /// which format it was saved in, whether that is earlier or later than the running Revit, and the
    /// workshared/central flags – so the verdict on whether Revit can open it is Revit's answer.
    /// No document is needed.
    /// </summary>
    public class InspectLocalFileEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled; Execute sets it, and SetParameters or ResetCompletion clear it, so
        /// each wait covers one request.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public Utils.LocalFile File { get; private set; }
        public Dictionary<string, object> Result { get; private set; }

        public void ResetCompletion() { _resetEvent.Reset(); }

        /// <summary>
        /// Must be called before the event is raised, since Execute reads File; clearing Result
        /// here keeps an earlier answer from being taken for this one.
        /// </summary>
        public void SetParameters(Utils.LocalFile file)
        {
            File = file;
            Result = null;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication app)
        {
            try
            {
                BasicFileInfo info = BasicFileInfo.Extract(File.Path);
                // Each property is read through Safe, so a read that throws gives null for that
                // key while the other keys are still filled.
                var details = new Dictionary<string, object>
                {
                    ["savedInRevit"] = Safe(() => info.Format),
                    ["savedInLaterVersion"] = Safe(() => (object)info.IsSavedInLaterVersion),
                    ["savedInCurrentVersion"] = Safe(() => (object)info.IsSavedInCurrentVersion),
                    ["runningRevit"] = Safe(() => app.Application.VersionNumber),
                    ["isWorkshared"] = Safe(() => (object)info.IsWorkshared),
                    ["isCentral"] = Safe(() => (object)info.IsCentral),
                    ["isLocal"] = Safe(() => (object)info.IsLocal),
                    ["hasCentralPath"] = Safe(() => (object)!string.IsNullOrEmpty(info.CentralPath)),
                    ["isFamily"] = File.Ext == "rfa",
                };
                Result = new Dictionary<string, object> { ["ok"] = true, ["details"] = details };
            }
            catch (Exception ex)
            {
                // Revit could not read the header; that is reported as an answer rather than a
                // failure of the call.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["details"] = new Dictionary<string, object>
                    {
                        ["isFamily"] = File.Ext == "rfa",
                        ["note"] = "Revit could not read this file's header: it may be saved in a "
                            + "newer Revit than this one, saved in a very old one, or not a Revit "
                            + "file. (" + Utils.LocalFileAccess.Scrub(ex.Message, File) + ")",
                    },
                };
            }
            finally
            {
                // Runs on success and on failure, so a waiting caller is always released rather
                // than left until its timeout.
                _resetEvent.Set();
            }
        }

        private static object Safe(Func<object> read)
        {
            try { return read(); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns false if Execute has not finished within the timeout, ten seconds by default;
        /// Result may then still be null.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10_000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "Inspect Local File";
    }
}
