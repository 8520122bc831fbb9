/*
 * Exports chosen Revit element parameters to a CSV file, or reads such a CSV back and writes its
 * values into the model, running on Revit's main thread as an external event. The caller stores a
 * request with SetParameters, which also resets the completion signal. Execute then checks the
 * operation, path and approval flag, dispatches to ExportCsv or ImportCsv, and always signals
 * completion so WaitForCompletion can return. Both operations honour a dry-run flag that returns a
 * plan and leaves the file and document untouched. Export adds a raw millimetre companion column
 * beside length parameters, and import pairs each edited column with that companion to decide what
 * to write inside one Transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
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
    /// External event handler executing the sync_parameters_csv command on Revit's main thread.
    /// operation=export writes a flat CSV of selected elements x chosen parameters;
    /// operation=import reads such a CSV back and writes the values inside a single Transaction,
    /// returning a per-element/parameter applied/changed/validation breakdown.
    /// </summary>
    public class SyncParametersCsvEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Also echoed in results: on a successful import, and on failures raised after the import
        /// transaction was started.
        /// </summary>
        private const string TransactionName = "MCP:sync_parameters_csv";
        /// <summary>
        /// Upper bound on elements exported per call; elements beyond it are dropped with a warning
        /// rather than failing the call.
        /// </summary>
        public const int MaxElements = 500;
        /// <summary>
        /// Caps only the columns discovered automatically when no parameter names are given; an
        /// explicit name list is used as given.
        /// </summary>
        public const int MaxAutoColumns = 100;
        /// <summary>
        /// Caps data rows (header excluded) read per import; later rows are ignored with a warning.
        /// </summary>
        public const int MaxImportRows = 500;

        /// <summary>
        /// Starts unsignalled; it is reset before each request and set at the end of every Execute,
        /// whether the request succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// True only after txn.Start has run, so the catch in Execute can tell a failure before any
        /// transaction (null transactionName) from one raised inside the import transaction.
        /// </summary>
        private bool _txnStarted;
        /// <summary>
        /// Both properties resolve through the UIApplication stored by Execute, so they are only
        /// usable during or after an Execute call.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <inheritdoc />
        public void ResetCompletion()
        {
            // Clearing the signal makes a later WaitForCompletion block until the next Execute
            // finishes instead of returning on an earlier completion.
            _resetEvent.Reset();
        }

        /// <summary>
        /// The data given by the command.
        /// </summary>
        public SyncParametersCsvInfo RequestData { get; private set; }

        /// <summary>
        /// The anonymous result object returned to the command.
        /// </summary>
        public Object Result { get; private set; }

        /// <summary>
        /// Sets the parameters for the event handler.
        /// </summary>
        public void SetParameters(SyncParametersCsvInfo data)
        {
            RequestData = data;
            // Resetting here means a waiter blocks until Execute has handled this new request, not
            // a previous one.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Stored so the _uiDoc and _doc properties resolve against the application Revit
            // passes in for this run.
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Reset on every call so a flag left by an earlier import cannot mark a new,
            // non-transactional failure as transactional.
            _txnStarted = false;
            try
            {
                // A missing request is thrown like any other error, so it still ends in a
                // success=false result and a set completion signal.
                SyncParametersCsvInfo info = RequestData ?? throw new ArgumentNullException(
                    nameof(RequestData), "No sync_parameters_csv data provided");
                string op = NormalizeOp(info.Op);
                ValidatePath(info.FilePath);
                // Approval is needed only for real work; a dry run passes without it. For example
                // DryRun=false with Approve=false fails here, before any file or document access.
                if (!info.DryRun && !info.Approve)
                {
                    throw new InvalidOperationException(
                        $"sync_parameters_csv: approve:true is required for a real (non-dry_run) '{op}' (this call should have been gated server-side before reaching Revit).");
                }

                // NormalizeOp has already limited op to two values, so anything other than
                // "export" is "import".
                Result = op == "export"
                    ? ExportCsv(info, warnings, sw)
                    : ImportCsv(info, warnings, sw);
            }
            catch (Exception ex)
            {
                // The failure result reuses the same warnings list, so warnings gathered before
                // the exception are still returned to the caller.
                sw.Stop();
                Result = new
                {
                    success = false,
                    msg = ex.Message,
                    transactionName = _txnStarted ? TransactionName : (string)null,
                    elapsedMilliseconds = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // In finally so a waiter is released even when an exception escapes the operation.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lower-cases, so " Export " is accepted as "export"; null, empty or any other
        /// word throws.
        /// </summary>
        private static string NormalizeOp(string op)
        {
            string normalized = op?.Trim().ToLowerInvariant();
            if (normalized != "export" && normalized != "import")
            {
                throw new ArgumentException($"sync_parameters_csv requires op to be 'export' or 'import' (got '{op}').");
            }

            return normalized;
        }

        /// <summary>
        /// Checks that the path is a .csv file in an existing folder.
        /// </summary>
        private static void ValidatePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("sync_parameters_csv requires filePath.");
            }

            // Excel extensions get their own rejection before the general .csv check; the
            // comparison ignores case, so ".CSV" also passes.
            string ext = Path.GetExtension(filePath);
            if (string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "sync_parameters_csv: Excel (.xlsx/.xls) is DEFERRED in this slice (m6.1-parameters-and-csv brief, 4 Aug 2026) - it needs a third-party library (EPPlus is dual-licence/commercial for business use; ClosedXML is MIT) and that is a licence decision for Jordan (docs/06 posture), not this tool's to make. Use .csv.");
            }

            if (!string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"sync_parameters_csv requires filePath to end in .csv (got '{filePath}').");
            }

            // Relative paths resolve against the process's current directory. Only the containing
            // folder must exist: export creates or overwrites the file, and ImportCsv checks the
            // file's existence itself.
            string fullPath = Path.GetFullPath(filePath);
            string directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                throw new ArgumentException(
                    $"sync_parameters_csv: folder '{directory}' does not exist. This tool never creates directories - create it first, then retry.");
            }
        }

        /// <summary>
        /// Resolves elements, then columns, then marks length columns and builds the header; a dry
        /// run stops there and returns the plan, otherwise one row per element is written.
        /// </summary>
        private object ExportCsv(SyncParametersCsvInfo info, List<string> warnings, Stopwatch sw)
        {
            List<Element> elements = ResolveExportElements(info, warnings);

            // Resolve columns BEFORE writing.
            List<string> paramColumns = ResolveColumns(info, elements, warnings);

            // Collect a per-column flag: does *any* resolved element carry this parameter as a length?
            var lengthColumns = new HashSet<string>();
            // A column gets a companion as soon as one element has it as a double-valued length
            // parameter; the break stops scanning after that first match, and elements lacking the
            // parameter are simply passed over.
            foreach (string pc in paramColumns)
            {
                foreach (Element el in elements)
                {
                    Parameter p = el.LookupParameter(pc);
                    if (p != null && p.StorageType == StorageType.Double
                        && ParameterUnitHelper.DetectLength(p, out _) == ParameterUnitHelper.LengthKind.Length)
                    {
                        lengthColumns.Add(pc);
                        break;
                    }
                }
            }

            // Example: columns [Width, Mark] where Width is a length on some element give the
            // header elementId, category, Width, Width (mm), Mark.
            var header = new List<string> { "elementId", "category" };
            foreach (string pc in paramColumns)
            {
                header.Add(pc);
                if (lengthColumns.Contains(pc))
                {
                    header.Add(pc + " (mm)");
                }
            }

            // The dry-run plan reports the full path, row count and header that a real export
            // would write, without creating the file.
            if (info.DryRun)
            {
                sw.Stop();
                return new
                {
                    success = true,
                    dryRun = true,
                    msg = null as string,
                    elapsedMilliseconds = sw.ElapsedMilliseconds,
                    warnings,
                    plan = new { filePath = Path.GetFullPath(info.FilePath), rowCount = elements.Count, header }
                };
            }

            var lines = new List<string> { CsvUtils.BuildLine(header) };
            foreach (Element el in elements)
            {
                // Each row starts with the element id as integer text and its category name, blank
                // when the element has no category.
                var row = new List<string>
                {
                    el.Id.GetValue().ToString(),
                    el.Category?.Name ?? ""
                };
                foreach (string pc in paramColumns)
                {
                    Parameter p = el.LookupParameter(pc);
                    // Parameters are looked up by name on the element itself, so a name it does
                    // not carry yields an empty display cell.
                    row.Add(FormatDisplayValue(p, warnings, el.Id.GetValue().ToString(), pc));
                    if (lengthColumns.Contains(pc))
                    {
                        // Written in every row of a length column so cells stay aligned under the
                        // header; blank for elements whose parameter is missing, empty or not
                        // double-valued.
                        row.Add(FormatRawMm(p));
                    }
                }

                lines.Add(CsvUtils.BuildLine(row));
            }

            // UTF-8, no BOM.
            string content = string.Join("\n", lines) + "\n";
            // Lines are joined with "\n" plus a trailing newline and encoded as UTF-8 without a
            // byte-order mark; an existing file at the path is overwritten.
            File.WriteAllText(info.FilePath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            sw.Stop();
            return new
            {
                success = true,
                msg = null as string,
                elapsedMilliseconds = sw.ElapsedMilliseconds,
                warnings,
                filePath = Path.GetFullPath(info.FilePath),
                rowCount = elements.Count,
                columnCount = header.Count
            };
        }

        /// <summary>
        /// Explicit ids take precedence; the active view is used only when the id list is null or
        /// empty.
        /// </summary>
        private List<Element> ResolveExportElements(SyncParametersCsvInfo info, List<string> warnings)
        {
            var elements = new List<Element>();
            if (info.ElementIds != null && info.ElementIds.Count > 0)
            {
                foreach (string s in info.ElementIds)
                {
                    // Ids such as "abc" or "12.5" are warned about and skipped. Duplicate ids are
                    // not removed, so an element listed twice is exported twice.
                    if (!int.TryParse(s?.Trim(), out int id))
                    {
                        warnings.Add($"sync_parameters_csv: '{s}' is not a valid integer element id - skipped.");
                        continue;
                    }

                    Element el = _doc.GetElement(new ElementId((long)id));
                    if (el == null)
                    {
                        warnings.Add($"sync_parameters_csv: no element found with id '{s}' - skipped.");
                        continue;
                    }

                    elements.Add(el);
                }
            }
            else
            {
                View view = _uiDoc.ActiveView;
                if (view == null)
                {
                    throw new InvalidOperationException(
                        "sync_parameters_csv: element_ids was omitted and there is no active view to default to.");
                }

                warnings.Add($"element_ids omitted; exporting every element in the active view ('{view.Name}').");
                // Collects the non-type elements of the active view, after recording a warning
                // that the default was used.
                elements = new FilteredElementCollector(_doc, view.Id).WhereElementIsNotElementType().ToList();
            }

            // Example: 620 resolved elements produce a warning and keep the first 500 in collector
            // or input order.
            if (elements.Count > MaxElements)
            {
                warnings.Add($"sync_parameters_csv: {elements.Count} elements resolved, truncated to the first {MaxElements} " +
                    $"(MaxElements safety bound) - split the export into multiple calls for the rest.");
                elements = elements.Take(MaxElements).ToList();
            }

            return elements;
        }

        private static List<string> ResolveColumns(SyncParametersCsvInfo info, List<Element> elements, List<string> warnings)
        {
            // Explicit names are returned as given with no check that any element carries them;
            // missing ones export as blank cells.
            if (info.ParameterNames != null && info.ParameterNames.Count > 0)
            {
                return info.ParameterNames;
            }

            // An ordinal sorted set removes duplicate names and orders them, so "Width" and
            // "width" stay separate columns and uppercase names sort before lowercase.
            var found = new SortedSet<string>(StringComparer.Ordinal);
            foreach (Element el in elements)
            {
                // Only parameters on the elements themselves are gathered; each name is added once
                // however many elements carry it.
                foreach (Parameter p in el.Parameters)
                {
                    string name = p.Definition?.Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        found.Add(name);
                    }
                }
            }

            var ordered = found.ToList();
            // Example: 130 distinct names keep the first 100 in ordinal order, with a warning
            // naming the truncation.
            if (ordered.Count > MaxAutoColumns)
            {
                warnings.Add($"parameter_names omitted; {ordered.Count} distinct parameter names were found across the resolved " +
                    $"elements, truncated to the first {MaxAutoColumns} (alphabetical) - pass parameter_names explicitly " +
                    $"to choose a different set.");
                ordered = ordered.Take(MaxAutoColumns).ToList();
            }
            else if (ordered.Count == 0)
            {
                warnings.Add("parameter_names omitted and no instance parameters were found on any resolved element.");
            }
            else
            {
                warnings.Add($"parameter_names omitted; using the {ordered.Count} distinct parameter name(s) found across the resolved elements (alphabetical).");
            }

            return ordered;
        }

        /// <summary>
        /// The parameter's display-converted value (AsValueString honours the document's display
        /// settings), falling back to a raw representation when none is available.
        /// </summary>
        private static string FormatDisplayValue(Parameter p, List<string> warnings, string elementIdStr, string paramName)
        {
            // A missing parameter and a parameter without a value both give an empty cell, never a
            // placeholder.
            if (p == null || !p.HasValue)
            {
                return "";
            }

            try
            {
                // AsValueString uses the document's display formatting; a null result falls
                // through to the raw storage-type rendering below.
                string vs = p.AsValueString();
                if (vs != null)
                {
                    return vs;
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown: one bad parameter adds a warning and still yields
                // a raw value instead of failing the whole export.
                warnings.Add($"sync_parameters_csv: AsValueString threw for element '{elementIdStr}' parameter '{paramName}': {ex.Message} - falling back to a raw representation.");
            }

            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                // The "R" round-trip format with invariant culture always uses "." as decimal
                // separator, matching the invariant parsing done on import.
                case StorageType.Double: return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId eid = p.AsElementId();
                    // ElementId values are written as their numeric id text.
                    return eid != null ? eid.GetValue().ToString() : "";
                default: return "";
            }
        }

        /// <summary>
        /// The raw mm companion column — blank unless the parameter is double-valued.
        /// </summary>
        private static string FormatRawMm(Parameter p)
        {
            // Blank for anything not double-valued, even though this is only called for columns
            // marked as length columns.
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double)
            {
                return "";
            }

            // Round-trip formatting keeps the mm text re-parseable to the same double, which lets
            // the import's 1e-6 mm comparison recognise an untouched companion cell.
            return ParameterUnitHelper.FeetToMillimeters(p.AsDouble()).ToString("R", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------
        //  Import
        // ---------------------------------------------------------------

        private object ImportCsv(SyncParametersCsvInfo info, List<string> warnings, Stopwatch sw)
        {
            // Unlike export, import needs the file itself to exist, not just its folder.
            if (!File.Exists(info.FilePath))
            {
                throw new ArgumentException($"sync_parameters_csv: import file '{info.FilePath}' does not exist.");
            }

            string content = File.ReadAllText(info.FilePath);
            // Rows come back as lists of cell strings; the first row is treated as the header and
            // every later row as data.
            List<List<string>> doc = CsvUtils.ParseDocument(content);
            if (doc.Count == 0)
            {
                throw new ArgumentException("sync_parameters_csv: import file is empty (no header row).");
            }

            List<string> header = doc[0];
            // Matching is trimmed and case-insensitive, and the first matching column wins if
            // several exist.
            int elementIdCol = header.FindIndex(h => string.Equals(h?.Trim(), "elementId", StringComparison.OrdinalIgnoreCase));
            if (elementIdCol < 0)
            {
                throw new ArgumentException("sync_parameters_csv: import file's header row has no 'elementId' column.");
            }

            // Pair each editable column with its optional "(mm)" companion. Columns whose header
            // ends with " (mm)" are only used as companions, not as editable columns of their own.
            var baseColumns = new List<(string name, int valueCol, int? mmCol)>();
            // Example: header elementId, category, Width, Width (mm), Mark yields pairs (Width, 2,
            // 3) and (Mark, 4, no companion).
            for (int i = 0; i < header.Count; i++)
            {
                string h = header[i]?.Trim();
                if (string.IsNullOrEmpty(h)
                    || string.Equals(h, "elementId", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(h, "category", StringComparison.OrdinalIgnoreCase)
                    || h.EndsWith(" (mm)", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int? mmCol = null;
                string mmHeader = h + " (mm)";
                // The companion may sit anywhere in the header, not only right after its base
                // column.
                int mmIndex = header.FindIndex(x => string.Equals(x?.Trim(), mmHeader, StringComparison.OrdinalIgnoreCase));
                if (mmIndex >= 0)
                {
                    mmCol = mmIndex;
                }

                baseColumns.Add((h, i, mmCol));
            }

            // Truncation happens before the dry-run split, so the plan and the real import see the
            // same rows.
            List<List<string>> dataRows = doc.Skip(1).ToList();
            if (dataRows.Count > MaxImportRows)
            {
                warnings.Add($"sync_parameters_csv: {dataRows.Count} data rows found, truncated to the first {MaxImportRows} " +
                    $"(MaxImportRows safety bound) - split the import into multiple calls for the rest.");
                dataRows = dataRows.Take(MaxImportRows).ToList();
            }

            if (info.DryRun)
            {
                return BuildImportDryRunPlan(dataRows, elementIdCol, baseColumns, warnings, sw);
            }

            return ApplyImport(dataRows, elementIdCol, baseColumns, warnings, sw);
        }

        /// <summary>
        /// Read-only pre-flight — computes the per-row/parameter plan the real import would
        /// follow, with zero document mutation.
        /// </summary>
        private object BuildImportDryRunPlan(List<List<string>> dataRows, int elementIdCol,
            List<(string name, int valueCol, int? mmCol)> baseColumns, List<string> warnings, Stopwatch sw)
        {
            // The plan is a flat list: one entry per row-level failure, or one per parameter that
            // has something to write.
            var rowsOut = new List<object>();
            foreach (List<string> row in dataRows)
            {
                // A row too short to reach the id column gets a null id and is reported invalid
                // without stopping the loop.
                string idText = elementIdCol < row.Count ? row[elementIdCol] : null;
                if (!int.TryParse(idText?.Trim(), out int elementId))
                {
                    rowsOut.Add(new { elementId = idText, parameter = (string)null, valid = false, reason = $"'{idText}' is not a valid integer element id." });
                    continue;
                }

                Element el = _doc.GetElement(new ElementId((long)elementId));
                if (el == null)
                {
                    rowsOut.Add(new { elementId = idText, parameter = (string)null, valid = false, reason = $"No element found with id '{idText}'." });
                    continue;
                }

                foreach (var col in baseColumns)
                {
                    // Missing cells read as "" for the value and null for the companion; a
                    // parameter is skipped when both are empty, so blank cells never clear a
                    // value.
                    string newValue = col.valueCol < row.Count ? row[col.valueCol] : "";
                    string newMm = col.mmCol.HasValue && col.mmCol.Value < row.Count ? row[col.mmCol.Value] : null;
                    if (string.IsNullOrEmpty(newValue) && string.IsNullOrEmpty(newMm))
                    {
                        continue;
                    }

                    // The instance parameter is tried first, then a parameter of the same name on
                    // the element's type.
                    Parameter p = el.LookupParameter(col.name);
                    if (p == null)
                    {
                        ElementId typeId = el.GetTypeId();
                        if (typeId != null && typeId != ElementId.InvalidElementId)
                        {
                            p = _doc.GetElement(typeId)?.LookupParameter(col.name);
                        }
                    }

                    if (p == null)
                    {
                        rowsOut.Add(new { elementId = idText, parameter = col.name, valid = false, reason = $"Parameter '{col.name}' not found on this element (instance or type)." });
                        continue;
                    }

                    // Read-only parameters are refused in the plan before any value is inspected.
                    if (p.IsReadOnly)
                    {
                        rowsOut.Add(new { elementId = idText, parameter = col.name, valid = false, reason = $"Parameter is read-only." });
                        continue;
                    }

                    string currentDisplay = FormatDisplayValue(p, warnings, idText, col.name);
                    if (p.StorageType == StorageType.Double)
                    {
                        // Double-valued parameters whose length-ness cannot be determined are
                        // refused outright rather than written with a guessed unit.
                        ParameterUnitHelper.LengthKind kind = ParameterUnitHelper.DetectLength(p, out string detected);
                        if (kind == ParameterUnitHelper.LengthKind.Unknown)
                        {
                            rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, valid = false,
                                reason = $"Could not determine whether this parameter is length-valued (detected type: {detected}) - would refuse to write." });
                            continue;
                        }

                        if (kind == ParameterUnitHelper.LengthKind.Length)
                        {
                            // In the plan a length parameter is valid only with a parseable mm
                            // companion; the display column alone is not accepted here.
                            if (string.IsNullOrEmpty(newMm) || !double.TryParse(newMm, NumberStyles.Any, CultureInfo.InvariantCulture, out double mm))
                            {
                                rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, valid = false,
                                    reason = $"'{col.name}' is a length parameter but no usable raw mm value was found (expected a '{col.name} (mm)' column with a plain number) - re-export with the raw mm column, or edit that column directly, before importing." });
                                continue;
                            }

                            // Ambiguous-edit check: if the editable column was changed to something
                            // materially different from its own current rendering, while the "(mm)"
                            // companion still holds the current value's raw mm (i.e. the OLD value),
                            // the tool cannot guess which column the user really meant — reject
                            // rather than silently pick one.
                            bool mmUnchanged = p.HasValue && Math.Abs(ParameterUnitHelper.FeetToMillimeters(p.AsDouble()) - mm) < 1e-6;
                            // Comparison is trimmed and case-insensitive against the current
                            // display text. Example: display "1000", edited to "1200", while the
                            // mm cell still equals the current value's mm (within 1e-6) gives an
                            // ambiguous-edit refusal.
                            bool editColumnChanged = !string.IsNullOrEmpty(newValue)
                                && !string.Equals(newValue.Trim(), (currentDisplay ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                            if (mmUnchanged && editColumnChanged)
                            {
                                rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, valid = false,
                                    reason = $"Ambiguous edit: '{col.name}' was changed to '{newValue}' but '{col.name} (mm)' still holds the original {mm:0.####}mm. The mm column is what gets written, so this edit would be silently discarded. Edit the (mm) column instead, then re-import." });
                                continue;
                            }

                            // The plan shows both the mm input and the feet value the helper
                            // derives from it.
                            double feet = ParameterUnitHelper.MillimetersToFeet(mm);
                            rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, mmCurrent = p.HasValue ? (double?)ParameterUnitHelper.FeetToMillimeters(p.AsDouble()) : null,
                                newMm = mm, newFeet = feet, valid = true });
                            continue;
                        }

                        // Non-length doubles are parsed from the editable column with invariant
                        // culture and NumberStyles.Any, so "1,000" reads as 1000 and "1.5" as 1.5.
                        if (double.TryParse(newValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                        {
                            rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, newValue = d, valid = true });
                        }
                        else
                        {
                            rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, valid = false,
                                reason = $"Value '{newValue}' is not a valid number for this parameter." });
                        }

                        continue;
                    }

                    // Non-numeric storage (String/Integer/ElementId) — written exactly as provided.
                    rowsOut.Add(new { elementId = idText, parameter = col.name, current = currentDisplay, newValue, valid = true });
                }
            }

            // The dry-run result carries no transaction name because no transaction is opened.
            sw.Stop();
            return new { success = true, dryRun = true, msg = null as string, elapsedMilliseconds = sw.ElapsedMilliseconds, warnings,
                plan = new { rows = rowsOut } };
        }

        /// <summary>
        /// Real import — ONE Revit Transaction covering every row + parameter this call touches.
        /// Any exception inside the using block rolls the whole Transaction back and rethrows —
        /// no partial-write state can survive.
        /// </summary>
        private object ApplyImport(List<List<string>> dataRows, int elementIdCol,
            List<(string name, int valueCol, int? mmCol)> baseColumns, List<string> warnings, Stopwatch sw)
        {
            // Collects the id text of each row where at least one parameter was applied.
            var rowsOut = new List<object>();
            var changed = new List<string>();

            using (Transaction txn = new Transaction(_doc, TransactionName))
            {
                // The flag is set right after Start, so any later exception is reported with the
                // transaction name.
                txn.Start();
                _txnStarted = true;
                try
                {
                    foreach (List<string> row in dataRows)
                    {
                        // Row-level problems are recorded under the pseudo-parameter "(element)"
                        // and the loop moves on; they do not abort the transaction.
                        string idText = elementIdCol < row.Count ? row[elementIdCol] : null;
                        if (!int.TryParse(idText?.Trim(), out int elementId))
                        {
                            rowsOut.Add(new { elementId = idText, changed = false, applied = new List<string>(),
                                validation = new List<object> { new { parameter = "(element)", reason = $"'{idText}' is not a valid integer element id." } } });
                            continue;
                        }

                        Element el = _doc.GetElement(new ElementId((long)elementId));
                        if (el == null)
                        {
                            rowsOut.Add(new { elementId = idText, changed = false, applied = new List<string>(),
                                validation = new List<object> { new { parameter = "(element)", reason = $"No element found with id '{idText}'." } } });
                            continue;
                        }

                        var applied = new List<string>();
                        var validation = new List<object>();
                        foreach (var col in baseColumns)
                        {
                            string newValue = col.valueCol < row.Count ? row[col.valueCol] : "";
                            string newMm = col.mmCol.HasValue && col.mmCol.Value < row.Count ? row[col.mmCol.Value] : null;
                            // Same skip rule as the plan: a parameter with both cells empty is
                            // left untouched.
                            if (string.IsNullOrEmpty(newValue) && string.IsNullOrEmpty(newMm))
                            {
                                continue;
                            }

                            // Same instance-then-type lookup as the plan, so both report
                            // parameters in the same places.
                            Parameter p = el.LookupParameter(col.name);
                            if (p == null)
                            {
                                ElementId typeId = el.GetTypeId();
                                if (typeId != null && typeId != ElementId.InvalidElementId)
                                {
                                    p = _doc.GetElement(typeId)?.LookupParameter(col.name);
                                }
                            }

                            if (p == null)
                            {
                                validation.Add(new { parameter = col.name, reason = $"Parameter '{col.name}' not found on this element (instance or type)." });
                                continue;
                            }

                            JToken token;
                            // The mm number is used only when the companion is non-empty, parses,
                            // and the parameter is double-valued; otherwise the editable column
                            // text goes to ApplyValue as a string, whose handling rests with
                            // ParameterUnitHelper.
                            if (!string.IsNullOrEmpty(newMm) && p.StorageType == StorageType.Double
                                && double.TryParse(newMm, NumberStyles.Any, CultureInfo.InvariantCulture, out double mmParsed))
                            {
                                // Ambiguous-edit reject (same rule as the dry-run plan): the (mm)
                                // companion still holds the ORIGINAL value while the editable column
                                // was materially changed — reject rather than silently discard the
                                // edit by applying the stale mm number.
                                string currentDisplay = FormatDisplayValue(p, warnings, idText, col.name);
                                // Same ambiguity rule and tolerance as the plan, so a row refused
                                // in the dry run is refused here too.
                                bool mmUnchanged = p.HasValue && Math.Abs(ParameterUnitHelper.FeetToMillimeters(p.AsDouble()) - mmParsed) < 1e-6;
                                bool editColumnChanged = !string.IsNullOrEmpty(newValue)
                                    && !string.Equals(newValue.Trim(), (currentDisplay ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                                if (mmUnchanged && editColumnChanged)
                                {
                                    validation.Add(new
                                    {
                                        parameter = col.name,
                                        reason = $"Ambiguous edit refused: the '{col.name}' column was changed to " +
                                            $"'{newValue}' but its '{col.name} (mm)' column still holds the " +
                                            $"original value ({mmParsed:0.####}mm). The raw mm column is what gets " +
                                            $"written, so importing would silently discard your edit. Edit the '{col.name} (mm)' " +
                                            $"column instead (or clear it to write the display text), then re-import."
                                    });
                                    continue;
                                }

                                // The raw mm number is passed on; outcome.Converted below reports
                                // when the helper turned it into feet before writing.
                                token = new JValue(mmParsed);
                            }
                            else
                            {
                                token = new JValue(newValue);
                            }

                            // A failed write comes back as an outcome, not an exception, so it
                            // joins this row's validation list without rolling anything back.
                            ParameterUnitHelper.ParameterWriteOutcome outcome = ParameterUnitHelper.ApplyValue(p, token);
                            if (!outcome.Success)
                            {
                                validation.Add(new { parameter = col.name, reason = outcome.Reason });
                                continue;
                            }

                            applied.Add(col.name);
                            // Each mm-to-feet conversion adds a warning showing the mm input and
                            // the feet written.
                            if (outcome.Converted)
                            {
                                warnings.Add($"sync_parameters_csv: element '{idText}' parameter '{col.name}' detected as a length parameter - converted {outcome.InputMm:0.####}mm -> {outcome.WrittenFeet:0.########}ft before writing.");
                            }
                        }

                        // A row counts as changed when any parameter was applied, even if others
                        // in the row failed validation.
                        bool rowChanged = applied.Count > 0;
                        if (rowChanged)
                        {
                            changed.Add(idText);
                        }

                        rowsOut.Add(new { elementId = idText, changed = rowChanged, applied, validation });
                    }

                    // Committed only after every row is processed; rows with only validation
                    // failures wrote nothing but do not block the commit.
                    txn.Commit();

                    sw.Stop();
                    return new
                    {
                        success = true,
                        changed,
                        transactionName = TransactionName,
                        elapsedMilliseconds = sw.ElapsedMilliseconds,
                        warnings,
                        rows = rowsOut
                    };
                }
                catch (Exception)
                {
                    // Rolling back before rethrowing undoes every write made in this call;
                    // Execute's catch then reports the transaction name because _txnStarted is
                    // true.
                    txn.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Waits for the external event to finish.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 20000)
        {
            // Returns false if Execute has not signalled within the timeout (20 seconds by
            // default); it does not stop a running Execute.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Name of the external event handler.
        /// </summary>
        public string GetName()
        {
            // Fixed display name returned to Revit for this external event handler.
            return "Sync Parameters CSV";
        }
    }
}
