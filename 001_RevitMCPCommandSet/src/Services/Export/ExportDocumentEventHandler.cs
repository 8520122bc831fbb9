/*
 * Exports the active Revit document to one file format on Revit's main thread. A caller stores an
 * ExportDocumentInfo with SetParameters, raises the external event, then blocks on
 * WaitForCompletion. Execute normalizes the format, checks that a folder and file name are given
 * and that the folder exists, and resolves the views. It then either returns a dry-run description
 * or, with approval, dispatches to one exporter per format. Every outcome, including any
 * exception, becomes an anonymous object in Result that carries the collected warnings, and the
 * finally block always signals the wait handle so the caller is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Export;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Export
{
    /// <summary>
    /// Single-document export dispatch across pdf/dwg/ifc/image, run on Revit's main thread.
    /// `nwc` is not supported: such requests fail with an explanatory message.
    /// `ExportData.DryRun=true` validates folder existence + view resolution + format validity and writes ZERO files. `DryRun=false` exports,
    /// and requires `Approve=true`.
    /// PDF/DWG/IFC go through `Document.Export`; images go through `Document.ExportImage`.
    /// </summary>
    public class ExportDocumentEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled and is cleared by SetParameters or ResetCompletion before each run,
        /// then set at the end of Execute, so WaitForCompletion returns true only once a run has
        /// finished.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Limits how many views CandidateViews lists in a rejection message.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Assigned at the start of each Execute; the two properties below read through it, so they
        /// are only usable during or after an Execute.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Stays set after a run, so an Execute raised without a new SetParameters repeats the same
        /// request.
        /// </summary>
        public ExportDocumentInfo ExportData { get; private set; }

        // Result: a plain anonymous object set in Execute and read back by the caller.
        public object Result { get; private set; }

        /// <summary>
        /// Call this before raising the event: it stores the request and clears the completion
        /// signal, so a wait cannot return on the previous run's signal.
        /// </summary>
        public void SetParameters(ExportDocumentInfo data)
        {
            ExportData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                // A missing request throws inside the try, so it reaches the caller as a failure
                // Result rather than escaping Execute.
                ExportDocumentInfo info = ExportData ?? throw new ArgumentNullException("ExportData", "No export data provided");
                // Format is checked first, so an unsupported format is rejected before any
                // file-system check; the lowercased value is what the switch below matches.
                string format = NormalizeFormat(info.Format);
                string ext = FormatExtension(format);

                // folderPath/fileName are required and the folder must already exist; no defaults are filled in.
                if (string.IsNullOrWhiteSpace(info.FolderPath)) throw new ArgumentException("export_document requires folderPath.");
                if (string.IsNullOrWhiteSpace(info.FileName)) throw new ArgumentException("export_document requires fileName.");
                // The folder is only checked here, never created.
                if (!Directory.Exists(info.FolderPath))
                {
                    throw new ArgumentException(
                        $"export_document: folder '{info.FolderPath}' does not exist. This tool never creates directories - create it first, then retry.");
                }

                // Only ExportImageFile of the current view's region writes to this exact path; the
                // pdf, dwg and ifc exporters hand folder and name to Revit separately, so for them
                // the path serves the dry-run report and the Result payload.
                string targetPath = Path.Combine(info.FolderPath, $"{info.FileName}.{ext}");

                // View resolution happens BEFORE the DryRun early-out so a DryRun still validates viewIds.
                List<ElementId> viewIds = ResolveViews(info.ViewIds, format, warnings);

                // A dry run returns before the approval check and before any exporter, so it needs
                // no approval and writes nothing; viewCount is 0 for ifc, whose view resolution
                // always returns an empty list.
                if (info.DryRun)
                {
                    totalStopwatch.Stop();
                    Result = new {
                        success = true,
                        dryRun = true,
                        message = (string)null,
                        durationMs = totalStopwatch.ElapsedMilliseconds,
                        warnings,
                        wouldExport = new { format, targetPath, viewCount = viewIds?.Count ?? 0 }
                    };
                    return;
                }

                // Defense-in-depth: a real export requires approve:true.
                if (!info.Approve)
                {
                    // An unapproved real request becomes a failure Result through the catch below,
                    // and nothing has been written by this point.
                    throw new System.InvalidOperationException(
                        "export_document: approve:true is required for a real export (this call should have been gated server-side before reaching Revit - if you see this, the TS-side gate was bypassed).");
                }

                // The format can only be one of the four values NormalizeFormat allows, so the
                // default branch is reached only if that list and these cases disagree.
                switch (format)
                {
                    case "pdf":
                        ExportPdf(targetPath, info, viewIds, warnings);
                        break;
                    case "dwg":
                        ExportDwg(info.FolderPath, info.FileName, viewIds, warnings);
                        break;
                    case "ifc":
                        ExportIfc(info.FolderPath, info.FileName, warnings);
                        break;
                    case "image":
                        ExportImageFile(targetPath, viewIds, warnings);
                        // Revit names the image of each view of a set "<fileName> - <view type> - <view name>.png":
                        // the newest such file is reported.
                        if (viewIds != null && viewIds.Count > 0)
                            targetPath = Directory.GetFiles(info.FolderPath, info.FileName + " - *.png").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() ?? targetPath;
                        break;
                    default:
                        throw new System.InvalidOperationException($"Unreachable: format '{format}' has no export dispatch case.");
                }

                // Success is reported only when the chosen exporter returned without throwing;
                // each exporter turns Revit's false return into an exception.
                totalStopwatch.Stop();
                Result = new {
                    success = true,
                    message = (string)null,
                    durationMs = totalStopwatch.ElapsedMilliseconds,
                    warnings,
                    targetPath,
                    format,
                    viewCount = viewIds?.Count ?? 0
                };
            }
            catch (Exception ex)
            {
                // Validation errors thrown before dispatch also end here, and the warnings
                // gathered up to that point are still returned.
                totalStopwatch.Stop();
                Result = new { success = false, error = ex.Message, message = (string)null, durationMs = totalStopwatch.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Set in finally, so the waiting caller is released after a success, a dry-run
                // early return or a failure alike.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lowercases the value, so ' PDF ' becomes 'pdf'; null input stays null and
        /// fails the membership check below.
        /// </summary>
        private static string NormalizeFormat(string format)
        {
            string f = format?.Trim().ToLowerInvariant();
            // nwc gets its own message before the generic membership check.
            if (f == "nwc")
            {
                throw new ArgumentException(
                    "format:'nwc' is DEFERRED in export_document (m5.2-orient-and-deliver brief, 3 Aug 2026): NWC export needs the Navisworks exporter add-in installed (~70% confidence, environment-dependent) and was judged too environment-fragile to ship un-Ring-2-verified. Supported formats: 'pdf', 'dwg', 'ifc', 'image'.");
            }
            if (f != "pdf" && f != "dwg" && f != "ifc" && f != "image")
            {
                throw new ArgumentException($"export_document requires format to be one of 'pdf', 'dwg', 'ifc', 'image' (got '{format}'). 'nwc' is deferred in this slice - see this tool's description.");
            }
            return f;
        }

        /// <summary>
        /// Every format that passes NormalizeFormat must have an extension in ExportWaitRules; a
        /// null mapping is reported as an internal error.
        /// </summary>
        private static string FormatExtension(string format)
        {
            return ExportWaitRules.Extension(format) ?? throw new System.InvalidOperationException($"Unreachable: format '{format}' has no extension mapping.");
        }

        /// <summary>
        /// Resolves `viewIds` entries to real `View` elements. Missing or unparseable ids are rejected with an inline list of candidate views.
        /// Omitted `viewIds` default per format (PDF/DWG/image -> active view when available; IFC -> whole document, since `IFCExportOptions`
        /// takes no view collection); every default-fill is recorded into `warnings`.
        /// </summary>
        private List<ElementId> ResolveViews(List<string> viewIds, string format, List<string> warnings)
        {
            // An empty list counts as omitted and falls through to the per-format defaults.
            bool explicitViews = viewIds != null && viewIds.Count > 0;

            if (explicitViews)
            {
                var resolved = new List<ElementId>();
                foreach (string raw in viewIds)
                {
                    // Each id must be a plain integer after trimming; the first bad entry aborts
                    // the whole request, and the message lists candidate views.
                    if (!int.TryParse(raw?.Trim(), out var idValue))
                    {
                        throw new ArgumentException($"export_document: view id '{raw}' is not a valid integer element id. {CandidateViews()}");
                    }
                    // An id of an element that exists but is not a View is rejected the same way
                    // as an id with no element at all.
                    if (!(_doc.GetElement(new ElementId(idValue)) is View v))
                    {
                        throw new ArgumentException($"export_document: no View found with id '{raw}'. {CandidateViews()}");
                    }
                    // Ids are kept in request order, and duplicates are not removed.
                    resolved.Add(v.Id);
                }
                return resolved;
            }

            switch (format)
            {
                case "image":
                    warnings.Add("view_ids omitted; using the active view for image export.");
                    // With no active view this returns an empty list instead of throwing;
                    // ExportImageFile then falls back to the visible region of the current view.
                    return _uiDoc.ActiveView != null ? new List<ElementId> { _uiDoc.ActiveView.Id } : new List<ElementId>();
                case "ifc":
                    warnings.Add("view_ids omitted; exporting the whole document for ifc (IFCExportOptions takes no view collection).");
                    // An empty list is the normal case for ifc, not a failure, because ExportIfc
                    // takes no views.
                    return new List<ElementId>();
                default: // pdf, dwg
                    warnings.Add($"view_ids omitted; using the active view for {format} export.");
                    // An empty list from here is rejected later by ExportPdf or ExportDwg, so a
                    // pdf or dwg dry run with no active view still succeeds, reporting viewCount
                    // 0.
                    return _uiDoc.ActiveView != null ? new List<ElementId> { _uiDoc.ActiveView.Id } : new List<ElementId>();
            }
        }

        /// <summary>
        /// Lists up to 20 candidate non-template view `Name (Id)` pairs for rejection messages.
        /// </summary>
        private string CandidateViews()
        {
            // Takes every view, drops templates, formats each one as Name (Id) and keeps the first
            // 20 in collector order; it runs only while an error message is being built.
            var candidates = new FilteredElementCollector(_doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => $"{v.Name} ({v.Id.GetValue()})")
                .Take(MaxCandidates)
                .ToList();
            return candidates.Count > 0
                ? $"Available views (first {candidates.Count}): {string.Join(", ", candidates)}"
                : "No non-template views exist in the document.";
        }

        /// <summary>
        /// Revit names the PDF from options.FileName and writes it into info.FolderPath, covering
        /// the resolved views in the order given.
        /// </summary>
        private void ExportPdf(string targetPathUnused, ExportDocumentInfo info, List<ElementId> viewIds, List<string> warnings)
        {
            // The folder and the file name are passed to Revit separately; targetPath is only used for the Result payload.
            var options = new PDFExportOptions
            {
                FileName = info.FileName
            };
            var ids = viewIds ?? new List<ElementId>();
            // Reached only when no viewIds were given and there was no active view.
            if (ids.Count == 0)
            {
                throw new System.InvalidOperationException("export_document: no view resolved for pdf export (active view was null).");
            }
            bool ok = _doc.Export(info.FolderPath, ids, options);
            if (!ok)
            {
                throw new System.InvalidOperationException("doc.Export (PDF) returned false - Revit reported the export did not complete.");
            }
        }

        private void ExportDwg(string folder, string name, List<ElementId> viewIds, List<string> warnings)
        {
            var options = new DWGExportOptions();
            var ids = viewIds ?? new List<ElementId>();
            if (ids.Count == 0)
            {
                throw new System.InvalidOperationException("export_document: no view resolved for dwg export (active view was null).");
            }
            // Unlike PDF, DWG receives the file name as an argument rather than through its
            // options.
            bool ok = _doc.Export(folder, name, ids, options);
            if (!ok)
            {
                throw new System.InvalidOperationException("doc.Export (DWG) returned false - Revit reported the export did not complete.");
            }
        }

        private void ExportIfc(string folder, string name, List<string> warnings)
        {
            // IFCExportOptions takes no view collection -- whole-document export only.
            var options = new IFCExportOptions();
            // Exports the entire document with default IFC options; no view list exists on this
            // path.
            bool ok = _doc.Export(folder, name, options);
            if (!ok)
            {
                throw new System.InvalidOperationException("doc.Export (IFC) returned false - Revit reported the export did not complete.");
            }
        }

        private void ExportImageFile(string targetPath, List<ElementId> viewIds, List<string> warnings)
        {
            // Image export takes a complete target path and is fixed to PNG at 2000 px.
            warnings.Add("image export uses a fixed pixelSize of 2000 and PNG format - this slice's schema has no pixel_size/image-type field yet.");
            // The path built in Execute becomes FilePath, and FitToPage with PixelSize 2000 sizes
            // the output by pixel count.
            var options = new ImageExportOptions
            {
                FilePath = targetPath,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 2000,
                HLRandWFViewsFileType = ImageFileType.PNG
            };
            // An empty list occurs only when no ids were given and there was no active view; it
            // switches the range to the current view's visible region instead of a set of views.
            if (viewIds != null && viewIds.Count > 0)
            {
                options.ExportRange = ExportRange.SetOfViews;
                options.SetViewsAndSheets(viewIds);
            }
            else
            {
                options.ExportRange = ExportRange.VisibleRegionOfCurrentView;
            }
            // `doc.ExportImage` returns void, so a failure surfaces as a thrown exception caught in Execute.
            _doc.ExportImage(options);
        }

        /// <summary>
        /// Blocks the calling thread for up to the timeout, 15 seconds by default, and returns
        /// false if Execute has not finished; Result is only meaningful after a true return.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 15000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Export Document";
        }
    }
}
