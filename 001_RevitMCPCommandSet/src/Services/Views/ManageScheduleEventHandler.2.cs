/*
 * Runs schedule requests against the active Revit document as an external event handler. A caller
 * stores a request with SetParameters, Revit later calls Execute on its own thread, and the caller
 * blocks in WaitForCompletion until the ManualResetEvent is signalled. Execute reads the trimmed,
 * lower-cased action and dispatches to one action method, which returns a result object that is
 * stored in Result. Any exception is turned into an ok:false result that carries the shared
 * warnings list and the name of the transaction that was open. Each action that writes to the
 * model uses a single transaction: it commits when every step succeeds, and otherwise it rolls
 * back and rethrows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// ManageScheduleEventHandler
    ///
    /// Lists, inspects, creates, exports and deletes Revit schedules
    /// (ViewSchedule), builds an airflow balance schedule on MEP spaces and
    /// creates electrical panel schedules (PanelScheduleView).
    ///
    /// `create` requires categoryName. Requested field names are matched
    /// against the category's schedulable fields; names that match nothing
    /// are skipped and reported in skippedFields. If none of the requested
    /// fields could be added the transaction is rolled back. A missing
    /// `fields` list creates a schedule with Revit's default columns.
    ///
    /// `itemize`, `sortGroupFields`, `showGrandTotal` and `totalFields` are
    /// optional; entries that cannot be applied are reported as warnings.
    ///
    /// `get_data` returns the body rows of an existing schedule, capped at
    /// maxRows, with rowCount and truncated so a caller can tell whether the
    /// result is complete.
    ///
    /// Inspection actions build a probe schedule inside a transaction that is
    /// rolled back, so the document is left unchanged.
    /// </summary>
    public class ManageScheduleEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, so a waiting caller is
        /// released whether the action succeeded or threw. SetParameters and ResetCompletion clear
        /// it again, so the next wait blocks until the next Execute finishes.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned only at the start of Execute. The _uiDoc and _doc properties dereference it, so
        /// every helper that touches the document is only usable while Execute is running.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// get_data row limits. A missing, zero or negative maxRows falls back to the default, and
        /// any value above the ceiling is clamped to it with a warning.
        /// </summary>
        private const int DefaultMaxRows = 200;
        private const int MaxMaxRows = 2000;

        /// <summary>
        /// The transaction names double as the "txn" value in results and error reports, which
        /// tells the caller which write was attempted. The panel schedule action uses its own
        /// literal name instead of one of these constants.
        /// </summary>
        private const string TxnCreate = "MCP:manage_schedule/create";
        private const string TxnDelete = "MCP:manage_schedule/delete";
        private const string TxnProbe = "MCP:manage_schedule/list_fields (rolled back)";
        private const string TxnAirflowBalance = "MCP:manage_schedule/airflow_balance";

        /// <summary>
        /// Default acceptance band in CFM; overridable via toleranceCfm.
        /// </summary>
        private const double DefaultToleranceCfm = 5.0;

        #region Properties

        /// <summary>
        /// Both properties are evaluated on every access, so they always reflect the document that
        /// was active for the current Execute call.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Reset before accepting the next request.
        /// </summary>
        public void ResetCompletion()
        {
            // Unsignals the event so that a following WaitForCompletion blocks until the next
            // Execute reaches its finally block.
            _resetEvent.Reset();
        }

        /// <summary>
        /// May be null if SetParameters was never called. Execute then substitutes an empty
        /// request, whose empty action falls through to the unknown-action error.
        /// </summary>
        public ScheduleRequestInfo RequestData { get; private set; }

        /// <summary>
        /// Holds either a Dictionary or an anonymous object, depending on the action and on whether
        /// it failed. It is overwritten by every Execute and is not cleared by SetParameters.
        /// </summary>
        public object Result { get; private set; }

        public void SetParameters(ScheduleRequestInfo data)
        {
            RequestData = data;
            // The event is reset together with storing the request. Otherwise a wait started after
            // this call could return immediately on the signal left by the previous request.
            _resetEvent.Reset();
        }
        #endregion

        public void Execute(UIApplication uiapp)
        {
            // The handler is stored for the duration of this call so that _doc resolves to the
            // document that is active when Revit runs the event.
            _uiApp = uiapp;

            // One stopwatch times the whole action, including any transaction. Each action stops
            // it just before building its result, and the catch block stops it on failure.
            Stopwatch sw = Stopwatch.StartNew();
            // Shared by reference with the action method, so any warnings gathered before an
            // exception still appear in the ok:false result.
            List<string> warnings = new List<string>();
            // Stays null until an action starts a transaction. It is passed by ref so that, after
            // the action has rolled back and rethrown, the catch block can still report which
            // transaction had been opened.
            string txnStarted = null;

            try
            {
                ScheduleRequestInfo info = RequestData ?? new ScheduleRequestInfo();
                // Normalises the action before matching. For example, " Create " becomes "create",
                // while null becomes an empty string and is rejected by the default branch.
                string action = (info.Action ?? string.Empty).Trim().ToLowerInvariant();

                switch (action)
                {
                    case "list":
                        Result = ListSchedules(sw, warnings);
                        break;

                    case "list_fields":
                        Result = ListFields(info, sw, warnings, ref txnStarted);
                        break;

                    case "get_data":
                        Result = GetData(info, sw, warnings);
                        break;

                    case "create":
                        Result = CreateSchedule(info, sw, warnings, ref txnStarted);
                        break;

                    case "delete":
                        Result = DeleteSchedule(info, sw, warnings, ref txnStarted);
                        break;

                    case "export":
                        Result = ExportSchedule(info, sw, warnings);
                        break;

                    case "airflow_balance":
                        Result = AirflowBalance(info, sw, warnings, ref txnStarted);
                        break;

                    case "panel_schedule":
                        Result = CreatePanelSchedule(info, sw, warnings, ref txnStarted);
                        break;

                    default:
                        // Thrown here like any other failure and turned into an ok:false result by
                        // the catch block below, with the stopwatch still running until then.
                        throw new ArgumentException(
                            $"Unknown action '{info.Action}'. Valid actions are: " +
                            "list, list_fields, create, get_data, delete, export, " +
                            "airflow_balance, panel_schedule. Call list_fields " +
                            "before create - Revit's field names are localised and " +
                            "guessing them is the most common way a create produces " +
                            "an empty schedule.");
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported as ok:false with the transaction that
                // was open, if any.
                sw.Stop();
                // This is an anonymous object, unlike most success results, which are
                // dictionaries. Callers therefore receive both shapes through Result.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    txn = txnStarted,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Placed in finally so the waiter is released on every path, including rethrown
                // transaction failures.
                _resetEvent.Set();
            }
        }

        #region Actions

        private object ListSchedules(Stopwatch sw, List<string> warnings)
        {
            // The collector also returns view templates and revision schedules. Both are counted
            // and excluded in the loop below.
            List<ViewSchedule> all = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .ToList();

            List<object> rows = new List<object>();
            // These counters only feed the two exclusion warnings after the loop.
            int templates = 0;
            int revisionSchedules = 0;
            foreach (ViewSchedule vs in all)
            {
                if (vs.IsTemplate)
                {
                    templates++;
                    continue;
                }

                ScheduleDefinition def = null;
                // If reading the Definition throws, def stays null. The row then reports a null
                // category, false key-schedule and takeoff flags, and a fieldCount of 0 instead of
                // failing the whole list.
                try { def = vs.Definition; } catch { def = null; }

                // Revision schedules are skipped - every sheet carries one and
                // they are never the schedule being asked for.
                bool isRevisionSchedule =
                    def != null && def.CategoryId != null
                    && def.CategoryId.GetValue() == (long)BuiltInCategory.OST_Revisions;
                // The category test needs a readable definition. A schedule whose definition
                // failed to load is therefore listed rather than treated as a revision schedule.
                if (isRevisionSchedule)
                {
                    revisionSchedules++;
                    continue;
                }

                // The id is the raw long element id, which is the same number that ResolveSchedule
                // accepts as scheduleId for get_data, delete and export.
                rows.Add(new Dictionary<string, object>
                {
                    { "id", vs.Id.GetValue() },
                    { "name", SafeName(vs) },
                    { "categoryName", CategoryNameOf(def) },
                    { "isKeySchedule", def != null && def.IsKeySchedule },
                    { "isMaterialTakeoff", def != null && def.IsMaterialTakeoff },
                    { "fieldCount", def != null ? def.GetFieldCount() : 0 },
                    { "isPlacedOnSheet", IsPlacedOnSheet(vs) }
                });
            }

            // The exclusions are reported as counts only, so callers know the list is incomplete
            // without the skipped items being named.
            if (templates > 0)
                warnings.Add($"{templates} schedule VIEW TEMPLATE(s) were excluded - they are not readable schedules.");

            if (revisionSchedules > 0)
                warnings.Add(
                    $"{revisionSchedules} <Revision Schedule>(s) were excluded - every sheet carries one and they are " +
                    "never the schedule being asked for.");

            sw.Stop();
            // The stopwatch was stopped just above, so ms covers the collection and the
            // per-schedule sheet lookups.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "schedules", rows }
            };
        }

        /// <summary>
        /// list_fields - the schedulable fields available for a category.
        ///
        /// The Revit API exposes schedulable fields only on a real schedule, so
        /// a probe schedule is built inside a Transaction that is always rolled
        /// back. Nothing created here survives.
        /// </summary>
        private object ListFields(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // ResolveCategory throws for a blank, unknown or absent category before any
            // transaction opens, so txnStarted stays null in those error reports.
            ElementId categoryId = ResolveCategory(info.CategoryName);

            List<object> fields = new List<object>();
            using (Transaction tx = new Transaction(_doc, TxnProbe))
            {
                tx.Start();
                // Recorded immediately after Start so that a failure while building the probe
                // names this transaction in the error result.
                txnStarted = TxnProbe;

                try
                {
                    // If the category cannot be scheduled, CreateSchedule throws here. The finally
                    // block rolls back and the exception reaches Execute.
                    ViewSchedule probe = ViewSchedule.CreateSchedule(_doc, categoryId);
                    ScheduleDefinition def = probe.Definition;

                    foreach (SchedulableField field in def.GetSchedulableFields())
                    {
                        string name;
                        // Fields whose name cannot be read, or reads as blank, are dropped from
                        // the list rather than reported.
                        try { name = field.GetName(_doc); } catch { continue; }
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        fields.Add(new Dictionary<string, object>
                        {
                            { "name", name },
                            { "fieldType", field.FieldType.ToString() },
                            { "parameterId", field.ParameterId != null ? (object)field.ParameterId.GetValue() : null }
                        });
                    }
                }
                finally
                {
                    // Unconditional roll-back - a throw above must never strand an
                    // open transaction on the model.
                    tx.RollBack();
                }
            }

            warnings.Add(
                "list_fields opened a Transaction and ROLLED IT BACK - the Revit API exposes " +
                "schedulable fields only on a real schedule, so one was built and discarded. " +
                "Nothing was committed and the document is unchanged.");

            sw.Stop();
            // "txn" is deliberately null because the probe transaction never commits, even though
            // txnStarted was set while it ran.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "txn", null },
                { "categoryName", info.CategoryName },
                { "fields", fields
                    .OrderBy(f => (string)((Dictionary<string, object>)f)["name"])
                    .ToList() }
            };
        }

        /// <summary>
        /// create - build a schedule in Revit and commit it.
        ///
        /// CreateSchedule, each AddField and the optional settings share ONE
        /// transaction, and a failure rolls the whole thing back.
        /// </summary>
        private object CreateSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // The category is resolved before the dry-run check, so a dry run still fails on a
            // missing or unknown category.
            ElementId categoryId = ResolveCategory(info.CategoryName);

            // A dry run returns before any transaction starts and echoes the requested field names
            // without checking them.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "dryRun", true },
                    { "txn", null },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "plan", new
                        {
                            categoryName = info.CategoryName,
                            categoryId = categoryId.GetValue(),
                            name = string.IsNullOrWhiteSpace(info.Name) ? null : info.Name,
                            fields = info.Fields ?? new List<string>(),
                            note = "dry_run resolves the category only. Field names are NOT validated here - " +
                                   "that needs a live ScheduleDefinition. Run list_fields first if you want " +
                                   "them checked before committing."
                        }
                    }
                };
            }

            // Declared outside the using block so that the committed schedule's id and name can be
            // read when building the result.
            ViewSchedule vs = null;
            List<string> placedFields = new List<string>();
            List<string> skippedFields = new List<string>();

            using (Transaction tx = new Transaction(_doc, TxnCreate))
            {
                tx.Start();
                txnStarted = TxnCreate;

                try
                {
                    vs = ViewSchedule.CreateSchedule(_doc, categoryId);
                    ScheduleDefinition definition = vs.Definition;

                    // Maps each requested name, case-insensitively, to the ScheduleField that was
                    // actually added. sortGroupFields and totalFields are looked up only here, so
                    // they can refer only to entries of this request's `fields`; when `fields` is
                    // omitted, every sort and total entry is skipped.
                    Dictionary<string, ScheduleField> addedByName =
                        new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);

                    if (info.Fields != null && info.Fields.Count > 0)
                    {
                        // Several fields may share one display name, so collect all of
                        // them per name before choosing.
                        Dictionary<string, List<SchedulableField>> byName =
                            new Dictionary<string, List<SchedulableField>>(StringComparer.OrdinalIgnoreCase);

                        // Groups every schedulable field of the new schedule by display name,
                        // ignoring case, so that a requested name can be checked against all
                        // fields that carry it.
                        foreach (SchedulableField field in definition.GetSchedulableFields())
                        {
                            string fieldName;
                            try { fieldName = field.GetName(_doc); } catch { continue; }
                            if (string.IsNullOrWhiteSpace(fieldName)) continue;

                            List<SchedulableField> bucket;
                            if (!byName.TryGetValue(fieldName, out bucket))
                            {
                                bucket = new List<SchedulableField>();
                                byName[fieldName] = bucket;
                            }
                            bucket.Add(field);
                        }

                        Dictionary<string, SchedulableField> byNameUnique =
                            new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);

                        // Each bucket with one field maps directly. A bucket with several fields
                        // is reduced to one field plus a warning listing all the field types
                        // involved.
                        foreach (KeyValuePair<string, List<SchedulableField>> kvp in byName)
                        {
                            if (kvp.Value.Count == 1)
                            {
                                byNameUnique[kvp.Key] = kvp.Value[0];
                                continue;
                            }

                            // Prefer an Instance or ElementType field over other
                            // variants of the same display name.
                            SchedulableField chosen = kvp.Value
                                .OrderBy(f => FieldTypePreferenceRank(f.FieldType))
                                .First();

                            byNameUnique[kvp.Key] = chosen;
                            warnings.Add(
                                $"Field name '{kvp.Key}' matched {kvp.Value.Count} schedulable fields " +
                                $"({string.Join(", ", kvp.Value.Select(f => f.FieldType.ToString()))}); " +
                                $"used the {chosen.FieldType} one. If that is the wrong field, list_fields " +
                                $"will show the collision so a different, more specific name can be found.");
                        }

                        // Requests are processed in order and each one attempts an AddField. A
                        // name requested twice is added twice, but only the first resulting
                        // ScheduleField is kept in addedByName.
                        foreach (string requested in info.Fields)
                        {
                            if (string.IsNullOrWhiteSpace(requested))
                                continue;

                            // The trimmed spelling is what goes into the placed and skipped lists.
                            // The lookup ignores case, so "area" finds a field named "Area".
                            string name = requested.Trim();
                            SchedulableField match;

                            ScheduleField added = null;

                            if (byNameUnique.TryGetValue(name, out match))
                            {
                                try
                                {
                                    added = definition.AddField(match);
                                    placedFields.Add(name);
                                }
                                catch (Exception addEx)
                                {
                                    // Revit refused a field its own schedulable-field list
                                    // offered - record it and keep going.
                                    skippedFields.Add(name);
                                    warnings.Add($"Field '{name}' resolved but Revit refused to add it: {addEx.Message}");
                                }
                            }
                            else if (string.Equals(name, "Count", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Count" has no owning parameter - it is the dedicated
                                // ScheduleFieldType.Count column.
                                try
                                {
                                    added = definition.AddField(ScheduleFieldType.Count);
                                    placedFields.Add(name);
                                }
                                catch (Exception countEx)
                                {
                                    skippedFields.Add(name);
                                    warnings.Add($"Field 'Count' could not be added: {countEx.Message}");
                                }
                            }
                            else
                            {
                                // A name with no match is skipped silently here. It is reported
                                // once, together with the others, in the summary warning below.
                                skippedFields.Add(name);
                            }

                            if (added != null && !addedByName.ContainsKey(name))
                                addedByName[name] = added;
                        }

                        // skippedFields holds both unmatched names and names that Revit refused in
                        // AddField, so this count covers both kinds of skip.
                        if (skippedFields.Count > 0)
                            warnings.Add(
                                $"{skippedFields.Count} requested field(s) did not match any schedulable field " +
                                $"for this category and were SKIPPED: {string.Join(", ", skippedFields)}. " +
                                $"Field names are Revit's own and are localised - call list_fields for the " +
                                $"exact spellings.");

                        // A schedule with zero columns is refused; the transaction rolls back.
                        if (placedFields.Count == 0)
                        {
                            throw new InvalidOperationException(
                                $"None of the {info.Fields.Count} requested field(s) matched a schedulable " +
                                $"field for category '{info.CategoryName}', so the schedule would have had " +
                                $"zero columns. Nothing was committed. Call list_fields with this category " +
                                $"to get the exact names.");
                        }
                    }
                    else
                    {
                        // Reached when `fields` is null or empty. The schedule is committed with
                        // whatever columns Revit gives a new schedule of this category.
                        warnings.Add(
                            "No fields were requested, so the schedule was created with Revit's default columns. " +
                            "Pass `fields` (see list_fields) to control them.");
                    }

                    // Itemization is touched only when the request supplies it. A refusal becomes
                    // a warning and does not stop the create.
                    if (info.Itemize.HasValue)
                    {
                        try
                        {
                            definition.IsItemized = info.Itemize.Value;
                        }
                        catch (Exception itemizeEx)
                        {
                            warnings.Add($"itemize could not be applied: {itemizeEx.Message} (key schedules cannot be itemized).");
                        }
                    }

                    // sortGroupFields: each entry must name a field added by this call
                    // and one Revit can sort by; at most 4 are applied.
                    if (info.SortGroupFields != null && info.SortGroupFields.Count > 0)
                    {
                        // applied counts only successful AddSortGroupField calls. Entries skipped
                        // for a missing name or an unsortable field do not use up a slot, so with
                        // six entries of which the first two are skipped, entries three to six can
                        // all be applied.
                        int applied = 0;

                        if (info.SortGroupFields.Count > 4)
                        {
                            // Revit's own limit on sort/group fields per schedule.
                            warnings.Add(
                                $"sortGroupFields has {info.SortGroupFields.Count} entries; Revit allows at most 4 " +
                                $"sort/group fields. Only the first 4 were considered.");
                        }

                        foreach (ScheduleSortGroupFieldInfo sg in info.SortGroupFields)
                        {
                            if (applied >= 4) break;
                            if (sg == null || string.IsNullOrWhiteSpace(sg.Field)) continue;

                            string sgField = sg.Field.Trim();
                            ScheduleField addedSg;
                            if (!addedByName.TryGetValue(sgField, out addedSg))
                            {
                                warnings.Add(
                                    $"sortGroupFields entry '{sgField}' does not match a field added to this " +
                                    $"schedule by this call, and was SKIPPED - it must name an entry from `fields`.");
                                continue;
                            }

                            // Checked before building the sort field, so fields such as Count are
                            // skipped with a warning instead of letting AddSortGroupField throw.
                            if (!definition.CanSortByField(addedSg.FieldId))
                            {
                                warnings.Add(
                                    $"Field '{sgField}' cannot be used to sort or group (e.g. it is a Count field) " +
                                    $"and was SKIPPED.");
                                continue;
                            }

                            // A missing Descending value means ascending. The header, footer,
                            // footer-count and blank-line flags keep Revit's defaults unless the
                            // request supplies them.
                            ScheduleSortGroupField sgField2 = new ScheduleSortGroupField(
                                addedSg.FieldId,
                                sg.Descending.GetValueOrDefault() ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending);
                            if (sg.ShowHeader.HasValue) sgField2.ShowHeader = sg.ShowHeader.Value;
                            if (sg.ShowFooter.HasValue) sgField2.ShowFooter = sg.ShowFooter.Value;
                            if (sg.ShowFooterCount.HasValue) sgField2.ShowFooterCount = sg.ShowFooterCount.Value;
                            if (sg.ShowBlankLine.HasValue) sgField2.ShowBlankLine = sg.ShowBlankLine.Value;

                            try
                            {
                                // Entries are appended in request order, so the first applied
                                // entry becomes the outermost sort/group level.
                                definition.AddSortGroupField(sgField2);
                                applied++;
                            }
                            catch (Exception sgEx)
                            {
                                warnings.Add($"Field '{sgField}' could not be added as a sort/group field: {sgEx.Message}");
                            }
                        }
                    }

                    // Applied only when supplied. A failure is downgraded to a warning so the
                    // schedule is still committed.
                    if (info.ShowGrandTotal.HasValue)
                    {
                        try
                        {
                            definition.ShowGrandTotal = info.ShowGrandTotal.Value;
                        }
                        catch (Exception gtEx)
                        {
                            warnings.Add($"showGrandTotal could not be applied: {gtEx.Message}");
                        }
                    }

                    // Each entry must name a field added by this call that Revit reports as
                    // totalable. Otherwise it is skipped with a warning rather than failing the
                    // create.
                    if (info.TotalFields != null && info.TotalFields.Count > 0)
                    {
                        foreach (string toTotal in info.TotalFields)
                        {
                            if (string.IsNullOrWhiteSpace(toTotal)) continue;

                            string totalName = toTotal.Trim();
                            ScheduleField addedField;
                            if (!addedByName.TryGetValue(totalName, out addedField))
                            {
                                warnings.Add(
                                    $"totalFields entry '{totalName}' does not match a field added to this " +
                                    $"schedule by this call, and was SKIPPED - it must name an entry from `fields`.");
                                continue;
                            }

                            if (!addedField.CanTotal())
                            {
                                warnings.Add(
                                    $"Field '{totalName}' cannot be totaled and was SKIPPED.");
                                continue;
                            }

                            try
                            {
                                // Setting the display type to Totals is how a single column is
                                // made to show a total. It does not depend on showGrandTotal.
                                addedField.DisplayType = ScheduleFieldDisplayType.Totals;
                            }
                            catch (Exception totalEx)
                            {
                                warnings.Add($"Field '{totalName}' could not be set to show totals: {totalEx.Message}");
                            }
                        }
                    }

                    // Naming is done last, and a failure keeps Revit's default name. The result
                    // reads the name back through SafeName, so it reports whatever name the
                    // schedule actually ended up with.
                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        try
                        {
                            vs.Name = info.Name.Trim();
                        }
                        catch (Exception nameEx)
                        {
                            warnings.Add(
                                $"The schedule was created but could not be named '{info.Name.Trim()}': " +
                                $"{nameEx.Message}. It kept Revit's default name, reported below.");
                        }
                    }

                    // Reached only when nothing above escaped its own try block. The zero-column
                    // check and a CreateSchedule failure both skip the commit and land in the
                    // catch.
                    tx.Commit();
                }
                catch (Exception)
                {
                    // Rolls back everything, including the new schedule, then rethrows so that
                    // Execute reports the error with TxnCreate as the open transaction.
                    tx.RollBack();
                    throw;
                }
            }

            sw.Stop();
            // elementIds carries ids as strings, while schedule.id carries the same id as a
            // number.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "elementIds", new[] { vs.Id.GetValue().ToString() } },
                { "txn", TxnCreate },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "schedule", new
                    {
                        id = vs.Id.GetValue(),
                        name = SafeName(vs),
                        categoryName = info.CategoryName,
                        fieldsAdded = placedFields,
                        fieldsSkipped = skippedFields
                    }
                }
            };
        }

        /// <summary>
        /// get_data - the body rows of an EXISTING schedule.
        ///
        /// Rows come from TableView.GetCellText on the Body section, capped at
        /// maxRows, with rowCount / returnedRows / truncated in the result so a
        /// caller can tell whether anything was cut off. Column headings are
        /// read from the schedule's fields.
        /// </summary>
        private object GetData(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            // Throws when neither scheduleId nor scheduleName is given, or when they match nothing
            // or are ambiguous. get_data opens no transaction.
            ViewSchedule vs = ResolveSchedule(info);

            // Worked values: null becomes 200, 0 or -5 becomes 200, and 5000 is clamped to 2000
            // with a warning.
            int maxRows = info.MaxRows ?? DefaultMaxRows;
            if (maxRows <= 0) maxRows = DefaultMaxRows;
            if (maxRows > MaxMaxRows)
            {
                warnings.Add($"maxRows {maxRows} exceeds the handler cap; using {MaxMaxRows}.");
                maxRows = MaxMaxRows;
            }

            // Only the Body section is read, so title and header rows are never part of rows.
            // Headings are taken from the definition further down instead.
            TableSectionData body = vs.GetTableData().GetSectionData(SectionType.Body);
            int sectionCount = body.NumberOfRows;
            int columnCount = body.NumberOfColumns;

            List<List<string>> rows = new List<List<string>>();
            bool truncated = false;

            // The cap is checked at the top of each iteration, so truncated is set only when
            // another row really exists. With 200 body rows and maxRows 200 the loop simply ends
            // and truncated stays false, while with 201 rows the check trips at r = 200.
            for (int r = 0; r < sectionCount; r++)
            {
                if (rows.Count >= maxRows)
                {
                    truncated = true;
                    break;
                }

                List<string> cells = new List<string>(columnCount);
                for (int c = 0; c < columnCount; c++)
                {
                    string text;
                    // A cell that cannot be read becomes null rather than being dropped, which
                    // keeps every row the same width as columnCount.
                    try { text = vs.GetCellText(SectionType.Body, r, c); }
                    catch { text = null; }
                    cells.Add(text);
                }
                rows.Add(cells);
            }

            if (truncated)
                warnings.Add(
                    $"Schedule '{SafeName(vs)}' has {sectionCount} body rows; only {maxRows} were returned. " +
                    $"Any total or count computed from this result is a total OF THE TRUNCATION, not of the " +
                    $"schedule.");

            // One heading is produced per definition field. This list is read independently of the
            // body section and need not have the same length as columnCount.
            List<string> headings = new List<string>();
            try
            {
                ScheduleDefinition def = vs.Definition;
                int fieldCount = def.GetFieldCount();
                for (int f = 0; f < fieldCount; f++)
                {
                    ScheduleField field = def.GetField(f);
                    headings.Add(field.ColumnHeading);
                }
            }
            catch (Exception headingEx)
            {
                warnings.Add($"Column headings could not be read: {headingEx.Message}");
            }

            sw.Stop();
            // rowCount is the full body row count and returnedRows is what was sent back, so a
            // caller can compare the two alongside truncated.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "schedule", new { id = vs.Id.GetValue(), name = SafeName(vs) } },
                { "headings", headings },
                { "rowCount", sectionCount },
                { "columnCount", columnCount },
                { "returnedRows", rows.Count },
                { "truncated", truncated },
                { "rows", rows }
            };
        }

        /// <summary>
        /// delete - removes a schedule.
        ///
        /// dryRun:true names exactly what would be deleted and never opens a
        /// transaction. A schedule placed on a sheet is deleted with a warning.
        /// </summary>
        private object DeleteSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // The target and its sheet placement are resolved before the dry-run branch, so the
            // plan names exactly the schedule a real delete would remove.
            ViewSchedule vs = ResolveSchedule(info);
            long id = vs.Id.GetValue();
            string name = SafeName(vs);
            bool placedOnSheet = IsPlacedOnSheet(vs);

            // The sheet warning is added before the branch, so it appears in both the dry-run plan
            // and the real delete result.
            if (placedOnSheet)
            {
                warnings.Add(
                    $"Schedule '{name}' is PLACED ON A SHEET. Deleting it removes it from that sheet too, " +
                    $"leaving a gap in the drawing set.");
            }

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "dryRun", true },
                    { "txn", null },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "plan", new
                        {
                            target = new { id, name, placedOnSheet }
                        }
                    }
                };
            }

            using (Transaction tx = new Transaction(_doc, TxnDelete))
            {
                tx.Start();
                txnStarted = TxnDelete;

                try
                {
                    // The id and name were captured above because the element cannot be read once
                    // it has been deleted.
                    _doc.Delete(vs.Id);
                    tx.Commit();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so a failed delete is reported by Execute with
                    // TxnDelete as the open transaction.
                    tx.RollBack();
                    throw;
                }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "elementIds", new[] { id.ToString() } },
                { "txn", TxnDelete },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "deleted", new { id, name } }
            };
        }

        /// <summary>
        /// export - write a schedule to disk via ViewSchedule.Export.
        ///
        /// It writes a FILE, so it requires approve:true, validates the
        /// extension and the directory, and overwrites an existing file with a
        /// warning. Without approval only the plan is returned and
        /// ViewSchedule.Export is never called.
        /// </summary>
        private object ExportSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            // The schedule is resolved first, so an unknown or ambiguous schedule is reported
            // before any problem with the path.
            ViewSchedule vs = ResolveSchedule(info);

            if (string.IsNullOrWhiteSpace(info.FilePath))
                throw new ArgumentException(
                    "export requires an absolute filePath ending .csv or .txt. This handler never invents an " +
                    "output path and never writes beside the model.");

            string path = info.FilePath.Trim();
            // GetExtension includes the dot and the comparison ignores case, so "out.CSV" is
            // accepted while "out" (empty extension) and "out.xlsx" are rejected.
            string ext = Path.GetExtension(path);
            if (!string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"filePath must end .csv or .txt (got '{ext}'). ViewSchedule.Export writes a delimited text " +
                    $"file; naming it anything else would misdescribe it.");
            }

            // Checked after the extension, so a relative path with a wrong extension reports the
            // extension error first.
            if (!Path.IsPathRooted(path))
            {
                throw new ArgumentException(
                    $"filePath must be ABSOLUTE (got '{path}'). A relative path would resolve against Revit's " +
                    $"working directory, which is not where anyone expects their export to land.");
            }

            // ViewSchedule.Export takes the folder and the file name separately, so the path is
            // split here. The folder must already exist.
            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                throw new ArgumentException(
                    $"The output directory does not exist: '{directory}'. This handler does not create " +
                    $"directories - that would be a filesystem write nobody asked for.");
            }

            // Checked before the approval gate so that the unapproved plan can tell a human
            // whether an existing file would be replaced.
            bool willOverwrite = File.Exists(path);

            // Every validation has already passed at this point. Without approval this returns
            // ok:false as a normal result, not as an exception, and nothing is written.
            if (!info.Approve)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error",
                        "export writes a file to disk and requires explicit approval. " +
                        "Re-run with approve:true once a human has seen the plan below." },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "txn", null },
                    { "plan", new
                        {
                            scheduleId = vs.Id.GetValue(),
                            scheduleName = SafeName(vs),
                            filePath = path,
                            willOverwrite
                        }
                    }
                };
            }

            if (willOverwrite)
                warnings.Add($"Overwrote an existing file at '{path}'.");

            // Default export options are used, so the delimiter and other formatting options stay
            // at Revit's defaults.
            ViewScheduleExportOptions options = new ViewScheduleExportOptions();
            vs.Export(directory, fileName, options);

            // -1 marks a file that could not be measured. Both -1 and 0 trigger the warning below,
            // while the export itself is still reported as ok.
            long fileLength = -1;
            try { fileLength = new FileInfo(path).Length; } catch { fileLength = -1; }
            if (fileLength <= 0)
            {
                warnings.Add(
                    $"Revit reported no error but the file at '{path}' is empty or could not be measured. " +
                    $"Check the schedule actually has rows before trusting this export.");
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "txn", null },
                { "exported", new
                    {
                        scheduleId = vs.Id.GetValue(),
                        scheduleName = SafeName(vs),
                        filePath = path,
                        fileBytes = fileLength
                    }
                }
            };
        }

        /// <summary>
        /// airflow_balance - whether specified and actual supply airflow match.
        ///
        /// Both values are read per MEP space and converted to CFM. A space
        /// with no value is counted as a read failure and treated as 0 CFM.
        /// Unless dryRun is set, a schedule on the Spaces category with Number /
        /// Name / Specified Supply Airflow / Actual Supply Airflow columns is
        /// created. The difference column and tolerance highlight are not
        /// authored through the API; a warning explains how to add them.
        /// </summary>
        private object AirflowBalance(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // A missing tolerance falls back to 5 CFM. A negative tolerance would leave every
            // space outside tolerance, because an absolute difference is never below zero.
            double tolerance = info.ToleranceCfm ?? DefaultToleranceCfm;

            Category spaces = null;
            // GetCategory returning null or throwing are treated the same way, as a document
            // without Spaces.
            try { spaces = Category.GetCategory(_doc, BuiltInCategory.OST_MEPSpaces); }
            catch { spaces = null; }

            if (spaces == null)
                throw new ArgumentException(
                    "This document has no OST_MEPSpaces category - Spaces have never been placed in this " +
                    "project. airflow_balance needs Spaces to read airflow from; place some " +
                    "(Analyze > Zone/Space) before calling this action.");

            // Only placed space instances are collected. Element types are excluded by
            // WhereElementIsNotElementType.
            List<Element> all = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .ToList();

            List<object> balance = new List<object>();
            double maxAbsDifference = 0.0;
            int withinTolerance = 0;
            int outsideTolerance = 0;
            int specifiedFailures = 0;
            int actualFailures = 0;

            foreach (Element space in all)
            {
                // Number and name come from SafeParamText and may be null. The row is still
                // included.
                string spaceNumber = SafeParamText(space, BuiltInParameter.ROOM_NUMBER);
                string spaceName = SafeParamText(space, BuiltInParameter.ROOM_NAME);

                // Each read may increment its own failure counter, and an unreadable value is 0.0.
                // A space with specified 400 and an unreadable actual value therefore shows a
                // difference of 400.
                double specifiedCfm = ReadCfm(space, BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, ref specifiedFailures);
                double actualCfm = ReadCfm(space, BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, ref actualFailures);

                // The difference is specified minus actual, so it is positive when delivered
                // airflow is short. With a tolerance of 5, 400 vs 396 gives 4 and counts as within
                // tolerance, while 400 vs 390 gives 10 and counts as outside.
                double difference = specifiedCfm - actualCfm;
                double absDifference = Math.Abs(difference);
                bool inTolerance = absDifference <= tolerance;
                if (inTolerance) withinTolerance++; else outsideTolerance++;
                // maxAbsDifference starts at 0.0, so a document without spaces reports 0 rather
                // than an undefined maximum.
                if (absDifference > maxAbsDifference) maxAbsDifference = absDifference;

                balance.Add(new Dictionary<string, object>
                {
                    { "spaceId", space.Id.GetValue().ToString() },
                    { "number", spaceNumber },
                    { "name", spaceName },
                    { "specifiedCfm", specifiedCfm },
                    { "actualCfm", actualCfm },
                    { "differenceCfm", difference },
                    { "withinTolerance", inTolerance }
                });
            }

            // Failures are reported as counts per parameter, not per space. One space missing both
            // values adds one to each count.
            if (specifiedFailures > 0)
                warnings.Add($"{specifiedFailures} space(s) had no readable 'Specified Supply Airflow' value and were treated as 0 CFM.");
            if (actualFailures > 0)
                warnings.Add($"{actualFailures} space(s) had no readable 'Actual Supply Airflow' value and were treated as 0 CFM.");
            // An empty collection does not stop the action. Outside a dry run, an empty schedule
            // is still created and committed.
            if (all.Count == 0)
                warnings.Add(
                    "This document has no OST_MEPSpaces elements. balance is empty and the schedule (if created) " +
                    "would have zero rows.");

            Dictionary<string, object> summary = new Dictionary<string, object>
            {
                { "spaces", all.Count },
                { "withinTolerance", withinTolerance },
                { "outsideTolerance", outsideTolerance },
                { "maxAbsDifferenceCfm", maxAbsDifference },
                { "toleranceCfm", tolerance }
            };

            // Added on every call, dry run included, because the schedule built below never
            // contains the difference column or the highlight.
            warnings.Add(
                $"Difference column and the ±{tolerance} CFM highlight cannot be authored through the Revit API. " +
                $"Differences above are computed by Gardetec from parameter values at this moment and go stale on " +
                $"model change. To add them in Revit: Edit Schedule > Calculated Value 'Difference' = Specified " +
                $"Supply Airflow - Actual Supply Airflow; a hidden calculated value abs(Specified Supply Airflow " +
                $"- Actual Supply Airflow); Formatting > Conditional Format on it > {tolerance} CFM.");

            // The dry run still returns the full balance and summary computed above. It only skips
            // creating the schedule, and it leaves txnStarted null.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "dryRun", true },
                    { "plan", new
                        {
                            onCategory = "OST_MEPSpaces",
                            categoryId = spaces.Id.GetValue(),
                            name = string.IsNullOrWhiteSpace(info.Name) ? null : info.Name,
                            columns = new[] { "Number", "Name", "Specified Supply Airflow", "Actual Supply Airflow" },
                            toleranceCfm = tolerance
                        }
                    },
                    { "balance", balance },
                    { "summary", summary },
                    { "warnings", warnings }
                };
            }

            ViewSchedule balanceSchedule = null;
            using (Transaction tx = new Transaction(_doc, TxnAirflowBalance))
            {
                tx.Start();
                txnStarted = TxnAirflowBalance;

                try
                {
                    // The schedule is built on the Spaces category id resolved above, not through
                    // ResolveCategory.
                    balanceSchedule = ViewSchedule.CreateSchedule(_doc, spaces.Id);
                    ScheduleDefinition definition = balanceSchedule.Definition;

                    // The four columns are added in this order. A column that cannot be found or
                    // added only produces a warning, so the schedule can be committed with fewer
                    // columns, even none.
                    AddInstanceFieldByParameter(definition, BuiltInParameter.ROOM_NUMBER, "Number", warnings);
                    AddInstanceFieldByParameter(definition, BuiltInParameter.ROOM_NAME, "Name", warnings);
                    AddInstanceFieldByParameter(definition, BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, "Specified Supply Airflow", warnings);
                    AddInstanceFieldByParameter(definition, BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, "Actual Supply Airflow", warnings);

                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        try { balanceSchedule.Name = info.Name.Trim(); }
                        catch (Exception nameEx)
                        {
                            warnings.Add(
                                $"The schedule was created but could not be named '{info.Name.Trim()}': {nameEx.Message}. " +
                                $"It kept Revit's default name, reported below.");
                        }
                    }

                    // The balance and summary were computed before the transaction, so they do not
                    // depend on whether every column made it into the schedule.
                    tx.Commit();
                }
                catch (Exception)
                {
                    // Rolls back the partly built schedule and rethrows, so Execute reports
                    // TxnAirflowBalance as the open transaction.
                    tx.RollBack();
                    throw;
                }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "elementIds", new[] { balanceSchedule.Id.GetValue().ToString() } },
                { "txn", TxnAirflowBalance },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "scheduleId", balanceSchedule.Id.GetValue().ToString() },
                { "scheduleName", SafeName(balanceSchedule) },
                { "balance", balance },
                { "summary", summary }
            };
        }

        /// <summary>
        /// Adds the schedulable Instance field whose ParameterId matches the
        /// given BuiltInParameter. A parameter that is not schedulable here is
        /// skipped with a warning naming it.
        /// </summary>
        private static void AddInstanceFieldByParameter(ScheduleDefinition def, BuiltInParameter bip, string label, List<string> warnings)
        {
            // An ElementId built from a BuiltInParameter carries that parameter's negative id. The
            // comparison below uses the raw values of both ids.
            ElementId bipId = new ElementId(bip);

            SchedulableField field = null;
            foreach (SchedulableField f in def.GetSchedulableFields())
            {
                // Only Instance fields are considered, and the first one whose ParameterId matches
                // wins.
                if (f.FieldType != ScheduleFieldType.Instance) continue;
                if (f.ParameterId != null && f.ParameterId.GetValue() == bipId.GetValue())
                {
                    field = f;
                    break;
                }
            }

            if (field == null)
            {
                warnings.Add(
                    $"Column '{label}' is not a schedulable Instance field on OST_MEPSpaces in this document and " +
                    $"was OMITTED from the schedule. The balance[] numbers are unaffected - they are read directly " +
                    $"from parameters, not from this column.");
                return;
            }

            // AddField exceptions are downgraded to a warning so that one refused column does not
            // abort the whole airflow schedule.
            try { def.AddField(field); }
            catch (Exception ex) { warnings.Add($"Column '{label}' resolved but Revit refused to add it: {ex.Message}"); }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// String parameters return their raw text. Any other storage type goes through
        /// AsValueString, which gives Revit's formatted display text, and a missing parameter or
        /// any exception gives null.
        /// </summary>
        private static string SafeParamText(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p == null) return null;
                return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads an airflow parameter and converts it from internal units to
        /// cubic feet per minute. A missing or empty value returns 0.0 and is
        /// counted into `failures` so the caller can report it.
        /// </summary>
        private static double ReadCfm(Element el, BuiltInParameter bip, ref int failures)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // A parameter that is missing or has no value counts as one failure and yields 0.0
                // instead of throwing.
                if (p == null || !p.HasValue)
                {
                    failures++;
                    return 0.0;
                }

                double valueInternal = p.AsDouble();
                // Revit stores airflow internally in cubic feet per second, so an internal value
                // of 1.0 converts to 60.0 CFM.
                return UnitUtils.ConvertFromInternalUnits(valueInternal, UnitTypeId.CubicFeetPerMinute);
            }
            catch
            {
                failures++;
                return 0.0;
            }
        }

        /// <summary>
        /// Used as an ascending sort key, so rank 0 (Instance or ElementType) is preferred over
        /// every other field type, which all share rank 1.
        /// </summary>
        private static int FieldTypePreferenceRank(ScheduleFieldType type)
        {
            if (type == ScheduleFieldType.Instance || type == ScheduleFieldType.ElementType)
                return 0;
            return 1;
        }

        private ElementId ResolveCategory(string categoryName)
        {
            // Blank names are rejected before parsing, so the error names the missing argument
            // rather than an unknown category.
            if (string.IsNullOrWhiteSpace(categoryName))
                throw new ArgumentException(
                    "This action requires 'categoryName' - the BuiltInCategory the schedule is OF, e.g. " +
                    "OST_DuctCurves, OST_DuctTerminal, OST_MechanicalEquipment, OST_Rooms, OST_MEPSpaces.");

            string trimmed = categoryName.Trim();
            BuiltInCategory bic;
            // The parse ignores case, so "ost_walls" is accepted. A numeric string parses to any
            // integer, and IsDefined rejects numbers that name no BuiltInCategory member.
            if (!Enum.TryParse(trimmed, true, out bic) || !Enum.IsDefined(typeof(BuiltInCategory), bic))
                throw new ArgumentException(
                    $"Unknown category '{trimmed}'. Category names are BuiltInCategory values, e.g. OST_DuctCurves, " +
                    "OST_DuctTerminal, OST_DuctFitting, OST_MechanicalEquipment, OST_PipeCurves, OST_Rooms, " +
                    "OST_MEPSpaces, OST_Walls, OST_Doors.");

            Category category = null;
            // A null return and a thrown exception are treated the same way: the category is
            // absent from this document.
            try { category = Category.GetCategory(_doc, bic); }
            catch { category = null; }

            if (category == null)
                throw new ArgumentException(
                    $"Category '{trimmed}' is a valid BuiltInCategory but is not present in this document (it may " +
                    "belong to a discipline this project does not use). Revit cannot schedule a category it does " +
                    "not have.");

            return category.Id;
        }

        private ViewSchedule ResolveSchedule(ScheduleRequestInfo info)
        {
            // Templates are excluded, so they can never be resolved by id or name. The same list
            // feeds the candidate text in the error messages.
            List<ViewSchedule> all = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate)
                .ToList();

            // When both are supplied, scheduleId takes precedence and scheduleName is ignored.
            if (!string.IsNullOrWhiteSpace(info.ScheduleId))
            {
                long wanted;
                if (!long.TryParse(info.ScheduleId.Trim(), out wanted))
                    throw new ArgumentException($"scheduleId '{info.ScheduleId}' is not a number.");

                ViewSchedule byId = all.FirstOrDefault(v => v.Id.GetValue() == wanted);
                if (byId == null)
                    throw new ArgumentException(
                        $"No ViewSchedule with id {wanted} in this document. Available: {Candidates(all)}");

                return byId;
            }

            if (!string.IsNullOrWhiteSpace(info.ScheduleName))
            {
                string want = info.ScheduleName.Trim();
                // Exact, case-sensitive matches win, and the case-insensitive search runs only
                // when there are none. A request for "DOOR SCHEDULE" when both "Door Schedule" and
                // "door schedule" exist finds two matches and throws.
                List<ViewSchedule> exact = all
                    .Where(v => string.Equals(SafeName(v), want, StringComparison.Ordinal))
                    .ToList();
                List<ViewSchedule> matches = exact.Count > 0
                    ? exact
                    : all.Where(v => string.Equals(SafeName(v), want, StringComparison.OrdinalIgnoreCase)).ToList();

                if (matches.Count == 0)
                    throw new ArgumentException($"No schedule named '{want}'. Available: {Candidates(all)}");

                // Duplicate names are never resolved by picking one. The caller gets the ids and
                // must retry with scheduleId.
                if (matches.Count > 1)
                    throw new ArgumentException(
                        $"{matches.Count} schedules are named '{want}' (ids " +
                        $"{string.Join(", ", matches.Select(v => v.Id.GetValue().ToString()))}). " +
                        "Pass scheduleId to say which one.");

                return matches[0];
            }

            throw new ArgumentException(
                $"This action requires either scheduleId or scheduleName. Available: {Candidates(all)}");
        }

        private static string Candidates(List<ViewSchedule> all)
        {
            // Used only inside error messages, so an empty document yields an explanatory phrase
            // instead of an empty list.
            if (all.Count == 0)
                return "(this document contains no schedules)";

            // Candidates are sorted by name and capped at 25 entries. With 30 schedules the text
            // ends with ", ... 5 more".
            return string.Join(", ", all
                       .OrderBy(v => SafeName(v))
                       .Take(25)
                       .Select(v => $"'{SafeName(v)}' ({v.Id.GetValue()})"))
                   + (all.Count > 25 ? $", ... {all.Count - 25} more" : "");
        }

        private string CategoryNameOf(ScheduleDefinition def)
        {
            try
            {
                // Returns null without calling Revit when there is no definition, no category id,
                // or an invalid category id.
                if (def == null || def.CategoryId == null || def.CategoryId == ElementId.InvalidElementId)
                    return null;

                Category category = Category.GetCategory(_doc, def.CategoryId);
                return category != null ? category.Name : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Every call scans all schedule sheet instances in the document, so ListSchedules runs one
        /// full scan per listed schedule. Any exception is reported as not placed.
        /// </summary>
        private bool IsPlacedOnSheet(ViewSchedule vs)
        {
            try
            {
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Any(i => i.ScheduleId == vs.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// A name that throws is reported as null. Name matching in ResolveSchedule then never
        /// matches that schedule, although it can still be resolved by id.
        /// </summary>
        private static string SafeName(Element el)
        {
            try { return el.Name; }
            catch { return null; }
        }
        #endregion

        #region Panel schedule

        private object CreatePanelSchedule(
            ScheduleRequestInfo info,
            Stopwatch sw,
            List<string> warnings,
            ref string txnStarted)
        {
            // A panel schedule needs an explicit panel element. No category is resolved here.
            if (string.IsNullOrWhiteSpace(info.PanelId))
                throw new ArgumentException(
                    "action 'panel_schedule' requires panelId (the electrical panel element).");

            int panelIdInt;
            // The id must parse as a 32-bit integer and is then widened to long to build the
            // ElementId, so larger ids are rejected here.
            if (!int.TryParse(info.PanelId.Trim(), out panelIdInt))
                throw new ArgumentException(
                    $"panelId '{info.PanelId}' is not a valid integer element id.");

            Element panelEl = _doc.GetElement(new ElementId((long)panelIdInt));
            if (panelEl == null)
                throw new ArgumentException(
                    $"panelId '{info.PanelId}' matches no element in this document.");

            // Only the FamilyInstance type is checked here. Whether the instance is really a panel
            // is left to CreateInstanceView, which throws inside the transaction and is rolled
            // back if it is not.
            if (!(panelEl is FamilyInstance))
                throw new ArgumentException(
                    $"panelId '{info.PanelId}' resolves to a {panelEl.GetType().Name} " +
                    $"('{panelEl.Name}', category '{panelEl.Category?.Name ?? "none"}'), " +
                    $"not a family instance. A panel schedule is built for an electrical panel.");

            PanelScheduleView panelSchedule;
            // Uses a literal transaction name, and that same literal is what txnStarted and the
            // result's "txn" report.
            using (Transaction tx = new Transaction(_doc, "MCP:manage_schedule"))
            {
                tx.Start();
                txnStarted = "MCP:manage_schedule";
                try
                {
                    // A null return is turned into an exception inside the try, so the transaction
                    // is rolled back rather than committed empty.
                    panelSchedule = PanelScheduleView.CreateInstanceView(_doc, panelEl.Id);
                    if (panelSchedule == null)
                        throw new InvalidOperationException(
                            $"PanelScheduleView.CreateInstanceView returned null for panel '{panelEl.Name}'.");

                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        try
                        {
                            // The name is applied untrimmed here, unlike the create and
                            // airflow_balance actions.
                            panelSchedule.Name = info.Name;
                        }
                        catch (Exception nameEx)
                        {
                            warnings.Add(
                                $"Panel schedule created but failed to set Name to '{info.Name}': " +
                                $"{nameEx.Message}. It keeps Revit's default name.");
                        }
                    }

                    tx.Commit();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so the failure reaches Execute with the panel
                    // transaction name recorded.
                    tx.RollBack();
                    throw;
                }
            }

            // Per-phase apparent loads are read from the panel element itself.
            var electricalPhases = new[]
            {
                new { phase = "A", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA },
                new { phase = "B", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB },
                new { phase = "C", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC }
            };

            var phaseLoads = new List<object>();
            // The sentinels guarantee that the first readable phase sets both extremes.
            double maxLoad = double.MinValue;
            double minLoad = double.MaxValue;
            int readableCount = 0;
            foreach (var ep in electricalPhases)
            {
                double? cfm = null;
                string display = null;
                try
                {
                    Parameter p = panelEl.get_Parameter(ep.bip);
                    // Only Double parameters with a value are accepted. The number is the raw
                    // AsDouble value in internal units, while display is Revit's formatted text
                    // for the same parameter.
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        cfm = p.AsDouble();
                        display = p.AsValueString();
                    }
                }
                catch (Exception) { /* leave cfm null, report display as null */ }

                phaseLoads.Add(new { phase = ep.phase, valueCfm = cfm, display = display });

                if (cfm.HasValue)
                {
                    if (cfm.Value > maxLoad) maxLoad = cfm.Value;
                    if (cfm.Value < minLoad) minLoad = cfm.Value;
                    readableCount++;
                }
            }

            // A spread is computed only when at least two phases were read. With A = 10, B = 14
            // and C unreadable the result is 4, while a single readable phase gives null.
            double? unbalanced;
            if (readableCount >= 2)
                unbalanced = maxLoad - minLoad;
            else
                unbalanced = null;

            // The schedule view has already been committed at this point, so missing loads only
            // add a warning and the result is still ok.
            if (readableCount == 0)
            {
                warnings.Add(
                    "The panel schedule was created, but no per-phase apparent load could be read from the " +
                    "panel (RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA/B/C are absent or empty). " +
                    "The view exists; the balance figures do not come from it.");
            }

            sw.Stop();
            // This is an anonymous object, like the error result, and carries the same txn string
            // recorded above.
            return new
            {
                ok = true,
                elementIds = new[] { panelSchedule.Id.GetValue().ToString() },
                txn = txnStarted,
                ms = sw.ElapsedMilliseconds,
                warnings,
                result = new
                {
                    panelScheduleId = panelSchedule.Id.GetValue().ToString(),
                    panelScheduleName = SafeViewName(panelSchedule),
                    panelId = panelEl.Id.GetValue().ToString(),
                    panelName = panelEl.Name,
                    phaseLoads,
                    unbalancedPhasesCfm = unbalanced
                }
            };
        }

        /// <summary>
        /// Returns null both for a null view and for a name that cannot be read.
        /// </summary>
        private static string SafeViewName(View v)
        {
            try { return v != null ? v.Name : null; }
            catch (Exception) { return null; }
        }
        #endregion

        /// <summary>
        /// Returns false on timeout. Because SetParameters does not clear Result, a caller that
        /// reads Result after a timeout sees the previous request's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // The display name Revit uses for this external event handler.
            return "Manage Schedule";
        }
    }
}
