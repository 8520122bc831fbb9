/*
 * Renders a single Revit view to an image and returns it Base64-encoded, together with its
 * dimensions and view details. The caller sets the request with SetParameters, raises the event
 * and waits on WaitForCompletion. Execute clamps the edge size, settles the output format, and
 * resolves and vets the view. It then has Revit write a PNG into a fresh temporary folder, which
 * is deleted afterwards whatever happens. The PNG is loaded fully into memory and passed to
 * EncodeUnderCap, which calls Scale and Encode repeatedly until the Base64 length fits the cap.
 * Failures carry a code: a CodedException supplies its own, any other exception becomes
 * EXPORT_FAILED, and warnings collected before the failure are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Export;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Export
{
    /// <summary>
    /// Exports ONE Revit view as a downscaled PNG or JPEG. Render only.
    ///
    /// Flow:
    ///   1. resolve the view (viewId, or the active view when omitted);
    ///   2. validate it is exportable -- not a template, not a schedule, `CanBePrinted` true;
    ///   3. `Document.ExportImage` into a scratch directory under the temp area;
    ///   4. read the produced PNG back, re-encode it downscaled and at a chosen quality;
    ///   5. if still over the 3.5 MB cap, walk the resolution down until it fits or a FLOOR is hit.
    ///
    /// The downscale is a real pixel re-encode (`TransformedBitmap` scale + `BitmapEncoder`), so the bytes produced
    /// are measured, not assumed.
    /// </summary>
    public class ExportViewImageEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Signaled only in Execute's finally block; SetParameters and ResetCompletion clear it
        /// before the next run.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private const int MaxCandidates = 20;

        // Size bounds for an exported image.
        private const int MinEdgePx = 400;
        /// <summary>
        /// Requested sizes are clamped into 400..2000 in Execute; FloorEdgePx sits below that range
        /// because the size-cap loop may shrink the image past the requested edge.
        /// </summary>
        private const int MaxEdgePxLimit = 2000;
        private const int FloorEdgePx = 256; // absolute floor -- never encode below this, whatever the cap demands
        /// <summary>
        /// 3.5 × 1,048,576 = 3,670,016 characters; at 4 characters per 3 bytes, this admits at most
        /// 2,752,512 encoded bytes.
        /// </summary>
        private const int MaxBase64Chars = 3670016; // the 3.5 MB cap, as Base64 characters
        /// <summary>
        /// Limits how many 0.75 resolution steps EncodeUnderCap may take.
        /// </summary>
        private const int MaxScaleTries = 6;

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ExportViewImageInfo ExportData { get; private set; }

        // Result: a plain anonymous object the service reads back, same pattern as ExportDocumentEventHandler.
        public object Result { get; private set; }

        public void SetParameters(ExportViewImageInfo data)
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
                // Unlike the document export, a missing request is not an error: a default
                // ExportViewImageInfo is used, and its values go through the same clamping and
                // format fallback below.
                ExportViewImageInfo info = ExportData ?? new ExportViewImageInfo();

                UIDocument uidoc = _uiDoc;
                // With no open document ActiveUIDocument is null, so this check is what turns that
                // case into a NO_DOCUMENT failure.
                if (uidoc == null) throw new CodedException("NO_DOCUMENT", "No Revit document is open.");
                Document doc = uidoc.Document;

                // Clamp maxEdgePx into the supported range before it reaches `ImageExportOptions.PixelSize`.
                int requestedMaxEdge = info.MaxEdgePx;
                // For example, 0 becomes 400 and 5000 becomes 2000, each with a warning, while
                // 1200 passes unchanged.
                if (requestedMaxEdge < MinEdgePx || requestedMaxEdge > MaxEdgePxLimit)
                {
                    int clamped = Math.Max(MinEdgePx, Math.Min(MaxEdgePxLimit, requestedMaxEdge));
                    warnings.Add($"maxEdgePx {requestedMaxEdge} is outside {MinEdgePx}..{MaxEdgePxLimit}; clamped to {clamped}.");
                    requestedMaxEdge = clamped;
                }
                // Null means png, and ' JPG' is trimmed and lowercased to jpg and then renamed
                // jpeg, so only png or jpeg reaches the encoder.
                string format = (info.Format ?? "png").Trim().ToLowerInvariant();
                if (format == "jpg") format = "jpeg";
                if (format != "png" && format != "jpeg")
                {
                    // Not a reject -- an unknown format simply falls back to PNG, with the reason recorded.
                    warnings.Add($"format '{info.Format}' is not 'png' or 'jpeg'; using png.");
                    format = "png";
                }

                // ---- 1. resolve the view ----------------------------------------------------------
                View view;
                if (info.ViewId.HasValue)
                {
                    // An id belonging to a non-View element is rejected like a missing id, and the
                    // message lists candidate views.
                    if (!(doc.GetElement(NewElementId(info.ViewId.Value)) is View chosen))
                    {
                        throw new CodedException("VIEW_NOT_FOUND",
                            $"No View found with id {info.ViewId.Value}. " + CandidateViews(doc));
                    }
                    view = chosen;
                }
                else
                {
                    View active = uidoc.ActiveView;
                    if (active == null) throw new CodedException("VIEW_NOT_EXPORTABLE", "There is no active view.");
                    warnings.Add($"view_id omitted; exported the active view '{active.Name}'");
                    view = active;
                }

                // ---- 2. exportability -------------------------------------------------------------
                string whyNot = WhyNotExportable(view);
                // Checked before any temporary folder is created, so a rejected view leaves
                // nothing on disk.
                if (whyNot != null) throw new CodedException("VIEW_NOT_EXPORTABLE", whyNot);

                // Views are matched by id, so the result can say whether the rendered view was the
                // one open on screen.
                bool viewWasActive = uidoc.ActiveView != null && uidoc.ActiveView.Id == view.Id;

                // ---- 3. Revit exports it to a scratch directory we own outright ---------------------
                string scratchDir = Path.Combine(Path.GetTempPath(), "gardetec-img-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(scratchDir);
                try
                {
                    // Revit always writes PNG here whatever format was requested; JPEG output is
                    // produced later by re-encoding this PNG.
                    var options = new ImageExportOptions
                    {
                        ExportRange = ExportRange.SetOfViews,
                        FilePath = Path.Combine(scratchDir, "view"), // Revit appends the extension
                        FitDirection = FitDirectionType.Horizontal,
                        PixelSize = requestedMaxEdge,
                        ZoomType = ZoomFitType.FitToPage,
                        ImageResolution = ImageResolution.DPI_150,
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG
                    };
                    options.SetViewsAndSheets(new List<ElementId> { view.Id });

                    doc.ExportImage(options);

                    // The file name Revit chooses is not predicted; the first PNG in the folder is
                    // taken, and the folder is new and holds one exported view.
                    string exported = Directory.GetFiles(scratchDir, "*.png").FirstOrDefault();
                    if (exported == null) throw new CodedException("NO_IMAGE", $"Revit exported no image for view '{view.Name}'.");

                    // ---- 4+5. read back, downscale, encode under the cap ------------------------------
                    BitmapSource source;
                    using (var stream = new FileStream(exported, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // OnLoad decodes the whole image while the stream is still open, so the
                        // bitmap stays usable after the file is closed and the folder deleted.
                        source = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    }

                    int outW, outH;
                    // May throw TOO_LARGE; outW and outH are the dimensions actually encoded,
                    // which can be smaller than Revit's export.
                    byte[] encoded = EncodeUnderCap(source, format, requestedMaxEdge, warnings, out outW, out outH);

                    totalStopwatch.Stop();
                    // sizeBytes is the raw encoded length, and base64 is about four thirds of it,
                    // already held under MaxBase64Chars.
                    Result = new
                    {
                        success = true,
                        error = (string)null,
                        durationMs = totalStopwatch.ElapsedMilliseconds,
                        warnings,
                        viewId = view.Id.GetValue(),
                        viewName = view.Name,
                        viewType = view.ViewType.ToString(),
                        wasActiveView = viewWasActive,
                        width = outW,
                        height = outH,
                        mimeType = format == "png" ? "image/png" : "image/jpeg",
                        sizeBytes = encoded.Length,
                        base64 = Convert.ToBase64String(encoded)
                    };
                }
                finally
                {
                    // Runs after both success and failure, and a deletion error is swallowed so it
                    // cannot replace the result already built or the exception in flight.
                    try { Directory.Delete(scratchDir, true); } catch (Exception) { /* best-effort scratch cleanup */ }
                }
            }
            catch (CodedException coded)
            {
                totalStopwatch.Stop();
                // Must be caught before the general handler, otherwise the specific code would be
                // lost to EXPORT_FAILED.
                Result = Failure(coded.Code, coded.Message, totalStopwatch.ElapsedMilliseconds, warnings);
            }
            catch (Exception ex)
            {
                totalStopwatch.Stop();
                Result = Failure("EXPORT_FAILED", ex.Message, totalStopwatch.ElapsedMilliseconds, warnings);
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Keeps the success, message, durationMs and warnings fields of the success result and
        /// adds error and errorCode.
        /// </summary>
        private static object Failure(string code, string error, long ms, List<string> warnings)
        {
            return new { success = false, message = (string)null, durationMs = ms, warnings, error, errorCode = code };
        }

        private static ElementId NewElementId(long value)
        {
            return new ElementId(value);
        }

        /// <summary>
        /// Downscale + encode, then walk resolution down until the Base64 length fits the 3.5 MB cap, or FLOOR is hit.
        ///
        /// For JPEG the first pass lowers quality (85 -> 70 -> 55) at full size; only when quality alone cannot get
        /// there does it step the resolution down -- quality loss is cheaper than losing legibility. PNG goes
        /// straight to resolution reduction (it has no quality knob).
        /// </summary>
        private static byte[] EncodeUnderCap(BitmapSource original, string fmt, int maxEdge, List<string> warnings, out int width, out int height)
        {
            // Clamp the start point: never encode above the request.
            int origLong = Math.Max(original.PixelWidth, original.PixelHeight);
            // The starting scale fits the longest side to maxEdge: a 2000×1200 export with maxEdge
            // 1000 gives 0.5, while an 800 px image under a 1000 request stays at 1.0.
            double scale = origLong > maxEdge ? (double)maxEdge / origLong : 1.0;

            // PNG gets a single placeholder quality of 0, which Encode ignores, so its first
            // overflow goes straight to resolution steps.
            int[] qualitySteps = fmt == "jpeg" ? new[] { 85, 70, 55 } : new[] { 0 }; // PNG has no quality knob
            int qualityIndex = 0;
            int resolutionSteps = 0;

            while (true)
            {
                BitmapSource candidate = Scale(original, scale);
                byte[] bytes = Encode(candidate, fmt, qualitySteps[qualityIndex]);
                // Rounds bytes up to whole groups of 3 and counts 4 characters per group: 10 bytes
                // gives 12 / 3 × 4 = 16 characters.
                long base64 = ((long)bytes.Length + 2) / 3 * 4; // Base64 length the client will see

                if (base64 <= MaxBase64Chars)
                {
                    width = candidate.PixelWidth;
                    height = candidate.PixelHeight;
                    return bytes;
                }

                long overBy = base64 - MaxBase64Chars;
                // For JPEG, an overflow at quality 85 retries at 70 and then at 55 without
                // changing the scale; only an overflow at 55 moves on to resizing.
                if (qualityIndex < qualitySteps.Length - 1)
                {
                    qualityIndex++;
                    warnings.Add($"image was {overBy / 1024} KB over the cap; jpeg quality lowered to {qualitySteps[qualityIndex]}.");
                    continue;
                }

                // Quality is exhausted -- now reduce the resolution, but never below the absolute floor.
                double nextScale = scale * 0.75;
                // Each step multiplies the scale by 0.75. A 2000 px original starting at 1.0 tries
                // 1500, 1125, 844, 633, 475 and 356, then stops at the six-step limit. A 400 px
                // original tries 300, and its next step of 225 falls under FloorEdgePx and throws.
                int nextEdge = (int)Math.Round(origLong * nextScale);
                if (resolutionSteps >= MaxScaleTries || nextEdge < FloorEdgePx)
                {
                    throw new CodedException("TOO_LARGE",
                        $"Image is still {overBy / 1024} KB over the {MaxBase64Chars / 1024} KB cap at {candidate.PixelWidth}x{candidate.PixelHeight} " +
                        $"after {resolutionSteps} downscale(s). Try a smaller maxEdgePx or a different view.");
                }

                // JPEG quality stays at its lowest step for every later attempt.
                scale = nextScale;
                resolutionSteps++;

                // This bitmap only supplies the dimensions for the warning; the next pass scales
                // the original again at the new scale.
                BitmapSource retry = Scale(original, scale);
                warnings.Add($"image was {overBy / 1024} KB over the cap; scaled to {retry.PixelWidth}x{retry.PixelHeight}.");
            }
        }

        private static BitmapSource Scale(BitmapSource source, double scale)
        {
            // A scale of 1.0 or more returns the original instance unchanged.
            if (scale >= 1.0) return source; // never upscale past the original
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Freezing makes the transformed bitmap immutable before it is encoded.
            scaled.Freeze();
            return scaled;
        }

        private static byte[] Encode(BitmapSource img, string fmt, int quality)
        {
            BitmapEncoder encoder;
            if (fmt == "jpeg")
            {
                // JPEG carries no alpha -- convert to Bgr24 first.
                BitmapSource src = img.Format == PixelFormats.Bgr24 ? img : new FormatConvertedBitmap(img, PixelFormats.Bgr24, null, 0);
                // Quality comes from EncodeUnderCap's steps: 85, 70 or 55.
                encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(src));
            }
            else
            {
                // PNG is lossless here, and the quality argument is not used.
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(img));
            }

            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                // The length of this array is what EncodeUnderCap measures against the cap.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Produces at most 20 non-template views as Name (Id) for the VIEW_NOT_FOUND message.
        /// </summary>
        private static string CandidateViews(Document doc)
        {
            // Same wording shape + cap as ExportDocumentEventHandler.CandidateViews.
            var candidates = new FilteredElementCollector(doc).OfClass(typeof(View))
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
        /// Why this view cannot be exported as an image, or null when it can. Templates, schedules, non-graphical
        /// view types and `CanBePrinted == false` are the hard "no" answers; everything else is exportable.
        /// </summary>
        private static string WhyNotExportable(View view)
        {
            // The checks run in order, so a schedule template is reported as a template.
            if (view == null) return "There is no view to export.";
            if (view.IsTemplate) return "The view is a view template.";
            if (view is ViewSchedule) return $"The view '{view.Name}' is a schedule, which cannot be exported as an image.";

            // These view types are refused by name before CanBePrinted is consulted.
            switch (view.ViewType)
            {
                // NOT exportable -- refused by name so the user learns why.
                case ViewType.Internal:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.Report:
                case ViewType.CostReport:         // schedule-like, not a render
                case ViewType.LoadsReport:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                    return $"The view '{view.Name}' ({view.ViewType}) cannot be exported as an image.";
            }

            // Any other view type must still pass CanBePrinted, and a null return means the view
            // is exportable.
            if (!view.CanBePrinted) return $"The view '{view.Name}' cannot be printed or exported.";
            return null;
        }

        /// <summary>
        /// Waits up to the timeout, 15 seconds by default, for Execute's finally block; false means
        /// Result is not yet set for this run.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 15000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Export View Image";
        }

        /// <summary>Carries a stable error code into the failure result.</summary>
        private sealed class CodedException : Exception
        {
            public string Code { get; }
            /// <summary>
            /// Execute's first catch copies Code into the failure's errorCode and Message into its
            /// error.
            /// </summary>
            public CodedException(string code, string message) : base(message) { Code = code; }
        }
    }
}
