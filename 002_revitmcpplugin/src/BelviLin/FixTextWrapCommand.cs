/*
 * Repairs text notes in a Revit model. It can give text types whose font is not installed an
 * installed font, widen notes narrower than their widest word, collapse trailing blank text, and
 * move leader ends that AnnotationMath judges close to the owner view's axes. Run collects options
 * from a dialog and plans every note without editing it, measuring words with GDI+. It splits
 * ungrouped notes from group types that need a rebuild and asks for confirmation. All edits share
 * one transaction, with a sub-transaction per note or group type, so a failing item rolls back
 * alone. Grouped notes are repaired by ungrouping one placement, regrouping it as a new type,
 * swapping every placement to that type, checking each against snapshots and then deleting the old
 * type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Controls = System.Windows.Controls;
using Drawing = System.Drawing;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Manual mode is required because Run opens and commits its own transaction through
    /// AnnotationTransactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class FixTextWrapCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            // Only TextNote elements survive from the selection; other selected elements are
            // silently ignored.
            List<TextNote> selected = app.ActiveUIDocument.Selection.GetElementIds()
                .Select(doc.GetElement).OfType<TextNote>().ToList();
            // When no text note is selected, every text note visible in the active view becomes
            // the width, trim and leader scope.
            List<TextNote> notes = selected.Count > 0 ? selected : new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            using InstalledFontCollection collection = new();
            // Case-insensitive set of installed font family names; it flags missing fonts, fills
            // the replacement list and gives WordMeasurer its fallback.
            HashSet<string> installed = new(collection.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            // A null result means the dialog was cancelled, and nothing has been changed yet.
            Options options = GetOptions(app, selected.Count, notes.Count, installed);
            if (options == null) return;
            // FontScope 1 checks every text type in the document, and 0 checks the types used by
            // notes in the active view. This holds even when notes are selected, so font scope is
            // independent of width scope.
            List<ElementId> types = options.FontScope == 1
                ? new FilteredElementCollector(doc).OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>().Select(t => t.Id).ToList()
                : new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote))
                    .Cast<TextNote>().Select(n => n.GetTypeId()).Distinct().ToList();
            // A type whose font parameter is absent is treated as having an empty name, so it
            // counts as missing like an uninstalled font.
            List<TextNoteType> missing = options.FontScope == 2
                ? new List<TextNoteType>()
                : types.Select(doc.GetElement).OfType<TextNoteType>()
                    .Where(t => !installed.Contains(t.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "")).ToList();
            // Type ids are stored as long values so each note's type can be looked up quickly
            // while planning and counting.
            HashSet<long> fontTargets = new(missing.Select(t => RevitCompat.Id(t.Id)));
            using WordMeasurer measurer = new(installed);
            List<string> skipped = new();
            List<NotePlan> ungrouped = new();
            Dictionary<long, GroupType> groupTypes = new();
            foreach (TextNote note in notes)
            {
                // Planning only reads the model; a failure here skips the note and leaves the
                // other notes unaffected.
                try
                {
                    // Notes of a type about to be re-fonted are measured with the replacement
                    // font, so their planned width fits the font they will end up with.
                    NotePlan plan = Plan(doc, note, options, measurer, fontTargets.Contains(RevitCompat.Id(note.GetTypeId())) ? options.Font : null);
                    // Grouped notes cannot be edited in place. A group type is queued when one of
                    // its notes needs widening, trimming or a leader change. The dictionary keyed
                    // by type id means several notes from one type give only one job.
                    if (note.GroupId != ElementId.InvalidElementId)
                    {
                        if (plan.Width > note.Width + 1e-9 || plan.Trim != null ||
                            (options.Leaders && HasLeaderFix(doc, note, options.Angle)))
                            if (doc.GetElement(note.GroupId) is Group group)
                                groupTypes[RevitCompat.Id(group.GroupType.Id)] = group.GroupType;
                    }
                    else ungrouped.Add(plan);
                }
                catch (Exception ex) { skipped.Add($"Note {RevitCompat.Id(note.Id)}: {ex.Message}"); }
            }
            // GroupJob validates and snapshots the type up front; a type that fails validation is
            // reported and left untouched.
            List<GroupJob> groupJobs = new();
            foreach (GroupType type in groupTypes.Values)
            {
                try { groupJobs.Add(new GroupJob(doc, type)); }
                catch (Exception ex) { skipped.Add($"Group '{type.Name}': {ex.Message}"); }
            }
            // Only widening is counted here; ungrouped notes that need only trimming or leader
            // changes are not in this number.
            string message = $"Width, blank-line and leader scope: {(selected.Count > 0 ? $"{selected.Count} selected notes" : "active view")}.\n" +
                $"{ungrouped.Count(p => p.Width > ((TextNote)doc.GetElement(p.Id)).Width + 1e-9)} ungrouped notes need widening.\n" +
                $"{missing.Count} text types have a missing or uninstalled font.";
            if (missing.Count > 0)
            {
                // The count covers the whole document because changing a type's font changes every
                // note of that type, whatever scope was chosen.
                int affected = new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>().Count(n => fontTargets.Contains(RevitCompat.Id(n.GetTypeId())));
                message += $"\nAssign '{options.Font}' to these types, affecting {affected} notes across the entire document (including other views and groups):\n" +
                    string.Join("\n", missing.Select(t => $"• {t.Name} [{t.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "blank"}]"));
            }
            if (groupJobs.Count > 0) message += "\n\nGroup-wide changes: ALL text notes in these group types will be repaired, in ALL placements and views, even when only one note was selected:\n" +
                string.Join("\n", groupJobs.Select(j => $"• {j.Name}: {j.Placements.Count} placements"));
            if (skipped.Count > 0) message += "\n\nNot processed:\n" + string.Join("\n", skipped);
            // Nothing has been written to the model before this point, so cancelling the
            // confirmation needs no rollback.
            message += "\n\nOne Undo step. Cancel leaves the model unchanged.";
            if (!ToolUi.Confirm(app, "Fix Text Wrap", message, "Apply repairs")) return;
            // The sum of these counters decides at the end whether the transaction is committed or
            // rolled back.
            int fonts = 0, widened = 0, trimmed = 0, leaders = 0, rebuilt = 0;
            using Transaction tx = AnnotationTransactions.Start(doc, "BelviLin · Fix text wrap, fonts and leaders", groupJobs.Count > 0);
            // Font changes are all-or-nothing. A throw here leaves Run with tx uncommitted, and
            // disposing an uncommitted Revit transaction rolls it back.
            foreach (TextNoteType type in missing)
            {
                Parameter font = type.get_Parameter(BuiltInParameter.TEXT_FONT);
                if (font == null || font.IsReadOnly) throw new InvalidOperationException($"Font on '{type.Name}' is read-only. No changes were kept.");
                if (!font.Set(options.Font)) throw new InvalidOperationException($"Revit rejected the font on '{type.Name}'. No changes were kept.");
                fonts++;
            }
            // Regenerating makes the new fonts visible to later reads. FixNote then replans
            // without a replacement font, because the type itself now carries it.
            doc.Regenerate();
            // Each ungrouped note gets its own sub-transaction, so a rejected note is undone
            // without losing the others.
            foreach (NotePlan plan in ungrouped)
            {
                using SubTransaction on = new(doc);
                on.Start();
                try
                {
                    var result = FixNote(doc, (TextNote)doc.GetElement(plan.Id), options, measurer);
                    // A commit that Revit refuses is turned into an exception, so the note is
                    // reported rather than counted.
                    if (on.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the note edit.");
                    widened += result.Width; trimmed += result.Trim; leaders += result.Leaders;
                }
                catch (Exception ex) { if (on.GetStatus() == TransactionStatus.Started) on.RollBack(); skipped.Add($"Note {RevitCompat.Id(plan.Id)}: {ex.Message}"); }
            }
            // A group rebuild makes many model changes. Rolling back its sub-transaction restores
            // the ungrouped placement, the old type and its name as one unit.
            foreach (GroupJob job in groupJobs)
            {
                using SubTransaction on = new(doc);
                on.Start();
                try
                {
                    // FixNote is applied to the base placement's notes after they are ungrouped,
                    // when they can be edited directly.
                    job.Rebuild(doc, note => FixNote(doc, note, options, measurer));
                    if (on.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rejected the group rebuild.");
                    rebuilt++;
                }
                catch (Exception ex)
                {
                    if (on.GetStatus() == TransactionStatus.Started) on.RollBack();
                    skipped.Add($"Group '{job.Name}' rolled back completely: {ex.Message}");
                }
            }
            // When nothing changed at all, rolling back avoids leaving an empty Undo step.
            if (fonts + widened + trimmed + leaders + rebuilt == 0) tx.RollBack(); else AnnotationTransactions.Commit(tx);
            ToolUi.Info(app, "Fix Text Wrap", $"Repaired {fonts} font types.\nUngrouped notes: {widened} widened, {trimmed} trimmed, {leaders} leaders straightened.\nRebuilt {rebuilt} group types across all their placements." + (skipped.Count == 0 ? "" : "\n\nSkipped or rolled back:\n" + string.Join("\n", skipped)));
        }

        /// <summary>
        /// Shows the options dialog and returns validated settings, or null when it is cancelled or
        /// closed.
        /// </summary>
        private static Options GetOptions(UIApplication app, int selected, int total, HashSet<string> installed)
        {
            ToolWindow window = new("Fix Text Wrap", "Repair missing fonts, widen broken words and straighten near-axis leaders.", 620, 670);
            ToolUi.Own(window, app);
            window.Body.Children.Add(new Controls.TextBlock
            {
                Text = selected > 0
                    ? $"Width scope: {selected} selected text notes."
                    : $"Width scope: active view ({total} text notes).",
                TextWrapping = TextWrapping.Wrap
            });
            // The item order defines FontScope: 0 is this view, 1 is the entire document and 2
            // skips font repair, matching the checks in Run.
            Controls.ComboBox scope = window.Field<Controls.ComboBox>("_Find missing fonts in",
                new Controls.ComboBox
                {
                    ItemsSource = new[] { "This view only", "Entire document", "Skip font repair" },
                    SelectedIndex = 0
                }, "Font repairs change shared text types throughout the document; the next screen shows affected types and note counts.");
            // The replacement font defaults to Arial when installed, otherwise to the first
            // installed name in current-culture order.
            List<string> fonts = installed.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
            Controls.ComboBox font = window.Field<Controls.ComboBox>("_Replacement font",
                new Controls.ComboBox { ItemsSource = fonts, SelectedItem = fonts.FirstOrDefault(f => f.Equals("Arial", StringComparison.OrdinalIgnoreCase)) ?? fonts.FirstOrDefault() });
            // Font choice is meaningless when font repair is skipped, so the list is disabled for
            // index 2.
            scope.SelectionChanged += (_, _) => font.IsEnabled = scope.SelectedIndex != 2;
            Controls.TextBox margin = window.Field<Controls.TextBox>("_Width margin (mm)",
                new Controls.TextBox { Text = "1.0" }, "Extra paper width beyond the widest word; default 1 mm.");
            Controls.TextBox noise = window.Field<Controls.TextBox>("Measurement _tolerance (mm)", new Controls.TextBox { Text = "0.5" });
            Controls.CheckBox straighten = window.Field<Controls.CheckBox>("_Leaders",
                new Controls.CheckBox { Content = "Straighten near-horizontal and near-vertical leaders", IsChecked = true });
            Controls.TextBox angle = window.Field<Controls.TextBox>("Maximum leader _angle (degrees)",
                new Controls.TextBox { Text = "5" }, "Uses each note's owner-view axes, including rotated plans and sections.");
            Options result = null;
            window.Action("Cancel", () => window.DialogResult = false, false, true);
            // Number throws on invalid input before DialogResult is set, so the window is not
            // accepted with bad values.
            window.Action("Review changes", () =>
            {
                Options value = new()
                {
                    FontScope = scope.SelectedIndex,
                    Font = font.SelectedItem as string,
                    Margin = Number(margin.Text, 0, 20, "Width margin"),
                    Noise = Number(noise.Text, 0, 5, "Measurement tolerance"),
                    Angle = Number(angle.Text, 0, 20, "Leader angle"),
                    Leaders = straighten.IsChecked == true
                };
                // Assigning result before the font check does no harm, because result is only
                // returned when ShowDialog reports true.
                result = value;
                // A replacement font is required unless font repair is skipped, since Run writes
                // options.Font into each missing type.
                if (result.FontScope != 2 && string.IsNullOrEmpty(result.Font)) throw new ArgumentException("Choose an installed replacement font.");
                window.DialogResult = true;
            }, true, false);
            return window.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Works out a note's target width in feet from its widest word and whether its trailing
        /// text needs trimming, throwing when the note cannot be handled.
        /// </summary>
        private static NotePlan Plan(Document doc, TextNote note, Options options, WordMeasurer measurer, string replacementFont = null)
        {
            TextNoteType type = (TextNoteType)doc.GetElement(note.GetTypeId());
            string family = replacementFont ?? type.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            // Text size is in feet, Revit's internal length unit. A missing size becomes 0 and is
            // rejected below together with a non-positive width factor.
            double size = type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0;
            double factor = type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1;
            if (size <= 0 || factor <= 0) throw new InvalidOperationException("Text has an invalid size or width factor.");
            bool bold = (type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() ?? 0) != 0;
            bool italic = (type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() ?? 0) != 0;
            FormattedText formatted = note.GetFormattedText();
            // Any bold or italic run, including mixed status, makes every word be measured with
            // that style.
            bold |= formatted.GetBoldStatus() != FormatStatus.None;
            italic |= formatted.GetItalicStatus() != FormatStatus.None;
            // natural is the width in feet of the widest word, or 0 when the text has no words.
            double natural = AnnotationMath.Words(note.Text).Select(w => measurer.Width(w, family, size, factor, bold, italic)).DefaultIfEmpty(0).Max();
            // Millimetre settings become feet by dividing by 304.8, so the default 0.5 mm
            // tolerance is about 0.00164 ft and a 1 mm margin about 0.00328 ft.
            double width = AnnotationMath.IsBroken(note.Width, natural, options.Noise / 304.8)
                ? AnnotationMath.NewWidth(note.Width, natural, options.Margin / 304.8) : note.Width;
            // The maximum-width check applies only when the note would grow, so notes already over
            // the limit are left as they are.
            if (width > note.Width && width > TextElement.GetMaximumAllowedWidth(doc, note.GetTypeId())) throw new InvalidOperationException("The full word exceeds Revit's maximum text width. Edit this note manually.");
            // A non-null Trim means trailing text needs trimming; Run and FixNote test only for
            // null.
            return new NotePlan { Id = note.Id, Width = width, Trim = AnnotationMath.TrimmedText(note.Text) };
        }

        /// <summary>
        /// Applies trimming, widening and leader changes to one editable note, returning 0 or 1 for
        /// trim and width and the number of leaders moved.
        /// </summary>
        private static (int Width, int Trim, int Leaders) FixNote(Document doc, TextNote note, Options options, WordMeasurer measurer)
        {
            // Notes still inside a group would throw on edit, so they are rejected here; Rebuild
            // passes only ungrouped copies.
            if (note.GroupId != ElementId.InvalidElementId) throw new InvalidOperationException("A nested group member cannot be edited directly.");
            // Replanning reads the note's current type and font, so earlier font changes are
            // reflected.
            NotePlan plan = Plan(doc, note, options, measurer);
            int width = 0, trim = 0, leaders = 0;
            if (plan.Trim != null)
            {
                FormattedText text = note.GetFormattedText();
                string current = text.GetPlainText();
                string trimmed = current.TrimEnd('\r', '\n', '\t', ' ');
                // All-blank text is left alone, and nothing happens unless there really is
                // trailing whitespace.
                if (trimmed.Length > 0 && current.Length > trimmed.Length)
                {
                    // The trailing run becomes one paragraph end. For "ABC\r\r\r", current has
                    // length 6 and trimmed has length 3, so range (3, 3) becomes "\r" and gives
                    // "ABC\r".
                    text.SetPlainText(new TextRange(trimmed.Length, current.Length - trimmed.Length), "\r");
                    note.SetFormattedText(text);
                    trim++;
                }
            }
            if (plan.Width > note.Width + 1e-9)
            {
                // The width is clamped so it never drops below the type's minimum allowed width.
                note.Width = Math.Max(TextElement.GetMinimumAllowedWidth(doc, note.GetTypeId()), plan.Width);
                width++;
            }
            doc.Regenerate();
            // Regenerating first lets the check see the width Revit actually kept, rather than the
            // value just assigned.
            if (note.Width + 1e-9 < plan.Width) throw new InvalidOperationException("Revit did not retain the required text width.");
            if (options.Leaders)
                foreach (Leader leader in note.GetLeaders())
                {
                    XYZ end = LeaderEnd(doc, note, leader, options.Angle);
                    if (end != null) { leader.End = end; leaders++; }
                }
            return (width, trim, leaders);
        }

        /// <summary>
        /// Used while planning to decide, without editing, whether a grouped note's leaders would
        /// move.
        /// </summary>
        private static bool HasLeaderFix(Document doc, TextNote note, double angle) =>
            note.GetLeaders().Any(l => LeaderEnd(doc, note, l, angle) != null);

        /// <summary>
        /// Returns the new 3D leader end, or null when AnnotationMath says no straightening
        /// applies. The check is done in the owner view's 2D right/up frame, so rotated plans and
        /// sections use their own axes.
        /// </summary>
        private static XYZ LeaderEnd(Document doc, TextNote note, Leader leader, double angle)
        {
            View owner = (View)doc.GetElement(note.OwnerViewId);
            XYZ right = owner.RightDirection.Normalize(), up = owner.UpDirection.Normalize();
            XYZ elbow;
            // Reading Elbow can throw for leaders without one, so the anchor stands in as the bend
            // point.
            try { elbow = leader.Elbow ?? leader.Anchor; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { elbow = leader.Anchor; }
            XYZ end = leader.End;
            AnnotationMath.Point? straight = AnnotationMath.StraightenedEnd(
                new(elbow.DotProduct(right), elbow.DotProduct(up)),
                new(end.DotProduct(right), end.DotProduct(up)), angle);
            // Only the right and up components of the end are replaced, keeping its depth along
            // the view direction. If the straightened point differs only by Y lowered 0.3, the end
            // moves 0.3 ft along minus up.
            return straight.HasValue ? end + right * (straight.Value.X - end.DotProduct(right)) + up * (straight.Value.Y - end.DotProduct(up)) : null;
        }

        /// <summary>
        /// Parses a number in the current culture and accepts it only if it is finite and inside
        /// the inclusive range, so "1,5" reads as 1.5 where comma is the decimal mark.
        /// </summary>
        internal static double Number(string value, double min, double max, string label)
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out double number) ||
                double.IsNaN(number) || double.IsInfinity(number) || number < min || number > max)
                throw new ArgumentException($"{label} must be between {min} and {max}.");
            return number;
        }

        /// <summary>
        /// Margin and Noise are in millimetres and Angle is in degrees; GetOptions overwrites the
        /// defaults.
        /// </summary>
        private sealed class Options
        {
            internal int FontScope;
            internal string Font;
            internal double Margin = 1.0, Noise = 0.5, Angle = 5.0;
            internal bool Leaders = true;
        }
        /// <summary>
        /// Width is in feet and equals the note's current width when no widening is needed.
        /// </summary>
        private sealed class NotePlan
        {
            internal ElementId Id;
            internal double Width;
            internal string Trim;
        }

        /// <summary>
        /// Measures word widths with GDI+ on a 1x1 bitmap, caching one Font per family, size and
        /// style. It must be disposed to release them.
        /// </summary>
        private sealed class WordMeasurer : IDisposable
        {
            private readonly Bitmap bitmap = new(1, 1);
            private readonly Drawing.Graphics graphics;
            private readonly Drawing.StringFormat format = new(Drawing.StringFormat.GenericTypographic);
            private readonly Dictionary<string, Drawing.Font> fonts = new();
            private readonly HashSet<string> installed;

            internal WordMeasurer(HashSet<string> installed)
            {
                this.installed = installed;
                // A fixed 96 dpi makes the DpiX used in Width's pixel-to-inch conversion
                // predictable.
                bitmap.SetResolution(96, 96);
                graphics = Drawing.Graphics.FromImage(bitmap);
                // The typographic format drops GDI+ padding, and MeasureTrailingSpaces counts
                // trailing spaces in a word's width.
                format.FormatFlags |= Drawing.StringFormatFlags.MeasureTrailingSpaces;
            }

            internal double Width(string word, string family, double feet, double factor, bool bold, bool italic)
            {
                // An unknown or null family falls back to Arial if installed, otherwise to the
                // first installed name in ordinal order.
                if (!installed.Contains(family ?? "")) family = installed.Contains("Arial") ? "Arial" : installed.OrderBy(f => f, StringComparer.Ordinal).First();
                Drawing.FontStyle style = (bold ? Drawing.FontStyle.Bold : Drawing.FontStyle.Regular)
                    | (italic ? Drawing.FontStyle.Italic : Drawing.FontStyle.Regular);
                // The round-trip format keeps the exact size in the key, so two sizes never share
                // a cached font.
                string key = $"{family ?? "Arial"}|{feet.ToString("R", CultureInfo.InvariantCulture)}|{style}";
                if (!fonts.TryGetValue(key, out Drawing.Font font))
                {
                    font = new Drawing.Font(string.IsNullOrWhiteSpace(family) ? "Arial" : family,
                        (float)(feet * 12 * 72), style, Drawing.GraphicsUnit.Point);
                    fonts[key] = font;
                }
                // The layout width of 100000 keeps the word on one line. Pixels divided by DpiX
                // give inches and then /12 gives feet, so 96 px is 1 inch or about 0.0833 ft,
                // scaled by the width factor.
                return graphics.MeasureString(word, font, 100000, format).Width / graphics.DpiX / 12f * factor;
            }

            public void Dispose()
            {
                foreach (Drawing.Font font in fonts.Values) font.Dispose();
                format.Dispose(); graphics.Dispose(); bitmap.Dispose();
            }
        }

        /// <summary>
        /// Records a group member's type, category and geometry before a rebuild so the replacement
        /// member can be checked against it; the element id is not compared.
        /// </summary>
        private sealed class MemberSnapshot
        {
            internal ElementId Id, Type, Category;
            internal XYZ[] Points, Directions;
            internal bool Text;
            internal string Content;
            private readonly MetadataSnapshot metadata;

            internal MemberSnapshot(Element element)
            {
                // The metadata snapshot throws for elements whose data it cannot carry over, which
                // stops GroupJob construction before any change.
                metadata = new(element);
                Id = element.Id; Type = element.GetTypeId(); Category = element.Category?.Id;
                Text = element is TextNote;
                if (element is TextNote note)
                {
                    Points = new[] { note.Coord };
                    Directions = new[] { note.BaseDirection, note.UpDirection };
                    // Trailing whitespace is ignored, so FixNote's trimming is not mistaken for a
                    // content change.
                    Content = (note.Text ?? "").TrimEnd();
                }
                else
                {
                    // Non-text members are compared by their transformed model bounding-box
                    // corners; a member without a box stops the job.
                    BoundingBoxXYZ box = element.get_BoundingBox(null) ?? throw new InvalidOperationException($"Member {RevitCompat.Id(element.Id)} has no verifiable geometry.");
                    Points = new[] { box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max) };
                    // Curve-based members record their direction vector, family instances their
                    // three transform axes, and other elements no direction.
                    Directions = element.Location is LocationCurve line
                        ? new[] { line.Curve.GetEndPoint(1) - line.Curve.GetEndPoint(0) }
                        : element is FamilyInstance instance
                            ? new[] { instance.GetTransform().BasisX, instance.GetTransform().BasisY, instance.GetTransform().BasisZ }
                            : Array.Empty<XYZ>();
                }
            }

            /// <summary>
            /// Builds a fresh snapshot of the replacement and compares it, allowing 1e-5 ft for
            /// points and 1e-6 for directions.
            /// </summary>
            internal void Verify(Element current)
            {
                metadata.Verify(current);
                MemberSnapshot after = new(current);
                if (Type != after.Type || Category != after.Category || Text != after.Text || Content != after.Content ||
                    Points.Length != after.Points.Length || Directions.Length != after.Directions.Length ||
                    Points.Where((p, i) => p.DistanceTo(after.Points[i]) > 1e-5).Any() ||
                    Directions.Where((p, i) => p.DistanceTo(after.Directions[i]) > 1e-6).Any())
                    throw new InvalidOperationException("A member's position, orientation, geometry or identity changed during group replacement.");
            }
        }

        /// <summary>
        /// Captures one placed group and its members in GetMemberIds order before anything changes;
        /// Rebuild indexes Members through its mapping.
        /// </summary>
        private sealed class Placement
        {
            internal Group Group;
            internal List<MemberSnapshot> Members;
            internal MetadataSnapshot Metadata;
            internal Placement(Document doc, Group group)
            {
                Group = group;
                Metadata = new MetadataSnapshot(group);
                Members = group.GetMemberIds().Select(id => new MemberSnapshot(doc.GetElement(id))).ToList();
            }
        }
        /// <summary>
        /// Stores an element's parameter values so they can be copied to and checked on replacement
        /// elements. It throws for data it cannot reproduce.
        /// </summary>
        private sealed class MetadataSnapshot
        {
            private readonly ElementId ownerView, designOption;
            private readonly List<Value> values = new();
            internal MetadataSnapshot(Element element)
            {
                if (element.GetEntitySchemaGuids().Count > 0) throw new InvalidOperationException($"Element {RevitCompat.Id(element.Id)} has Extensible Storage metadata. Use manual group editing to preserve this add-in data.");
                ownerView = element.OwnerViewId; designOption = element.DesignOption?.Id ?? ElementId.InvalidElementId;
                foreach (Parameter parameter in element.Parameters)
                {
                    if (parameter.Definition is InternalDefinition internalDefinition && internalDefinition.VariesAcrossGroups)
                        throw new InvalidOperationException($"Parameter '{internalDefinition.Name}' is allowed to vary across group placements. Use manual group editing to preserve per-placement data.");
                    if (parameter.GetAssociatedGlobalParameter() != ElementId.InvalidElementId)
                        throw new InvalidOperationException($"Parameter '{parameter.Definition.Name}' has a global parameter association that cannot be safely recreated.");
                    long id = RevitCompat.Id(parameter.Id);
                    bool groupLocation = element is Group || element is GroupType;
                    // These built-in parameter ids are skipped on groups and group types, and one
                    // id on text notes, so they are neither copied nor checked.
                    if (groupLocation && (id == -1002050 || id == -1002052 || id == -1002051 || id == -1002000 || id == -1002001)) continue;
                    if (element is TextNote && id == -1006307) continue;
                    // Positive ids belong to non-built-in parameters; a read-only one holding a
                    // value cannot be written back, so the rebuild is refused.
                    if (parameter.IsReadOnly && id > 0 && parameter.HasValue)
                        throw new InvalidOperationException($"Read-only project metadata '{parameter.Definition.Name}' cannot be preserved during a group rebuild.");
                    values.Add(new Value(parameter));
                }
            }
            /// <summary>
            /// Returns null when the target lacks the parameter; Matches treats null as a mismatch.
            /// </summary>
            private static Parameter Find(Element element, ElementId id) => element.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == id);
            /// <summary>
            /// Read-only values are not copied, but Verify still compares them.
            /// </summary>
            internal void CopyTo(Element target) { foreach (Value value in values.Where(v => !v.ReadOnly)) value.Copy(Find(target, value.Id)); }
            internal void Verify(Element target)
            {
                if (target.GetEntitySchemaGuids().Count > 0 || target.OwnerViewId != ownerView || (target.DesignOption?.Id ?? ElementId.InvalidElementId) != designOption)
                    throw new InvalidOperationException("The replacement changed owner view, design option or Extensible Storage metadata.");
                foreach (Value value in values) if (!value.Matches(Find(target, value.Id))) throw new InvalidOperationException($"Parameter '{value.Name}' changed during group replacement. The group was not preserved.");
            }
            private sealed class Value
            {
                internal ElementId Id;
                internal string Name;
                internal StorageType Storage;
                internal bool HasValue, ReadOnly;
                internal object Data;
                /// <summary>
                /// Data is read only when the parameter has a value, so an empty parameter stores
                /// null.
                /// </summary>
                internal Value(Parameter p) { Id = p.Id; Name = p.Definition.Name; Storage = p.StorageType; HasValue = p.HasValue; ReadOnly = p.IsReadOnly; if (HasValue) Data = Read(p); }
                private static object Read(Parameter p) => p.StorageType switch { StorageType.String => p.AsString(), StorageType.Integer => p.AsInteger(), StorageType.Double => p.AsDouble(), StorageType.ElementId => p.AsElementId(), _ => throw new InvalidOperationException($"Parameter '{p.Definition.Name}' has unsupported metadata storage.") };
                /// <summary>
                /// Values are compared with object Equals after boxing, so doubles must match
                /// exactly.
                /// </summary>
                internal bool Matches(Parameter p) => p != null && p.StorageType == Storage && p.HasValue == HasValue && (!HasValue || Equals(Data, Read(p)));
                /// <summary>
                /// Copying is a no-op when values already match. Otherwise it writes by storage
                /// type and throws if the value did not stick.
                /// </summary>
                internal void Copy(Parameter p)
                {
                    if (Matches(p)) return;
                    if (p == null || p.IsReadOnly || p.StorageType != Storage || !HasValue) throw new InvalidOperationException($"Parameter '{Name}' cannot be copied without changing its metadata.");
                    switch (Storage) { case StorageType.String: p.Set((string)Data ?? ""); break; case StorageType.Integer: p.Set((int)Data); break; case StorageType.Double: p.Set((double)Data); break; case StorageType.ElementId: p.Set((ElementId)Data); break; default: throw new InvalidOperationException($"Unsupported metadata in '{Name}'."); }
                    if (!Matches(p)) throw new InvalidOperationException($"Parameter '{Name}' did not retain its original value.");
                }
            }
        }
        /// <summary>
        /// Validates one group type for rebuilding and keeps snapshots of its type metadata, every
        /// placement and elements outside the group that depend on it.
        /// </summary>
        private sealed class GroupJob
        {
            internal string Name;
            internal List<Placement> Placements;
            private readonly GroupType type;
            private readonly List<ElementId> externalDependencies;
            private readonly MetadataSnapshot typeMetadata;

            internal GroupJob(Document doc, GroupType groupType)
            {
                type = groupType; Name = type.Name; typeMetadata = new(type);
                // Every placement of the type anywhere in the document is included, not only those
                // in the active view.
                List<Group> groups = new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>().Where(g => g.GroupType.Id == type.Id).ToList();
                if (groups.Count == 0) throw new InvalidOperationException("No placed instances.");
                if (type.GetAvailableAttachedDetailGroupTypeIds().Count > 0 || groups.Any(g => g.IsAttached || g.GroupId != ElementId.InvalidElementId || g.GetMemberIds().Any(id => doc.GetElement(id) is Group)))
                    throw new InvalidOperationException("Attached detail groups, groups with attached definitions, and nested groups require manual group editing. Their definitions and placements were left intact.");
                if (groups.Any(g => g.Pinned)) throw new InvalidOperationException("A placement is pinned; unpin it before group-wide repair.");
                FailureDefinitionId[] excluded = { BuiltInFailures.GroupFailures.MembersExcluded, BuiltInFailures.GroupFailures.MembersExcludedWarn };
                // Any exclusion warning anywhere in the document blocks the job, even one from an
                // unrelated group.
                if (doc.GetWarnings().Any(w => excluded.Any(id => w.GetFailureDefinitionId() == id))) throw new InvalidOperationException("The document contains excluded group members. Restore exclusions or use manual group editing; rebuilding cannot safely preserve exclusions through this API.");
                List<int> counts = groups.Select(g => g.GetMemberIds().Count).Distinct().ToList();
                // Matching member counts across placements is required because Rebuild maps
                // members by position.
                if (counts.Count != 1) throw new InvalidOperationException("Placements have different member counts (possible exclusions). Use manual group editing.");
                Placements = groups.Select(g => new Placement(doc, g)).ToList();
                HashSet<ElementId> owned = new(groups.Select(g => g.Id).Concat(groups.SelectMany(g => g.GetMemberIds())));
                // Dependents outside the groups and their members are recorded so Rebuild can make
                // sure none were deleted.
                externalDependencies = owned.Select(doc.GetElement).SelectMany(e => e.GetDependentElements(null)).Where(id => !owned.Contains(id)).Distinct().ToList();
            }

            /// <summary>
            /// Must run inside an open sub-transaction; it throws at the first deviation and relies
            /// on the caller's rollback to undo earlier steps.
            /// </summary>
            internal void Rebuild(Document doc, Func<TextNote, (int Width, int Trim, int Leaders)> fix)
            {
                Placement basePlacement = Placements[0];
                List<ElementId> originalIds = basePlacement.Group.GetMemberIds().ToList();
                // Ungrouping the first placement keeps its member ids, which the set comparison
                // confirms before any edit.
                ICollection<ElementId> copiedMembers = basePlacement.Group.UngroupMembers();
                if (!new HashSet<ElementId>(originalIds).SetEquals(copiedMembers)) throw new InvalidOperationException("Ungroup changed membership.");
                // FixNote's counts are discarded here; the caller counts the group type as one
                // rebuild instead.
                foreach (TextNote note in copiedMembers.Select(doc.GetElement).OfType<TextNote>()) fix(note);
                // Regrouping the edited members creates a new group type, which replaces the old
                // one below.
                Group temporary = doc.Create.NewGroup(copiedMembers);
                doc.Regenerate();

                List<ElementId> canonicalIds = temporary.GetMemberIds().ToList();
                // mapping[i] is the original index of the i-th new member. With original [A, B, C]
                // and new order [B, A, C], mapping is [1, 0, 2].
                int[] mapping = canonicalIds.Select(id => originalIds.IndexOf(id)).ToArray();
                if (mapping.Length != originalIds.Count || mapping.Any(i => i < 0) || mapping.Distinct().Count() != mapping.Length)
                    throw new InvalidOperationException("Revit changed the group's membership when regrouping.");
                GroupType editedType = temporary.GroupType;
                // Type and instance parameters from the snapshots are copied onto the new type and
                // group so they verify as unchanged.
                typeMetadata.CopyTo(editedType);
                basePlacement.Metadata.CopyTo(temporary);
                foreach (Placement placement in Placements)
                {
                    Group group = placement == basePlacement ? temporary : placement.Group;
                    if (placement != basePlacement)
                    {
                        // Swapping the type regenerates the placement's members, which may land
                        // rotated or offset, so they are realigned below.
                        group.GroupType = editedType; doc.Regenerate();
                    }
                    List<ElementId> members = group.GetMemberIds().ToList();
                    if (members.Count != mapping.Length) throw new InvalidOperationException("A placement gained or lost members.");
                    // The first member, in new order, that was a text note serves as the anchor
                    // for restoring rotation and position.
                    int anchor = Array.FindIndex(mapping, i => placement.Members[i].Text);
                    if (anchor < 0) throw new InvalidOperationException("No stable text anchor exists for this placement.");
                    MemberSnapshot expected = placement.Members[mapping[anchor]];
                    TextNote actual = (TextNote)doc.GetElement(members[anchor]);
                    View view = (View)doc.GetElement(actual.OwnerViewId);
                    XYZ normal = view.ViewDirection.Normalize();
                    // Signed angle about the view normal from the current to the original base
                    // direction, atan2(n·(a×b), a·b). For a=(1,0,0), b=(0,1,0) and n=(0,0,1) it
                    // gives π/2.
                    double angle = Math.Atan2(normal.DotProduct(actual.BaseDirection.CrossProduct(expected.Directions[0])),
                        actual.BaseDirection.DotProduct(expected.Directions[0]));
                    if (Math.Abs(angle) > 1e-8) { ElementTransformUtils.RotateElement(doc, group.Id, Line.CreateUnbound(actual.Coord, normal), angle); doc.Regenerate(); }
                    // The anchor's coordinate is read again after rotating, so the move brings it
                    // back exactly to its snapshot point.
                    XYZ delta = expected.Points[0] - ((TextNote)doc.GetElement(members[anchor])).Coord;
                    if (delta.GetLength() > 1e-9) { ElementTransformUtils.MoveElement(doc, group.Id, delta); doc.Regenerate(); }
                    members = group.GetMemberIds().ToList();
                    // Every member and the group's own parameters must match their snapshots, or
                    // the whole rebuild is rolled back.
                    for (int i = 0; i < members.Count; i++) placement.Members[mapping[i]].Verify(doc.GetElement(members[i]));
                    placement.Metadata.Verify(group);
                }
                // A dependent element that vanished means the rebuild deleted something outside
                // the group, so it is refused.
                if (externalDependencies.Any(id => doc.GetElement(id) == null)) throw new InvalidOperationException("Rebuilding would delete an external dependent element.");
                // The old type gets a random-suffixed name first, so the new type can take the
                // original name without a clash.
                string oldName = $"{Name} (text repair {Guid.NewGuid().ToString("N").Substring(0, 8)})";
                type.Name = oldName; editedType.Name = Name; typeMetadata.Verify(editedType);
                ElementId oldTypeId = type.Id;
                ICollection<ElementId> deleted = doc.Delete(oldTypeId);
                // Deletion must remove only the old type; anything more would mean placements or
                // dependents were lost.
                if (deleted.Any(id => id != oldTypeId)) throw new InvalidOperationException("Removing the old group type would also remove dependent elements.");
                typeMetadata.Verify(editedType);
                // All placements are checked again after deleting the old type, since deletion
                // could affect them.
                foreach (Placement placement in Placements)
                {
                    Group group = placement == basePlacement ? temporary : placement.Group;
                    placement.Metadata.Verify(group);
                    List<ElementId> members = group.GetMemberIds().ToList();
                    for (int i = 0; i < members.Count; i++) placement.Members[mapping[i]].Verify(doc.GetElement(members[i]));
                }
            }
        }
    }
}
