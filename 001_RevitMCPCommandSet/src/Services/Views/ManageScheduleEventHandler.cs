/*
 * Serves schedule requests for a Revit document through an external-event handler. The caller
 * stores a ScheduleRequestInfo with SetParameters, Revit calls Execute on its API thread when the
 * event is raised, and the caller blocks in WaitForCompletion until Execute signals the reset
 * event and leaves a response object in Result. Execute dispatches on the trimmed, lower-cased
 * action to one private method per action; each method shares one stopwatch and one warnings list
 * and returns a dictionary or anonymous object. Actions that change the model wrap their work in a
 * Transaction and record its name through a ref string, so the failure envelope can report it.
 * Category and schedule lookups go through ResolveCategory and ResolveSchedule, which throw
 * ArgumentException, and Execute turns any exception into an ok=false response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Documents;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using static RevitMCPCommandSet.Utils.ElementIdExtensions;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Events-pattern handler. ALL Revit API access is confined to Execute().
    ///
    ///   * list enumerates the document's ViewSchedule elements (templates and revision
    ///     schedules excluded) and returns the report in the same response.
    ///
    ///   * Schedulable fields can only be read from a real schedule. list_fields therefore
    ///     opens a Transaction, builds a schedule on the category, enumerates
    ///     Definition.GetSchedulableFields() and ALWAYS rolls back, so the document is
    ///     unchanged afterwards. The envelope's `txn` is null on that path and a
    ///     warnings entry says why.
    ///
    ///   * itemize is applied with a plain setter; if Revit refuses it (e.g. on a key
    ///     schedule) the failure is reported as a warning.
    /// </summary>
    public class ManageScheduleEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled. SetParameters and ResetCompletion clear it and Execute sets it in its
        /// finally block, so WaitForCompletion returns true only after a whole Execute run has
        /// finished, whether that run succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned at the start of each Execute. _uiDoc and _doc read through it on every access,
        /// so they reflect whichever document is active during that run and cannot be used before
        /// Execute has run once.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Input for the next Execute. When it is null, Execute substitutes a new
        /// ScheduleRequestInfo instead of failing on a null reference.
        /// </summary>
        public ScheduleRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Overwritten by every Execute, on success or failure. The caller reads it after
        /// WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        // Row-read bounds. DEFAULT is 200. The MAX (2000) guards the response size.
        private const int DefaultMaxRows = 200;
        /// <summary>
        /// In GetData, a maxRows that is omitted, 0 or -3 gives 200, a value of 500 stays 500, and
        /// 5000 is lowered to 2000 with a warning recording the change.
        /// </summary>
        private const int MaxMaxRows = 2000;

        // Distinctive transaction names.
        private const string TxnCreate = "MCP:manage_schedule/create";
        private const string TxnDelete = "MCP:manage_schedule/delete";
        /// <summary>
        /// Although list_fields records this name in txnStarted, its successful response reports
        /// txn as null because the transaction is always rolled back. Only a failure envelope
        /// carries this name.
        /// </summary>
        private const string TxnProbe = "MCP:manage_schedule/list_fields (rolled back)";
        private const string TxnAirflowBalance = "MCP:manage_schedule/airflow_balance";

        // The tolerance is a CALLER parameter, defaulting to 5 CFM.
        private const double DefaultToleranceCfm = 5.0;

        /// <summary>
        /// Clears the completion signal without touching RequestData, so the next WaitForCompletion
        /// waits for a fresh Execute run.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        public void SetParameters(ScheduleRequestInfo data)
        {
            RequestData = data;
            // Resetting here means that a wait started after this call cannot be satisfied by the
            // signal left over from the previous request.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            // One stopwatch times the whole call. Every action stops it just before building its
            // response, and the catch stops it for failures, so ms covers resolution, validation
            // and transaction time.
            var sw = Stopwatch.StartNew();
            // Shared with the chosen action, so warnings gathered before a throw survive into the
            // failure envelope.
            var warnings = new List<string>();
            // Set only where a real Transaction opens. Stays null otherwise.
            string txnStarted = null;

            try
            {
                // Case-insensitive on purpose.
                var info = RequestData ?? new ScheduleRequestInfo();
                // Trim and ToLowerInvariant let ' Get_Data ' dispatch to get_data. A null action
                // becomes the empty string, falls to the default branch and throws.
                switch ((info.Action ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "list":        Result = ListSchedules(sw, warnings); break;
                    case "list_fields": Result = ListFields(info, sw, warnings, ref txnStarted); break;
                    case "get_data":    Result = GetData(info, sw, warnings); break;
                    case "create":      Result = CreateSchedule(info, sw, warnings, ref txnStarted); break;
                    case "delete":      Result = DeleteSchedule(info, sw, warnings, ref txnStarted); break;
                    case "export":      Result = ExportSchedule(info, sw, warnings); break;
                    case "airflow_balance": Result = AirflowBalance(info, sw, warnings, ref txnStarted); break;
                    case "panel_schedule": Result = CreatePanelSchedule(info, sw, warnings, ref txnStarted); break;
                    default:
                        // This message becomes the error text of the failure envelope below, so
                        // the caller sees the list of valid actions.
                        throw new ArgumentException(
                            $"Unknown action '{info.Action}'. Valid actions are: list, list_fields, create, get_data, delete, " +
                            $"export, airflow_balance, panel_schedule. " +
                            $"Call list_fields before create - Revit's field names are localised and guessing them is the most common way a create produces an empty schedule.");
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // txn holds the name of any transaction started before the throw, and every action
                // has already rolled its own transaction back before rethrowing. The warnings are
                // returned under the _warnings key.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    txn = txnStarted,
                    ms = sw.ElapsedMilliseconds,
                    _warnings = warnings
                };
            }
            finally
            {
                // Signalled in finally so that a waiting caller is released even when an action
                // throws; Result has been assigned before this point.
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------------------------
        // list_schedules
        // ---------------------------------------------------------------------------------
        private object ListSchedules(Stopwatch sw, List<string> warnings)
        {
            // Collects every ViewSchedule, templates included, so that the loop below can count
            // the templates it excludes.
            var schedules = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .ToList();

            var items = new List<object>();
            int templates = 0, revisionSchedules = 0;

            foreach (var vs in schedules)
            {
                // A view template for a schedule is not a readable schedule. Exclude it and say so.
                if (vs.IsTemplate) { templates++; continue; }

                ScheduleDefinition def = null;
                // A schedule whose Definition cannot be read is still listed, with a null
                // category, false flags and a fieldCount of 0.
                try { def = vs.Definition; } catch { def = null; }

                // Revision schedules (OST_Revisions) are excluded; every sheet carries one.
                if (def != null && def.CategoryId != null
                    && def.CategoryId.GetValue() == (long)BuiltInCategory.OST_Revisions)
                {
                    revisionSchedules++;
                    continue;
                }

                // One entry per kept schedule. id is the numeric element id, and name and
                // categoryName fall back to null when Revit will not supply them.
                items.Add(new Dictionary<string, object>
                {
                    ["id"] = vs.Id.GetValue(),
                    ["name"] = SafeName(vs),
                    ["categoryName"] = CategoryNameOf(def),
                    ["isKeySchedule"] = def != null && def.IsKeySchedule,
                    ["isMaterialTakeoff"] = def != null && def.IsMaterialTakeoff,
                    ["fieldCount"] = def != null ? def.GetFieldCount() : 0,
                    // A schedule placed on a sheet is generally NOT the one to delete.
                    ["isPlacedOnSheet"] = IsPlacedOnSheet(vs)
                });
            }

            // The excluded counts go into warnings rather than into the list, so a caller can see
            // why the schedules array is shorter than the document's schedule count.
            if (templates > 0)
                warnings.Add($"{templates} schedule VIEW TEMPLATE(s) were excluded - they are not readable schedules.");
            if (revisionSchedules > 0)
                warnings.Add($"{revisionSchedules} <Revision Schedule>(s) were excluded - every sheet carries one and they are never the schedule being asked for.");

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["schedules"] = items
            };
        }

        // ---------------------------------------------------------------------------------
        // list_fields — builds a schedule inside a Transaction that is always rolled back.
        // ---------------------------------------------------------------------------------
        private object ListFields(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings,
            ref string txnStarted)
        {
            // Resolved before any transaction opens, so an unknown or absent category throws
            // without touching the document.
            ElementId catId = ResolveCategory(info.CategoryName);
            var fields = new List<object>();

            using (var t = new Transaction(_doc, TxnProbe))
            {
                t.Start();
                // Recorded right after Start so that, if CreateSchedule or the field enumeration
                // throws, the failure envelope names the probe transaction. The finally block has
                // already rolled it back by then.
                txnStarted = TxnProbe;
                try
                {
                    // This throwaway schedule exists only inside the transaction. Its schedulable
                    // fields are the same set that create later matches requested names against.
                    var schedule = ViewSchedule.CreateSchedule(_doc, catId);
                    ScheduleDefinition def = schedule.Definition;

                    foreach (SchedulableField sf in def.GetSchedulableFields())
                    {
                        string name;
                        // A field whose name cannot be read, or is blank, is dropped. Names are
                        // not de-duplicated, so two schedulable fields that share a name appear as
                        // two entries that differ in fieldType or parameterId.
                        try { name = sf.GetName(_doc); }
                        catch { continue; }
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        fields.Add(new Dictionary<string, object>
                        {
                            ["name"] = name,
                            ["fieldType"] = sf.FieldType.ToString(),
                            ["parameterId"] = sf.ParameterId != null
                                ? (object)sf.ParameterId.GetValue()
                                : null
                        });
                    }
                }
                finally
                {
                    // Runs on both success and failure; no path through this method commits.
                    t.RollBack();
                }
            }

            warnings.Add(
                "list_fields opened a Transaction and ROLLED IT BACK - the Revit API exposes " +
                "schedulable fields only on a real schedule, so one was built and discarded. " +
                "Nothing was committed and the document is unchanged.");

            sw.Stop();
            // Fields are sorted by name with the default string comparer, so same-named fields sit
            // next to each other. These are the collisions that create's ambiguity warning points
            // to.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["txn"] = null,
                ["categoryName"] = info.CategoryName,
                ["fields"] = fields.OrderBy(f => (string)((Dictionary<string, object>)f)["name"]).ToList()
            };
        }

        // ---------------------------------------------------------------------------------
        // create — transactional.
        // ---------------------------------------------------------------------------------
        private object CreateSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings,
            ref string txnStarted)
        {
            // Runs before the DryRun check, so a dry run still fails on an unknown or absent
            // category.
            ElementId catId = ResolveCategory(info.CategoryName);

            // DryRun: resolve the category, echo the requested field list, return. No transaction is opened.
            if (info.DryRun)
            {
                sw.Stop();
                // The dry-run plan echoes requestedFields untrimmed and unvalidated, and no
                // schedule id exists yet.
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        categoryName = info.CategoryName,
                        categoryId = catId.GetValue(),
                        requestedName = string.IsNullOrWhiteSpace(info.Name) ? null : info.Name,
                        requestedFields = info.Fields ?? new List<string>(),
                        nextStep = "dry_run resolves the category only. Field names are " +
                                   "NOT validated here - that needs a live ScheduleDefinition. Run " +
                                   "list_fields first if you want them checked before committing."
                    }
                };
            }

            ViewSchedule vs = null;
            var added = new List<string>();
            var missing = new List<string>();
            // Maps each trimmed requested name, case-insensitively, to the ScheduleField actually
            // added. This way sortGroupFields and totalFields can name only columns that this call
            // added.
            var added_sf_byRequestedName = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);

            using (var t = new Transaction(_doc, TxnCreate))
            {
                t.Start();
                txnStarted = TxnCreate;
                try
                {
                    // Everything from here to Commit runs inside the transaction. Any exception,
                    // including the zero-column one below, reaches the catch, which rolls back the
                    // new schedule and rethrows to Execute.
                    vs = ViewSchedule.CreateSchedule(_doc, catId);
                    ScheduleDefinition def = vs.Definition;

                    // Build a name -> SchedulableField lookup ONCE.
                    if (info.Fields != null && info.Fields.Count > 0)
                    {
                        // Buckets every schedulable field by name, case-insensitively, so 'area'
                        // and 'Area' share a bucket and a request in either case finds it.
                        var schedulable = new Dictionary<string, List<SchedulableField>>(StringComparer.OrdinalIgnoreCase);
                        foreach (SchedulableField sf in def.GetSchedulableFields())
                        {
                            string nm;
                            try { nm = sf.GetName(_doc); } catch { continue; }
                            if (string.IsNullOrWhiteSpace(nm)) continue;
                            if (!schedulable.TryGetValue(nm, out var bucket))
                            {
                                bucket = new List<SchedulableField>();
                                schedulable[nm] = bucket;
                            }
                            bucket.Add(sf);
                        }

                        // When the same name matches more than one schedulable field, prefer the
                        // Instance/ElementType one, and report the ambiguous pick rather than hide it.
                        var resolved = new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);
                        foreach (var kv in schedulable)
                        {
                            // A name owned by one field maps directly; a shared name goes through
                            // the ranking. For example, a name matching a Count field and an
                            // Instance field ranks them 1 and 0, so the Instance field is picked.
                            // Two rank-0 fields keep GetSchedulableFields order because OrderBy is
                            // stable.
                            if (kv.Value.Count == 1) { resolved[kv.Key] = kv.Value[0]; continue; }
                            SchedulableField pick = kv.Value
                                .OrderBy(f => FieldTypePreferenceRank(f.FieldType))
                                .First();
                            resolved[kv.Key] = pick;
                            // This warning is produced for every shared name in the category while
                            // the lookup is built, before the requested list is consulted.
                            warnings.Add(
                                $"Field name '{kv.Key}' matched {kv.Value.Count} schedulable fields ({string.Join(", ", kv.Value.Select(f => f.FieldType.ToString()))}); used the {pick.FieldType} one. If that is the wrong field, list_fields will show the collision so a different, more specific name can be found.");
                        }

                        // Each requested name is trimmed and looked up in the resolved map. A name
                        // requested twice is added twice and appears twice in added, while the
                        // handle map keeps the first ScheduleField.
                        foreach (string requested in info.Fields)
                        {
                            if (string.IsNullOrWhiteSpace(requested)) continue;
                            string key = requested.Trim();

                            ScheduleField added_sf = null;
                            if (resolved.TryGetValue(key, out SchedulableField sf))
                            {
                                try { added_sf = def.AddField(sf); added.Add(key); }
                                catch (Exception addEx) { missing.Add(key); warnings.Add($"Field '{key}' resolved but Revit refused to add it: {addEx.Message}"); }
                            }
                            else if (string.Equals(key, "Count", StringComparison.OrdinalIgnoreCase))
                            {
                                // Reached only when no schedulable field carries the name Count; a
                                // Count column is then added directly by field type.
                                try { added_sf = def.AddField(ScheduleFieldType.Count); added.Add(key); }
                                catch (Exception addEx) { missing.Add(key); warnings.Add($"Field 'Count' could not be added: {addEx.Message}"); }
                            }
                            else
                            {
                                // An unmatched name is skipped, not fatal, as long as at least one
                                // requested name was added.
                                missing.Add(key);
                            }

                            // Remember the live handle by the NAME THE CALLER USED, so sortGroupFields/totalFields can refer back to it.
                            if (added_sf != null && !added_sf_byRequestedName.ContainsKey(key))
                                added_sf_byRequestedName[key] = added_sf;
                        }

                        // For example, fields ['Length', 'Sise', 'Comments'] where only 'Sise'
                        // fails to match gives added ['Length', 'Comments'], missing ['Sise'] and
                        // this warning, and the schedule is still committed.
                        if (missing.Count > 0)
                            warnings.Add(
                                $"{missing.Count} requested field(s) did not match any schedulable field for this " +
                                $"category and were SKIPPED: {string.Join(", ", missing)}. " +
                                "Field names are Revit's own and are localised - call list_fields for the exact spellings.");

                        // Throws only when fields were requested and none could be added. The
                        // catch below then rolls the transaction back, so no empty schedule is
                        // left behind.
                        if (added.Count == 0)
                            throw new InvalidOperationException(
                                $"None of the {info.Fields.Count} requested field(s) matched a schedulable field for " +
                                $"category '{info.CategoryName}', so the schedule would have had zero columns. " +
                                $"Nothing was committed. Call list_fields with this category to get the exact names.");
                    }
                    else
                    {
                        // With no fields requested, added_sf_byRequestedName stays empty, so every
                        // sortGroupFields and totalFields entry below is skipped with a warning.
                        warnings.Add("No fields were requested, so the schedule was created with Revit's default columns. " +
                                     "Pass `fields` (see list_fields) to control them.");
                    }

                    // --- After-creation options, keyed by NAME against the fields added above.
                    //     Every skip or failure is a warnings entry, never a thrown exception.

                    // itemize. A refusal (e.g. on a key schedule) is reported as a warning.
                    if (info.Itemize.HasValue)
                    {
                        // Applied only when itemize was sent; when it is absent, the schedule
                        // keeps Revit's default itemization.
                        try { def.IsItemized = info.Itemize.Value; }
                        catch (Exception ex)
                        { warnings.Add($"itemize could not be applied: {ex.Message} (key schedules cannot be itemized)."); }
                    }

                    // sortGroupFields. Max FOUR are considered. CanSortByField is checked
                    // explicitly rather than letting the throw decide.
                    if (info.SortGroupFields != null && info.SortGroupFields.Count > 0)
                    {
                        // This warning depends only on the entry count. The loop below counts
                        // successful additions only, so skipped or refused entries do not use up
                        // one of the four slots.
                        if (info.SortGroupFields.Count > 4)
                            warnings.Add($"sortGroupFields has {info.SortGroupFields.Count} entries; Revit allows at most 4 sort/group fields. Only the first 4 were considered.");

                        int added_sortGroup = 0;
                        foreach (var sg in info.SortGroupFields)
                        {
                            if (added_sortGroup >= 4) break;
                            if (sg == null || string.IsNullOrWhiteSpace(sg.Field)) continue;

                            // Looked up by the trimmed name as the caller wrote it in fields,
                            // case-insensitively, and not by Revit's column heading.
                            string fieldKey = sg.Field.Trim();
                            if (!added_sf_byRequestedName.TryGetValue(fieldKey, out ScheduleField live))
                            {
                                warnings.Add($"sortGroupFields entry '{fieldKey}' does not match a field added to this schedule by this call, and was SKIPPED - it must name an entry from `fields`.");
                                continue;
                            }
                            // Checked before the sort field is built, so an unsortable column
                            // becomes a warning instead of an exception from AddSortGroupField.
                            if (!def.CanSortByField(live.FieldId))
                            {
                                warnings.Add($"Field '{fieldKey}' cannot be used to sort or group (e.g. it is a Count field) and was SKIPPED.");
                                continue;
                            }

                            // Descending defaults to false, which gives ascending order. Each
                            // Show* flag is set only when the caller sent it; otherwise the new
                            // ScheduleSortGroupField keeps its own default.
                            var ssg = new ScheduleSortGroupField(
                                live.FieldId,
                                (sg.Descending ?? false) ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending);
                            if (sg.ShowHeader.HasValue)      ssg.ShowHeader      = sg.ShowHeader.Value;
                            if (sg.ShowFooter.HasValue)      ssg.ShowFooter      = sg.ShowFooter.Value;
                            if (sg.ShowFooterCount.HasValue) ssg.ShowFooterCount = sg.ShowFooterCount.Value;
                            if (sg.ShowBlankLine.HasValue)   ssg.ShowBlankLine   = sg.ShowBlankLine.Value;

                            // The counter grows only when Revit accepts the field, and that
                            // counter is what the four-field cap above checks.
                            try { def.AddSortGroupField(ssg); added_sortGroup++; }
                            catch (Exception ex)
                            { warnings.Add($"Field '{fieldKey}' could not be added as a sort/group field: {ex.Message}"); }
                        }
                    }

                    // showGrandTotal.
                    if (info.ShowGrandTotal.HasValue)
                    {
                        // A failure here is logged as a warning, and the remaining options still
                        // run.
                        try { def.ShowGrandTotal = info.ShowGrandTotal.Value; }
                        catch (Exception ex)
                        { warnings.Add($"showGrandTotal could not be applied: {ex.Message}"); }
                    }

                    // totalFields. Sets ScheduleFieldDisplayType.Totals for each named field
                    // that CanTotal() accepts.
                    if (info.TotalFields != null && info.TotalFields.Count > 0)
                    {
                        // Each named field must be one that this call added and must pass
                        // CanTotal. On success, its display type switches to Totals.
                        foreach (string tf in info.TotalFields)
                        {
                            if (string.IsNullOrWhiteSpace(tf)) continue;
                            string fieldKey = tf.Trim();

                            if (!added_sf_byRequestedName.TryGetValue(fieldKey, out ScheduleField live))
                            {
                                warnings.Add($"totalFields entry '{fieldKey}' does not match a field added to this schedule by this call, and was SKIPPED - it must name an entry from `fields`.");
                                continue;
                            }
                            if (!live.CanTotal())
                            {
                                warnings.Add($"Field '{fieldKey}' cannot be totaled and was SKIPPED.");
                                continue;
                            }
                            try { live.DisplayType = ScheduleFieldDisplayType.Totals; }
                            catch (Exception ex)
                            { warnings.Add($"Field '{fieldKey}' could not be set to show totals: {ex.Message}"); }
                        }
                    }

                    // Requested Name, applied last. A rename failure is a warning, not a throw.
                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        // The name is trimmed before use. If Revit rejects it, the rejection is
                        // kept as a warning, and the committed schedule is returned under its
                        // default name.
                        string requestedName = info.Name.Trim();
                        try { vs.Name = requestedName; }
                        catch (Exception ex)
                        {
                            warnings.Add($"The schedule was created but could not be named '{requestedName}': " +
                                         $"{ex.Message}. It kept Revit's default name, reported below.");
                        }
                    }

                    // Commit comes after the rename, so the fields, options and name land in a
                    // single transaction, and therefore a single undo step.
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            // vs is always set when control reaches here, because any failure before Commit
            // rethrows. The name is re-read after the commit, so it is either the requested name
            // or Revit's default.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { vs.Id.GetValue().ToString() },
                ["txn"] = TxnCreate,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["schedule"] = new
                {
                    id = vs.Id.GetValue(),
                    name = SafeName(vs),
                    categoryName = info.CategoryName,
                    fieldsAdded = added,
                    fieldsSkipped = missing
                }
            };
        }

        // ---------------------------------------------------------------------------------
        // get_data — read the schedule's body rows as text.
        // ---------------------------------------------------------------------------------
        private object GetData(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            // Throws with a list of candidate schedules when the target cannot be identified.
            ViewSchedule vs = ResolveSchedule(info);

            int maxRows = info.MaxRows.HasValue ? info.MaxRows.Value : DefaultMaxRows;
            // A non-positive maxRows is treated as if it were omitted, not as an error.
            if (maxRows <= 0) maxRows = DefaultMaxRows;
            if (maxRows > MaxMaxRows)
            {
                warnings.Add($"maxRows {maxRows} exceeds the handler cap; using {MaxMaxRows}.");
                maxRows = MaxMaxRows;
            }

            var headings = new List<string>();
            // Hidden fields are listed in headings but left out of visibleHeadings, which is the
            // list passed to the row reader for heading-row detection.
            var visibleHeadings = new List<string>();
            // These defaults (headers shown, no header or footer groups) are what remain if the
            // definition cannot be read.
            bool showHeaders = true;
            bool hasHeaderOrFooterGroups = false;
            try
            {
                ScheduleDefinition def = vs.Definition;
                showHeaders = def.ShowHeaders;

                int fieldCount = def.GetFieldCount();
                for (int i = 0; i < fieldCount; i++)
                {
                    ScheduleField f = def.GetField(i);
                    headings.Add(f.ColumnHeading);
                    if (!f.IsHidden)
                        visibleHeadings.Add(f.ColumnHeading);
                }

                // Any sort/group level with a header or footer means the body contains group rows
                // that the cell text cannot tell apart from data rows, hence the warning below.
                int groups = def.GetSortGroupFieldCount();
                for (int g = 0; g < groups; g++)
                {
                    ScheduleSortGroupField sgf = def.GetSortGroupField(g);
                    if (sgf.ShowHeader || sgf.ShowFooter)
                        hasHeaderOrFooterGroups = true;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Column headings could not be read: {ex.Message}");
            }

            // Counts come from the body section, so rowCount includes heading, blank and group
            // rows, not just element rows.
            TableSectionData tsd = vs.GetTableData().GetSectionData(SectionType.Body);
            int totalRows = tsd.NumberOfRows;
            int colCount = tsd.NumberOfColumns;

            // Heading detection, blank filtering and truncation are the helper's; cell reads stay here.
            ScheduleBodyRead read = ScheduleRowRules.Read(
                totalRows,
                r =>
                {
                    // Reads one body row by index. A cell whose text cannot be read becomes null
                    // instead of aborting the whole read.
                    var row = new List<string>(colCount);
                    for (int c = 0; c < colCount; c++)
                    {
                        string text;
                        try { text = vs.GetCellText(SectionType.Body, r, c); }
                        catch { text = null; }
                        row.Add(text);
                    }
                    return row;
                },
                visibleHeadings,
                showHeaders,
                maxRows);

            // Relevant only when the schedule shows headers; when it does not, no heading row is
            // expected.
            if (showHeaders && !read.HeadingRowFound)
                warnings.Add(
                    $"Schedule '{SafeName(vs)}' shows headers, but no row in the first " +
                    "6 body rows equals its visible column headings, " +
                    "so no row was skipped as a heading; check rows[0].");

            if (hasHeaderOrFooterGroups)
                warnings.Add(
                    $"Schedule '{SafeName(vs)}' groups with header or footer rows; those rows are returned as rows (the API gives no row kind).");

            // For example, a body of 2,500 rows with maxRows 200 returns 200 rows with truncated
            // true, and this warning cites both numbers.
            if (read.Truncated)
                warnings.Add(
                    $"Schedule '{SafeName(vs)}' has more data rows than the {maxRows} returned " +
                    $"({totalRows} rows in its body section, heading and blank rows included). Any total " +
                    "or count computed from this result is a total OF THE TRUNCATION, not of the schedule.");

            sw.Stop();
            // headings is read from the definition, while rows and columnCount come from the table
            // data. Because they come from different sources, compare their lengths before pairing
            // headings with cells.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["schedule"] = new
                {
                    id = vs.Id.GetValue(),
                    name = SafeName(vs)
                },
                ["headings"] = headings,
                ["headingRows"] = read.HeadingRows,
                ["rowCount"] = totalRows,
                ["columnCount"] = colCount,
                ["returnedRows"] = read.Rows.Count,
                ["blankRowsSkipped"] = read.BlankRowsSkipped,
                ["truncated"] = read.Truncated,
                // Cell values are strings as Revit renders them; they are NOT unit-converted here.
                ["rows"] = read.Rows
            };
        }

        // ---------------------------------------------------------------------------------
        // delete — transactional
        // ---------------------------------------------------------------------------------
        private object DeleteSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings,
            ref string txnStarted)
        {
            // The id, name and sheet placement are captured before deletion, because the element
            // is gone afterwards and the response still reports them.
            ViewSchedule vs = ResolveSchedule(info);
            long id = vs.Id.GetValue();
            var name = SafeName(vs);
            bool onSheet = IsPlacedOnSheet(vs);

            // Placement on a sheet only produces a warning; it never blocks the delete.
            if (onSheet)
                warnings.Add(
                    $"Schedule '{name}' is PLACED ON A SHEET. Deleting it removes it from that sheet too, leaving a gap in the drawing set.");

            // DryRun → plan only. The on-sheet warning is still returned.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        schedule = new
                        {
                            scheduleId = id,
                            scheduleName = name,
                            isPlacedOnSheet = onSheet
                        }
                    }
                };
            }

            // Reached only without DryRun. Unlike export, delete has no approve flag.
            using (var t = new Transaction(_doc, TxnDelete))
            {
                t.Start();
                txnStarted = TxnDelete;
                try
                {
                    // Any exception from Delete rolls the transaction back and reaches Execute's
                    // catch with txn set to the delete transaction's name.
                    _doc.Delete(vs.Id);
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { id.ToString() },
                ["txn"] = TxnDelete,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["deleted"] = new { id, name }
            };
        }

        // ---------------------------------------------------------------------------------
        // export — transactionless. Writes the schedule to a .csv/.txt file via ViewSchedule.Export.
        // ---------------------------------------------------------------------------------
        private object ExportSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            // The schedule is resolved first, so a bad scheduleId fails before any path check.
            ViewSchedule vs = ResolveSchedule(info);

            if (string.IsNullOrWhiteSpace(info.FilePath))
                throw new ArgumentException(
                    "export requires an absolute filePath ending .csv or .txt. This handler never invents an output path and never writes beside the model.");

            string fullPath = info.FilePath.Trim();
            // 'D:\out\ducts.CSV' passes because the comparison ignores case. 'D:\out\ducts' has an
            // empty extension and 'ducts.xlsx' has the wrong one, so both are rejected.
            string ext = Path.GetExtension(fullPath);
            // Rejected BEFORE approve, so a plan call and a committing call fail identically
            // on a bad extension.
            if (!string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"filePath must end .csv or .txt (got '{ext}'). ViewSchedule.Export writes a delimited text file; naming it anything else would misdescribe it.");

            // For example, 'exports\ducts.csv' is rejected here, while 'C:\exports\ducts.csv' goes
            // on to the directory check.
            if (!Path.IsPathRooted(fullPath))
                throw new ArgumentException(
                    $"filePath must be ABSOLUTE (got '{fullPath}'). A relative path would resolve against " +
                    "Revit's working directory, which is not where anyone expects their export to land.");

            // ViewSchedule.Export takes a folder and a file name separately, so the absolute path
            // is split here.
            string dir = Path.GetDirectoryName(fullPath);
            string file = Path.GetFileName(fullPath);

            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new ArgumentException(
                    $"The output directory does not exist: '{dir}'. This handler does not create directories - " +
                    "that would be a filesystem write nobody asked for.");

            // Read before writing, so the plan can warn about an overwrite and the approved run
            // can report that one happened.
            bool fileExisted = File.Exists(fullPath);

            // Writing a file requires explicit approval.
            if (!info.Approve)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = false,
                    ["error"] = "export writes a file to disk and requires explicit approval. " +
                                "Re-run with approve:true once a human has seen the plan below.",
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["txn"] = null,
                    ["plan"] = new
                    {
                        id = vs.Id.GetValue(),
                        name = SafeName(vs),
                        filePath = fullPath,
                        willOverwriteExistingFile = fileExisted
                    }
                };
            }

            if (fileExisted)
                warnings.Add($"Overwrote an existing file at '{fullPath}'.");

            // Uses the default export options; the delimiter and text qualifier are whatever
            // ViewScheduleExportOptions starts with.
            var options = new ViewScheduleExportOptions();

            // No transaction is needed, because exporting writes a file and leaves the document
            // unchanged.
            vs.Export(dir, file, options);

            // -1 marks a size that could not be measured. Both -1 and 0 trigger the empty-file
            // warning below, while ok stays true.
            long size = -1;
            try { size = new FileInfo(fullPath).Length; }
            catch { size = -1; }

            // An empty file is warned rather than failed.
            if (size <= 0)
                warnings.Add($"Revit reported no error but the file at '{fullPath}' is empty or could not be measured. Check the schedule actually has rows before trusting this export.");

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["txn"] = null,
                ["exported"] = new
                {
                    id = vs.Id.GetValue(),
                    name = SafeName(vs),
                    filePath = fullPath,
                    bytes = size
                }
            };
        }

        // ---------------------------------------------------------------------------------
        // airflow_balance — reads specified and actual supply airflow per space, computes the
        // balance against a tolerance, and (unless dry run) creates a 4-column Spaces schedule
        // (Number, Name, Specified Supply Airflow, Actual Supply Airflow). The difference column
        // and conditional highlight are not authored; a warning explains how to add them in the UI.
        // ---------------------------------------------------------------------------------
        private object AirflowBalance(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings,
            ref string txnStarted)
        {
            // Without toleranceCfm the tolerance is 5. A space with 500 specified and 493 actual
            // differs by 7 and is outside; one with 500 and 503 differs by -3 and is within. A
            // negative tolerance puts every space outside, because the absolute difference is
            // never below zero.
            double tolerance = info.ToleranceCfm ?? DefaultToleranceCfm;

            Category cat = null;
            // Checked first, so a project without Spaces fails with an explanation before any
            // reading or transaction takes place.
            try { cat = Category.GetCategory(_doc, BuiltInCategory.OST_MEPSpaces); }
            catch { cat = null; }
            if (cat == null)
                throw new ArgumentException(
                    "This document has no OST_MEPSpaces category - Spaces have never been placed in this project. " +
                    "airflow_balance needs Spaces to read airflow from; place some (Analyze > Zone/Space) before calling this action.");

            // Read the per-space airflow BEFORE touching the DB.
            var spaces = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .ToList();

            // The list and counters are built from parameters alone, so dry-run and committed
            // calls report the same balance and summary.
            var balance = new List<object>();
            // maxDiff starts at 0, so a document with no spaces reports 0 rather than an undefined
            // maximum.
            double maxDiff = 0;
            int within = 0, outside = 0;
            int missingSpecified = 0, missingActual = 0;
            foreach (var el in spaces)
            {
                string roomNumber = SafeParamText(el, BuiltInParameter.ROOM_NUMBER);
                string roomName = SafeParamText(el, BuiltInParameter.ROOM_NAME);
                // ReadCfm returns 0 for an absent or empty value and increments the matching
                // counter. For example, 400 specified with no actual value gives a differenceCfm
                // of 400, which is outside the default tolerance.
                double specified = ReadCfm(el, BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, ref missingSpecified);
                double actual = ReadCfm(el, BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, ref missingActual);
                // A positive difference means the space receives less air than specified; a
                // negative one means it receives more.
                double diff = specified - actual;
                double absDiff = Math.Abs(diff);
                bool withinTol = absDiff <= tolerance;
                if (withinTol) within++; else outside++;
                if (absDiff > maxDiff) maxDiff = absDiff;

                balance.Add(new Dictionary<string, object>
                {
                    ["spaceId"] = el.Id.GetValue().ToString(),
                    ["number"] = roomNumber,
                    ["name"] = roomName,
                    ["specifiedCfm"] = specified,
                    ["actualCfm"] = actual,
                    ["differenceCfm"] = diff,
                    ["withinTolerance"] = withinTol
                });
            }

            if (missingSpecified > 0)
                warnings.Add($"{missingSpecified} space(s) had no readable 'Specified Supply Airflow' value and were treated as 0 CFM.");
            if (missingActual > 0)
                warnings.Add($"{missingActual} space(s) had no readable 'Actual Supply Airflow' value and were treated as 0 CFM.");
            if (spaces.Count == 0)
                warnings.Add("This document has no OST_MEPSpaces elements. balance is empty and the schedule (if created) would have zero rows.");

            var summary = new Dictionary<string, object>
            {
                ["spaces"] = spaces.Count,
                ["withinTolerance"] = within,
                ["outsideTolerance"] = outside,
                ["maxAbsDifferenceCfm"] = maxDiff,
                ["toleranceCfm"] = tolerance
            };

            // This warning is added on every call, dry run or not, and it embeds the tolerance
            // that was used.
            warnings.Add(
                $"Difference column and the ±{tolerance} CFM highlight cannot be authored through the Revit API. " +
                "Differences above are computed by Gardetec from parameter values at this moment and go stale on model change. " +
                "To add them in Revit: Edit Schedule > Calculated Value 'Difference' = Specified Supply Airflow - Actual Supply Airflow; " +
                "a hidden calculated value abs(Specified Supply Airflow - Actual Supply Airflow); " +
                "Formatting > Conditional Format on it > " + tolerance + " CFM.");

            // DryRun → return the balance and the column set WITHOUT opening a transaction.
            if (info.DryRun)
            {
                // No schedule is built here, so whether each of the four columns is schedulable in
                // this document is only known on a committed run.
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["plan"] = new
                    {
                        categoryName = "OST_MEPSpaces",
                        categoryId = cat.Id.GetValue(),
                        requestedName = string.IsNullOrWhiteSpace(info.Name) ? null : info.Name,
                        columns = new[] { "Number", "Name", "Specified Supply Airflow", "Actual Supply Airflow" },
                        toleranceCfm = tolerance
                    },
                    ["balance"] = balance,
                    ["summary"] = summary,
                    ["warnings"] = warnings
                };
            }

            ViewSchedule vs = null;
            using (var t = new Transaction(_doc, TxnAirflowBalance))
            {
                t.Start();
                txnStarted = TxnAirflowBalance;
                try
                {
                    // Columns are added by built-in parameter id, not by localized name, in the
                    // order Number, Name, Specified, Actual. Each missing column is warned about
                    // and omitted rather than failing the transaction.
                    vs = ViewSchedule.CreateSchedule(_doc, cat.Id);
                    ScheduleDefinition def = vs.Definition;

                    AddInstanceFieldByParameter(def, BuiltInParameter.ROOM_NUMBER, "Number", warnings);
                    AddInstanceFieldByParameter(def, BuiltInParameter.ROOM_NAME, "Name", warnings);
                    AddInstanceFieldByParameter(def, BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, "Specified Supply Airflow", warnings);
                    AddInstanceFieldByParameter(def, BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, "Actual Supply Airflow", warnings);

                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        string requestedName = info.Name.Trim();
                        try { vs.Name = requestedName; }
                        catch (Exception ex)
                        {
                            warnings.Add($"The schedule was created but could not be named '{requestedName}': " +
                                         $"{ex.Message}. It kept Revit's default name, reported below.");
                        }
                    }

                    // Commits even when some or all of the columns were omitted, in which case the
                    // schedule has fewer than four columns.
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            // scheduleId repeats elementIds[0] as a single string.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { vs.Id.GetValue().ToString() },
                ["txn"] = TxnAirflowBalance,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["scheduleId"] = vs.Id.GetValue().ToString(),
                ["scheduleName"] = SafeName(vs),
                ["balance"] = balance,
                ["summary"] = summary
            };
        }

        // Finds the Instance schedulable field whose ParameterId is the given BuiltInParameter and adds it.
        // A missing or refused field is reported in warnings, not thrown.
        private static void AddInstanceFieldByParameter(ScheduleDefinition def, BuiltInParameter bip, string label, List<string> warnings)
        {
            // Parameter ids are compared through GetValue, so the built-in parameter is found
            // whatever its displayed, localized field name is.
            ElementId wantParam = new ElementId(bip);
            SchedulableField matched = null;
            foreach (SchedulableField sf in def.GetSchedulableFields())
            {
                // Only Instance fields qualify, and the first match in GetSchedulableFields order
                // wins.
                if (sf.FieldType == ScheduleFieldType.Instance && sf.ParameterId != null && sf.ParameterId.GetValue() == wantParam.GetValue())
                {
                    matched = sf;
                    break;
                }
            }
            if (matched == null)
            {
                // label feeds only these warnings; the added column keeps Revit's own heading.
                warnings.Add($"Column '{label}' is not a schedulable Instance field on OST_MEPSpaces in this document and was OMITTED from the schedule. The balance[] numbers are unaffected - they are read directly from parameters, not from this column.");
                return;
            }

            try { def.AddField(matched); }
            catch (Exception ex) { warnings.Add($"Column '{label}' resolved but Revit refused to add it: {ex.Message}"); }
        }

        private static string SafeParamText(Element el, BuiltInParameter bip)
        {
            try
            {
                // Text parameters are returned as stored; other types use AsValueString, Revit's
                // formatted display text with units. A missing parameter or any failure yields
                // null.
                Parameter p = el.get_Parameter(bip);
                if (p == null) return null;
                return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            }
            catch { return null; }
        }

        /// <summary>
        /// failures is one counter per parameter, shared across all spaces, so each space adds at
        /// most one to each counter.
        /// </summary>
        private static double ReadCfm(Element el, BuiltInParameter bip, ref int failures)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p == null || !p.HasValue) { failures++; return 0.0; }
                // The stored value is in Revit's internal units and is converted to cubic feet per
                // minute, the unit the tolerance is expressed in.
                return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.CubicFeetPerMinute);
            }
            catch { failures++; return 0.0; }
        }

        /// <summary>
        /// The lower rank wins in CreateSchedule's OrderBy. Instance and ElementType tie at 0, and
        /// every other field type ranks 1.
        /// </summary>
        private static int FieldTypePreferenceRank(ScheduleFieldType type)
        {
            switch (type)
            {
                case ScheduleFieldType.Instance:
                case ScheduleFieldType.ElementType:
                    return 0;
                default:
                    return 1;
            }
        }

        // ---------------------------------------------------------------------------------
        // Resolution helpers
        // ---------------------------------------------------------------------------------

        /// <summary>
        /// categoryName must be a BuiltInCategory name (e.g. OST_DuctCurves, OST_MechanicalEquipment).
        /// Strict resolver — there is no silent fallback. An unknown name is a caller error.
        /// </summary>
        private ElementId ResolveCategory(string categoryName)
        {
            // For example, ' ost_ductcurves ' is trimmed and then parsed, ignoring case, into
            // OST_DuctCurves.
            if (string.IsNullOrWhiteSpace(categoryName))
                throw new ArgumentException(
                    "This action requires 'categoryName' - the BuiltInCategory the schedule is OF, e.g. OST_DuctCurves, " +
                    "OST_DuctTerminal, OST_MechanicalEquipment, OST_Rooms, OST_MEPSpaces.");

            string requested = categoryName.Trim();

            // IsDefined rejects numeric strings that TryParse accepts but that are not a named
            // BuiltInCategory value.
            if (!Enum.TryParse<BuiltInCategory>(requested, true, out var biEnum) ||
                !Enum.IsDefined(typeof(BuiltInCategory), biEnum))
                throw new ArgumentException(
                    $"Unknown category '{requested}'. Category names are BuiltInCategory values, e.g. " +
                    $"OST_DuctCurves, OST_DuctTerminal, OST_DuctFitting, OST_MechanicalEquipment, OST_PipeCurves, " +
                    $"OST_Rooms, OST_MEPSpaces, OST_Walls, OST_Doors.");

            // A valid BuiltInCategory can still be ABSENT from this document. Say THAT, not "not found".
            Category category = null;
            // GetCategory returning null and GetCategory throwing are treated the same way: the
            // category is reported as absent from this document.
            try { category = Category.GetCategory(_doc, biEnum); }
            catch { category = null; }

            if (category == null)
                throw new ArgumentException(
                    $"Category '{requested}' is a valid BuiltInCategory but is not present in this document " +
                    $"(it may belong to a discipline this project does not use). " +
                    $"Revit cannot schedule a category it does not have.");

            return category.Id;
        }

        /// <summary>
        /// Resolves by scheduleId if given, otherwise by scheduleName.
        /// </summary>
        private ViewSchedule ResolveSchedule(ScheduleRequestInfo info)
        {
            // Templates are excluded from both lookups and from the candidate list; revision
            // schedules are not.
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate)
                .ToList();

            // scheduleId takes precedence; when it is given, scheduleName is ignored even if it
            // names a different schedule.
            if (!string.IsNullOrWhiteSpace(info.ScheduleId))
            {
                // The id must be a whole number such as '123456'; anything else throws before the
                // search.
                if (!long.TryParse(info.ScheduleId.Trim(), out long wanted))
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
                // Exact-case match wins; the case-insensitive pass runs only when
                // no exact match exists.
                var exact = all.Where(v => string.Equals(SafeName(v), want, StringComparison.Ordinal)).ToList();
                // Suppose schedules 'Duct' and 'DUCT' both exist. Requesting 'Duct' matches
                // exactly and returns that one. Requesting 'duct' has no exact match, so the
                // case-insensitive pass finds both and the call throws, asking for scheduleId.
                var byName = exact.Count > 0
                    ? exact
                    : all.Where(v => string.Equals(SafeName(v), want, StringComparison.OrdinalIgnoreCase)).ToList();

                if (byName.Count == 0)
                    throw new ArgumentException(
                        $"No schedule named '{want}'. Available: {Candidates(all)}");
                if (byName.Count > 1)
                    throw new ArgumentException(
                        $"{byName.Count} schedules are named '{want}' (ids " +
                        $"{string.Join(", ", byName.Select(v => v.Id.GetValue()))}). Pass scheduleId to say which one.");
                return byName[0];
            }

            throw new ArgumentException(
                $"This action requires either scheduleId or scheduleName. Available: {Candidates(all)}");
        }

        private static string Candidates(List<ViewSchedule> all)
        {
            if (all.Count == 0) return "(this document contains no schedules)";
            // Sorted by name and capped at 25. For example, 30 schedules list the first 25
            // followed by ', ... 5 more'.
            return string.Join(", ",
                all.OrderBy(v => SafeName(v)).Take(25).Select(v => $"'{SafeName(v)}' ({v.Id.GetValue()})"))
                + (all.Count > 25 ? $", ... {all.Count - 25} more" : "");
        }

        private string CategoryNameOf(ScheduleDefinition def)
        {
            try
            {
                // A null, invalid or unresolvable category id yields null, as does any exception.
                if (def == null || def.CategoryId == null || def.CategoryId == ElementId.InvalidElementId)
                    return null;
                Category c = Category.GetCategory(_doc, def.CategoryId);
                return c != null ? c.Name : null;
            }
            catch { return null; }
        }

        private bool IsPlacedOnSheet(ViewSchedule vs)
        {
            try
            {
                // Scans every schedule placement in the document on each call, and ListSchedules
                // calls it once per listed schedule. Any failure is reported as not placed.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Any(i => i.ScheduleId == vs.Id);
            }
            catch { return false; }
        }

        private static string SafeName(Element el)
        {
            // Returns null instead of throwing, so one unreadable name does not abort a listing or
            // a response.
            try { return el.Name; }
            catch { return null; }
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, which is ten seconds by
        /// default. Read Result only after a true return.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) =>
            _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Manage Schedule";

        // ---------------------------------------------------------------------------------
        // panel_schedule — creates an instance panel schedule view for an electrical panel
        // and reports the panel's per-phase apparent loads.
        // ---------------------------------------------------------------------------------
        private object CreatePanelSchedule(ScheduleRequestInfo info, Stopwatch sw, List<string> warnings,
            ref string txnStarted)
        {
            // panelId is checked and the element resolved before any transaction opens, so every
            // input error throws with the document untouched.
            if (string.IsNullOrWhiteSpace(info.PanelId))
            {
                throw new ArgumentException(
                    "action 'panel_schedule' requires panelId (the electrical panel element).");
            }
            // The id is parsed as an Int32; text that is not an integer within that range is
            // rejected here.
            if (!int.TryParse(info.PanelId.Trim(), out int panelInt))
            {
                throw new ArgumentException($"panelId '{info.PanelId}' is not a valid integer element id.");
            }

            Element panel = _doc.GetElement(new ElementId(panelInt));
            if (panel == null)
            {
                throw new ArgumentException($"panelId '{info.PanelId}' matches no element in this document.");
            }
            // Only the element's class is checked here. Whether it really is a panel is left to
            // CreateInstanceView, and a failure there rolls back the transaction below.
            if (!(panel is FamilyInstance))
            {
                throw new ArgumentException(
                    $"panelId '{info.PanelId}' resolves to a {panel.GetType().Name} ('{panel.Name}', category " +
                    $"'{panel.Category?.Name ?? "none"}'), not a family instance. A panel schedule is built for an " +
                    "electrical panel.");
            }

            Autodesk.Revit.DB.Electrical.PanelScheduleView view;
            // The response's txn field reports this same transaction name.
            using (var t = new Transaction(_doc, "MCP:manage_schedule"))
            {
                t.Start();
                txnStarted = "MCP:manage_schedule";
                try
                {
                    view = Autodesk.Revit.DB.Electrical.PanelScheduleView.CreateInstanceView(_doc, panel.Id);
                    if (view == null)
                    {
                        throw new InvalidOperationException(
                            $"PanelScheduleView.CreateInstanceView returned null for panel '{panel.Name}'.");
                    }

                    // Apply the caller's Name BEFORE commit; a rename failure surfaces as a warning.
                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        // The caller's name is applied exactly as given, without trimming.
                        try { ((Element)view).Name = info.Name; }
                        catch (Exception nameEx)
                        {
                            warnings.Add(
                                $"Panel schedule created but failed to set Name to '{info.Name}': {nameEx.Message}. " +
                                "It keeps Revit's default name.");
                        }
                    }

                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            // Per-phase apparent loads (internal units). An absent parameter reports null.
            var pb = new[]
            {
                new { phase = "A", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA },
                new { phase = "B", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB },
                new { phase = "C", bip = BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC }
            };
            // Loads are read from the panel's own parameters after the commit, not from the new
            // view.
            var loads = new List<object>();
            // The extremes start at opposite ends of the double range, so the first value read
            // becomes both the maximum and the minimum.
            double loadMax = double.MinValue, loadMin = double.MaxValue;
            int loadedCount = 0;
            foreach (var spec in pb)
            {
                // A phase whose parameter is missing, empty, not a double or throws on read
                // reports a null value and null formatted text, and is left out of the extremes.
                double? v = null; string disp = null;
                try
                {
                    Parameter p = panel.get_Parameter(spec.bip);
                    if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    {
                        v = p.AsDouble();
                        disp = p.AsValueString();
                    }
                }
                catch { }
                loads.Add(new { phase = spec.phase, valueInternal = v, valueFormatted = disp });
                if (v.HasValue) { if (v.Value > loadMax) loadMax = v.Value; if (v.Value < loadMin) loadMin = v.Value; loadedCount++; }
            }
            // For example, phase A at 1200, B at 900 and C unreadable gives loadedCount 2 and an
            // imbalance of 300 in internal units. With fewer than two readable phases, the
            // imbalance is null.
            double? imbalance = loadedCount >= 2 ? (double?)(loadMax - loadMin) : null;

            // The view is already committed at this point, so unreadable loads are a warning, not
            // a failure.
            if (loadedCount == 0)
            {
                warnings.Add(
                    "The panel schedule was created, but no per-phase apparent load could be read from the panel " +
                    "(RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA/B/C are absent or empty). The view exists; " +
                    "the balance figures do not come from it.");
            }

            sw.Stop();
            // This envelope is an anonymous object. Its warnings are under the _warnings key, and
            // its ids are strings.
            return new
            {
                ok = true,
                elementIds = new[] { view.Id.GetValue().ToString() },
                txn = txnStarted,
                ms = sw.ElapsedMilliseconds,
                _warnings = warnings,
                schedule = new
                {
                    id = view.Id.GetValue().ToString(),
                    name = SafeViewName(view),
                    panelId = panel.Id.GetValue().ToString(),
                    panelName = panel.Name,
                    loads = loads,
                    loadImbalanceInternal = imbalance
                }
            };
        }

        private static string SafeViewName(View v)
        {
            // A null view, or any exception from reading Name, yields null.
            try { return v != null ? ((Element)v).Name : null; } catch (Exception) { return null; }
        }
    }
}
