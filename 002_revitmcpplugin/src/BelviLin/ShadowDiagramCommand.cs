/*
 * Creates shadow diagrams for a Revit model. The user picks a date, a list of times, a grid
 * resolution, Existing and Proposed plan views, a property boundary, and one filled region type
 * per output; these choices are saved per document title. For each time with the sun above the
 * horizon, the code samples terrain height on a grid and casts rays toward the sun in two
 * temporary phased 3D views to build Existing and Proposed shadow masks. It also derives an
 * Additional mask from those two masks and the property-boundary mask. The masks are turned into
 * contour loops and drawn as filled regions on duplicated plan views. All model changes run inside
 * one transaction group, which is assimilated on success and rolled back on any exception.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace revit_mcp_plugin.BelviLin
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ShadowDiagramCommand : BelviLinCommand
    {
        /// <summary>
        /// Workload ceilings passed to ShadowGeometry.ValidateWorkload before any transaction
        /// starts, plus the mm-per-foot factor used for every conversion between dialog millimetres
        /// and Revit's internal feet.
        /// </summary>
        private const long MaxGridSamples = 500000;
        private const long MaxRaycasts = 5000000;
        private const double MillimetresPerFoot = 304.8;
        protected override void Run(UIApplication app)
        {
            Document document = app.ActiveUIDocument.Document;
            // Collects every non-template plan view sorted by name; these are the candidates for
            // both source-view combos, which is why fewer than two ends the command early.
            List<ViewPlan> views = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(x => !x.IsTemplate).OrderBy(x => x.Name).ToList();
            if (views.Count < 2) { ToolUi.Info(app, "Shadow Diagram", "The model needs at least two plan views with phases: one Existing source and one Proposed source."); return; }
            IList<BoundaryChoice> boundaries = PropertyBoundaries(document);
            IList<FilledRegionType> regionTypes = FilledRegionTypes(document);
            ShadowOptions options = ShowOptions(app, document, views, boundaries, regionTypes);
            if (options == null) return;
            Phase existingPhase = ViewPhase(document, options.ExistingView);
            Phase proposedPhase = ViewPhase(document, options.ProposedView);
            if (existingPhase == null || proposedPhase == null) throw new InvalidOperationException("Both source views must have a phase set.");
            // Boundary is null when the dialog's manual entry was chosen, because
            // ManualBoundary.Instance is not a BoundaryChoice and the `as` cast returns null; in
            // that case the user picks lines now, before any transaction is opened.
            IReadOnlyList<ShadowGeometry.Point2> boundary = options.Boundary == null ? PickBoundary(app.ActiveUIDocument) : options.Boundary.Points;
            // The highest top of any occluder bounding box sets how far shadows can reach, which
            // sizes the sampling extent below.
            double? occluderTop = MaxOccluderTop(document);
            if (!occluderTop.HasValue) throw new InvalidOperationException("No shadow-casting elements were found.");
            SiteLocation site = document.SiteLocation;
            // Revit stores latitude and longitude in radians, so they are converted to degrees for
            // the solar calculation; TimeZone is an hour offset that SetStillSun later uses to
            // turn local time into UTC.
            double latitude = Degrees(site.Latitude), longitude = Degrees(site.Longitude), timezone = site.TimeZone;
            // Only a location within a millionth of a degree of 0,0 in both axes triggers the
            // prompt; declining it ends the command without changes.
            if (Math.Abs(latitude) < 0.000001 && Math.Abs(longitude) < 0.000001 && !ToolUi.Confirm(app, "Project location is 0,0", "Sun directions will be wrong until the project location is set in Manage > Location.", "Run anyway")) return;
            // The project position angle at the origin is the rotation between project and true
            // north, so the world-space sun direction is rotated into model coordinates.
            double projectAngle = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            // Computes solar angles and a model-space direction for every requested time. The next
            // statement keeps only moments with positive altitude as active; the rest are reported
            // as skipped at the end.
            List<ShadowMoment> moments = options.Times.Select(time => {
                ShadowGeometry.SolarAngles angles = ShadowGeometry.SolarPosition(latitude, longitude, timezone, options.Date.Year, options.Date.Month, options.Date.Day, time.Hour, time.Minute);
                return new ShadowMoment(time, angles, ShadowGeometry.ProjectDirection(angles.AzimuthDegrees, angles.AltitudeDegrees, projectAngle));
            }).ToList(); List<ShadowMoment> active = moments.Where(x => x.Angles.AltitudeDegrees > 0).ToList(); if (active.Count == 0) { ToolUi.Info(app, "Shadow Diagram", "The sun is below the horizon at every requested time."); return; }
            // Shadow height is measured from the Existing view's level, or from 0 if that view has
            // no level, with a floor of 3 feet. For example, an occluder top of 40 ft over a level
            // at 10 ft gives 30 ft, while a top of 11 ft gives 3 rather than 1.
            double levelElevation = options.ExistingView.GenLevel == null ? 0 : options.ExistingView.GenLevel.Elevation; double height = Math.Max(occluderTop.Value - levelElevation, 3);
            // The sampling extent is the union of the per-moment extents computed from the
            // boundary, the height and each sun direction, so one grid serves every moment.
            ShadowGeometry.Extent extent = ShadowGeometry.UnionExtents(active.Select(x => ShadowGeometry.ComputeExtent(boundary, height, x.Direction, 10)));
            // Grid size comes from the extent and the cell size in feet; ValidateWorkload receives
            // the active moment count and both ceilings, so an oversized run can stop before any
            // model change.
            ShadowGeometry.Grid grid = ShadowGeometry.CreateGrid(extent, options.ResolutionFeet); ShadowGeometry.ValidateWorkload(grid, active.Count, MaxGridSamples, MaxRaycasts);
            OperationProgress progress = new OperationProgress(app, "Shadow Diagram", "Computing terrain and phased shadow contours. Closing this window rolls back the complete run.");
            // created collects view-pair names, evidence collects report lines, and visible stays
            // true only if every duplicated view had a shadow parameter set.
            TransactionGroup group = null; List<string> created = new List<string>(); List<string> evidence = new List<string>(); bool visible = true;
            try {
                // The group gathers the following separate transactions so the whole run can be
                // rolled back or merged into one undo step.
                group = new TransactionGroup(document, "Create Shadow Diagrams"); group.Start(); View3D existingView3d, proposedView3d;
                // Two temporary isometric 3D views, one per phase, scope the ray casts to the
                // elements of that phase; they are deleted again at the end of the run.
                using (Transaction prepare = new Transaction(document, "Prepare Shadow Diagram")) { prepare.Start(); existingView3d = CreatePhase3d(document, existingPhase); proposedView3d = CreatePhase3d(document, proposedPhase); prepare.Commit(); }
                // For each active moment the Proposed 3D view's sun is set and committed, then
                // Revit's own altitude for the active frame is read back into RevitAltitudeDegrees
                // so it can be compared with the calculated altitude.
                foreach (ShadowMoment moment in active) using (Transaction t = new Transaction(document, "Set Shadow Sun " + FormatTime(moment.Time))) { t.Start(); SetStillSun(proposedView3d, options.Date, moment.Time, timezone); t.Commit(); moment.RevitAltitudeDegrees = Degrees(proposedView3d.SunAndShadowSettings.GetFrameAltitude(proposedView3d.SunAndShadowSettings.ActiveFrame)); }
                // Progress counts one terrain pass plus an Existing and a Proposed pass per
                // moment. For example, a 200-row grid with 3 active moments gives 200 × (1 + 6) =
                // 1400 rows.
                int totalRows = grid.Height * (1 + active.Count * 2), completedRows = 0;
                // The terrain callback sets completedRows to y + 1, so later passes continue
                // counting from the end of the terrain pass.
                double[,] ground = GroundGrid(grid, proposedView3d, levelElevation, y => progress.Update("Sampling terrain", completedRows = y + 1, totalRows)); bool[,] propertyMask = new bool[grid.Height, grid.Width];
                // A grid point lies inside the property when it falls within the boundary polygon;
                // progress pulses every 16 rows, when the low four bits of y are zero.
                for (int y = 0; y < grid.Height; y++) { for (int x = 0; x < grid.Width; x++) propertyMask[y, x] = ShadowGeometry.PointInPolygon(grid.Point(x, y), boundary); if ((y & 15) == 0) progress.Pulse(); }
                foreach (ShadowMoment moment in active) {
                    // Reports compass direction and rounded angles; the shadow direction is the
                    // sun azimuth plus 180°, e.g. a sun at azimuth 45° gives a shadow toward
                    // azimuth 225°.
                    string evidenceLine = FormatTime(moment.Time) + ": sun " + ShadowGeometry.CompassPoint(moment.Angles.AzimuthDegrees) + " (azimuth " + moment.Angles.AzimuthDegrees.ToString("N0", CultureInfo.InvariantCulture) + "°, altitude " + moment.Angles.AltitudeDegrees.ToString("N0", CultureInfo.InvariantCulture) + "°); shadow falls " + ShadowGeometry.CompassPoint(moment.Angles.AzimuthDegrees + 180) + ".";
                    // A difference beyond 3° between the calculated altitude and Revit's altitude
                    // adds a warning to that moment's line but does not stop the run.
                    if (ShadowGeometry.AltitudeMismatch(moment.Angles.AltitudeDegrees, moment.RevitAltitudeDegrees, 3)) evidenceLine += " WARNING: Revit reports " + moment.RevitAltitudeDegrees.ToString("N0", CultureInfo.InvariantCulture) + "° altitude; the rendered shadow may not align with the calculated contour.";
                    evidence.Add(evidenceLine);
                    // Both masks use the same ground heights and ray direction; only the 3D view
                    // differs, so any difference between them comes from the phases.
                    bool[,] existingMask = ShadowMask(grid, ground, ToXyz(moment.Direction), existingView3d, y => progress.Update("Casting Existing shadows at " + FormatTime(moment.Time), ++completedRows, totalRows)), proposedMask = ShadowMask(grid, ground, ToXyz(moment.Direction), proposedView3d, y => progress.Update("Casting Proposed shadows at " + FormatTime(moment.Time), ++completedRows, totalRows));
                    // The mask keys match the first item of each tuple on the next line, which
                    // looks its mask up by that string.
                    Dictionary<string, bool[,]> masks = new Dictionary<string, bool[,]> { ["Existing"] = existingMask, ["Proposed"] = proposedMask, ["Additional"] = ShadowGeometry.AdditionalMask(existingMask, proposedMask, propertyMask) };
                    // Each moment gets its own transaction: two duplicated plans with their sun
                    // set, shadows switched on, and up to three filled regions. The
                    // non-short-circuit & makes sure both plans get EnableShadows called.
                    // Additional regions are drawn in the Proposed plan. An output whose type is
                    // null, because it was unticked in the dialog, is skipped. Contours are
                    // simplified with a tolerance of 1.2 cells and cleaned with one cell's area as
                    // threshold. The reported area converts square feet to square metres with
                    // 0.09290304.
                    using (Transaction t = new Transaction(document, "Shadow " + FormatTime(moment.Time)))
                    { t.Start(); ViewPlan existingPlan = DuplicateWithSun(document, options.ExistingView, options.ExistingView.Name + " - Shadow " + FormatTime(moment.Time), options.Date, moment.Time, timezone), proposedPlan = DuplicateWithSun(document, options.ProposedView, options.ProposedView.Name + " - Shadow " + FormatTime(moment.Time), options.Date, moment.Time, timezone); visible &= EnableShadows(existingPlan) & EnableShadows(proposedPlan); foreach (Tuple<string, ViewPlan, FilledRegionType>ers in new[] { Tuple.Create("Existing", existingPlan, options.ExistingType), Tuple.Create("Proposed", proposedPlan, options.ProposedType), Tuple.Create("Additional", proposedPlan, options.AdditionalType) }) { if (ers.Item3 == null) continue; IReadOnlyList<IReadOnlyList<ShadowGeometry.Point2>> loops = ShadowGeometry.CleanLoops(ShadowGeometry.MarchingSquares(grid, masks[ers.Item1]).Select(loop => ShadowGeometry.SimplifyLoop(loop, grid.Cell * 1.2)), grid.Cell * grid.Cell); CreateFilledRegion(document,ers.Item2, ers.Item3.Id, loops); evidence.Add("  " +ers.Item1 + ": " + loops.Count + " region(s), approximately " + (ShadowGeometry.MaskArea(masks[ers.Item1], grid.Cell) * 0.09290304).ToString("N1", CultureInfo.InvariantCulture) + " m² sampled shadow area in '" +ers.Item2.Name + "'."); } t.Commit(); created.Add(existingPlan.Name + " / " + proposedPlan.Name); }
                    progress.Pulse();
                }
                // The temporary 3D views are deleted before Assimilate merges every transaction of
                // the run into one undo entry; any exception instead rolls back the started group
                // and is rethrown, and the progress window closes either way.
                using (Transaction t = new Transaction(document, "Finish Shadow Diagram")) { t.Start(); document.Delete(existingView3d.Id); document.Delete(proposedView3d.Id); t.Commit(); } group.Assimilate();
            } catch { if (group != null && group.HasStarted()) group.RollBack(); throw; } finally { progress.Close(); }
            // Times at or below the horizon are listed by their formatted time so the report shows
            // what was left out.
            List<string> skipped = moments.Where(x => x.Angles.AltitudeDegrees <= 0).Select(x => FormatTime(x.Time)).ToList();
            // The report gives the cell size back in millimetres, e.g. 1.3123 ft × 304.8 ≈ 400 mm.
            string message = created.Count + " view pair(s) created for " + options.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ". Grid: " + grid.Width.ToString("N0", CultureInfo.InvariantCulture) + " × " + grid.Height.ToString("N0", CultureInfo.InvariantCulture) + " samples at " + ((grid.Cell * MillimetresPerFoot).ToString("N0", CultureInfo.InvariantCulture)) + " mm.\n\n" + string.Join("\n", evidence);
            if (skipped.Count > 0) message += "\n\nSun below horizon; skipped: " + string.Join(", ", skipped) + ".";
            // Shown when at least one duplicated view had no writable integer parameter whose name
            // contains "shadow".
            if (!visible) message += "\n\nRevit did not expose a writable Shadows parameter on every view. Turn on Shadows in Graphic Display Options for those views.";
            ToolUi.Info(app, "Shadow Diagram created", message);
        }

        /// <summary>
        /// Pairs a requested time with its solar angles and ray direction; RevitAltitudeDegrees is
        /// the only mutable member and is filled after the Proposed 3D view's sun has been set.
        /// </summary>
        private sealed class ShadowMoment
        {
            public ShadowGeometry.TimeOfDay Time { get; }
            public ShadowGeometry.SolarAngles Angles { get; }
            public ShadowGeometry.Vector3 Direction { get; }
            public double RevitAltitudeDegrees { get; set; }
            public ShadowMoment(ShadowGeometry.TimeOfDay time, ShadowGeometry.SolarAngles angles, ShadowGeometry.Vector3 direction) { Time = time; Angles = angles; Direction = direction; }
        }

        /// <summary>
        /// Immutable dialog result. Resolution is already in feet, and a null region type means
        /// that output is not generated.
        /// </summary>
        private sealed class ShadowOptions
        {
            public DateTime Date { get; }
            public IReadOnlyList<ShadowGeometry.TimeOfDay> Times { get; }
            public double ResolutionFeet { get; }
            public ViewPlan ExistingView { get; }
            public ViewPlan ProposedView { get; }
            public BoundaryChoice Boundary { get; }
            public FilledRegionType ExistingType { get; }
            public FilledRegionType ProposedType { get; }
            public FilledRegionType AdditionalType { get; }
            public ShadowOptions(DateTime date, IReadOnlyList<ShadowGeometry.TimeOfDay> times, double resolutionFeet, ViewPlan existingView, ViewPlan proposedView, BoundaryChoice boundary, FilledRegionType existingType, FilledRegionType proposedType, FilledRegionType additionalType) { Date = date; Times = times; ResolutionFeet = resolutionFeet; ExistingView = existingView; ProposedView = proposedView; Boundary = boundary; ExistingType = existingType; ProposedType = proposedType; AdditionalType = additionalType; }
        }
        /// <summary>
        /// A detected property-line loop with a display label; Label is what the boundary combo
        /// shows through its DisplayMemberPath.
        /// </summary>
        private sealed class BoundaryChoice
        {
            public string Label { get; }
            public IReadOnlyList<ShadowGeometry.Point2> Points { get; }
            public BoundaryChoice(string label, IReadOnlyList<ShadowGeometry.Point2> points) { Label = label; Points = points; }
        }
        /// <summary>
        /// Single placeholder item for the boundary combo. It exposes Label so it displays
        /// alongside BoundaryChoice items, but it is not a BoundaryChoice, so the selection maps to
        /// null.
        /// </summary>
        private sealed class ManualBoundary
        {
            public static readonly ManualBoundary Instance = new ManualBoundary();
            public string Label { get { return "Pick boundary lines manually"; } }
        }
        /// <summary>
        /// Dialog defaults stored as JSON in the user's roaming application-data folder. Month,
        /// day, times, resolution and generate flags are shared; view and type names are kept per
        /// project under the document title.
        /// </summary>
        private sealed class ShadowSettings
        {
            public DateTime Date { get; private set; }
            public string Times { get; private set; }
            public double ResolutionMillimetres { get; private set; }
            public bool Existing { get; private set; }
            public bool Proposed { get; private set; }
            public bool Additional { get; private set; }
            public string ExistingView { get; private set; }
            public string ProposedView { get; private set; }
            public string ExistingType { get; private set; }
            public string ProposedType { get; private set; }
            public string AdditionalType { get; private set; }
            /// <summary>
            /// Only the month and day of the date are persisted; Load always rebuilds the date in
            /// the current year.
            /// </summary>
            private static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviLin", "shadow_diagram_settings.json"); } }
            public static ShadowSettings Load(string project)
            {
                // Built-in defaults are 21 June of the current year, three times, a 400 mm grid
                // and all three outputs on. They remain in place when the file is missing or
                // unreadable.
                ShadowSettings values = new ShadowSettings { Date = new DateTime(DateTime.Now.Year, 6, 21), Times = "9:00, 12:00, 15:00", ResolutionMillimetres = 400, Existing = true, Proposed = true, Additional = true };
                // Any failure is swallowed and the values read so far are kept. For example, a
                // stored 29 February in a non-leap year makes the DateTime constructor throw, so
                // the times, resolution, flags and project names that follow keep their defaults.
                // Project names are read only when an entry for this title exists.
                try { Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(PathName)); int month = (int?)json["month"] ?? 6; int day = (int?)json["day"] ?? 21; values.Date = new DateTime(DateTime.Now.Year, month, day); values.Times = (string)json["times"] ?? values.Times; values.ResolutionMillimetres = (double?)json["resolution_mm"] ?? values.ResolutionMillimetres; values.Existing = (bool?)json["gen_existing"] ?? true; values.Proposed = (bool?)json["gen_proposed"] ?? true; values.Additional = (bool?)json["gen_additional"] ?? true; Newtonsoft.Json.Linq.JToken projectValues = json["projects"]?[project]; if (projectValues != null) { values.ExistingView = (string)projectValues["existing_view"]; values.ProposedView = (string)projectValues["proposed_view"]; values.ExistingType = (string)projectValues["existing_type"]; values.ProposedType = (string)projectValues["proposed_type"]; values.AdditionalType = (string)projectValues["additional_type"]; } } catch { }
                return values;
            }
            /// <summary>
            /// Merges into the existing file so entries for other projects survive, falling back to
            /// a fresh object when the file cannot be read. Generate flags are derived from whether
            /// each region type is non-null. The write goes to a .tmp file, then Replace or Move
            /// puts it in place; any error is ignored.
            /// </summary>
            public static void Save(string project, ShadowOptions value, string rawTimes, double millimetres)
            {
                try { Newtonsoft.Json.Linq.JObject json; try { json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(PathName)); } catch { json = new Newtonsoft.Json.Linq.JObject(); } json["month"] = value.Date.Month; json["day"] = value.Date.Day; json["times"] = rawTimes; json["resolution_mm"] = Math.Round(millimetres); json["gen_existing"] = value.ExistingType != null; json["gen_proposed"] = value.ProposedType != null; json["gen_additional"] = value.AdditionalType != null; Newtonsoft.Json.Linq.JObject projects = json["projects"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject(); json["projects"] = projects; projects[project] = new Newtonsoft.Json.Linq.JObject { ["existing_view"] = value.ExistingView.Name, ["proposed_view"] = value.ProposedView.Name, ["existing_type"] = value.ExistingType?.Name, ["proposed_type"] = value.ProposedType?.Name, ["additional_type"] = value.AdditionalType?.Name }; Directory.CreateDirectory(Path.GetDirectoryName(PathName)); string temporary = PathName + ".tmp"; File.WriteAllText(temporary, json.ToString()); if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName); }
                catch { }
            }
        }
        /// <summary>
        /// Builds and shows the modal options dialog, returning the options when Run succeeds or
        /// null on cancel or close. Run validates the inputs, builds the options and saves them as
        /// defaults before closing with a true result.
        /// </summary>
        private static ShadowOptions ShowOptions(UIApplication app, Document doc, IList<ViewPlan> views, IList<BoundaryChoice> boundaries, IList<FilledRegionType> regionTypes)
        {
            // Saved view and type names preselect the combos, and the shadow type combos fall back
            // to the default type names. The boundary combo lists detected loops and then the
            // manual entry, selecting the first detected loop or the manual entry when none were
            // found.
            ShadowSettings defaults = ShadowSettings.Load(doc.Title); ToolWindow window = new ToolWindow("Shadow Diagram", "Create phased Existing, Proposed, and Additional shadow regions from project-site sun times.", 720, 780); ToolUi.Own(window, app); DatePicker date = window.Field("_Date", new DatePicker { SelectedDate = defaults.Date }, null); TextBox times = window.Field("_Times (24-hour)", new TextBox { Text = defaults.Times }, "Comma-separated project-site times, for example 9:00, 12:00, 15:00. Maximum 24."); TextBox resolution = window.Field("_Grid resolution (mm)", new TextBox { Text = defaults.ResolutionMillimetres.ToString(CultureInfo.InvariantCulture) }, "50–5000 mm. Larger sites may require a coarser grid to stay within 500,000 samples and 5,000,000 ray casts."); ComboBox existingView = window.Field("_Existing source view", NamedCombo(views, defaults.ExistingView), null); ComboBox proposedView = window.Field("_Proposed source view", NamedCombo(views, defaults.ProposedView), null); List<object> boundaryValues = boundaries.Cast<object>().Concat(new object[] { ManualBoundary.Instance }).ToList(); ComboBox boundary = window.Field("_Property boundary", new ComboBox { ItemsSource = boundaryValues, DisplayMemberPath = "Label", SelectedIndex = boundaries.Count > 0 ? 0 : boundaryValues.Count - 1 }, "Choose a detected Property Line or pick model/detail lines after continuing."); CheckBox existingCheck = new CheckBox { Content = "Generate Existing shadow", IsChecked = defaults.Existing }, proposedCheck = new CheckBox { Content = "Generate Proposed shadow", IsChecked = defaults.Proposed }, additionalCheck = new CheckBox { Content = "Generate Additional shadow outside the boundary", IsChecked = defaults.Additional }; ComboBox existingType = NamedCombo(regionTypes, defaults.ExistingType, "Shadow - Existing"), proposedType = NamedCombo(regionTypes, defaults.ProposedType, "Shadow - Proposed"), additionalType = NamedCombo(regionTypes, defaults.AdditionalType, "Shadow - Additional"); window.Field("_Region types", RegionRows(existingCheck, existingType, proposedCheck, proposedType, additionalCheck, additionalType), null);
            ShadowOptions result = null;
            window.Action("Cancel", () => window.DialogResult = false, false, true);
            // Runs its own transaction outside the later transaction group, so the default types
            // are committed as soon as the button is used. The captured regionTypes list and the
            // three type combos are then refreshed.
            window.Action("Create default types", () => { using (Transaction t = new Transaction(doc, "Create Shadow Region Types")) { t.Start(); EnsureDefaultTypes(doc); t.Commit(); } regionTypes = FilledRegionTypes(doc); ResetNamedCombo(existingType, regionTypes, "Shadow - Existing"); ResetNamedCombo(proposedType, regionTypes, "Shadow - Proposed"); ResetNamedCombo(additionalType, regionTypes, "Shadow - Additional"); window.Status.Text = "Default region types are ready."; }, false, false);
            window.Action("Run", () => {
                // Times are parsed with a limit of 24, and the resolution must be an
                // invariant-culture number from 50 to 5000 mm. An ArgumentException leaves the
                // result unset and the dialog result unchanged.
                if (!date.SelectedDate.HasValue) throw new ArgumentException("Choose a date."); DateTime selectedDate = date.SelectedDate.Value.Date; var times2 = ShadowGeometry.ParseTimes(times.Text, 24); double requestedMillimetres; if (!double.TryParse(resolution.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out requestedMillimetres) || double.IsNaN(requestedMillimetres) || double.IsInfinity(requestedMillimetres) || requestedMillimetres < 50 || requestedMillimetres > 5000) throw new ArgumentException("Resolution must be a finite number from 50 to 5000 mm.");
                ViewPlan source = existingView.SelectedItem as ViewPlan, proposed = proposedView.SelectedItem as ViewPlan; if (source == null || proposed == null) throw new ArgumentException("Choose both source views.");
                // An unticked output yields a null type, which is what later suppresses that
                // region and records its generate flag as false.
                FilledRegionType existingRegionType = existingCheck.IsChecked == true ? existingType.SelectedItem as FilledRegionType : null, proposedRegionType = proposedCheck.IsChecked == true ? proposedType.SelectedItem as FilledRegionType : null, additionalRegionType = additionalCheck.IsChecked == true ? additionalType.SelectedItem as FilledRegionType : null;
                if (existingRegionType == null && proposedRegionType == null && additionalRegionType == null) throw new ArgumentException("Choose at least one region to generate and its filled region type.");
                // A 400 mm entry becomes 400 / 304.8 ≈ 1.312 ft per cell. The boundary cast yields
                // null for the manual entry. The raw times text is saved rather than the parsed
                // list.
                result = new ShadowOptions(selectedDate, times2, requestedMillimetres / MillimetresPerFoot, source, proposed, boundary.SelectedItem as BoundaryChoice, existingRegionType, proposedRegionType, additionalRegionType); ShadowSettings.Save(doc.Title, result, times.Text, requestedMillimetres); window.DialogResult = true; }, true, false);
            return window.ShowDialog() == true ? result : null;
        }
        /// <summary>
        /// Expects three check-box/combo pairs in order and lays each pair out on one auto-height
        /// row, with the check box in the first star column and the combo in the second.
        /// </summary>
        private static Grid RegionRows(params FrameworkElement[] controls)
        {
            Grid grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) { grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(controls[i*2], i); Grid.SetColumn(controls[i*2+1],1); Grid.SetRow(controls[i*2+1],i); grid.Children.Add(controls[i*2]); grid.Children.Add(controls[i*2+1]); } return grid;
        }
        /// <summary>
        /// Items are sorted by name. Selection tries the preferred name, then the fallback name,
        /// then the first item; with no items nothing is selected.
        /// </summary>
        private static ComboBox NamedCombo<T>(IEnumerable<T> values, string preferred = null, string fallback = null) where T : Element { List<T> actual = values.OrderBy(x => x.Name).ToList(); ComboBox combo = new ComboBox { ItemsSource = actual, DisplayMemberPath = "Name" }; combo.SelectedItem = actual.FirstOrDefault(x => x.Name == preferred) ?? actual.FirstOrDefault(x => x.Name == fallback) ?? actual.FirstOrDefault(); return combo; }
        /// <summary>
        /// Replaces the items after new types were created, reselecting by the default name or else
        /// the first item; the user's earlier pick is not kept.
        /// </summary>
        private static void ResetNamedCombo(ComboBox combo, IEnumerable<FilledRegionType> values, string preferred) { List<FilledRegionType> actual = values.OrderBy(x => x.Name).ToList(); combo.ItemsSource = actual; combo.SelectedItem = actual.FirstOrDefault(x => x.Name == preferred) ?? actual.FirstOrDefault(); }
        /// <summary>
        /// Converts 24-hour time to a 12-hour label: hour 0 gives 12am, 12 gives 12pm, and 15:05
        /// gives "3.05pm".
        /// </summary>
        private static string FormatTime(ShadowGeometry.TimeOfDay time) { int twelve = time.Hour == 0 ? 12 : time.Hour > 12 ? time.Hour - 12 : time.Hour; return twelve + "." + time.Minute.ToString("00", CultureInfo.InvariantCulture) + (time.Hour < 12 ? "am" : "pm"); }
        private static XYZ ToXyz(ShadowGeometry.Vector3 value) { return new XYZ(value.X, value.Y, value.Z); }
        /// <summary>
        /// Each property-line element may yield several closed loops, all numbered in one sequence
        /// across elements, and each is labelled with its area converted from square feet to square
        /// metres.
        /// </summary>
        private static IList<BoundaryChoice> PropertyBoundaries(Document doc)
        { List<BoundaryChoice> results = new List<BoundaryChoice>(); int number = 0; foreach (Element element in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_SiteProperty).WhereElementIsNotElementType()) foreach (var loop in ShadowGeometry.ChainSegments(ElementSegments(element), 0.01)) { number++; results.Add(new BoundaryChoice("Property Line " + number + " (" + (ShadowGeometry.PolygonArea(loop) * 0.09290304).ToString("N0", CultureInfo.InvariantCulture) + " m²)", loop)); } return results; }
        /// <summary>
        /// Segments from all picked elements are chained with a 0.01 tolerance; anything other than
        /// exactly one resulting loop throws before any transaction has started.
        /// </summary>
        private static IReadOnlyList<ShadowGeometry.Point2> PickBoundary(UIDocument uiDocument)
        { IList<Reference> references = uiDocument.Selection.PickObjects(ObjectType.Element, "Select lines forming one closed property boundary"); List<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> segments = references.SelectMany(reference => ElementSegments(uiDocument.Document.GetElement(reference))).ToList(); IReadOnlyList<IReadOnlyList<ShadowGeometry.Point2>> loops = ShadowGeometry.ChainSegments(segments, 0.01); if (loops.Count != 1) throw new InvalidOperationException("Selected lines must form exactly one closed loop; found " + loops.Count + ". Check for gaps or branches."); return loops[0]; }
        /// <summary>
        /// Curve elements use their geometry curve directly; other elements fall back to default
        /// geometry, and no geometry yields no segments.
        /// </summary>
        private static IEnumerable<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> ElementSegments(Element element)
        { CurveElement curveElement = element as CurveElement; if (curveElement != null) return CurveSegments(curveElement.GeometryCurve); GeometryElement geometry = element.get_Geometry(new Options()); return geometry == null ? Enumerable.Empty<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>>() : GeometrySegments(geometry); }
        /// <summary>
        /// Walks geometry recursively into instances, tessellating curves and joining polyline
        /// points; only X and Y are kept, so segments are flattened onto the plan.
        /// </summary>
        private static IEnumerable<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> GeometrySegments(GeometryElement geometry) { List<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> values = new List<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>>(); foreach (GeometryObject geometryObject in geometry) { Curve curve = geometryObject as Curve; if (curve != null) values.AddRange(CurveSegments(curve)); PolyLine polyline = geometryObject as PolyLine; if (polyline != null) values.AddRange(PointSegments(polyline.GetCoordinates())); GeometryInstance instance = geometryObject as GeometryInstance; if (instance != null) values.AddRange(GeometrySegments(instance.GetInstanceGeometry())); } return values; }
        private static IEnumerable<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> CurveSegments(Curve curve) { return PointSegments(curve.Tessellate()); }
        /// <summary>
        /// Joins consecutive points, so n points give n − 1 segments and fewer than two points give
        /// none.
        /// </summary>
        private static IEnumerable<Tuple<ShadowGeometry.Point2, ShadowGeometry.Point2>> PointSegments(IList<XYZ> points) { for (int i = 0; i + 1 < points.Count; i++) yield return Tuple.Create(new ShadowGeometry.Point2(points[i].X, points[i].Y), new ShadowGeometry.Point2(points[i + 1].X, points[i + 1].Y)); }
        /// <summary>
        /// Categories hit by the downward terrain rays: the topography category plus a second
        /// category given by its numeric id.
        /// </summary>
        private static List<BuiltInCategory> TopographyCategories() { return new List<BuiltInCategory> { BuiltInCategory.OST_Topography, unchecked((BuiltInCategory)(-2001079)) }; }
        /// <summary>
        /// The same category set decides both the tallest occluder height and what blocks the sun
        /// rays.
        /// </summary>
        private static List<BuiltInCategory> OccluderCategories() { return new List<BuiltInCategory> { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Floors, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Mass, BuiltInCategory.OST_Site }; }
        private static ElementMulticategoryFilter CategoryFilter(IEnumerable<BuiltInCategory> values) { return new ElementMulticategoryFilter(values.ToList()); }
        /// <summary>
        /// Uses model bounding boxes, with no view, and returns null only when no element in these
        /// categories has one.
        /// </summary>
        private static double? MaxOccluderTop(Document doc)
        { double? top = null; foreach (Element element in new FilteredElementCollector(doc).WherePasses(CategoryFilter(OccluderCategories())).WhereElementIsNotElementType()) { BoundingBoxXYZ box = element.get_BoundingBox(null); if (box != null) top = top.HasValue ? Math.Max(top.Value, box.Max.Z) : box.Max.Z; } return top; }
        /// <summary>
        /// Returns null when the view has no phase parameter or an invalid phase id, which the
        /// caller treats as an error.
        /// </summary>
        private static Phase ViewPhase(Document doc, View view) { Parameter parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE); return parameter == null || parameter.AsElementId() == ElementId.InvalidElementId ? null : doc.GetElement(parameter.AsElementId()) as Phase; }
        /// <summary>
        /// Uses the first 3D view family type found and sets the new view's phase, so ray casts
        /// against this view find only the elements visible in that phase.
        /// </summary>
        private static View3D CreatePhase3d(Document doc, Phase phase)
        { ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional); if (type == null) throw new InvalidOperationException("No 3D view type exists in this model."); View3D view = View3D.CreateIsometric(doc, type.Id); view.get_Parameter(BuiltInParameter.VIEW_PHASE).Set(phase.Id); return view; }
        /// <summary>
        /// Casts a ray straight down from Z = 10000 ft at each grid point; elevation is 10000 minus
        /// the hit distance, e.g. a hit at 9990 gives 10. A miss falls back to the level elevation,
        /// and the callback fires after each row.
        /// </summary>
        private static double[,] GroundGrid(ShadowGeometry.Grid grid, View3D view, double baseZ, Action<int> rowComplete)
        { ReferenceIntersector finder = new ReferenceIntersector(CategoryFilter(TopographyCategories()), FindReferenceTarget.Face, view); XYZ down = new XYZ(0, 0, -1); double[,] value = new double[grid.Height, grid.Width]; for (int y = 0; y < grid.Height; y++) { for (int x = 0; x < grid.Width; x++) { ShadowGeometry.Point2 point = grid.Point(x, y); ReferenceWithContext hit = finder.FindNearest(new XYZ(point.X, point.Y, 10000), down); value[y, x] = hit == null ? baseZ : 10000 - hit.Proximity; } rowComplete(y); } return value; }
        /// <summary>
        /// A point is shadowed when a ray toward the sun hits any occluder face. Each ray starts 50
        /// mm (about 0.164 ft) above the sampled ground height rather than exactly on it.
        /// </summary>
        private static bool[,] ShadowMask(ShadowGeometry.Grid grid, double[,] ground, XYZ sun, View3D view, Action<int> rowComplete)
        { ReferenceIntersector finder = new ReferenceIntersector(CategoryFilter(OccluderCategories()), FindReferenceTarget.Face, view); bool[,] value = new bool[grid.Height, grid.Width]; double lift = 50.0 / MillimetresPerFoot; for (int y = 0; y < grid.Height; y++) { for (int x = 0; x < grid.Width; x++) { ShadowGeometry.Point2 point = grid.Point(x, y); value[y, x] = finder.FindNearest(new XYZ(point.X, point.Y, ground[y, x] + lift), sun) != null; } rowComplete(y); } return value; }
        /// <summary>
        /// Duplicates with detailing so annotations carry over, then applies a unique name and the
        /// moment's still sun to the copy.
        /// </summary>
        private static ViewPlan DuplicateWithSun(Document doc, ViewPlan source, string name, DateTime date, ShadowGeometry.TimeOfDay time, double timezone) { ViewPlan plan = (ViewPlan)doc.GetElement(source.Duplicate(ViewDuplicateOption.WithDetailing)); plan.Name = UniqueViewName(doc, name); SetStillSun(plan, date, time, timezone); return plan; }
        /// <summary>
        /// Names are compared case-insensitively; a taken name gets suffixes " (2)" up to " (100)"
        /// before the method throws.
        /// </summary>
        private static string UniqueViewName(Document doc, string requested) { HashSet<string> names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name), StringComparer.OrdinalIgnoreCase); if (!names.Contains(requested)) return requested; for (int i = 2; i <= 100; i++) { string candidate = requested + " (" + i + ")"; if (!names.Contains(candidate)) return candidate; } throw new InvalidOperationException("Could not create a unique view name for " + requested + "."); }
        /// <summary>
        /// Builds the local site time, then subtracts the time-zone offset to get UTC. For example,
        /// 9:00 at offset +10 becomes 23:00 UTC on the previous day.
        /// </summary>
        internal static void SetStillSun(View view, DateTime date, ShadowGeometry.TimeOfDay time, double timezone)
        { SunAndShadowSettings settings = view.SunAndShadowSettings; settings.SunAndShadowType = SunAndShadowType.StillSun; var localTime = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, 0, DateTimeKind.Unspecified); settings.StartDateAndTime = DateTime.SpecifyKind(localTime.AddHours(-timezone), DateTimeKind.Utc); }
        private static bool EnableShadows(View view)
        {
            // Only parameters whose id from RevitCompat.Id is negative are considered. The first
            // writable integer parameter whose name contains "shadow" is set to 1; an exception on
            // one candidate is swallowed and the search continues.
            foreach (Parameter candidate in view.Parameters) try { if (RevitCompat.Id(candidate.Id) < 0 && !candidate.IsReadOnly && candidate.StorageType == StorageType.Integer && candidate.Definition.Name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0) { candidate.Set(1); return true; } } catch { }
            return false;
        }
        private static IList<FilledRegionType> FilledRegionTypes(Document doc) { return new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().OrderBy(x => x.Name).ToList(); }
        /// <summary>
        /// Every missing default name is duplicated from the first type in name order, so at least
        /// one filled region type must already exist.
        /// </summary>
        private static void EnsureDefaultTypes(Document doc) { var values = FilledRegionTypes(doc); if (values.Count == 0) throw new InvalidOperationException("Create at least one filled region type first."); var names = new HashSet<string>(values.Select(x => x.Name), StringComparer.OrdinalIgnoreCase); foreach (string name in new[] { "Shadow - Existing", "Shadow - Proposed", "Shadow - Additional" }) if (!names.Contains(name)) values[0].Duplicate(name); }
        private static void CreateFilledRegion(Document doc, View view, ElementId typeId, IEnumerable<IReadOnlyList<ShadowGeometry.Point2>> loops)
        {
            var curveLoops = new List<CurveLoop>();
            // Consecutive points closer than 1e-8 in both X and Y are dropped, and loops left with
            // fewer than three points are skipped. Each loop is closed by wrapping the last point
            // back to the first at Z = 0.
            foreach (var loop in loops) { List<ShadowGeometry.Point2> points = loop.Where((point, index) => index == 0 || Math.Abs(point.X - loop[index - 1].X) > 0.00000001 || Math.Abs(point.Y - loop[index - 1].Y) > 0.00000001).ToList(); if (points.Count < 3) continue; CurveLoop curve = new CurveLoop(); for (int i = 0; i < points.Count; i++) curve.Append(Line.CreateBound(new XYZ(points[i].X, points[i].Y, 0), new XYZ(points[(i + 1) % points.Count].X, points[(i + 1) % points.Count].Y, 0))); curveLoops.Add(curve); }
            // No region is created when every loop was dropped.
            if (curveLoops.Count > 0) FilledRegion.Create(doc, typeId, view.Id, curveLoops);
        }
        /// <summary>
        /// Converts radians to degrees, e.g. π/2 gives 90.
        /// </summary>
        private static double Degrees(double radians) { return radians * 180 / Math.PI; }
    }
}
