/*
 * Validates a create-view request, then either reports what it resolved (dry run) or creates the
 * view inside one Revit transaction and checks it by reading it back. Execute runs all validation
 * and lookups before any transaction is opened, so a bad argument never leaves a partial view. On
 * commit it creates the view, renames it, and then ApplyAfterCreation sets the template, scale and
 * discipline and compares them after a regeneration. Any exception in the transaction rolls it
 * back and becomes a success=false Result. The finally block always signals the shared event, so a
 * caller blocked in WaitForCompletion can then read Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Handles the <c>create_view</c> MCP tool: one new view (plan, ceiling,
    /// section, 3D, drafting, or a duplicate of an existing view), optionally
    /// renamed, given a template/scale/discipline, with a written-vs-readback
    /// fidelity gate.
    /// </summary>
    public class CreateViewEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Names the Revit transaction and is echoed as transactionName in every result that
        /// reached the commit stage.
        /// </summary>
        private const string TransactionName = "MCP:create_view";
        /// <summary>
        /// Caps every candidate list that is appended to error messages, so a large model never
        /// produces an unbounded message.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Set by SetParameters before the handler runs; Execute fails with a message result when
        /// it is still null.
        /// </summary>
        public ViewCreationInfo ViewData { get; private set; }
        public object Result { get; private set; }
        /// <summary>
        /// Starts unsignaled; Execute signals it in its finally block, and SetParameters or
        /// ResetCompletion must clear it before the next run, because a ManualResetEvent stays
        /// signaled until reset.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private UIApplication _uiApp;
        /// <summary>
        /// Both properties read through _uiApp, which Execute assigns first, so every helper below
        /// that touches _doc is valid only once Execute has begun.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Clears the completion signal without changing ViewData, so a later WaitForCompletion
        /// blocks until the next Execute finishes.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }

        /// <summary>
        /// Stores the request and clears the completion signal in one call, so a waiter cannot see
        /// the signal left over from the previous run.
        /// </summary>
        public void SetParameters(ViewCreationInfo data)
        {
            ViewData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Any exception, from validation or from inside the transaction, is caught below and
        /// turned into Result, so this method never throws to its caller.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true only after trans.Start, so a failure result reports a transaction name
            // only when one was actually opened.
            bool transactionOpened = false;

            try
            {
                // A missing request is thrown here and reported through the outer catch like any
                // other argument error.
                var request = ViewData ?? throw new ArgumentNullException(nameof(ViewData), "No view data provided");

                // Throws for an unknown or unsupported kind, so every later branch can rely on one
                // of the six lower-case values.
                string kind = NormalizeKind(request.Kind);
                bool isDuplicate = kind == "duplicate";

                // --- Duplicate-only resolution (dry_run too) --------------------
                View source = null;
                ViewDuplicateOption duplicateOption = ViewDuplicateOption.Duplicate;
                if (isDuplicate)
                {
                    // A copy keeps its source's level, family type and extents, so these arguments
                    // are refused outright rather than silently ignored.
                    if (!string.IsNullOrWhiteSpace(request.LevelId) || !string.IsNullOrWhiteSpace(request.LevelName)
                        || !string.IsNullOrWhiteSpace(request.ViewFamilyTypeId) || !string.IsNullOrWhiteSpace(request.ViewFamilyTypeName)
                        || request.SectionBoxMm != null)
                        throw new ArgumentException(
                            "create_view kind:'duplicate' keeps its source's level, view family type and extents; " +
                            "levelId, levelName, viewFamilyTypeId, viewFamilyTypeName and sectionBoxMm have no effect on it and are refused.");

                    // Passing null as the name means the source view can only be found by id.
                    ElementId sourceId = ResolveByIdOrName<View>(request.SourceViewId, null, "Source view");
                    if (sourceId == null)
                        throw new ArgumentException("create_view kind:'duplicate' requires sourceViewId - there is no default view to copy.");
                    source = (View)_doc.GetElement(sourceId);
                    // A template is itself a View element, so it is refused here explicitly.
                    if (source.IsTemplate)
                        throw new ArgumentException($"create_view kind:'duplicate': view {sourceId.GetValue()} '{source.Name}' is a view template; duplicate a view, not a template.");

                    // Enum.Parse throws for a name that is not a ViewDuplicateOption member, which
                    // reaches the outer catch as a failure result.
                    duplicateOption = (ViewDuplicateOption)System.Enum.Parse(typeof(ViewDuplicateOption), ViewExtentRules.DuplicateOptionName(request.DuplicateOption));
                    if (!source.CanViewBeDuplicated(duplicateOption))
                        throw new ArgumentException(
                            $"view_cannot_be_duplicated: view {sourceId.GetValue()} '{source.Name}' cannot be duplicated with option " +
                            $"'{request.DuplicateOption}' (View.CanViewBeDuplicated is false for {duplicateOption}). Nothing was created.");
                }
                else if (!string.IsNullOrWhiteSpace(request.SourceViewId) || !string.IsNullOrWhiteSpace(request.DuplicateOption))
                {
                    // Non-duplicate kinds refuse the duplicate-only arguments, keeping the two
                    // argument sets separate.
                    throw new ArgumentException(
                        $"sourceViewId and duplicateOption are kind 'duplicate' only; they have no effect on kind '{kind}' and are refused.");
                }

                // --- Naming / template / discipline argument validation ---------
                View template = null;
                // Resolved before the dry-run branch, so an unknown template id fails a dry run
                // too.
                if (!string.IsNullOrWhiteSpace(request.TemplateId))
                    template = ResolveTemplate(request.TemplateId);

                ViewDiscipline? discipline = null;
                // Enum.Parse throws when the mapped name is not a ViewDiscipline member, which
                // ends as a failure result.
                if (!string.IsNullOrWhiteSpace(request.Discipline))
                    discipline = (ViewDiscipline)System.Enum.Parse(typeof(ViewDiscipline), ViewExtentRules.DisciplineName(request.Discipline));

                // Scale is a denominator: 100 means 1:100 and 50 means 1:50, while 0 or a negative
                // value is refused here.
                if (request.Scale.HasValue && request.Scale.Value <= 0)
                    throw new ArgumentException($"scale must be a positive whole denominator (100 for 1:100); got {request.Scale.Value}.");

                // A dependent copy takes no template, scale or discipline of its own;
                // refused before anything is created.
                if (isDuplicate && duplicateOption == ViewDuplicateOption.AsDependent
                    && (template != null || request.Scale.HasValue || discipline.HasValue))
                    throw new ArgumentException(
                        ViewExtentRules.DependentRefusal("the new view",
                            $"source view {source.Id.GetValue()} '{source.Name}'",
                            template != null, request.Scale.HasValue, discipline.HasValue,
                            false));

                // --- Kind-specific host/family resolution (dry_run too) ---------
                bool hostsOnLevel = kind == "plan" || kind == "ceiling";
                // Stays InvalidElementId for kinds that are not plan or ceiling; the dry-run
                // result then reports a null level.
                ElementId levelId = ElementId.InvalidElementId;
                // Plan and ceiling views need a host level, and with neither id nor name given the
                // error lists up to MaxCandidates level names.
                if (hostsOnLevel)
                {
                    ElementId resolved = ResolveByIdOrName<Level>(request.LevelId, request.LevelName, "Level");
                    if (resolved == null)
                        throw new ArgumentException($"create_view kind:'{kind}' requires levelId or levelName - there is no default level. {CandidateList<Level>()}");
                    levelId = resolved;
                }
                else if (!isDuplicate && (!string.IsNullOrWhiteSpace(request.LevelId) || !string.IsNullOrWhiteSpace(request.LevelName)))
                {
                    // Only a warning for section, 3D and drafting, because the level is simply not
                    // used there.
                    warnings.Add($"levelId/levelName was provided but kind:'{kind}' does not use a level; ignored.");
                }

                // A copy needs no family type; for other kinds an explicit id or name wins,
                // otherwise the first type of the kind's family is taken.
                ElementId viewFamilyTypeId = isDuplicate
                    ? ElementId.InvalidElementId
                    : ResolveViewFamilyType(request.ViewFamilyTypeId, request.ViewFamilyTypeName, KindToViewFamily(kind), warnings);

                BoundingBoxXYZ sectionBox = null;
                // A section needs both points; the depth value is checked in
                // BuildSectionBoundingBox, where zero or negative depth is refused.
                if (kind == "section")
                {
                    if (request.SectionBoxMm == null || request.SectionBoxMm.Start == null || request.SectionBoxMm.End == null)
                        throw new ArgumentException("create_view kind:'section' requires sectionBoxMm {start, end, depthMm}.");
                    sectionBox = BuildSectionBoundingBox(request.SectionBoxMm, warnings);
                }
                else if (!isDuplicate && request.SectionBoxMm != null)
                {
                    warnings.Add($"sectionBoxMm was provided but kind:'{kind}' is not 'section'; ignored.");
                }

                // A dry run runs the template-control checks below, writes nothing and opens no
                // transaction, so transactionName is null in its result.
                if (request.DryRun)
                {
                    // A non-null message from TemplateRefusal means the template controls the
                    // requested property, and that refusal is thrown here just as it would be at
                    // commit.
                    if (template != null)
                    {
                        ICollection<string> rejectedNames = TemplateControlledNames(template);
                        string scopeThe = isDuplicate
                            ? $"the copy of view {source.Id.GetValue()} '{source.Name}'"
                            : $"the new {kind} view";
                        if (request.Scale.HasValue)
                        {
                            string message = ViewExtentRules.TemplateRefusal("scale", scopeThe, template.Name, template.Id.GetValue().ToString(), rejectedNames);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                        if (discipline.HasValue)
                        {
                            string message = ViewExtentRules.TemplateRefusal("discipline", scopeThe, template.Name, template.Id.GetValue().ToString(), rejectedNames);
                            if (message != null) throw new InvalidOperationException(message);
                        }
                    }
                    // A copy with no explicit template keeps its source's template, so the check
                    // is repeated against the source's template.
                    if (isDuplicate)
                    {
                        if (request.Scale.HasValue || discipline.HasValue)
                        {
                            if (template == null)
                            {
                                // A view without a template reports InvalidElementId, so
                                // carriedTemplate ends up null for it.
                                View carriedTemplate = source.ViewTemplateId != null && source.ViewTemplateId != ElementId.InvalidElementId
                                    ? _doc.GetElement(source.ViewTemplateId) as View : null;
                                if (carriedTemplate != null)
                                {
                                    ICollection<string> rejectedNames = TemplateControlledNames(carriedTemplate);
                                    string scopeThe = $"the copy of view {source.Id.GetValue()} '{source.Name}'";
                                    string templateId = carriedTemplate.Id.GetValue().ToString();
                                    if (request.Scale.HasValue)
                                    {
                                        string message = ViewExtentRules.TemplateRefusal("scale", scopeThe, carriedTemplate.Name, templateId, rejectedNames);
                                        if (message != null) throw new InvalidOperationException(message);
                                    }
                                    if (discipline.HasValue)
                                    {
                                        string message = ViewExtentRules.TemplateRefusal("discipline", scopeThe, carriedTemplate.Name, templateId, rejectedNames);
                                        if (message != null) throw new InvalidOperationException(message);
                                    }
                                }
                                else
                                {
                                    // With no template on the source, the copy's template can only
                                    // be checked after it exists, in ApplyAfterCreation.
                                    warnings.Add("dry run: whether the copy's own view template controls the requested scale or discipline is checked on the copy at commit (a refusal there rolls the whole call back).");
                                }
                            }
                        }
                    }

                    stopwatch.Stop();
                    // Reports every resolved id and the computed section box in Revit's internal
                    // coordinates, so the caller can confirm them before a real run.
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transactionName = (string)null,
                        executionTimeMs = stopwatch.ElapsedMilliseconds,
                        warnings = warnings,
                        resolved = new
                        {
                            kind = kind,
                            levelId = hostsOnLevel ? levelId.GetValue().ToString() : null,
                            viewFamilyTypeId = isDuplicate ? null : viewFamilyTypeId.GetValue().ToString(),
                            name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name,
                            sourceViewId = source != null ? source.Id.GetValue().ToString() : null,
                            duplicateOption = isDuplicate ? duplicateOption.ToString() : null,
                            templateId = template != null ? template.Id.GetValue().ToString() : null,
                            templateName = template != null ? template.Name : null,
                            scale = request.Scale,
                            discipline = discipline.HasValue ? discipline.Value.ToString() : null,
                            sectionBox = sectionBox == null ? null : (object)new
                            {
                                min = new { x = sectionBox.Min.X, y = sectionBox.Min.Y, z = sectionBox.Min.Z },
                                max = new { x = sectionBox.Max.X, y = sectionBox.Max.Y, z = sectionBox.Max.Z },
                                transformOrigin = new { x = sectionBox.Transform.Origin.X, y = sectionBox.Transform.Origin.Y, z = sectionBox.Transform.Origin.Z }
                            }
                        }
                    };
                    return;
                }

                // --- Commit -------------------------------------------------------
                using (Transaction trans = new Transaction(_doc, TransactionName))
                {
                    // Everything after Start is undone by RollBack in the catch below if any step
                    // throws.
                    trans.Start();
                    // Set only after Start succeeds; a failure in Start itself leaves the result
                    // with no transaction name.
                    transactionOpened = true;
                    try
                    {
                        View created;
                        // Each case returns the new view; Duplicate returns an id, which is looked
                        // up and cast to a View.
                        switch (kind)
                        {
                            case "duplicate":
                                created = _doc.GetElement(source.Duplicate(duplicateOption)) as View;
                                break;
                            case "plan":
                            case "ceiling":
                                // Floor and ceiling plans share ViewPlan.Create; the resolved
                                // family type decides which one is made, since the fallback type
                                // was picked by FloorPlan or CeilingPlan family.
                                created = ViewPlan.Create(_doc, viewFamilyTypeId, levelId);
                                break;
                            case "3d":
                                created = View3D.CreateIsometric(_doc, viewFamilyTypeId);
                                break;
                            case "drafting":
                                created = ViewDrafting.Create(_doc, viewFamilyTypeId);
                                break;
                            case "section":
                                created = ViewSection.CreateSection(_doc, viewFamilyTypeId, sectionBox);
                                break;
                            default:
                                // Unreachable - NormalizeKind() already rejects anything else - kept as a hard fail rather than silently ignoring the request.
                                throw new InvalidOperationException($"Unreachable: kind '{kind}' passed NormalizeKind() but has no create-dispatch case.");
                        }
                        // Guards against a null view before it is renamed or configured.
                        if (created == null)
                            throw new InvalidOperationException($"View creation returned null for kind '{kind}'.");

                        // Renaming happens inside the transaction, so a refused name, for example
                        // one already in use, undoes the new view as well.
                        if (!string.IsNullOrWhiteSpace(request.Name))
                        {
                            try
                            {
                                created.Name = request.Name;
                            }
                            catch (Exception renameEx)
                            {
                                // View was created but renaming it failed - most likely a view with the
                                // same name already exists.
                                throw new InvalidOperationException(
                                    $"View was created but renaming it to '{request.Name}' failed - a view named '{request.Name}' likely already exists in this document. Revit error: {renameEx.Message}");
                            }
                        }

                        // Collects one row per checked property; rows reach the result only when
                        // every row matched.
                        var fidelityRows = new List<FidelityRow>();
                        // Throws on any refusal or read-back mismatch, so Commit below is reached
                        // only when the view matches the request.
                        ApplyAfterCreation(created, request, template, discipline, fidelityRows);

                        // ReadBack runs after Commit, so it reports the stored values of the
                        // committed view.
                        trans.Commit();
                        stopwatch.Stop();

                        Result = new
                        {
                            success = true,
                            affectedElementIds = new[] { created.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            executionTimeMs = stopwatch.ElapsedMilliseconds,
                            warnings = warnings,
                            kind = kind,
                            fidelity = fidelityRows,
                            readback = ReadBack(created)
                        };
                    }
                    catch (Exception)
                    {
                        // Undoes the creation, rename and any settings, then rethrows so the outer
                        // catch builds the failure result.
                        trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Carries only the exception message; a dry-run-style resolved block is never
                // included on failure.
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionOpened ? TransactionName : null,
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                // Runs on every path, including the dry-run return, so a waiter is always
                // released.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims and lower-cases, so " Plan " becomes "plan"; null stays null and then fails the
        /// allowed-kinds test.
        /// </summary>
        private static string NormalizeKind(string kind)
        {
            // Elevation is refused with its own message before the generic check, because it is a
            // known kind that this handler does not create.
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == "elevation")
                throw new ArgumentException(
                    "kind:'elevation' is DEFERRED in create_view (m5.1-documentation-tier brief, 3 Aug 2026): " +
                    "ElevationMarker.CreateElevationMarker + .CreateElevation is the lowest-confidence Create signature " +
                    "in this slice (~75%) and was judged too risky to ship un-Ring-2-verified. " +
                    "Supported kinds: 'plan', 'ceiling', 'section', '3d', 'drafting', 'duplicate'.");
            // The same six values are matched by the creation switch and by KindToViewFamily.
            if (normalized != "plan" && normalized != "ceiling" && normalized != "section" && normalized != "3d" && normalized != "drafting" && normalized != "duplicate")
                throw new ArgumentException(
                    $"create_view requires kind to be one of 'plan', 'ceiling', 'section', '3d', 'drafting', 'duplicate' (got '{kind}'). 'elevation' is deferred in this slice - see this tool's description.");
            return normalized;
        }

        /// <summary>
        /// Assigns the requested template, scale and discipline to the new view,
        /// regenerates the document and reads each back into fidelity rows. Any
        /// refusal or mismatch throws, so the caller rolls the whole call back.
        /// </summary>
        private void ApplyAfterCreation(View view, ViewCreationInfo info, View template, ViewDiscipline? discipline, List<FidelityRow> rows)
        {
            // The view id and label built here are reused in every refusal and mismatch message
            // below.
            string viewId = view.Id.GetValue().ToString();
            string the = $"view {viewId} '{view.Name}'";
            // A template that IsValidViewTemplate refuses, for example one made for another view
            // type, stops the call before it is assigned.
            if (template != null)
            {
                if (!view.IsValidViewTemplate(template.Id))
                    throw new InvalidOperationException(
                        $"template_not_valid_for_view: view template '{template.Name}' (id {template.Id.GetValue()}) is not valid for {the} " +
                        "(View.IsValidViewTemplate is false, e.g. a template of another view type). Nothing was created.");
                // Assigned before scale and discipline, so the checks below see this template
                // rather than one the view carried before.
                view.ViewTemplateId = template.Id;
            }
            // For a copy with no explicit template, the template it inherited from its source is
            // found here and checked the same way.
            if (info.Scale.HasValue || discipline.HasValue)
            {
                // A view without a template reports InvalidElementId, so carriedTemplate ends up
                // null for it.
                View carriedTemplate = view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId
                    ? _doc.GetElement(view.ViewTemplateId) as View : null;
                // An empty list with a null template name and id lets TemplateRefusal see that no
                // template controls anything.
                ICollection<string> rejectedNames = carriedTemplate != null ? TemplateControlledNames(carriedTemplate) : (ICollection<string>)new List<string>();
                string templateName = carriedTemplate?.Name;
                string templateId = carriedTemplate?.Id.GetValue().ToString();
                if (info.Scale.HasValue)
                {
                    string message = ViewExtentRules.TemplateRefusal("scale", the, templateName, templateId, rejectedNames);
                    if (message != null) throw new InvalidOperationException(message);
                    // Sheets, schedules and perspective 3D views have no drawing scale, so scale
                    // is refused on them.
                    if (view is ViewSheet || view is ViewSchedule || (view is View3D && ((View3D)view).IsPerspective))
                        throw new InvalidOperationException($"{the} has no drawing scale (a sheet, schedule or perspective view); scale is refused.");
                    // Written only after both the template check and the view-type check pass.
                    view.Scale = info.Scale.Value;
                }
                if (discipline.HasValue)
                {
                    string message = ViewExtentRules.TemplateRefusal("discipline", the, templateName, templateId, rejectedNames);
                    if (message != null) throw new InvalidOperationException(message);
                    // A view whose HasViewDiscipline is false cannot take a discipline, so it is
                    // refused rather than written.
                    if (!view.HasViewDiscipline())
                        throw new InvalidOperationException($"view_has_no_discipline: {the} has no Discipline property (View.HasViewDiscipline is false); discipline is refused.");
                    view.Discipline = discipline.Value;
                }
            }

            // With nothing requested there is nothing to compare, so no regeneration is done and
            // no fidelity rows are produced.
            if (template == null && !info.Scale.HasValue && !discipline.HasValue)
                return; // nothing this gate checks

            // Regenerates so the read-back below sees the values after the template has been
            // applied to the view.
            _doc.Regenerate();

            // Every mismatch is gathered first, so one exception reports all failed fields
            // together.
            var mismatches = new List<string>();
            if (template != null)
            {
                string requested = template.Id.GetValue().ToString();
                // Ids are compared as decimal strings, so a template id 12345 must read back as
                // "12345" to match.
                string actual = view.ViewTemplateId == null ? null : view.ViewTemplateId.GetValue().ToString();
                Row(rows, mismatches, viewId, "ViewTemplateId", requested, actual, string.Equals(requested, actual, StringComparison.Ordinal));
            }
            if (info.Scale.HasValue)
            {
                int actual = view.Scale;
                Row(rows, mismatches, viewId, "Scale", info.Scale.Value, actual, actual == info.Scale.Value);
            }
            if (discipline.HasValue)
            {
                // Both sides are lower-cased enum names, so a requested Mechanical compares as
                // "mechanical" on both sides.
                string requested = discipline.Value.ToString().ToLowerInvariant();
                string actual = view.HasViewDiscipline() ? view.Discipline.ToString().ToLowerInvariant() : null;
                Row(rows, mismatches, viewId, "Discipline", requested, actual, string.Equals(requested, actual, StringComparison.Ordinal));
            }
            // For example, a requested scale of 50 that reads back as 100 gives "Scale written 50,
            // read back 100" and rolls the whole call back.
            if (mismatches.Count > 0)
                throw new InvalidOperationException("READBACK_MISMATCH: " + string.Join("; ", mismatches) + ". The whole create_view call was rolled back.");
        }

        /// <summary>
        /// Names of the built-in parameters listed in ViewExtentRules.TemplateParameters
        /// that the template controls, i.e. template parameters not reported by
        /// GetNonControlledTemplateParameterIds.
        /// </summary>
        internal static ICollection<string> TemplateControlledNames(View template)
        {
            // The ids the template lists but leaves uncontrolled; they are subtracted from all of
            // its parameter ids on the next line.
            var nonControlled = new HashSet<long>(template.GetNonControlledTemplateParameterIds().Select(e => e.GetValue()));
            // Element ids are compared as long values, matching the numeric value of
            // BuiltInParameter members cast below.
            var controlled = new HashSet<long>(template.GetTemplateParameterIds().Select(e => e.GetValue()).Where(v => !nonControlled.Contains(v)));
            var names = new List<string>();
            // Distinct avoids reporting a name twice when it appears under more than one key of
            // TemplateParameters.
            foreach (string name in ViewExtentRules.TemplateParameters.Values.SelectMany(n => n).Distinct())
            {
                BuiltInParameter bip;
                // Names that are not BuiltInParameter members are skipped rather than thrown.
                if (System.Enum.TryParse(name, out bip) && controlled.Contains((long)bip))
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Adds exactly one row per checked field, and a message to mismatches only when ok is
        /// false.
        /// </summary>
        private static void Row(List<FidelityRow> rows, List<string> mismatches, string elementId, string field, object requested, object actual, bool ok)
        {
            rows.Add(new FidelityRow { ElementId = elementId, Field = field, Requested = requested, Actual = actual, Ok = ok });
            // A null read-back is written as "nothing" so the message never shows an empty value.
            if (!ok) mismatches.Add($"{field} written {requested}, read back {actual ?? "nothing"}");
        }

        /// <summary>
        /// Each property read is guarded on its own, so one failing property leaves only that field
        /// null and still returns the rest.
        /// </summary>
        private static object ReadBack(View view)
        {
            string discipline = null;
            // Discipline is lower-cased to match the form used in the fidelity rows.
            try { if (view.HasViewDiscipline()) discipline = view.Discipline.ToString().ToLowerInvariant(); } catch { }
            int? scale = null;
            try { scale = view.Scale; } catch { }
            return new
            {
                templateId = view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId ? view.ViewTemplateId.GetValue().ToString() : null,
                scale = scale,
                discipline = discipline,
                name = view.Name
            };
        }

        /// <summary>
        /// Matches only among view templates, so the id of an ordinary view is refused as "No view
        /// template with id".
        /// </summary>
        private View ResolveTemplate(string idStr)
        {
            // The full template list is collected once and serves both the lookup and the
            // candidate list in error messages.
            var templates = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
            string candidates = templates.Count > 0
                ? "Available view templates (first " + System.Math.Min(templates.Count, MaxCandidates) + "): " +
                  string.Join(", ", templates.Take(MaxCandidates).Select(t => t.Name + " (" + t.Id.GetValue() + ")"))
                : "No view templates exist in the document.";
            // Parsed as long and compared against each template's id value; a non-numeric id fails
            // with up to MaxCandidates "name (id)" entries, for example "first 5" when five
            // templates exist.
            if (!long.TryParse(idStr.Trim(), out long idLong))
                throw new ArgumentException($"templateId '{idStr}' is not a valid integer element id. {candidates}");
            View result = templates.FirstOrDefault(v => v.Id.GetValue() == idLong);
            if (result == null)
                throw new ArgumentException($"No view template with id '{idStr}'. {candidates}");
            return result;
        }

        /// <summary>
        /// Only non-duplicate kinds reach this, because Execute skips family-type resolution for
        /// duplicates.
        /// </summary>
        private static ViewFamily KindToViewFamily(string kind)
        {
            switch (kind)
            {
                case "plan": return ViewFamily.FloorPlan;
                case "ceiling": return ViewFamily.CeilingPlan;
                case "section": return ViewFamily.Section;
                case "3d": return ViewFamily.ThreeDimensional;
                case "drafting": return ViewFamily.Drafting;
                default: throw new InvalidOperationException($"Unreachable: kind '{kind}' has no ViewFamily mapping.");
            }
        }

        /// <summary>
        /// An explicit id or name is resolved first by ResolveByIdOrName, which throws when it
        /// matches nothing.
        /// </summary>
        private ElementId ResolveViewFamilyType(string idStr, string nameStr, ViewFamily fallbackFamily, List<string> warnings)
        {
            ElementId explicitId = ResolveByIdOrName<ViewFamilyType>(idStr, nameStr, "ViewFamilyType");
            if (explicitId != null)
                return explicitId;
            // No id/name given at all - fall back to the first ViewFamilyType matching
            // the kind's expected family.
            var candidates = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            // The first match in collector order is taken, so with several floor-plan types the
            // choice depends on that order.
            ViewFamilyType fallback = candidates.FirstOrDefault(v => v.ViewFamily == fallbackFamily);
            if (fallback == null)
                throw new ArgumentException(
                    $"No ViewFamilyType found for view family '{fallbackFamily}' and no viewFamilyTypeId/" +
                    "viewFamilyTypeName was given. " + CandidateViewFamilyTypeNames(candidates));
            return fallback.Id;
        }

        /// <summary>
        /// Each entry shows the family, for example "Level 1 (FloorPlan)", so the caller can see
        /// which types fit which kind.
        /// </summary>
        private static string CandidateViewFamilyTypeNames(List<ViewFamilyType> candidates)
        {
            // Distinct is applied before Take, so the list holds up to MaxCandidates unique
            // entries.
            var names = candidates.Select(v => $"{v.Name} ({v.ViewFamily})").Distinct().Take(MaxCandidates).ToList();
            if (names.Count <= 0)
                return "No ViewFamilyType elements exist in the document.";
            return $"Available ViewFamilyType names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Builds the section box in Revit's internal units: the section line runs from start to
        /// end, and depth is measured from that line.
        /// </summary>
        private BoundingBoxXYZ BuildSectionBoundingBox(SectionBoxInfo box, List<string> warnings)
        {
            XYZ start = JZPoint.ToXYZ(box.Start);
            XYZ end = JZPoint.ToXYZ(box.End);
            // 304.8 millimetres make one foot, Revit's internal length unit, so a depthMm of 3048
            // becomes 10 feet.
            double depthFeet = box.DepthMm / 304.8;
            // Coincident points give no direction to normalize, so they are refused before
            // Normalize below.
            if (start.DistanceTo(end) < 1e-06)
                throw new ArgumentException("create_view kind:'section' requires sectionBoxMm.start and .end to be distinct points.");
            if (depthFeet <= 0)
                throw new ArgumentException("create_view kind:'section' requires sectionBoxMm.depthMm to be positive.");

            // Tracing start (0,0,0) and end (10,0,0): the direction is (1,0,0). A sloped line is
            // taken level, so the axis stays square to world up.
            XYZ sectionDirection = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            XYZ worldZ = XYZ.BasisZ;

            // The cross product of (1,0,0) with Z is (0,-1,0); a vertical start-to-end line is
            // parallel to Z, gives zero length and is refused.
            XYZ heightAxis = sectionDirection.CrossProduct(worldZ);
            if (heightAxis.GetLength() < 1e-09)
                throw new ArgumentException("create_view kind:'section' could not compute a section orientation - start/end define a perfectly vertical line, which is ambiguous for a horizontal crop-width axis.");
            heightAxis = heightAxis.Normalize();
            sectionDirection = sectionDirection.Normalize();

            // The box's local X runs along the section line, local Y is world up, and local Z is
            // the perpendicular horizontal axis along which depth is measured.
            Transform transform = Transform.Identity;
            // In the trace above the origin is the midpoint (5,0,0).
            transform.Origin = (start + end) / 2.0;
            transform.BasisX = sectionDirection;
            transform.BasisY = worldZ;
            transform.BasisZ = heightAxis;

            // Half the line length sets the width on either side of the origin: 5 in the trace.
            double halfWidth = start.DistanceTo(end) / 2.0;
            // The vertical range is the endpoints' Z values relative to the origin, padded by
            // halfWidth, giving -5 to 5 in the trace.
            double heightMin = System.Math.Min(start.Z, end.Z) - transform.Origin.Z - halfWidth;
            double heightMax = System.Math.Max(start.Z, end.Z) - transform.Origin.Z + halfWidth;

            var boundingBox = new BoundingBoxXYZ();
            boundingBox.Transform = transform;
            // In the trace Min is (-5,-5,0) and Max is (5,5,depth); depth starts at 0 on the
            // section plane.
            boundingBox.Min = new XYZ(-halfWidth, heightMin, 0);
            boundingBox.Max = new XYZ(halfWidth, heightMax, depthFeet);
            warnings.Add("section view bounding box orientation/depth-direction is a ~85% confidence, un-Ring-2-verified construction (m5.1 brief API FACTS) - inspect the created section's crop region in Revit and flip sectionBoxMm.start/end if the view direction looks backwards.");
            return boundingBox;
        }

        /// <summary>
        /// Returns null only when both id and name are blank, so each caller decides whether that
        /// case is an error or a fallback.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // An id takes precedence, so a name passed alongside it is ignored.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Any non-numeric id is refused here together with the list of candidate names.
                if (!int.TryParse(idStr.Trim(), out int idInt))
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                // An element of another class fails the "as T" cast and is reported as not found.
                var element = _doc.GetElement(new ElementId(idInt)) as T;
                if (element == null)
                    throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                return element.Id;
            }
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // Names are matched case-insensitively, and the first match in collector order
                // wins when names repeat.
                var element = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, nameStr, StringComparison.OrdinalIgnoreCase));
                if (element == null)
                    throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
                return element.Id;
            }
            // Both inputs blank: the caller either raises its own required-argument error or uses
            // a default.
            return null;
        }

        /// <summary>
        /// Builds the suffix for lookup errors; blank names are skipped and the list is capped at
        /// MaxCandidates distinct names.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            // For example, a model with levels "Level 1" and "Level 2" yields "Available Level
            // names (first 2): Level 1, Level 2".
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(MaxCandidates).ToList();
            if (names.Count <= 0)
                return $"No {typeof(T).Name} elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Returns false if Execute has not signaled within the timeout (10 seconds by default);
        /// Result may then still hold a previous run's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Returns the fixed display name of this handler.
        /// </summary>
        public string GetName()
        {
            return "Create View";
        }
    }
}
