/*
 * Turns a saved local project into a cleaned working RVT that is ready for Revit's own Save As
 * Template. The command checks the project and licence, asks for options and analyses the source.
 * It then either shows a read-only review, or copies the file, plus an optional archive, and
 * checks each copy against the source's SHA-256. The copy is opened in the background,
 * re-analysed, cleaned up and saved, a JSON report is written, and the copy is opened with Save As
 * Template posted. TemplateProgress is passed in as the progress callback, and every call to it is
 * a point where a cancel can stop the work.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

namespace revit_mcp_plugin.BelviLin
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CreateTemplateCommand : IExternalCommand
    {
        /// <summary>
        /// The source is re-checked several times because modeless windows and dialogs let the user
        /// edit or save between steps. Every failure and cancellation returns Cancelled with a
        /// message stating what was written.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var app = data.Application;
            // These are declared outside the try, so the catch can report which files exist and
            // whether the cleaned copy was saved.
            string backup = null, reportPath = null, archivePath = null;
            bool copyWritten = false;
            Document working = null;
            try
            {
                var source = app.ActiveUIDocument?.Document;
                if (source == null || source.IsFamilyDocument)
                {
                    ToolUi.Info(app, "Open a project", "Open a Revit project to analyze or create a template.");
                    return Result.Cancelled;
                }
                if (!revit_mcp_plugin.Licensing.LicenseAccess.Ensure(app)) return Result.Cancelled;
                var dialog = new CreateTemplateDialog();
                ToolUi.Own(dialog.Window, app);
                if (!dialog.Window.ShowDialog().GetValueOrDefault()) return Result.Cancelled;
                var choice = dialog.Options;
                TemplatePlan plan;
                // The first analysis runs on the source only to fill the review and confirmation
                // dialogs. Nothing is written at this stage.
                using (var progress = new TemplateProgress(app)) plan = TemplateBuilder.Analyze(source, choice, progress.Update);
                if (!dialog.CreateCopy)
                {
                    var review = CreateTemplateDialog.Review(plan, false);
                    ToolUi.Own(review, app);
                    review.ShowDialog();
                    return Result.Succeeded;
                }
                RequireSavedLocalSource(source);
                // In-place families block copying unless the archive option is on, because the
                // archive is their only record here.
                if (plan.InPlace.Count > 0 && !choice.ArchiveInPlace)
                {
                    ToolUi.Info(app, "Source Library archive required", "This project has " + plan.InPlace.Count + " in-place families. Enable Source Library archive, or convert them before creating the template.\n\nThe archive preserves the source RVT; it does not convert in-place families to RFA files.");
                    return Result.Cancelled;
                }

                var confirmation = CreateTemplateDialog.Review(plan, true);
                ToolUi.Own(confirmation, app);
                if (!confirmation.ShowDialog().GetValueOrDefault()) return Result.Cancelled;

                // OverwritePrompt is off because the loop below refuses any existing path
                // outright.
                var saveDialog = new SaveFileDialog { Title = "Choose a NEW working RVT (Save As Template follows)", Filter = "Revit project (*.rvt)|*.rvt", DefaultExt = ".rvt", AddExtension = true, OverwritePrompt = false, FileName = Path.GetFileNameWithoutExtension(source.PathName) + " - Template Working.rvt", InitialDirectory = Path.GetDirectoryName(source.PathName) };
                if (!saveDialog.ShowDialog().GetValueOrDefault()) return Result.Cancelled;
                backup = Path.GetFullPath(saveDialog.FileName);
                reportPath = Path.ChangeExtension(backup, ".template-report.json");
                archivePath = choice.ArchiveInPlace ? Path.Combine(Path.GetDirectoryName(backup), Path.GetFileNameWithoutExtension(backup) + " - Source Library.rvt") : null;
                // A path is refused if it already exists as a file or a directory, or if it equals
                // the source file ignoring case. The report and archive paths are derived from the
                // chosen name, so all three are checked.
                foreach (string output in new[] { backup, reportPath, archivePath }.Where(p => p != null))
                    if ((File.Exists(output) || Directory.Exists(output)) || string.Equals(Path.GetFullPath(source.PathName), output, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Choose a new file name. Nothing will be overwritten:\n" + output);
                RequireSavedLocalSource(source);
                // The hash taken here is the reference that every copy and the final re-check are
                // compared against.
                string beforeHash = Hash(source.PathName);
                object result;
                using (var progress = new TemplateProgress(app))
                {
                progress.Update("Copying saved source", 0, 1, 0, 2);
                // The copy must not overwrite anything. A hash mismatch means the source file
                // changed during the copy.
                File.Copy(source.PathName, backup, false);
                if (Hash(backup) != beforeHash) throw new InvalidOperationException("Source changed during copying; run again after saving.");
                if (archivePath != null)
                {
                    // The archive is copied from the verified copy but compared with the source's
                    // hash.
                    File.Copy(backup, archivePath, false);
                    if (Hash(archivePath) != beforeHash) throw new InvalidOperationException("Source Library archive verification failed.");
                }
                RequireSavedLocalSource(source);
                progress.Update("Opening background copy", 0, 1, 2, 2);
                using (var options = new OpenOptions())
                {
                    // A workshared source is detached with its worksets discarded, so the copy has
                    // no link to the central model.
                    if (source.IsWorkshared) options.DetachFromCentralOption = DetachFromCentralOption.DetachAndDiscardWorksets;
                    working = app.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(backup), options);
                }
                // The plan is rebuilt against the opened copy, so the plan that Cleanup receives
                // describes the working document rather than the source.
                plan = TemplateBuilder.Analyze(working, choice, progress.Update);
                result = TemplateBuilder.Cleanup(working, source, plan, progress.Update);
                progress.Update("Saving verified working RVT", 0, 1, 99, 0);
                // If the source changed on disk or in memory during cleanup, the command stops
                // before saving. The unsaved copy is then closed in the finally block.
                if (Hash(source.PathName) != beforeHash || source.IsModified) throw new InvalidOperationException("Source changed while preparing the template. The working copy was not saved.");
                // Overwriting is allowed here because the target is the copy that was just opened,
                // and it is being re-saved in place.
                using (var saveOptions = new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 })
                    working.SaveAs(backup, saveOptions);
                copyWritten = true;
                progress.Finish();
                }
                // The background document is closed without saving again before
                // OpenAndActivateDocument reopens the same file in the UI. Setting working to null
                // keeps the finally block from closing it twice.
                working.Close(false); working = null;
                // WriteReport uses CreateNew, so a report file that appeared after the earlier
                // check causes an error instead of being overwritten.
                WriteReport(reportPath, new { Product = "BelviLin", source.PathName, BeforeSha256 = beforeHash, Output = backup, Archive = archivePath, CreatedUtc = DateTime.UtcNow, TaskProfileChanged = false, Status = "Verified working RVT saved; native Save As Template pending", plan, result });
                app.OpenAndActivateDocument(backup);
                var saveAsTemplate = RevitCommandId.LookupPostableCommandId(PostableCommand.SaveAsTemplate);
                bool canOpen = app.CanPostCommand(saveAsTemplate);
                ToolUi.Info(app, "Clean working copy ready", "Verified RVT:\n" + backup + "\n\nReport:\n" + reportPath + (archivePath == null ? "" : "\n\nSource Library archive:\n" + archivePath) + "\n\nThe source project was preserved. " + (canOpen ? "Revit Save As Template opens after this message. Choose the RTE file name and save it." : "Choose File → Save As → Template to save the RTE."));
                // A posted command runs only after this command returns, which is why the message
                // says Save As Template opens after it.
                if (canOpen) app.PostCommand(saveAsTemplate);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Both the .NET and the Revit cancellation exceptions count as a cancel. The only
                // difference is the title of the message box.
                bool cancelled = ex is OperationCanceledException || ex is Autodesk.Revit.Exceptions.OperationCanceledException;
                message = ex.Message;
                ToolUi.Info(app, cancelled ? "Template creation cancelled" : "Template creation could not finish", ex.Message + "\n\nThe source project was not changed by this tool.\n" + (copyWritten ? "The verified working RVT was saved. Open it and use File → Save As → Template:\n" : "Cleanup was not saved. A source copy or archive may remain at:\n") + (backup ?? "No output file was created.") + (archivePath == null ? "" : "\nArchive path: " + archivePath));
                return Result.Cancelled;
            }
            finally
            {
                // This catches any path that threw after the background document opened and before
                // it was closed.
                if (working != null && working.IsValidObject) working.Close(false);
            }
        }
        /// <summary>
        /// IsModifiable is true while a transaction is open, and that is refused along with
        /// read-only, unsaved, missing and non-RVT sources.
        /// </summary>
        private static void RequireSavedLocalSource(Document document)
        {
            if (document.IsReadOnly || document.IsModifiable || document.IsModified || string.IsNullOrEmpty(document.PathName) || !File.Exists(document.PathName) || !string.Equals(Path.GetExtension(document.PathName), ".rvt", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Save the source project to a local RVT first, then run Create Template again. Cloud projects need a saved local copy.");
        }
        /// <summary>
        /// Returns a lowercase hex SHA-256 of the file, opened for reading while others may still
        /// read it.
        /// </summary>
        private static string Hash(string path) { using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        private static void WriteReport(string path, object report)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) using (var writer = new StreamWriter(stream)) writer.Write(JsonConvert.SerializeObject(report, Formatting.Indented));
        }
    }


    /// <summary>
    /// A modeless progress window. Each Update call pumps the dispatcher, so the window repaints
    /// and clicks are handled while Revit work runs on the same thread.
    /// </summary>
    internal sealed class TemplateProgress : IDisposable
    {
        private readonly ToolWindow window;
        private readonly ProgressBar bar;
        private readonly TextBlock label;
        private readonly Stopwatch elapsed;
        /// <summary>
        /// cancelled is set by the Cancel button or by a close attempt. closing is set only by
        /// Dispose, and it lets the window actually close.
        /// </summary>
        private bool cancelled, closing;
        private long lastPaint;
        private string lastStage;
        private readonly Button cancel;

        public TemplateProgress(UIApplication app)
        {
            window = new ToolWindow("Create Template", "Working on the analysis or separate copy. Cancel stops at the next safe checkpoint.", 580, 330);
            bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 16, Margin = new Thickness(0, 10, 0, 10) };
            label = new TextBlock { TextWrapping = TextWrapping.Wrap };
            elapsed = Stopwatch.StartNew();
            window.Body.Children.Add(label); window.Body.Children.Add(bar);
            cancel = window.Action("Cancel", () => cancelled = true, false, false);
            // Closing the window during work is turned into a cancel request, and the window stays
            // open until Dispose.
            window.Closing += (_, e) => { if (!closing) { cancelled = true; e.Cancel = true; } };
            ToolUi.Own(window, app);
            window.Show();
        }
        /// <summary>
        /// start and weight are percentages of the whole job. For example, start 40, weight 20,
        /// done 5 and total 10 give 50%. If cancellation was requested, the method throws, so each
        /// call is a stopping point.
        /// </summary>
        public void Update(string stage, int done, int total, double start, double weight)
        {
            if (cancelled) throw new OperationCanceledException("Cancelled at a safe checkpoint; cleanup changes were not saved.");
            // Repeated calls within one stage are drawn at most every 150 ms, except the call that
            // completes the stage.
            if (stage == lastStage && done != total && elapsed.ElapsedMilliseconds - lastPaint < 150) return;
            // Overall progress stays at or below 99% so that only Finish shows 100%. A total of 0
            // is treated as 1.
            double overall = Math.Min(99, start + weight * Math.Min(1, done / (double)Math.Max(1, total)));
            // The remaining time scales the elapsed time by the work left. For example, 60 s at
            // 25% gives 180 s, shown as "~03:00". It is shown only after 3 s.
            string remaining = overall > 0 && elapsed.Elapsed.TotalSeconds > 3 ? "~" + Clock(TimeSpan.FromSeconds(elapsed.Elapsed.TotalSeconds * (100 - overall) / overall)) : "Calculating…";
            label.Text = stage + " · " + done + "/" + Math.Max(1, total) + "\n" + overall.ToString("0") + "% overall · Elapsed " + Clock(elapsed.Elapsed) + " · Remaining " + remaining;
            bar.Value = overall; lastStage = stage; lastPaint = elapsed.ElapsedMilliseconds;
            // The nested frame runs until every queued item above Background priority has run,
            // which lets the label, the bar and a Cancel click be handled.
            var frame = new DispatcherFrame(); window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false)); Dispatcher.PushFrame(frame);
            // This checks again, because the click that was just pumped may have set cancelled.
            if (cancelled) throw new OperationCanceledException("Cancelled at a safe checkpoint; cleanup changes were not saved.");
        }
        public void Finish() { cancel.IsEnabled = false; bar.Value = 100; label.Text = "Verified working RVT saved · 100% · Elapsed " + Clock(elapsed.Elapsed); }
        /// <summary>
        /// Minutes are not wrapped into hours, so 75 minutes and 3 seconds shows as "75:03".
        /// </summary>
        private static string Clock(TimeSpan time) { return ((int)time.TotalMinutes).ToString("00") + ":" + time.Seconds.ToString("00"); }
        /// <summary>
        /// closing is set first so the Closing handler lets this close go through.
        /// </summary>
        public void Dispose() { closing = true; window.Close(); }
    }
}
