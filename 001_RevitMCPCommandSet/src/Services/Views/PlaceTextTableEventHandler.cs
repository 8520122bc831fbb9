/*
 * Draws a text table into a new drafting view and places that view on a sheet through a viewport
 * whose title is switched off. The caller stores the input with SetParameters, raises the external
 * event and blocks in WaitForCompletion; Revit then runs Execute, which always writes Result and
 * then releases the wait handle. Execute validates the input and resolves the sheet, drafting type
 * and text type. It then works out how many notes and rules the table needs, and either reports
 * that plan or builds everything inside one transaction. Inside that transaction it creates the
 * notes, measures them, lays out the grid, draws the rules and places the viewport. It then hides
 * the title in a nested sub-transaction and reads the view back, rolling everything back when the
 * counts or the centre disagree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Places a text-only comparison table on a SHEET: a drafting view of text notes
    /// and thin rules, a viewport, and a title-free viewport type (view name and
    /// scale hidden). The result is read back (note and line counts, viewport
    /// centre) and returned, so the caller verifies the layout with numbers.
    ///
    /// One Transaction rolls back in full on any throw.
    /// </summary>
    public class PlaceTextTableEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used as the transaction name and echoed as "txn" in both the success and the failure
        /// result.
        /// </summary>
        private const string TransactionName = "MCP:place_text_table";
        /// <summary>
        /// Appended to the first cell of the matched current row, so "Option B" is drawn as "Option
        /// B (current)".
        /// </summary>
        private const string CurrentMark = " (current)";
        /// <summary>
        /// Name given to a duplicated title-free viewport type, and the name preferred when an
        /// existing title-free type is reused.
        /// </summary>
        private const string NoTitleTypeName = "Gardetec - No Title";
        /// <summary>
        /// Upper bounds enforced by Validate; MaxRows also caps how many text type names the
        /// unknown-type error lists.
        /// </summary>
        private const int MaxColumns = 8;
        private const int MaxRows = 30;

        /// <summary>
        /// Starts unsignalled; SetParameters and ResetCompletion clear it, and Execute's finally
        /// block sets it however Execute ends.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Re-read on every access from the UIApplication that Execute stores, so it is only usable
        /// once Execute has run.
        /// </summary>
        private Document _doc => _uiApp.ActiveUIDocument.Document;
        private UIApplication _uiApp;

        #region Parameters
        public TextTableInfo Data { get; private set; }
        #endregion

        /// <summary>
        /// Holds a dictionary on success or dry run, and an anonymous object with ok = false on
        /// failure; it is read after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        public void ResetCompletion() => _resetEvent.Reset();

        public void SetParameters(TextTableInfo data)
        {
            Data = data;
            // Clearing the event here means a later wait blocks until the next Execute, rather
            // than returning on the previous signal.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Revit's internal length unit is the foot, so Ft(304.8) is 1.0 and Mm(1.0) is 304.8.
        /// </summary>
        private static double Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        /// <summary>
        /// Runs in Revit's API context when the external event fires; every exception ends up in
        /// the failure Result instead of escaping.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true as soon as the transaction starts, so a failure result still names the
            // transaction even though that transaction was rolled back.
            bool committed = false;

            try
            {
                // Validation runs before any model lookup, so malformed input fails without
                // touching the document.
                var info = Data ?? throw new ArgumentException("No text table data provided.");
                Validate(info);

                var sheet = SheetLookup.ByNumber(_doc, info.SheetNumber);
                // A placeholder sheet cannot hold a viewport, so it is refused here rather than at
                // Viewport.Create.
                if (sheet.IsPlaceholder)
                {
                    throw new ArgumentException($"sheet {sheet.SheetNumber} is a placeholder sheet; a view cannot be placed on it.");
                }
                // Takes the first drafting view family type the collector yields; without one the
                // table cannot be created.
                var vftype = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                    ?? throw new InvalidOperationException("The document has no drafting view type.");

                var ttype = ResolveTextType(info.TextTypeName);
                // Text Size is read in feet; it sets the cell padding below, so a missing or
                // non-positive size stops the run.
                double textSize = ttype.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0;
                if (textSize <= 0)
                {
                    throw new InvalidOperationException($"Text type '{ttype.Name}' has no readable Text Size.");
                }
                // The heading shows the trimmed title as written, while the view is named after
                // its sanitized and de-duplicated form.
                string viewName = string.IsNullOrWhiteSpace(info.Title)
                    ? "Layout options - MEP risk (draft, early stage)" : info.Title.Trim();
                string viewNameUnique = UniqueViewName(SanitizeViewName(viewName));

                int columns = info.Columns.Count;
                int rows = info.Rows.Count;
                int currentRow = CurrentRowIndex(info);
                // A currentOption that matches no row is an error rather than being ignored, so a
                // mistyped option name is reported.
                if (!string.IsNullOrWhiteSpace(info.CurrentOption) && currentRow < 0)
                {
                    throw new ArgumentException(
                        $"currentOption '{info.CurrentOption}' is not the first cell of any row.");
                }
                bool positionGiven = info.Position != null;

                // the viewport centre: the caller's own point when given, else the
                // centre of the sheet's outline
                XYZ planViewportUV;
                if (positionGiven)
                {
                    // position_mm is in sheet millimetres and is converted to feet, the unit that
                    // Viewport.Create expects.
                    planViewportUV = new XYZ(Ft(info.Position.X), Ft(info.Position.Y), 0);
                }
                else
                {
                    BoundingBoxUV outline = sheet.Outline;
                    planViewportUV = new XYZ((outline.Min.U + outline.Max.U) / 2, (outline.Min.V + outline.Max.V) / 2, 0);
                    // An outline with no width gives no usable centre, so the run goes on but
                    // warns that the point may be the origin.
                    if (outline.Max.U - outline.Min.U < 1e-9)
                    {
                        warnings.Add("The sheet's outline reads empty, so the table is centred on the sheet origin; give position_mm.");
                    }
                }

                // One note each for the heading and the assumptions line, plus one per header and
                // body cell; for 3 columns and 4 rows, 1 + 3 × 5 + 1 = 17.
                int cellsPlanned = 1 + columns * (rows + 1) + 1;       // heading, every cell, the closing assumptions line
                // For 4 rows and 3 columns this is 6 horizontal plus 4 vertical, so 10; the
                // readback check later requires exactly this many curves.
                int curvesPlanned = rows + 2 + (columns + 1);         // one rule per row edge and per column edge

                // The dry run returns before any transaction opens, so the model is unchanged and
                // "txn" is null.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                        ["plan"] = new
                        {
                            sheetId = sheet.Id.GetValue(), sheetNumber = sheet.SheetNumber, sheetName = sheet.Name,
                            viewName = viewNameUnique, textType = ttype.Name,
                            textSizeMm = Math.Round(Mm(textSize), 2),
                            cellsPlanned, curvesPlanned,
                            currentRow = currentRow < 0 ? (int?)null : currentRow,
                            positionMm = new { x = Math.Round(Mm(planViewportUV.X), 2), y = Math.Round(Mm(planViewportUV.Y), 2) },
                            positionSource = positionGiven ? "position" : "sheet outline centre",
                        },
                    };
                    return;
                }

                using (var txn = new Transaction(_doc, TransactionName))
                {
                    txn.Start();
                    // This flag only records that a transaction was opened; a failure below still
                    // rolls back everything, including the view.
                    committed = true;
                    try
                    {
                        var view = ViewDrafting.Create(_doc, vftype.Id);
                        view.Name = viewNameUnique;
                        // At scale 1 the detail rules are drawn at their true length on the sheet,
                        // which matches the text sizes given in paper units.
                        view.Scale = 1;                  // the whole thing is authored in mm

                        // The heading is created now and moved above the table once the
                        // grid is known.
                        var heading = TextNote.Create(_doc, view.Id, XYZ.Zero, viewName, ttype.Id);
                        Bold(heading, warnings);
                        // Body text never wraps: each cell is created without a width, so
                        // every column is measured as its whole single line.
                        var cells = new TextNote[rows + 1, columns];
                        for (int r = 0; r <= rows; r++)
                        {
                            for (int c = 0; c < columns; c++)
                            {
                                // Grid row 0 holds the column headings, so body row r reads
                                // info.Rows[r - 1].
                                string t = (r == 0 ? info.Columns[c] : info.Rows[r - 1][c]) ?? "";
                                // Only the first cell of the current row gets the mark, and
                                // Ordinal matching in CurrentRowIndex decides which row that is.
                                if (r > 0 && r - 1 == currentRow && c == 0)
                                    t += CurrentMark;
                                // A blank cell becomes "-" so that every cell still yields exactly
                                // one note, keeping the count equal to cellsPlanned.
                                if (string.IsNullOrWhiteSpace(t)) t = "-";
                                var n = TextNote.Create(_doc, view.Id, XYZ.Zero, t, ttype.Id);
                                // Headings and every cell of the current row are bolded; a failed
                                // bold only adds a warning.
                                if (r == 0 || r - 1 == currentRow) Bold(n, warnings);
                                cells[r, c] = n;
                            }
                        }
                        // Regenerates before reading Width and Height, so the measured sizes
                        // reflect the text and the bolding.
                        _doc.Regenerate();

                        // Per-cell sizes in feet; the layout turns these into column and row
                        // edges.
                        var w = new double[rows + 1, columns];
                        var h = new double[rows + 1, columns];
                        for (int r = 0; r <= rows; r++)
                        for (int c = 0; c < columns; c++)
                        {
                            w[r, c] = cells[r, c].Width;
                            h[r, c] = cells[r, c].Height;
                        }
                        // Clearance between a cell's rules and its text: 0.8 of the text size.
                        double padFt = textSize * 0.8;
                        // The grid supplies the column edges ColumnX, the row edges RowY and the
                        // overall Width and Height, all in feet; the cells, heading, rules and
                        // footer are placed from these.
                        var g = TextTableLayout.Compute(w, h, padFt);

                        for (int r = 0; r <= rows; r++)
                        for (int c = 0; c < columns; c++)
                        {
                            // Each note is inset by padFt from the edges of its column and row.
                            cells[r, c].Coord = new XYZ(g.ColumnX[c] + padFt, g.RowY[r] - padFt, 0);
                        }

                        // The heading goes ABOVE the table's top rule.
                        heading.Coord = new XYZ(0, heading.Height + padFt * 1.5, 0);

                        // One rule along every row edge and every column edge.
                        foreach (var yb in g.RowY)
                            _doc.Create.NewDetailCurve(view,
                                Line.CreateBound(new XYZ(0, yb, 0), new XYZ(g.Width, yb, 0)));
                        // Vertical rules run from y = 0 down to -Height, so the table hangs below
                        // the view origin while the heading sits above it at positive y.
                        foreach (var xr in g.ColumnX)
                            _doc.Create.NewDetailCurve(view,
                                Line.CreateBound(new XYZ(xr, 0, 0), new XYZ(xr, -g.Height, 0)));

                        // The assumptions line sits below the table, as wide as the table
                        // (clamped to the type's allowed range).
                        double headingMinW = TextElement.GetMinimumAllowedWidth(_doc, ttype.Id);
                        // The footer width is clamped to the type's allowed range: with a 150 mm
                        // table and limits of 1 mm and 500 mm, the width stays 150 mm.
                        double headingMaxW = Math.Min(
                            TextElement.GetMaximumAllowedWidth(_doc, ttype.Id),
                            Math.Max(headingMinW, g.Width));
                        // Unlike the cells, this note gets a width so that long assumptions wrap
                        // within the table's width.
                        TextNote.Create(_doc, view.Id,
                            new XYZ(0, -g.Height - padFt * 1.5, 0),
                            headingMaxW, $"Assumptions: {info.Assumptions.Trim()}", ttype.Id);

                        // Regenerates so the view's contents are final before it is placed on the
                        // sheet.
                        _doc.Regenerate();

                        // Place the finished drafting view on the sheet, then switch the
                        // viewport to a type that shows no title.
                        Viewport viewport = null;
                        try
                        {
                            // planViewportUV is the sheet point for the viewport centre; any
                            // refusal is rethrown with the sheet number and rolls back the whole
                            // transaction.
                            viewport = Viewport.Create(_doc, sheet.Id, view.Id, planViewportUV);
                        }
                        catch (Exception ve)
                        {
                            throw new InvalidOperationException(
                                $"Viewport.Create refused the table's drafting view on sheet {sheet.SheetNumber}: {ve.Message}");
                        }
                        if (viewport == null)
                        {
                            throw new InvalidOperationException(
                                $"Viewport.Create returned null for the table's drafting view on sheet {sheet.SheetNumber}.");
                        }
                        // The title change runs in its own sub-transaction; if it fails, the table
                        // stays and only a warning is recorded.
                        var titleResult = HideTitle(viewport, warnings);
                        _doc.Regenerate();

                        // Both counts are limited to the new view; the heading, cells and
                        // assumptions line must together equal cellsPlanned.
                        int notesNow = new FilteredElementCollector(_doc, view.Id)
                            .OfClass(typeof(TextNote)).GetElementCount();
                        int linesNow = new FilteredElementCollector(_doc, view.Id)
                            .OfClass(typeof(CurveElement)).GetElementCount();
                        // A count mismatch throws, and the catch block below rolls back the view,
                        // notes, rules and viewport together.
                        if (notesNow != cellsPlanned || linesNow != curvesPlanned)
                        {
                            throw new InvalidOperationException(
                                $"READBACK_MISMATCH: the view holds {notesNow} notes and {linesNow} lines; the table needs {cellsPlanned} and {curvesPlanned}. The whole place_text_table call was rolled back.");
                        }

                        // Read back the rendered position, not the requested point.
                        var box = viewport.GetBoxCenter();
                        // The read-back centre is converted to mm and reported unrounded, so the
                        // caller sees the placement exactly as read.
                        double boxX = Mm(box.X), boxY = Mm(box.Y);
                        string viewportIdS = viewport.Id.GetValue().ToString();
                        // Compares the requested centre with the read-back box centre per axis in
                        // mm; the raw feet values are passed along with them.
                        var examination = new FidelityLedger(true);
                        examination.CheckNumber(viewportIdS, "Center.x", Mm(planViewportUV.X), boxX, box.X, "mm", FidelityQuantity.Length, null, null);
                        examination.CheckNumber(viewportIdS, "Center.y", Mm(planViewportUV.Y), boxY, box.Y, "mm", FidelityQuantity.Length, null, null);
                        // When the ledger flags a refusal, the placement is treated as wrong and
                        // the whole call is undone.
                        if (examination.HasRefusal)
                        {
                            throw new InvalidOperationException(
                                $"READBACK_MISMATCH: {string.Join("; ", examination.Flags.Select(f => f.Message))} The whole place_text_table call was rolled back.");
                        }
                        // The commit is the last model step; everything after it only builds the
                        // report.
                        txn.Commit();
                        sw.Stop();

                        // Ids are given both as strings in elementIds and as numbers in separate
                        // keys, and table sizes are rounded to 0.1 mm.
                        Result = new Dictionary<string, object>
                        {
                            ["ok"] = true,
                            ["elementIds"] = new[] { view.Id.GetValue().ToString(), viewportIdS },
                            ["txn"] = TransactionName,
                            ["ms"] = sw.ElapsedMilliseconds,
                            ["warnings"] = warnings,
                            ["viewId"] = view.Id.GetValue(),
                            ["viewName"] = view.Name,
                            ["viewportId"] = viewport.Id.GetValue(),
                            ["sheetId"] = sheet.Id.GetValue(),
                            ["sheetNumber"] = sheet.SheetNumber,
                            ["notes"] = notesNow,
                            ["lines"] = linesNow,
                            ["currentRow"] = currentRow >= 0 ? (object)currentRow : null,
                            ["textType"] = new
                            {
                                name = ttype.Name,
                                textSizeMm = Math.Round(Mm(textSize), 2),
                            },
                            ["tableSizeMm"] = new { width = Math.Round(Mm(g.Width), 1), height = Math.Round(Mm(g.Height), 1) },
                            ["centerMm"] = new { x = boxX, y = boxY },
                            ["viewportTitle"] = titleResult,
                            ["fidelity"] = examination.Rows,
                        };
                    }
                    catch (Exception)
                    {
                        // Rolls back only a transaction that is still started, then rethrows so
                        // the outer catch builds the failure result.
                        if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure from validation, lookup or the transaction ends here; the message
                // becomes "error" and any warnings gathered so far are kept.
                sw.Stop();
                Result = new { ok = false, error = ex.Message, txn = committed ? TransactionName : null,
                               ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Signalled on every path, including the dry run's early return, so
                // WaitForCompletion never waits for a run that has finished.
                _resetEvent.Set();
            }
        }

        // --------------------------------------------------------------------
        // Viewport title (view name and scale) off, on the type.
        // --------------------------------------------------------------------

        private Dictionary<string, object> HideTitle(Viewport vp, List<string> warnings)
        {
            // Gives the viewport a type whose Show Title is off and reports the outcome as
            // already_off, reused, duplicated or kept, together with the final type.
            string action;
            using (var sub = new SubTransaction(_doc))
            {
                // Must run inside the open transaction; rolling back this sub-transaction discards
                // only the type changes.
                sub.Start();
                try
                {
                    var vpType = _doc.GetElement(vp.GetTypeId()) as ElementType
                                 ?? throw new InvalidOperationException("the viewport's type could not be read");
                    // A null result (unreadable) is not false, so it goes down the change path as
                    // well.
                    var shown = ShowsTitle(vpType);
                    if (shown == false)
                    {
                        action = "already_off";
                    }
                    else
                    {
                        // Only types the viewport accepts are candidates, both for reuse and for
                        // taking names.
                        var family = vp.GetValidTypes()
                            .Select(id => _doc.GetElement(id) as ElementType)
                            .Where(t => t != null).ToList();
                        // Among title-free types, one named NoTitleTypeName (case ignored) comes
                        // first; otherwise the alphabetically first name wins.
                        var reuse = family
                            .Where(t => ShowsTitle(t) == false)
                            .OrderBy(t => string.Equals(t.Name, NoTitleTypeName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();
                        if (reuse != null)
                        {
                            action = "reused";
                        }
                        else
                        {
                            var taken = new HashSet<string>(family.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
                            string newName = NoTitleTypeName;
                            // Picks the first free name, for example NoTitleTypeName, then
                            // NoTitleTypeName 2, then 3, comparing case-insensitively.
                            for (int n = 2; taken.Contains(newName); n++) newName = $"{NoTitleTypeName} {n}";
                            reuse = vpType.Duplicate(newName);
                            var p = reuse.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE);
                            // Show Title must be a writable integer parameter, or the duplicated
                            // type cannot be switched off.
                            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer)
                            {
                                throw new InvalidOperationException("the duplicated viewport type has no writable Show Title parameter");
                            }
                            p.Set(0);                 // the viewport type's "Show Title" = No
                            action = "duplicated";
                        }
                        // The viewport switches to the reused or duplicated type only when its
                        // current type shows a title.
                        vp.ChangeTypeId(reuse.Id);
                    }

                    _doc.Regenerate();
                    var after = _doc.GetElement(vp.GetTypeId()) as ElementType;
                    bool? afterShown = after != null ? ShowsTitle(after) : (bool?)null;
                    // Checked again after regeneration; anything other than a readable false
                    // throws, so the type change is rolled back.
                    if (afterShown != false)
                    {
                        throw new InvalidOperationException(
                            $"Show Title reads {(afterShown == null ? "(unreadable)" : "on")} after the type change");
                    }
                    sub.Commit();
                }
                catch (Exception ex)
                {
                    // A failure here is downgraded to a warning with action "kept" and does not
                    // abort the table.
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    warnings.Add($"The viewport title (view name and scale) could not be turned off, so it shows under the table: {ex.Message}");
                    action = "kept";
                }
            }

            // Read after the sub-transaction ends, so the report reflects the type actually in
            // force.
            var final = _doc.GetElement(vp.GetTypeId()) as ElementType;
            return new Dictionary<string, object>
            {
                ["shown"] = final != null ? ShowsTitle(final) : (bool?)null,
                ["typeId"] = (long)vp.GetTypeId().GetValue(),
                ["typeName"] = final != null ? final.Name : null,
                ["action"] = action,
            };
        }

        /// <summary>The viewport type's Show Title parameter, or null when unreadable.</summary>
        private static bool? ShowsTitle(ElementType type)
        {
            var p = type.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE);
            // Unreadable means the parameter is missing or not stored as an integer; any nonzero
            // value counts as shown.
            if (p == null || p.StorageType != StorageType.Integer) return null;
            return p.AsInteger() != 0;
        }

        // --------------------------------------------------------------------
        // Input handling
        // --------------------------------------------------------------------

        /// <summary>Rejects a table that cannot be drawn.</summary>
        private static void Validate(TextTableInfo info)
        {
            // Between 1 and MaxColumns headings, and between 1 and MaxRows rows, are accepted.
            if (info.Columns == null || info.Columns.Count == 0 || info.Columns.Count > MaxColumns)
            {
                throw new ArgumentException($"columns must hold 1-{MaxColumns} headings.");
            }
            if (info.Rows == null || info.Rows.Count == 0 || info.Rows.Count > MaxRows)
            {
                throw new ArgumentException($"rows must hold 1-{MaxRows} rows.");
            }
            for (int r = 0; r < info.Rows.Count; r++)
            {
                // Every row must be non-null and exactly as wide as the headings, because cells
                // are indexed [r][c] without checks.
                if (info.Rows[r] == null || info.Rows[r].Count != info.Columns.Count)
                {
                    throw new ArgumentException($"rows[{r}] must have {info.Columns.Count} cells.");
                }
            }
            // The assumptions line is mandatory and is later drawn with the prefix "Assumptions:".
            if (string.IsNullOrWhiteSpace(info.Assumptions))
            {
                throw new ArgumentException("assumptions is required: one line saying what the numbers rest on.");
            }
            if (string.IsNullOrWhiteSpace(info.SheetNumber))
            {
                throw new ArgumentException("sheetNumber is required.");
            }
        }

        /// <summary>The row whose first cell is the current option, or -1.</summary>
        private static int CurrentRowIndex(TextTableInfo info)
        {
            // Both sides are trimmed and compared Ordinal, so case matters; the first matching row
            // wins, and -1 means none.
            if (string.IsNullOrWhiteSpace(info.CurrentOption)) return -1;
            string current = info.CurrentOption.Trim();
            for (int r = 0; r < info.Rows.Count; r++)
            {
                if (string.Equals((info.Rows[r][0] ?? "").Trim(), current, StringComparison.Ordinal)) return r;
            }
            return -1;
        }

        /// <summary>The named text type (exact name first, then ignoring case), or the default one.</summary>
        private TextNoteType ResolveTextType(string name)
        {
            // With no name given, the document's default text type is used, then any text type,
            // and only an empty set throws.
            if (string.IsNullOrWhiteSpace(name))
            {
                var defaultId = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                var defaultType = _doc.GetElement(defaultId) as TextNoteType;
                if (defaultType != null) return defaultType;
                return new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault()
                    ?? throw new InvalidOperationException("The document has no text note type.");
            }
            var types = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            // An exact Ordinal match beats a case-insensitive one, so "Bold" and "bold" resolve
            // predictably when both exist.
            var match = types.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.Ordinal))
                        ?? types.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
            // The error lists at most MaxRows names of the available types.
            throw new ArgumentException(
                $"No text type named '{name}'. Text types: {string.Join(", ", types.Select(t => $"'{t.Name}'").Take(MaxRows))}.");
        }

        /// <summary>Makes the whole note bold; a failure only adds a warning.</summary>
        private static void Bold(TextNote note, List<string> warnings)
        {
            try
            {
                // Bolds the whole formatted text, then writes it back; the change only takes
                // effect through SetFormattedText.
                var f = note.GetFormattedText();
                f.SetBoldStatus(true);
                note.SetFormattedText(f);
            }
            catch (Exception ex)
            {
                warnings.Add($"Could not bold '{note.Text?.Trim()}': {ex.Message}");
            }
        }

        /// <summary>A view name free of the characters Revit refuses.</summary>
        private static string SanitizeViewName(string title)
        {
            var bad = new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };
            // Each listed character becomes '-', so "A:B|C" becomes "A-B-C"; a result that is
            // empty after trimming becomes "Text table".
            string clean = new string(title.Select(ch => bad.Contains(ch) ? '-' : ch).ToArray()).Trim();
            return clean.Length == 0 ? "Text table" : clean;
        }

        /// <summary>The title with " N" appended while a view of that name already exists.</summary>
        private string UniqueViewName(string baseName)
        {
            var existing = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            string candidate = baseName;
            // Tries "name 2" up to "name 999" against all view names, ignoring case.
            for (int n = 2; existing.Contains(candidate) && n < 1000; n++)
            {
                candidate = $"{baseName} {n}";
            }
            // When all those names are taken, six hex characters of a new GUID are appended
            // instead.
            return existing.Contains(candidate) ? $"{baseName} {Guid.NewGuid().ToString("N").Substring(0, 6)}" : candidate;
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout; the default is 10
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) =>
            _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Place Text Table";
    }
}
