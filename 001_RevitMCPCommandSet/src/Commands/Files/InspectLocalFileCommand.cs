/*
 * Resolves a file reference to a local file, builds an answer with its identity and size, then
 * fills kind and details by extension. DWG and 3DM files are described directly, DXF and IFC are
 * summarized as text within a 90-second budget, Revit files are read through the event handler,
 * and any other file is sniffed. For the CAD, IFC and 3DM kinds, the file's first bytes are then
 * checked against its extension. Elapsed time and warnings are attached to both the success and
 * the failure answer, and error text is scrubbed first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Files;
using RevitMCPCommandSet.Services.Files;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.Files
{
    /// <summary>
    /// inspect_local_file — describe a local file by its kind: identity,
    /// details and, for DXF and IFC, a text summary, returned in one answer.
    /// </summary>
    public class InspectLocalFileCommand : NudgingCommandBase
    {
        /// <summary>
        /// Total budget for reading a file's contents into a summary — DXF
        /// entities, IFC records.
        /// </summary>
        private static readonly TimeSpan TextBudget = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Typed view of the base class's Handler; the constructor passes in an
        /// InspectLocalFileEventHandler, so the cast holds.
        /// </summary>
        private InspectLocalFileEventHandler _handler
            => (InspectLocalFileEventHandler)Handler;

        public InspectLocalFileCommand(UIApplication uiApp)
            : base(new InspectLocalFileEventHandler(), uiApp)
        {
        }

        public override string CommandName => "inspect_local_file";

        public override object Execute(JObject parameters, string requestId)
        {
            // Started before parsing, so the reported ms covers resolving, reading and sniffing on
            // both success and failure.
            var sw = Stopwatch.StartNew();
            var info = InspectLocalFileInfo.From(parameters);
            // Stays null if Resolve throws, so the catch block scrubs the message with no file to
            // scrub against.
            LocalFile file = null;
            var warnings = new List<string>();

            try
            {
                file = LocalFileAccess.Resolve(info.FileRefId);

                var result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["fileRefId"] = file.FileRefId,
                    ["name"] = file.Name,
                    ["ext"] = file.Ext,
                    ["bytes"] = file.Bytes,
                };

                // The extension is matched exactly against lowercase literals; any value not
                // listed, including one in another case, falls to the default branch.
                switch (file.Ext)
                {
                    case "dwg":
                        result["kind"] = "dwg";
                        result["details"] = LocalFileSummaries.DescribeDwg(file.Path);
                        break;
                    case "dxf":
                        result["kind"] = "dxf";
                        var dxf = LocalFileSummaries.SummarizeDxf(
                            file.Path, file.Name, TextBudget);
                        AddSummary(result, dxf, file);
                        break;
                    case "ifc":
                        result["kind"] = "ifc";
                        var ifc = LocalFileSummaries.SummarizeIfc(
                            file.Path, file.Name, TextBudget);
                        AddSummary(result, ifc, file);
                        break;
                    case "rvt":
                    case "rfa":
                        // The Revit file's header is read by the event handler.
                        result["kind"] = file.Ext == "rfa" ? "revit_family" : "revit_model";
                        // Hands the file to the handler and waits up to 30 seconds; on timeout the
                        // method returns the timeout notice at once, without ms or warnings.
                        _handler.SetParameters(file);
                        if (!RaiseAndWaitForCompletion(30_000))
                            return TimedOut("inspect_local_file timed out reading the Revit file's header");
                        var loaded = _handler.Result;
                        // A null handler Result leaves details null rather than failing the whole
                        // answer.
                        result["details"] = loaded != null ? loaded["details"] : null;
                        if (file.Ext == "rfa")
                            warnings.Add("A family is brought in with load_family, not link_local_file.");
                        break;
                    case "3dm":
                        result["kind"] = "rhino_3dm";
                        result["details"] = LocalFileSummaries.Describe3dm(file.Path);
                        break;
                    default:
                        result["kind"] = "other";
                        result["details"] = new Dictionary<string, object>
                        {
                            ["looksLike"] = LocalFileSummaries.Sniff(file.Path),
                            ["linkable"] = LocalFileSummaries.IsLinkable(file.Ext),
                            ["note"] = LocalFileSummaries.OtherFileNote(file.Ext),
                        };
                        break;
                }

                // Warn when the file's first bytes do not match its extension.
                if (file.Ext == "dwg" || file.Ext == "dxf" || file.Ext == "ifc"
                    || file.Ext == "3dm")
                {
                    var looks = LocalFileSummaries.Sniff(file.Path);
                    // Each extension accepts its own sniff results: dwg needs exactly DWG, ifc
                    // takes a STEP prefix or plain text, 3dm needs a Rhino 3DM prefix, and dxf
                    // takes text or binary DXF. For example, an .ifc that sniffs as text matches,
                    // while a .dwg that sniffs as text adds a warning.
                    bool matches = file.Ext == "dwg" ? looks == "DWG"
                        : file.Ext == "ifc" ? looks.StartsWith("STEP", StringComparison.Ordinal) || looks == "text"
                        : file.Ext == "3dm" ? looks.StartsWith("Rhino 3DM", StringComparison.Ordinal)
                        : looks == "text" || looks == "binary DXF";
                    if (!matches) warnings.Add(
                        $"The file's first bytes read as {looks}, not .{file.Ext}.");
                }

                sw.Stop();
                result["ms"] = sw.ElapsedMilliseconds;
                result["warnings"] = warnings;
                return result;
            }
            catch (Exception ex)
            {
                // Warnings gathered before the failure are still returned, alongside the scrubbed
                // error and the elapsed time.
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = LocalFileAccess.Scrub(ex.Message, file),
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                };
            }
        }

        /// <summary>
        /// Copies a DXF or IFC summary into the answer: details as given and text scrubbed against
        /// the file. The truncated and partial flags are set only when true, so their absence means
        /// false.
        /// </summary>
        private static void AddSummary(Dictionary<string, object> result,
                                       LocalFileSummaries.Summary summary,
                                       LocalFile file)
        {
            result["details"] = summary.Details;
            // Scrub the summary text before it is returned to the caller.
            result["summary"] = LocalFileAccess.Scrub(summary.Text, file);
            if (summary.Truncated) result["truncated"] = true;
            if (summary.Partial) result["partial"] = true;
        }
    }
}
