/*
 * Holds a cancellable progress window and the Sun View command. The command reads a date and a
 * list of times from a dialog, then creates one isometric 3D view per time inside a single
 * transaction. For each view it sets a still sun and reads the sun's altitude and azimuth,
 * deleting the view when the sun is at or below the horizon. Otherwise it aims the camera from the
 * sun's side and gives the view a unique name. If no view is kept the transaction is rolled back;
 * otherwise the first view is activated and a summary is shown.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Modeless progress window for long loops. Callers call Update or Pulse as they work and Close
    /// when done. Pulse throws OperationCanceledException after the cancel button is pressed or the
    /// user closes the window, and Execute turns that into Cancelled when it is thrown inside Run.
    /// </summary>
    internal sealed class OperationProgress
    {
        private readonly ToolWindow window;
        private readonly ProgressBar bar;
        private bool cancelled;
        /// <summary>
        /// Lets Close tell its own close apart from the user closing the window, so only the user's
        /// close counts as a cancel.
        /// </summary>
        private bool closingProgrammatically;

        public OperationProgress(UIApplication app, string title, string subtitle)
        {
            window = new ToolWindow(title, subtitle, 560, 330);
            ToolUi.Own(window, app);
            bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 16, Margin = new Thickness(0, 18, 0, 0) };
            window.Body.Children.Add(bar);
            window.Action("Cancel and roll back", delegate { cancelled = true; }, false, true);
            window.Closing += delegate(object _, System.ComponentModel.CancelEventArgs __) { if (!closingProgrammatically) cancelled = true; };
            window.Show();
            Pulse();
        }

        public void Update(string stage, int current, int total)
        {
            window.Status.Text = stage + " — " + current.ToString("N0", CultureInfo.InvariantCulture) + " / " + total.ToString("N0", CultureInfo.InvariantCulture);
            // Math.Max keeps Maximum at least 1 when total is 0. The value is clamped to total, so
            // current 12 of total 10 shows a full bar.
            bar.Maximum = Math.Max(1, total);
            bar.Value = Math.Min(current, total);
            Pulse();
        }

        public void Pulse()
        {
            // Invoking an empty delegate at Background priority lets pending input and rendering
            // run first. This lets the window repaint and a Cancel click register while the
            // caller's loop holds the UI thread.
            window.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate {}));
            if (cancelled) throw new OperationCanceledException("BelviLin operation cancelled.");
        }

        /// <summary>
        /// The flag is set before closing, so the Closing handler does not mark the operation
        /// cancelled.
        /// </summary>
        public void Close() { closingProgrammatically = true; if (window.IsVisible) window.Close(); }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class SunViewCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            ToolWindow window = new ToolWindow("Sun View", "Create saved 3D views from project-site date and time, with the camera tilted 5° above the sun so cast shadows remain visible.", 620, 480);
            ToolUi.Own(window, app);
            DatePicker date = window.Field("_Date", new DatePicker { SelectedDate = DateTime.Today });
            System.Windows.Controls.TextBox times = window.Field("_Times (24-hour)", new System.Windows.Controls.TextBox { Text = "9:00, 12:00, 15:00" }, "Comma-separated project-site times. Times when the sun is below the horizon are skipped.");
            // Stays null unless "Create views" completes, and the ShowDialog check below returns
            // before it is read in that case.
            Tuple<DateTime, System.Collections.Generic.IReadOnlyList<ShadowGeometry.TimeOfDay>> result = null;
            window.Action("Cancel", delegate { window.DialogResult = false; }, false, true);
            window.Action("Create views", delegate {
                if (!date.SelectedDate.HasValue) throw new ArgumentException("Choose a date.");
                result = Tuple.Create(date.SelectedDate.Value.Date, ShadowGeometry.ParseTimes(times.Text, 24));
                window.DialogResult = true;
            }, true, false);
            if (!window.ShowDialog().GetValueOrDefault()) return;

            Document doc = app.ActiveUIDocument.Document;
            ViewFamilyType type3d = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            if (type3d == null) throw new InvalidOperationException("No 3D view type exists in this model.");
            double timeZone = doc.SiteLocation.TimeZone;
            // The angle of the project position at the origin is passed to SunViewDirection
            // together with the sun azimuth.
            double projectNorth = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            var created = new System.Collections.Generic.List<View3D>();
            var skipped = new System.Collections.Generic.List<string>();
            using (Transaction transaction = new Transaction(doc, "Create Sun Views"))
            {
                transaction.Start();
                foreach (var t in result.Item2)
                {
                    View3D view = View3D.CreateIsometric(doc, type3d.Id);
                    ShadowDiagramCommand.SetStillSun(view, result.Item1, t, timeZone);
                    SunAndShadowSettings settings = view.SunAndShadowSettings;
                    // Altitude and azimuth come back in radians and are converted to degrees
                    // below. A view whose sun altitude is zero or less is deleted inside the
                    // transaction and listed as skipped.
                    double altitude = settings.GetFrameAltitude(settings.ActiveFrame);
                    if (altitude <= 0) { skipped.Add(t.ToString()); doc.Delete(view.Id); continue; }
                    double azimuth = settings.GetFrameAzimuth(settings.ActiveFrame);
                    // Camera elevation is the sun altitude plus 5°, capped at 89°. For example,
                    // 30° gives 35° and 86° gives 89°.
                    var directionToSun = ShadowGeometry.SunViewDirection(azimuth * 180 / Math.PI, Math.Min(altitude * 180 / Math.PI + 5, 89), projectNorth);
                    view.SetOrientation(Orientation(new XYZ(directionToSun.X, directionToSun.Y, directionToSun.Z)));
                    view.Name = UniqueName(doc, "Sun View - " + result.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + t.Hour.ToString("00") + "." + t.Minute.ToString("00"));
                    created.Add(view);
                }
                // Rolling back when nothing was kept discards the views that were created and then
                // deleted.
                if (created.Count == 0) transaction.RollBack(); else transaction.Commit();
            }
            if (created.Count > 0) app.ActiveUIDocument.ActiveView = created[0];
            string summary = created.Count + " Sun View(s) created." + (skipped.Count == 0 ? "" : "\nSun below horizon; skipped: " + string.Join(", ", skipped) + ".");
            ToolUi.Info(app, "Sun View", summary);
        }

        private static ViewOrientation3D Orientation(XYZ towardSun)
        {
            // The forward direction points away from the sun, so the view looks the way the
            // sunlight travels. The eye is at the origin.
            XYZ camera = towardSun.Negate().Normalize();
            // Up is the part of world Z perpendicular to forward. For a vertical forward direction
            // it has zero length, so BasisY is used instead.
            XYZ up = XYZ.BasisZ - camera.Multiply(XYZ.BasisZ.DotProduct(camera));
            if (up.GetLength() < 1e-9) up = XYZ.BasisY;
            return new ViewOrientation3D(XYZ.Zero, up.Normalize(), camera);
        }

        private static string UniqueName(Document doc, string value)
        {
            // Names are compared case-insensitively. A taken name gets the suffixes " (2)" through
            // " (100)" in turn, and the method throws once all of them are in use.
            var names = new System.Collections.Generic.HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(value)) return value;
            for (int i = 2; i <= 100; i++) if (!names.Contains(value + " (" + i + ")")) return value + " (" + i + ")";
            throw new InvalidOperationException("Could not create a unique Sun View name.");
        }
    }

}
