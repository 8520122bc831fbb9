/*
 * Runs one CSV export or import of element parameters inside Revit's external-event execution. A
 * caller stores a request with SetParameters, Revit later calls Execute, and the caller blocks in
 * WaitForCompletion until Execute's finally block signals the shared event; by then Result holds
 * the response envelope. Execute validates op, path and approval, then branches. Export resolves
 * elements and columns, formats each cell and writes the file with no transaction. Import parses
 * the file, maps headers to parameters and their '(mm)' siblings, plans every cell, and only with
 * no refusals applies every plan in one transaction and verifies it. Per-run state lives in
 * instance fields, so the handler serves one request at a time.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.DataExtraction;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RevitMCPCommandSet.Services.DataExtraction
{
    /// <summary>
    /// Execute-side handler for sync_parameters_csv: one op-branched tool - op: export writes a
    /// spreadsheet of current parameters (read-only); op: import reads one back and writes it through
    /// the shared ParameterUnitHelper planning primitives (one Set per cell, never re-implemented here).
    ///
    /// LENGTH-IN-MILLIMETRES convention: every length parameter travels through millimetres as THE
    /// FILE's unit. Export writes, for each exported column whose parameter is a detected length, a
    /// SECOND header '<Param> (mm)' beside the usual display-value column, holding the parameter's exact
    /// INTERNAL value converted to millimetres at round-trip ("R") precision - never display text passed
    /// to FeetToMillimeters. Import then reads that '(mm)' column's RAW mm value, not the display cell.
    ///
    /// Per-column unit declaration beyond the '(mm)' column itself (an OPTIONAL import-only
    /// `units: { "<name>": "<unit label>" }` param): a length parameter with no '(mm)' column is read
    /// from its display cell only when a unit is declared for it. A length parameter with no declared
    /// unit and no '(mm)' column is REFUSED - never a unit guess.
    ///
    /// ONE Transaction for a whole import (every element's own plan for every column, together): any
    /// refusal found while planning means no transaction opens at all (committed: false).
    /// </summary>
    public class SyncParametersCsvEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used both as the Revit transaction name and as the label passed to
        /// FidelityEnvelope.TxnLabel, so the envelope names the same transaction the undo history
        /// shows.
        /// </summary>
        private const string TransactionName = "MCP:sync_parameters_csv";

        /// <summary>
        /// Export: at most this many elements are kept after element_ids/active-view resolution - a bound
        /// on how much one call reads, not a Revit limit. A caller wanting more narrows it with an
        /// explicit element_ids list and splits the export into several calls.
        /// </summary>
        public const int MaxElements = 500;

        /// <summary>
        /// Export auto-discovery: the union of every resolved element's own parameter names is
        /// alphabetically deduplicated (Ordinal) and capped at this many columns. A caller wanting a
        /// specific column set passes parameter_names explicitly (truncation warns exactly so).
        /// </summary>
        public const int MaxAutoColumns = 100;

        /// <summary>
        /// Import: at most this many DATA rows (header excluded) - a bound on how much one call writes,
        /// not a Revit limit. A file with more rows than this is REFUSED WHOLESALE (zero writes) rather
        /// than silently truncated to its first N rows.
        /// </summary>
        public const int MaxImportRows = 500;

        /// <summary>
        /// Starts unsignalled; ResetCompletion and SetParameters reset it, Execute's finally sets
        /// it, and WaitForCompletion blocks on it, so a waiter is released exactly when a run has
        /// produced Result.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned at the start of every Execute; _uiDoc and _doc below read through it on each
        /// access, so they are only usable while or after Execute runs.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Lets the caller re-arm the wait without changing RequestData, so a later
        /// WaitForCompletion waits for the next Execute rather than returning on the previous
        /// signal.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Read by Execute; when it is still null, Execute throws and the catch turns that into an
        /// error envelope.
        /// </summary>
        public SyncParametersCsvInfo RequestData { get; private set; }
        /// <summary>
        /// Set by every Execute path (export object, import envelope or error envelope) before the
        /// completion event is signalled.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Storing the request and resetting the event together means a WaitForCompletion issued
        /// after this call cannot return on a signal left over from an earlier run.
        /// </summary>
        public void SetParameters(SyncParametersCsvInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Whether a transaction was actually STARTED in this session: every error envelope calls
        /// FidelityEnvelope.TxnLabel with the CURRENT state of this flag, so a throw before any
        /// transaction was ever started (a bad path, a refused import scope) reports that no transaction
        /// was started rather than claiming a rollback that was never there.
        /// </summary>
        private bool _txnStarted;

        /// <summary>
        /// Every outcome, success or throw, ends with Result assigned and the event set. Validation
        /// runs in a fixed order: request present, op, path, then approval, so a bad op or path is
        /// reported before the approval check.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            var ledger = new FidelityLedger(strict: true); // overwritten with the real value as soon as
                                                           // RequestData is available below
            var rowOutcomes = new List<WriteOutcome>(); // import-only; empty for export
            // The handler instance is reused across calls, so the flag is cleared per run;
            // otherwise an error in this run could report a transaction started by a previous one.
            _txnStarted = false;

            try
            {
                // A throw here is caught below like any other, so a missing request still yields
                // an envelope rather than leaving the caller waiting.
                var info = this.RequestData ?? throw new ArgumentNullException(nameof(this.RequestData), "No sync_parameters_csv data provided");
                // The ledger was constructed before the request was known; this applies the
                // caller's strictness before any flag can be raised.
                ledger.Strict = info.Strict;

                // Returns "export" or "import" only, so the branch below needs no third case.
                var op = NormalizeOp(info.Op);
                ValidatePath(info.FilePath);

                // approve is validated HERE, independent of any server-side gate, so a caller that does
                // not go through that gate can never reach a real write without the same explicit
                // consent. dry_run always passes regardless.
                if (!info.DryRun && !info.Approve)
                {
                    throw new InvalidOperationException(
                        $"sync_parameters_csv: approve:true is required for a real (non-dry_run) '{op}' (this call should have been gated server-side before reaching Revit).");
                }

                // Export and import each return their own complete result object; neither is
                // wrapped further here.
                if (op == "export")
                {
                    Result = ExportCsv(info, warnings, sw);
                    // ExportCsv builds its own complete envelope (it has no transaction and no per-cell
                    // rows to carry) - Execute's finally still signals completion below.
                }
                else
                {
                    Result = ImportCsv(info, warnings, sw, ledger, rowOutcomes);
                }
            }
            catch (Exception ex)
            {
                // rowOutcomes may already hold rows if import failed partway through planning or
                // applying, so the error envelope still reports them in its results.
                sw.Stop();
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, _txnStarted, committed: false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                env.AddWarnings(warnings);
                env.Extras["results"] = WriteResults.Results(env, rowOutcomes);
                Result = env.Complete();
            }
            finally
            {
                // Set in finally so the waiter is released even when Execute throws; without it
                // the caller would only return when its timeout expires.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lower-cases before comparing, so " Export " becomes "export"; null, empty or
        /// any other word throws with the original text quoted.
        /// </summary>
        private static string NormalizeOp(string op)
        {
            var normalized = op?.Trim().ToLowerInvariant();
            if (normalized != "export" && normalized != "import")
            {
                throw new ArgumentException($"sync_parameters_csv requires op to be 'export' or 'import' (got '{op}').");
            }
            return normalized;
        }

        /// <summary>
        /// This tool never creates directories: the path's extension must be .csv and its parent
        /// directory must already exist. Excel (.xlsx/.xls) is refused.
        /// </summary>
        private static void ValidatePath(string filePath)
        {
            // Null, empty and whitespace-only paths are all refused before any extension check.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("sync_parameters_csv requires filePath.");
            }

            // The extension check is case-insensitive, so "data.CSV" passes and "data.XLSX" gets
            // the dedicated Excel message rather than the generic one.
            var ext = Path.GetExtension(filePath);
            if (string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "sync_parameters_csv: Excel (.xlsx/.xls) is DEFERRED in this slice (m6.1-parameters-and-csv brief, 4 Aug 2026) - it needs a third-party library (EPPlus is dual-licence/commercial for business use; ClosedXML is MIT) and that is a licence decision for Dana Whitlock (docs/06 posture), not this tool's to make. Use .csv.");
            }
            if (!string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"sync_parameters_csv requires filePath to end in .csv (got '{filePath}').");
            }

            // GetFullPath resolves a relative path against the process's current directory before
            // the parent folder is checked. A path whose parent cannot be determined gives a null
            // or empty dir and is refused.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                throw new ArgumentException(
                    $"sync_parameters_csv: folder '{dir}' does not exist. This tool never creates directories - create it first, then retry.");
            }
        }

        // ------------------------------------------------------------------ export

        /// <summary>
        /// Read-only export: no Transaction at all. The CSV parameter COLUMNS are the union of every
        /// resolved element's own parameter names, OR an explicit caller-supplied list; element ROWS
        /// resolve from element_ids, else from the active view with a warning.
        /// </summary>
        private object ExportCsv(SyncParametersCsvInfo info, List<string> warnings, Stopwatch sw)
        {
            // Columns are resolved after elements because auto-discovery reads the resolved
            // elements' own parameters.
            var elements = ResolveExportElements(info, warnings);
            var columns = ResolveColumns(info, elements, warnings);

            // A column is eligible for a '(mm)' sibling when at least ONE exported element carries that
            // name as a LENGTH parameter - checked once, up front, so a header's existence is
            // consistent across every row (never a per-cell header flicker).
            var lengthColumns = new HashSet<string>();
            // Example: columns Height and Mark over three walls; if the first wall's Height is a
            // Double detected as a length, Height joins lengthColumns and the inner loop stops;
            // Mark, never a detected length on any wall, gets no sibling.
            foreach (var name in columns)
            {
                foreach (var el in elements)
                {
                    var p = el.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double &&
                        ParameterUnitHelper.DetectLength(p, out _) == LengthVerdict.Detected)
                    {
                        lengthColumns.Add(name);
                        break;
                    }
                }
            }

            // Resulting header for that example: elementId, category, Height, Height (mm), Mark.
            // Each '(mm)' header sits directly after its base column, which the row loop below
            // mirrors cell by cell.
            var header = new List<string> { "elementId", "category" };
            foreach (var name in columns)
            {
                header.Add(name);
                if (lengthColumns.Contains(name))
                {
                    header.Add($"{name} (mm)");
                }
            }

            // A dry run returns the header and row count without touching the file, so an existing
            // file at the path is left as it was.
            if (info.DryRun)
            {
                sw.Stop();
                return new
                {
                    wouldSucceed = true,
                    dryRun = true,
                    error = (string)null,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                    export = new
                    {
                        path = Path.GetFullPath(info.FilePath),
                        rows = elements.Count,
                        columns = header,
                    },
                };
            }

            var lines = new List<string> { CsvUtils.BuildLine(header) };
            foreach (var el in elements)
            {
                // A row starts with the element id and its category name; an element with no
                // category gets an empty category cell.
                var row = new List<string> { el.Id.GetValue().ToString(), el.Category?.Name ?? "" };
                foreach (var name in columns)
                {
                    var param = el.LookupParameter(name);
                    // LookupParameter may return null for an element lacking the column;
                    // FormatDisplayValue then yields an empty cell, keeping columns aligned.
                    row.Add(FormatDisplayValue(param, warnings, el.Id.GetValue().ToString(), name));
                    if (lengthColumns.Contains(name))
                    {
                        // Added only for length columns, in the same position as its header, so
                        // every row has exactly as many fields as the header.
                        row.Add(FormatRawMm(param));
                    }
                }
                lines.Add(CsvUtils.BuildLine(row));
            }

            // Lines are joined with "\n" plus a trailing newline, and UTF8Encoding(false) writes
            // no byte-order mark. File.WriteAllText replaces any existing file at the path.
            var content = string.Join("\n", lines) + "\n";
            File.WriteAllText(info.FilePath, content, new UTF8Encoding(false));
            sw.Stop();

            // committed: true here means the file was written; export opens no transaction.
            return new
            {
                committed = true,
                error = (string)null,
                ms = sw.ElapsedMilliseconds,
                warnings,
                path = Path.GetFullPath(info.FilePath),
                rows = elements.Count,
                columnCount = header.Count,
            };
        }

        /// <summary>
        /// Explicit ids keep the caller's order; an unparseable or unknown id becomes a warning and
        /// is skipped rather than failing the export. With no ids the active view's collected
        /// elements are used, and an absent active view throws.
        /// </summary>
        private List<Element> ResolveExportElements(SyncParametersCsvInfo info, List<string> warnings)
        {
            var elements = new List<Element>();
            if (info.ElementIds != null && info.ElementIds.Count > 0)
            {
                foreach (var idStr in info.ElementIds)
                {
                    if (!long.TryParse(idStr?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    {
                        warnings.Add($"sync_parameters_csv: '{idStr}' is not a valid integer element id - skipped.");
                        continue;
                    }

                    var el = _doc.GetElement(ElementIdCompat.New(id));
                    if (el == null)
                    {
                        warnings.Add($"sync_parameters_csv: no element found with id '{idStr}' - skipped.");
                        continue;
                    }

                    elements.Add(el);
                }
            }
            else
            {
                var view = _uiDoc.ActiveView;
                if (view == null)
                {
                    throw new InvalidOperationException(
                        "sync_parameters_csv: element_ids was omitted and there is no active view to default to.");
                }

                warnings.Add($"element_ids omitted; exporting every element in the active view ('{view.Name}').");
                // Passing the view id limits the collector to elements in that view, and
                // WhereElementIsNotElementType drops type elements, so only instances become rows.
                elements = new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToList();
            }

            // Truncation runs after resolution and keeps the first MaxElements in resolution
            // order; e.g. 620 resolved elements export 500 and warn about the other 120.
            if (elements.Count > MaxElements)
            {
                warnings.Add($"sync_parameters_csv: {elements.Count} elements resolved, truncated to the first {MaxElements} " +
                             "(MaxElements safety bound) - split the export into multiple calls for the rest.");
                elements = elements.Take(MaxElements).ToList();
            }

            return elements;
        }

        /// <summary>
        /// An explicit parameter_names list is returned exactly as given with no warning; only
        /// auto-discovery sorts, caps and warns.
        /// </summary>
        private static List<string> ResolveColumns(SyncParametersCsvInfo info, List<Element> elements, List<string> warnings)
        {
            if (info.ParameterNames != null && info.ParameterNames.Count > 0)
            {
                return info.ParameterNames;
            }

            // Ordinal ordering compares character codes, so upper-case names sort before
            // lower-case ones ("Zeta" precedes "alpha") and the set also removes duplicate names
            // across elements.
            var union = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var el in elements)
            {
                foreach (Parameter p in el.Parameters)
                {
                    var name = p.Definition?.Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        union.Add(name);
                    }
                }
            }

            var columns = union.ToList();
            // Example: 140 distinct names are cut to the first 100 in ordinal order, and the
            // warning reports 140.
            if (columns.Count > MaxAutoColumns)
            {
                warnings.Add($"parameter_names omitted; {columns.Count} distinct parameter names were found across the resolved " +
                             $"elements, truncated to the first {MaxAutoColumns} (alphabetical) - pass parameter_names explicitly " +
                             "to choose a different set.");
                columns = columns.Take(MaxAutoColumns).ToList();
            }
            else if (columns.Count == 0)
            {
                // An empty column list still exports: rows carry only elementId and category.
                warnings.Add("parameter_names omitted and no instance parameters were found on any resolved element.");
            }
            else
            {
                warnings.Add($"parameter_names omitted; using the {columns.Count} distinct parameter name(s) found across the resolved elements (alphabetical).");
            }

            return columns;
        }

        /// <summary>
        /// The display cell uses Revit's own AsValueString() when available, falling back to a raw
        /// storage representation when it returns null. A thrown AsValueString becomes a warning and the
        /// same raw fallback, rather than aborting the whole export over one unrelated parameter.
        /// </summary>
        private static string FormatDisplayValue(Parameter p, List<string> warnings, string elementIdStr, string paramName)
        {
            // A missing parameter or one with no value yields an empty cell, which import later
            // treats as "do not edit".
            if (p == null || !p.HasValue)
            {
                return "";
            }

            try
            {
                var displayed = p.AsValueString();
                if (displayed != null)
                {
                    return displayed;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"sync_parameters_csv: AsValueString threw for element '{elementIdStr}' parameter '{paramName}': {ex.Message} - falling back to a raw representation.");
            }

            // Raw fallback when no display text was produced: Double values are Revit's internal
            // value at "R" precision with no unit conversion, and ElementId values are the numeric
            // id.
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.Integer:
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var eid = p.AsElementId();
                    return eid == null ? "" : eid.GetValue().ToString();
                default:
                    return "";
            }
        }

        /// <summary>
        /// A length parameter's exact INTERNAL value (AsDouble - decimal feet) converted to millimetres
        /// at "R" round-trip precision. Never display text passed through FeetToMillimeters.
        /// </summary>
        private static string FormatRawMm(Parameter p)
        {
            // Anything but a Double with a value gives an empty cell, so an element whose column
            // is not a length, or is unset, leaves its '(mm)' cell blank.
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double ||
                ParameterUnitHelper.DetectLength(p, out _) != LengthVerdict.Detected)
            {
                return "";
            }

            var feet = p.AsDouble();
            var mm = ParameterUnitHelper.FeetToMillimeters(feet);
            // "R" with the invariant culture prints the shortest text that parses back to the same
            // double, with a dot decimal separator whatever the machine's locale.
            return mm.ToString("R", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ import

        /// <summary>
        /// Import: a whole file is read first (a malformed/unparseable file fails here, before any
        /// transaction opens), the row count is bounded, then every row/column cell is planned up front.
        /// dry_run returns the full plan with its ledger flags and writes nothing. Otherwise, any
        /// refusal found during planning (or nothing left to write) means no transaction opens at all
        /// (committed: false); with no refusal, every planned cell is applied inside ONE Transaction.
        /// </summary>
        private object ImportCsv(SyncParametersCsvInfo info, List<string> warnings, Stopwatch sw, FidelityLedger ledger, List<WriteOutcome> rowOutcomes)
        {
            // An import takes its scope from the file itself: element_ids / parameter_names are refused.
            ParameterWritePolicy.RequireNoImportScope(info.ElementIds?.Count ?? 0, info.ParameterNames?.Count ?? 0);

            // Import requires the file to exist; ValidatePath only checked its folder and
            // extension.
            if (!File.Exists(info.FilePath))
            {
                throw new ArgumentException($"sync_parameters_csv: import file '{info.FilePath}' does not exist.");
            }

            var text = File.ReadAllText(info.FilePath);
            // Parsing the whole text up front means a malformed file fails before planning and
            // before any transaction.
            var records = CsvUtils.ParseDocument(text);
            if (records.Count == 0)
            {
                throw new ArgumentException("sync_parameters_csv: import file is empty (no header row).");
            }

            var header = records[0];
            // The elementId header is matched trimmed and case-insensitively; if several columns
            // match, the first is used.
            var elementIdCol = header.FindIndex(h => string.Equals(h?.Trim(), "elementId", StringComparison.OrdinalIgnoreCase));
            if (elementIdCol < 0)
            {
                throw new ArgumentException("sync_parameters_csv: import file's header row has no 'elementId' column.");
            }

            // Base parameter columns: every non-empty, non-meta header that is not itself an '(mm)'
            // column. Meta columns written by this tool's own export are 'elementId' (the row's
            // target - never a parameter to write back to) and 'category' (informational, never a
            // write target).
            var baseColumns = new List<(string Name, int Index, int? MmIndex)>();
            // Example: header elementId, category, Height, Height (mm), Mark gives base columns
            // (Height, 2, 3) and (Mark, 4, null); elementId, category and the '(mm)' header itself
            // are skipped.
            for (int i = 0; i < header.Count; i++)
            {
                var h = header[i]?.Trim();
                if (string.IsNullOrEmpty(h) ||
                    string.Equals(h, "elementId", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(h, "category", StringComparison.OrdinalIgnoreCase) ||
                    h.EndsWith(" (mm)", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                int? mmIndex = null;
                var mmHeader = h + " (mm)";
                // The sibling lookup is case-insensitive, so "height (MM)" pairs with Height; the
                // base name kept is the trimmed header text as written.
                var mmCol = header.FindIndex(x => string.Equals(x?.Trim(), mmHeader, StringComparison.OrdinalIgnoreCase));
                if (mmCol >= 0)
                {
                    mmIndex = mmCol;
                }
                baseColumns.Add((h, i, mmIndex));
            }
            // An orphan '(mm)' header (no matching '<base>' column beside it): read as the raw mm value
            // of the base parameter outright (never a unit guess).
            foreach (var pair in ParameterWritePolicy.OrphanMmColumns(header))
            {
                // Index -1 marks "no display column": PlanImport's bounds check then reads an
                // empty display cell and only the '(mm)' value drives the write.
                baseColumns.Add((pair.Key, -1, pair.Value));
                warnings.Add($"sync_parameters_csv: column '{pair.Key} (mm)' has no '{pair.Key}' column beside it; it is read as the raw millimetre value of '{pair.Key}'.");
            }

            // Units are validated only after orphan '(mm)' columns are added, so a unit may name a
            // parameter that exists only as an orphan '(mm)' column.
            var units = NormalizeUnits(info.Units, baseColumns);
            // Every record after the header is a data row, counted against MaxImportRows below.
            var dataRows = records.Skip(1).ToList();

            // Whole-file row bound: a CSV with more rows than this is REFUSED outright, before any
            // planning runs (zero writes - even on a dry_run) rather than silently truncated to its
            // first N rows.
            ParameterWritePolicy.RequireImportRowCount(dataRows.Count, MaxImportRows);

            var cells = PlanImport(dataRows, elementIdCol, baseColumns, units, ledger, warnings, rowOutcomes);

            // A dry run returns the plan even when some cells were refused; their flags travel in
            // the ledger and each refused cell's entry.
            if (info.DryRun)
            {
                return BuildImportDryRun(cells, ledger, warnings, sw);
            }

            // All() is true for an empty list, so a file whose cells were all blank or unchanged
            // also stops here with committed: false instead of opening an empty transaction.
            var anyPlanRefusal = ledger.HasRefusal || cells.All(c => c.Write == null);
            if (anyPlanRefusal)
            {
                // No transaction ever opens - committed: false, every refused cell carries its own
                // reason.
                sw.Stop();
                // txnStarted false and no failure collector: the envelope reports no transaction
                // and no captured failures.
                return SettledImportEnvelope(ledger, rowOutcomes, false, false, null, warnings, sw.ElapsedMilliseconds);
            }

            // Reached only when every planned cell has a write and the ledger holds no refusal.
            return ApplyImport(cells, rowOutcomes, ledger, warnings, sw);
        }

        /// <summary>
        /// Normalise the optional `units` map: keys are trimmed and matched case-sensitively against the
        /// import file's base column names; a declared unit for a column with NO matching base
        /// parameter column (neither a bare '<Name>' nor an orphan '(mm)' column) fails the whole call
        /// with an ArgumentException, never a silent ignore.
        /// </summary>
        private static Dictionary<string, string> NormalizeUnits(Dictionary<string, string> declared, List<(string Name, int Index, int? MmIndex)> baseColumns)
        {
            // Ordinal keys make the match case-sensitive: units {"height": "mm"} against a Height
            // column throws. Two keys that trim to the same name keep the later value.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (declared == null)
            {
                return map;
            }
            foreach (var kvp in declared)
            {
                var name = kvp.Key?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("sync_parameters_csv: units has an entry with no parameter name.");
                }
                if (string.IsNullOrWhiteSpace(kvp.Value))
                {
                    throw new ArgumentException($"sync_parameters_csv: units['{name}'] is blank; give a unit or remove the entry.");
                }
                if (!baseColumns.Any(c => string.Equals(c.Name, name, StringComparison.Ordinal)))
                {
                    throw new ArgumentException($"sync_parameters_csv: units names '{name}', which is not a parameter column of the import file.");
                }
                map[name] = kvp.Value.Trim();
            }
            return map;
        }

        /// <summary>
        /// One planned cell: everything ApplyImport or BuildImportDryRun needs to finish it without
        /// re-parsing the file.
        /// </summary>
        private sealed class CellPlan
        {
            public WriteOutcome Row;       // this cell's own row outcome, shared across its columns
            /// <summary>
            /// The element id text as read from the file, not trimmed; used for reporting only.
            /// </summary>
            public string ElementId;
            /// <summary>
            /// Null only for a row whose element could not be resolved; such a plan stands for the
            /// whole row.
            /// </summary>
            public string Column;          // the base parameter's declared/file name
            /// <summary>
            /// The parameter's display text at planning time, reported as oldValue and used to
            /// detect unchanged cells.
            /// </summary>
            public string OldDisplay;
            public ParameterUnitHelper.PlannedParameterWrite Write; // null when Plan refused this cell
            public FidelityFlag Refusal;   // this cell's own plan-time refusal, when Write is null
        }

        /// <summary>
        /// Plans every row x column cell of the file. ledger/warnings/rowOutcomes accumulate as each
        /// cell is planned - a dry_run returns exactly what this produced, a refusal counts the same
        /// flags, a commit applies the same plans.
        /// </summary>
        private List<CellPlan> PlanImport(List<List<string>> dataRows, int elementIdCol, List<(string Name, int Index, int? MmIndex)> baseColumns, Dictionary<string, string> units, FidelityLedger ledger, List<string> warnings, List<WriteOutcome> rowOutcomes)
        {
            var cells = new List<CellPlan>();

            // r is the zero-based data-row index (the first row after the header is 0), used in
            // every reference such as rows[0].Height.
            for (int r = 0; r < dataRows.Count; r++)
            {
                var fields = dataRows[r];
                // A row shorter than the elementId column yields a null id, which ResolveElement
                // reports as not a valid integer.
                var idStr = elementIdCol < fields.Count ? fields[elementIdCol] : null;
                // Every row gets its outcome before resolution, so rows that fail entirely still
                // appear in results.
                var row = new WriteOutcome(idStr, "applied");
                rowOutcomes.Add(row);

                var el = ResolveElement(idStr, out var problem);
                if (el == null)
                {
                    // When the element is missing the row's other columns are never planned; one
                    // refusal and one Column-null plan stand for the whole row.
                    var missingFlag = ledger.Raise("PARAM_MISSING", $"Row {r}: element '{idStr}' cannot be written: {problem}", elementId: idStr, reference: $"rows[{r}]");
                    row.Failed.Add(new { parameter = "(element)", code = missingFlag.Code, reason = problem });
                    cells.Add(new CellPlan { Row = row, ElementId = idStr, Column = null, Refusal = missingFlag });
                    continue;
                }

                foreach (var (name, idx, mmIdx) in baseColumns)
                {
                    // Fields missing from a short row read as an empty display cell and a null
                    // '(mm)' cell.
                    var cellValue = idx >= 0 && idx < fields.Count ? fields[idx] : "";
                    var mmCell = mmIdx.HasValue && mmIdx.Value < fields.Count ? fields[mmIdx.Value] : null;

                    // A whitespace-only cell is not empty by this test and goes on to be planned.
                    if (string.IsNullOrEmpty(cellValue) && string.IsNullOrEmpty(mmCell))
                    {
                        continue; // an entirely empty cell is simply not edited
                    }

                    var reference = $"rows[{r}].{name}";
                    // The ledger count before this cell lets the refusal raised for this cell be
                    // picked out below.
                    var before = ledger.Flags.Count;
                    var cell = new CellPlan { Row = row, ElementId = idStr, Column = name };
                    // Added before resolving so a missing parameter still produces a refused plan;
                    // removed again if the cell turns out unchanged.
                    cells.Add(cell);

                    var param = ParameterUnitHelper.ResolveParameter(_doc, el, name, out var owner, out var viaType, out var resolveReason);
                    if (param == null)
                    {
                        ledger.Raise("PARAM_MISSING", resolveReason ?? $"Parameter '{name}' not found on element {idStr} (instance or type).", elementId: idStr, reference: reference, field: name, received: cellValue);
                    }
                    else
                    {
                        // A Double cell with no '(mm)' value that still reads exactly as its current
                        // display value is skipped as unchanged - never a spurious write from a pure
                        // export->import cycle.
                        cell.OldDisplay = FormatDisplayValue(param, warnings, idStr, name);
                        if (param.StorageType == StorageType.Double &&
                            string.IsNullOrEmpty(mmCell) &&
                            ParameterWritePolicy.IsUnchangedDisplayCell(cellValue, cell.OldDisplay))
                        {
                            // An unchanged cell leaves no plan and no Planned or Failed entry on
                            // its row.
                            cells.Remove(cell);
                            continue;
                        }

                        // declaredUnit stays null when units has no entry for this column.
                        units.TryGetValue(name, out var declaredUnit);
                        ParameterUnitHelper.PlannedParameterWrite planned = null;
                        if (TryBuildToken(ledger, param, name, idStr, reference, cellValue, mmCell, declaredUnit, cell.OldDisplay, out var token, out var plannedUnit))
                        {
                            planned = ParameterUnitHelper.Plan(ledger, owner, param, viaType, idStr, name, reference, token, plannedUnit);
                        }
                        // When TryBuildToken itself refused, its own refusal flag is already in the ledger
                        // above; the null Write below just reports that same already-raised problem.
                        cell.Write = planned;
                    }

                    if (cell.Write == null)
                    {
                        // The first flag raised since this cell began is taken as its refusal,
                        // whether it came from ResolveParameter, TryBuildToken or Plan.
                        cell.Refusal = ledger.Flags.Skip(before).FirstOrDefault();
                        row.Failed.Add(new { parameter = name, code = cell.Refusal?.Code, reason = cell.Refusal?.Message });
                    }
                    else
                    {
                        // Planned names feed the row's results; a later Set or verify failure
                        // moves the cell to Failed through FailCell.
                        row.Planned.Add(name);
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Builds the request token a planned cell will Set: the cell string verbatim for a non-Double
        /// parameter, the raw '(mm)' number with unit "Millimeters" for a length with a '(mm)' value,
        /// otherwise the cell string verbatim with its declared unit.
        ///
        /// Returns false (and raises its own refusal flag) when the file itself cannot supply a usable
        /// value: a non-length parameter that only has a '(mm)' value, a '(mm)' cell that is not a
        /// number, a display column edited while its '(mm)' sibling still holds the current value, a
        /// declared non-millimetre unit contradicting the '(mm)' column, a length parameter with no
        /// '(mm)' value and no declared unit, or a cell that is not a plain number.
        /// </summary>
        private static bool TryBuildToken(FidelityLedger ledger, Parameter param, string name, string idStr, string reference,
            string cellValue, string mmCell, string declaredUnit, string oldDisplay, out JToken token, out string unit)
        {
            token = null;
            // Defaults to the declared unit; only the '(mm)' branch overrides it.
            unit = declaredUnit;

            // For a non-Double parameter any '(mm)' cell is ignored when the display cell has a
            // value, and that cell is passed through verbatim.
            if (param.StorageType != StorageType.Double)
            {
                // An '(mm)' cell has no meaning on a non-length parameter: with no value of its own,
                // the cell is refused.
                if (string.IsNullOrEmpty(cellValue))
                {
                    // Reached only with a non-empty '(mm)' cell, since a cell empty in both
                    // columns was skipped during planning.
                    ParameterUnitHelper.RaiseRefusal(ledger, "UNIT_INVALID_FOR_SPEC",
                        $"'{name} (mm)' holds '{mmCell}', but '{name}' is a {param.StorageType} parameter, not a length; nothing was written.",
                        elementId: idStr, reference: reference, field: name, given: mmCell, unit: "Millimeters");
                    return false;
                }
                token = new JValue(cellValue);
                return true;
            }

            // Length parameter.
            if (!string.IsNullOrEmpty(mmCell))
            {
                if (!ParameterWritePolicy.TryParseNumber(mmCell, out var mmValue))
                {
                    ParameterUnitHelper.RaiseRefusal(ledger, "SET_RETURNED_FALSE", $"'{name} (mm)' holds '{mmCell}', which is not a plain number; nothing was written for '{name}'.",
                        elementId: idStr, reference: reference, field: name, given: mmCell, unit: "Millimeters");
                    return false;
                }
                // Ambiguous-edit refusal: the display column was edited to a value different from the
                // current display, while its '(mm)' sibling still carries the current value. The '(mm)'
                // column is what gets written, so honouring the display edit is not possible and
                // silently ignoring it would discard the caller's change.
                var currentMm = param.HasValue ? ParameterUnitHelper.FeetToMillimeters(param.AsDouble()) : (double?)null;
                // Tolerance is 1e-6 mm. Example: current 3000 mm, '(mm)' cell still 3000, display
                // edited from its old text to "3200": both tests hold and the cell is refused.
                var mmMatchesCurrent = currentMm.HasValue && Math.Abs(currentMm.Value - mmValue) < 1e-6;
                // The display comparison is trimmed and case-insensitive, so a change of spacing
                // or letter case alone is not an edit.
                var explicitEdit = !string.IsNullOrEmpty(cellValue) &&
                                   !string.Equals(cellValue.Trim(), (oldDisplay ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                if (mmMatchesCurrent && explicitEdit)
                {
                    ParameterUnitHelper.RaiseRefusal(ledger, "SET_RETURNED_FALSE",
                        $"Ambiguous edit refused: the '{name}' column was changed to '{cellValue}' but its '{name} (mm)' column still holds " +
                        $"the original value ({mmValue:0.####}mm). The raw mm column is what gets written, so importing would silently discard " +
                        $"your edit. Edit the '{name} (mm)' column instead (or clear it to write the display text), then re-import.",
                        elementId: idStr, reference: reference, field: name, given: cellValue, unit: null);
                    return false;
                }
                // Any declared unit whose member name is not Millimeters contradicts the '(mm)'
                // column and is refused rather than one of them winning.
                if (declaredUnit != null && !string.Equals(ParameterWritePolicy.UnitMemberName(declaredUnit), "Millimeters", StringComparison.Ordinal))
                {
                    ParameterUnitHelper.RaiseRefusal(ledger, "UNIT_INVALID_FOR_SPEC", $"Conflicting units for '{name}': its '(mm)' column is millimetres but units declares '{declaredUnit}'. Remove one.", elementId: idStr, reference: reference, field: name, given: mmCell, unit: declaredUnit);
                    return false;
                }
                // The '(mm)' value travels as a number token, not text, and the unit is forced to
                // Millimeters whatever the declared unit says.
                token = new JValue(mmValue);
                unit = "Millimeters";
                return true;
            }

            // No '(mm)' value: a detected length parameter with no declared unit is refused outright,
            // never guessed - a display string is never read as millimetres.
            if (declaredUnit == null && ParameterUnitHelper.DetectLength(param, out _) == LengthVerdict.Detected)
            {
                ParameterUnitHelper.RaiseRefusal(ledger, "UNIT_NOT_DECLARED",
                    $"'{name}' is a length parameter but no usable raw mm value was found (expected a '{name} (mm)' column with a plain number); a display string is never read as millimetres. Re-export with the raw mm column and edit that, or declare a unit for the column in units.",
                    elementId: idStr, reference: reference, field: name, given: cellValue, unit: null);
                return false;
            }

            // Here the cell holds text but no '(mm)' value; it must parse as a plain number, since
            // unit suffixes or other display text are not read.
            if (!ParameterWritePolicy.TryParseNumber(cellValue, out _))
            {
                ParameterUnitHelper.RaiseRefusal(ledger, "SET_RETURNED_FALSE",
                    $"'{name}': the cell '{cellValue}' is display text, not a plain number, so no Set was attempted and nothing was written. " +
                    $"Edit the cell to a plain number and declare its unit for '{name}' in units (a cell left exactly as exported is skipped as unchanged).",
                    elementId: idStr, reference: reference, field: name, given: cellValue, unit: null);
                return false;
            }

            // Pass the exact cell text through verbatim with its declared unit.
            token = new JValue(cellValue);
            // unit keeps the declared unit, which may be null for a Double not detected as a
            // length.
            return true;
        }

        /// <summary>
        /// Each plan becomes one entry of three shapes: a whole-row refusal (parameter null), a
        /// refused cell with its code and reason, or a would-succeed write describing storage,
        /// owner and the new value.
        /// </summary>
        private object BuildImportDryRun(List<CellPlan> cells, FidelityLedger ledger, List<string> warnings, Stopwatch sw)
        {
            var plan = new List<object>();
            foreach (var cell in cells)
            {
                if (cell.Column == null)
                {
                    plan.Add(new { elementId = cell.ElementId, parameter = (string)null, wouldSucceed = false, code = cell.Refusal?.Code, reason = cell.Refusal?.Message });
                    continue;
                }
                if (cell.Write == null)
                {
                    plan.Add(new { elementId = cell.ElementId, parameter = cell.Column, oldValue = cell.OldDisplay, wouldSucceed = false, code = cell.Refusal?.Code, reason = cell.Refusal?.Message });
                    continue;
                }
                var write = cell.Write;
                var entry = new Dictionary<string, object>
                {
                    ["elementId"] = cell.ElementId,
                    ["parameter"] = cell.Column,
                    ["oldValue"] = cell.OldDisplay,
                    ["wouldSucceed"] = true,
                    ["storageType"] = write.Storage.ToString(),
                    ["writesToElementId"] = write.OwnerId,
                };
                if (write.Kind == ParameterUnitHelper.PlannedKind.Double)
                {
                    entry["unit"] = write.UnitLabel;
                    entry["dataType"] = write.DataType;
                    // Length writes report the millimetre input as newInputMm, other Doubles as
                    // newValue; both also report the converted internal value.
                    if (write.IsLength) { entry["newInputMm"] = write.RequestedValue; } else { entry["newValue"] = write.RequestedValue; }
                    entry["newInternalValue"] = write.InternalValue;
                }
                else if (write.Kind == ParameterUnitHelper.PlannedKind.Integer)
                {
                    entry["newValue"] = write.Integer;
                }
                else if (write.Kind == ParameterUnitHelper.PlannedKind.ElementId)
                {
                    // Formatted with the invariant culture so the id text never depends on the
                    // machine's locale.
                    entry["newValue"] = write.ElementIdValue.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    entry["newValue"] = write.Text;
                }
                if (write.ViaType)
                {
                    entry["viaTypeParameter"] = true;
                }
                plan.Add(entry);
            }

            sw.Stop();
            var env = new FidelityEnvelope(ledger)
            {
                DryRun = true,
                Txn = null,
                Ms = sw.ElapsedMilliseconds,
            };
            env.AddWarnings(warnings);
            env.Extras["plan"] = new { cells = plan };
            return env.Complete();
        }

        private object ApplyImport(List<CellPlan> cells, List<WriteOutcome> rowOutcomes, FidelityLedger ledger, List<string> warnings, Stopwatch sw)
        {
            // Declared outside the using block because the envelope built after it needs the
            // collector and commit state.
            FidelityFailureCollector collector = null;
            var committed = false;

            using (var transaction = new Transaction(_doc, TransactionName))
            {
                transaction.Start();
                // Set immediately after Start so any later throw reports a started transaction.
                _txnStarted = true;
                // Installed on this transaction so failures Revit reports during the writes are
                // captured for the envelope.
                collector = FidelityFailureCollector.Install(transaction);

                try
                {
                    // Gathers every executed write so Verify can re-read them after all Sets have
                    // run.
                    var writeSet = new ParameterUnitHelper.ParameterWriteSet();
                    // Refused cells have a null Write and are never executed.
                    foreach (var cell in cells.Where(c => c.Write != null))
                    {
                        var before = ledger.Flags.Count;

                        // A failed Set marks only its own cell; the loop continues so every
                        // planned cell is attempted.
                        if (!ParameterUnitHelper.Execute(cell.Write, ledger, writeSet))
                        {
                            FailCell(cell, ledger.Flags.Skip(before).FirstOrDefault());
                        }
                    }

                    var beforeVerify = ledger.Flags.Count;
                    ParameterUnitHelper.Verify(_doc, writeSet, ledger);
                    // Each verify flag is traced back to its cell by field name, by element id
                    // (owner or requested, since a type-parameter write lands on the type) and by
                    // reference when the flag carries one.
                    foreach (var flag in ledger.Flags.Skip(beforeVerify))
                    {
                        // Cells already failed have a null Write and cannot match again, so one
                        // cell is never failed twice.
                        var cell = cells.FirstOrDefault(c =>
                            c.Write != null && c.Write.Name == flag.Field &&
                            (c.Write.OwnerId == flag.ElementId || c.Write.RequestedElementId == flag.ElementId) &&
                            (flag.Ref == null || c.Write.Ref == flag.Ref));
                        if (cell != null)
                        {
                            FailCell(cell, flag);
                        }
                    }

                    // Whether the transaction commits or rolls back is decided by that call from
                    // the ledger; its result becomes committed.
                    committed = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                }
                catch (Exception)
                {
                    // Rolls back only a transaction still started, then rethrows to Execute, whose
                    // error envelope reports a started transaction that was not committed.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }
                    throw;
                }
            }

            sw.Stop();
            // txnStarted is true on this path whether the transaction committed or rolled back.
            return SettledImportEnvelope(ledger, rowOutcomes, committed, true, collector, warnings, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// A cell whose own Set/verify refused: recorded as failed on its row, and its planned write
        /// dropped.
        /// </summary>
        private static void FailCell(CellPlan cell, FidelityFlag flag)
        {
            // The flag may be null, in which case code and message are null.
            cell.Row.Fail(cell.Column, flag?.Code, flag?.Message);
            cell.Write = null;
        }

        /// <summary>
        /// Assembles the final import envelope: commit state, transaction label, written element ids,
        /// warnings, captured failures and per-row results.
        /// </summary>
        private FidelityEnvelope SettledImportEnvelope(FidelityLedger ledger, List<WriteOutcome> rowOutcomes, bool committed, bool txnStarted, FidelityFailureCollector collector, List<string> warnings, long ms)
        {
            var env = new FidelityEnvelope(ledger)
            {
                Committed = committed,
                Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, committed),
                Ms = ms,
            };

            // Whether any written element ids are listed depends on committed.
            WriteResults.AddWrittenElementIds(env, committed, rowOutcomes);

            env.AddWarnings(warnings);
            // With no collector (no transaction opened) null is passed, so nothing is absorbed.
            env.AbsorbCaptured(collector?.All, 60);

            env.Extras["results"] = WriteResults.Results(env, rowOutcomes);
            return env.Complete();
        }

        /// <summary>
        /// Trims before parsing, so " 12345 " resolves; "12.0" and "abc" fail with
        /// NumberStyles.Integer. A parsed id with no element returns null with its own problem
        /// text.
        /// </summary>
        private Element ResolveElement(string idStr, out string problem)
        {
            problem = null;
            if (!long.TryParse(idStr?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                problem = $"'{idStr}' is not a valid integer element id.";
                return null;
            }
            var el = _doc.GetElement(ElementIdCompat.New(id));
            if (el == null)
            {
                problem = $"No element found with id '{idStr}'.";
            }
            return el;
        }

        /// <summary>
        /// Returns false if the timeout expires before Execute signals, in which case Result may
        /// not be set for this request yet.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 20000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Sync Parameters CSV";
        }
    }
}
