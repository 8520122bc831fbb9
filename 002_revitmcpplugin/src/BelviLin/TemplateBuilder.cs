/*
 * Builds a cleaned project template in two phases. Analyze reads an editable project without
 * changing it and returns a TemplatePlan. The plan lists views, levels, title block types, library
 * definitions to protect, duplicate family types and proposed renames. Cleanup applies that plan
 * to a separate copy inside one transaction group: it creates starter elements, deletes views and
 * placed content in small checked transactions, rebuilds plans and sheets, applies renames,
 * removes duplicates and verifies the result. Element ids travel as long values and are turned
 * back into ElementId with Id, and UnitsSignature is computed in both phases so the copy's units
 * can be compared with the source's.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace revit_mcp_plugin.BelviLin;

internal static partial class TemplateBuilder
{
    /// <summary>
    /// Inverse of Key: rebuilds an ElementId from the long stored in plans and id sets.
    /// </summary>
    public static ElementId Id(long value) => new(value);

    /// <summary>
    /// Plans and sets hold ids as long so they can be hashed, compared and sorted as plain numbers.
    /// </summary>
    static long Key(Element element) => RevitCompat.Id(element.Id);

    static List<T> Collect<T>(Document document) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>
    /// Prefers the type-name parameter and falls back to Element.Name when that parameter is
    /// missing or yields no string.
    /// </summary>
    static string Name(Element element) =>
        element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? element.Name;

    /// <summary>
    /// View types are matched by enum name, so a name absent from the running ViewType enum simply
    /// never matches; title-block revision schedules also count as internal. Internal views are
    /// left out of the deletion list and the final view count.
    /// </summary>
    static bool Internal(View view) =>
        new[] { "Internal", "ProjectBrowser", "SystemBrowser", "Undefined" }.Contains(view.ViewType.ToString()) ||
        view is ViewSchedule { IsTitleblockRevisionSchedule: true };

    /// <summary>
    /// Returns a deterministic JSON string of the document's unit formatting, so two calls on
    /// unchanged units give equal strings.
    /// </summary>
    public static string UnitsSignature(Document document)
    {
        Units units = document.GetUnits();
        var payload = new List<object> { units.DecimalSymbol.ToString(), units.DigitGroupingSymbol.ToString() };
        // Specs are sorted by TypeId with ordinal comparison so the output order depends neither
        // on enumeration order nor on culture.
        foreach (var spec in UnitUtils.GetAllMeasurableSpecs().OrderBy(s => s.TypeId, StringComparer.Ordinal))
        {
            var options = units.GetFormatOptions(spec);
            var item = new List<object> { spec.TypeId, options.UseDefault };
            // Unit, symbol and detailed options are recorded only for specs that override the
            // default; defaulted specs contribute just their id and true.
            if (!options.UseDefault)
            {
                item.Add(options.GetUnitTypeId().TypeId);
                item.Add(options.GetSymbolTypeId().TypeId);
                foreach (var name in new[] { "Accuracy", "RoundingMethod", "SuppressTrailingZeros",
                    "SuppressLeadingZeros", "SuppressSpaces", "UseDigitGrouping",
                    "UsePlusPrefix", "UseMinimumUnit", "SuppressZeroFeet", "SuppressZeroInches" })
                {
                    // Properties are read by reflection and skipped when absent, so the signature
                    // covers whichever ones the loaded API exposes; invariant culture keeps number
                    // formatting identical across machines.
                    var property = options.GetType().GetProperty(name);
                    if (property != null) item.Add(new object[] {
                        name,
                        Convert.ToString(property.GetValue(options),
                            System.Globalization.CultureInfo.InvariantCulture)!
                    });
                }
            }
            payload.Add(item);
        }
        return JsonConvert.SerializeObject(payload);
    }

    public static TemplatePlan Analyze(Document document, TemplateOptions options,
        TemplateProgressUpdate progress)
    {
        // Rejects family and read-only documents, and also a document that is already modifiable,
        // which means a transaction is open; Analyze itself starts none.
        if ((document.IsFamilyDocument || document.IsReadOnly) || document.IsModifiable)
            throw new InvalidOperationException("Use an editable project outside another transaction.");
        // Arguments are stage label, current index, total, then a start and a weight; each stage's
        // start plus weight equals the next stage's start, with Analyze covering 0 to 40 and
        // Cleanup continuing from 40.
        progress("Reading model", 0, 1, 0, 5);
        var views = Collect<View>(document);
        var families = Collect<Family>(document);
        var types = new FilteredElementCollector(document).WhereElementIsElementType().Cast<ElementType>().ToList();
        var templates = views.Where(v => v.IsTemplate).ToList();
        // Distinct type ids of placed title block instances, sorted ascending; Cleanup creates
        // exactly one sheet for each.
        var titleTypes = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
            .Select(e => RevitCompat.Id(e.GetTypeId())).Distinct().OrderBy(x => x).ToList();
        // Protected starts as every element type, family and view template; Cleanup removes
        // duplicates and, when archiving, in-place ids from it before deleting anything.
        var plan = new TemplatePlan
        {
            Document = document.Title,
            Options = options,
            Units = UnitsSignature(document),
            Views = views.Where(v => !v.IsTemplate && !Internal(v)).Select(Key).ToList(),
            Levels = Collect<Level>(document).Select(Key).ToList(),
            Templates = templates.Select(Key).ToList(),
            TitleTypes = titleTypes,
            Protected = new HashSet<long>(types.Concat<Element>(families).Concat(templates).Select(Key))
        };
        // Definitions of these classes are protected whether or not anything uses them.
        foreach (Type type in new[] { typeof(Material), typeof(FillPatternElement),
            typeof(LinePatternElement), typeof(FilterElement), typeof(AreaScheme),
            typeof(ColorFillScheme), typeof(Segment) })
            plan.Protected.UnionWith(new FilteredElementCollector(document).OfClass(type).Select(Key));
        plan.Protected.Add(Key(document.ProjectInformation));
        // Only model-wide graphics styles are protected; view-specific ones may go with their
        // views.
        plan.Protected.UnionWith(Collect<GraphicsStyle>(document).Where(s => !s.ViewSpecific).Select(Key));
        plan.InPlace = families.Where(f => f.IsInPlace).Select(f => f.Name)
            .OrderBy(x => x).ToList();
        // In-place families and their symbols are tracked separately so Cleanup can drop them from
        // protection when ArchiveInPlace is set.
        plan.InPlaceIds = new HashSet<long>(families.Where(f => f.IsInPlace).Select(Key)
            .Concat(types.OfType<FamilySymbol>().Where(s => s.Family.IsInPlace).Select(Key)));

        // Title block types in use, plus every type referenced from an ElementId parameter of any
        // type, form the protected set handed to DuplicateIds.
        var protectedTypeIds = new HashSet<long>(titleTypes);
        for (int i = 0; i < types.Count; i++)
        {
            progress("Checking library references", i, types.Count, 5, 15);
            foreach (Parameter parameter in types[i].Parameters)
                if (parameter.HasValue && parameter.StorageType == StorageType.ElementId)
                    protectedTypeIds.Add(RevitCompat.Id(parameter.AsElementId()));
        }
        // Symbols with identical ParameterSignature strings fall into one group;
        // TemplateRules.DuplicateIds picks the duplicate ids within each group given the protected
        // type ids.
        if (options.Merge)
        {
            var groups = new Dictionary<string, List<long>>(StringComparer.Ordinal);
            var symbols = types.OfType<FamilySymbol>().Where(s => !s.Family.IsInPlace).ToList();
            for (int i = 0; i < symbols.Count; i++)
            {
                progress("Comparing family types", i, symbols.Count, 20, 15);
                FamilySymbol symbol = symbols[i];
                string signature;
                // A symbol whose signature cannot be computed is reported with its id, name and
                // error message and kept out of every group, so it is never merged.
                try { signature = ParameterSignature(symbol); }
                catch (Exception error)
                {
                    plan.SkippedComparisons.Add(Key(symbol) + ": " + Name(symbol) + " — " + error.Message);
                    continue;
                }
                if (!groups.TryGetValue(signature, out List<long>? ids)) groups[signature] = ids = new List<long>();
                ids.Add(Key(symbol));
            }
            foreach (List<long> ids in groups.Values)
                plan.Duplicates.AddRange(TemplateRules.DuplicateIds(ids, protectedTypeIds));
            // Sorting gives deletion batches and reports an ascending id order.
            plan.Duplicates.Sort();
        }
        // Each enabled category builds its proposals with Rename and passes them through
        // AddRenames.
        if (options.Templates) AddRenames("View template", templates.Select(v => Rename("View template", Key(v), v.Name)), plan);
        if (options.Lines)
        {
            Category? lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // Subcategories whose names start with '<' are skipped and never get rename proposals.
            AddRenames("Line style", lines!.SubCategories.Cast<Category>()
                .Where(c => !c.Name.StartsWith("<", StringComparison.Ordinal))
                .Select(c => Rename("Line style", RevitCompat.Id(c.Id), c.Name)), plan);
        }
        if (options.Text) AddRenames("Text type", Collect<TextNoteType>(document).Select(t =>
            Rename("Text type", Key(t), Name(t))), plan);
        progress("Preview ready", 1, 1, 35, 5);
        return plan;
    }

    /// <summary>
    /// Runs action in its own labelled transaction whose preprocessor rolls back on any
    /// error-severity failure; a commit that does not end Committed, or any exception, leaves
    /// nothing applied and is rethrown.
    /// </summary>
    static void Transaction(Document document, string label, Action action)
    {
        using var transaction = new Transaction(document, "BelviLin · " + label);
        transaction.Start();
        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(new RollbackErrors()).SetClearAfterRollback(true));
        try
        {
            action();
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rolled back: " + label);
        }
        catch
        {
            // Rolls back only while still Started, because after a failed commit the transaction
            // has already finished.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Warnings pass through with Continue; a single error turns the whole commit into a rollback.
    /// </summary>
    sealed class RollbackErrors : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            => accessor.GetFailureMessages().Any(f => f.GetSeverity() == FailureSeverity.Error)
                ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }

    /// <summary>
    /// Deletes ids in transactions of 25: 60 ids give batches at offsets 0, 25 and 50 holding 25,
    /// 25 and 10. A failing batch throws and stops later batches, while earlier batches stay
    /// committed inside the caller's group.
    /// </summary>
    static void DeleteBatches(Document document, List<long> ids, HashSet<long> protectedIds,
        TemplateProgressUpdate progress, string stage, double start, double weight)
    {
        for (int offset = 0; offset < ids.Count; offset += 25)
        {
            progress(stage, offset, ids.Count, start, weight);
            var batch = ids.Skip(offset).Take(25).ToList();
            Transaction(document, stage, () =>
            {
                var deletions = new List<ElementId>();
                foreach (long id in batch)
                {
                    // Ids already gone, for example removed as dependents of an earlier batch, are
                    // skipped.
                    Element? element = document.GetElement(Id(id));
                    if (element == null) continue;
                    // Pinned and issued states are cleared inside the same transaction, so a
                    // rollback restores them as well.
                    if (element.Pinned) element.Pinned = false;
                    if (element is Revision { Issued: true } revision) revision.Issued = false;
                    deletions.Add(element.Id);
                }
                if (deletions.Count == 0) return;
                // Delete returns every removed id, dependents included; if any is protected, the
                // exception rolls back this batch, so a cascade into a kept or library element
                // never commits.
                var removed = document.Delete(deletions).Select(RevitCompat.Id).ToList();
                var protectedRemoved = removed.Where(protectedIds.Contains).ToList();
                if (protectedRemoved.Count != 0) throw new InvalidOperationException(
                    "Deletion would remove protected library definitions (IDs " +
                    string.Join(", ", protectedRemoved.Take(10)) + "). Cleanup was rolled back.");
            });
        }
        // Final report at completion; Math.Max keeps the total at least 1 when ids is empty.
        progress(stage, ids.Count, Math.Max(1, ids.Count), start, weight);
    }

    /// <summary>
    /// Lists ids of non-type elements that count as placed content, excluding anything in keep or
    /// protectedIds and anything owned by a view in those sets. Cleanup uses it both to find
    /// content to delete and to verify that none remains.
    /// </summary>
    static List<long> ContentIds(Document document, HashSet<long> keep, HashSet<long> protectedIds)
    {
        var result = new List<long>();
        foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            long id = Key(element);
            // Views are never returned here; they are removed through plan.Views instead.
            if (keep.Contains(id) || protectedIds.Contains(id) || element is View) continue;
            if (element.ViewSpecific && (keep.Contains(RevitCompat.Id(element.OwnerViewId)) ||
                protectedIds.Contains(RevitCompat.Id(element.OwnerViewId)))) continue;
            // Project-level system elements are never treated as content.
            if (element is BasePoint or Level or GraphicsStyle or ProjectInfo or InternalOrigin or
                SunAndShadowSettings or SketchPlane or ColorFillScheme or Segment) continue;
            // Model-wide elements of the plain Element class are skipped; view-specific ones still
            // qualify.
            if (element.GetType() == typeof(Element) && !element.ViewSpecific) continue;
            // IsDefaultZone is read by reflection so any class exposing it is covered; a true
            // value excludes the element.
            if (element.GetType().GetProperty("IsDefaultZone")?.GetValue(element) is true) continue;
            if (element is ScheduleSheetInstance { IsTitleblockRevisionSchedule: true }) continue;
            Category? category = element.Category;
            bool isModelCategory = category is not null &&
                (new[] { "Model", "Annotation", "AnalyticalModel" }).Contains(category.CategoryType.ToString());
            // For example, an element in a model category with a location counts as content. An
            // element in such a category with no type, location or bounding box counts only if it
            // is a spatial element, reference plane or MEP system.
            bool content = element.ViewSpecific || isModelCategory && (element.CanHaveTypeAssigned() ||
                element.Location != null || element.get_BoundingBox(null) != null ||
                element is SpatialElement or ReferencePlane or MEPSystem);
            // Revisions, groups and design options are collected regardless of category.
            if (content || element is Revision or Group or DesignOption) result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Applies a plan from Analyze to document, which must differ from source; source is only
    /// compared. An anonymous summary is returned only after every check passes and the group is
    /// assimilated.
    /// </summary>
    public static object Cleanup(Document document, Document source, TemplatePlan plan,
        TemplateProgressUpdate progress)
    {
        if (document.Equals(source)) throw new InvalidOperationException(
            "Cleanup must run on a separate background copy.");
        // Unless the plan archives them, in-place families stop the cleanup; when archiving, their
        // ids lose protection and they may be deleted.
        if (plan.InPlace.Count > 0 && !plan.Options.ArchiveInPlace)
            throw new InvalidOperationException("In-place families require a Source Library RVT archive or conversion first.");
        var protectedIds = new HashSet<long>(plan.Protected);
        if (plan.Options.ArchiveInPlace) protectedIds.ExceptWith(plan.InPlaceIds);
        // Duplicates lose protection because they are deleted on purpose later.
        protectedIds.ExceptWith(plan.Duplicates);
        // All steps run in one transaction group, so any exception rolls back the whole group,
        // including batches that already committed.
        using var group = new TransactionGroup(document, "BelviLin · Create clean project template");
        group.Start();
        try
        {
            ViewFamilyType? floor = null;
            View3D? starter = null;
            Level? first = null, second = null;
            Revision? blank = null;
            // Starter elements are created before any deletion so that their ids are in keep and a
            // cascade into them aborts the batch.
            Transaction(document, "Create starter views", () =>
            {
                var typeList = Collect<ViewFamilyType>(document);
                floor = typeList.FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
                var threeD = typeList.FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (floor == null || threeD == null) throw new InvalidOperationException(
                    "The project needs Floor Plan and 3D view family types.");
                starter = View3D.CreateIsometric(document, threeD.Id);
                starter.ViewTemplateId = ElementId.InvalidElementId;
                first = Level.Create(document, 0);
                // 3000 mm is converted to internal feet, about 9.8425, the value checked during
                // verification.
                second = Level.Create(document, UnitUtils.ConvertToInternalUnits(3000, UnitTypeId.Millimeters));
                blank = Revision.Create(document);
                // Blank fields let verification later require exactly one revision with empty
                // fields.
                blank.Description = ""; blank.RevisionDate = ""; blank.IssuedTo = ""; blank.IssuedBy = "";
            });
            var keep = new HashSet<long>(new Element[] { starter!, first!, second!, blank! }.Select(Key));
            // deleteIds is the set DeleteBatches must never see removed: protected library ids
            // plus the starter elements.
            var deleteIds = new HashSet<long>(protectedIds); deleteIds.UnionWith(keep);
            // Deletion order is views and sheets, placed groups, remaining placed content, then
            // source levels, each with its own slice of the progress range.
            DeleteBatches(document, plan.Views, deleteIds, progress, "Removing project views and sheets", 40, 8);
            DeleteBatches(document, Collect<Group>(document).Select(Key).ToList(), deleteIds, progress, "Removing placed groups", 48, 3);
            DeleteBatches(document, ContentIds(document, keep, protectedIds), deleteIds, progress, "Removing placed content", 51, 20);
            DeleteBatches(document, plan.Levels, deleteIds, progress, "Removing source levels", 71, 4);
            progress("Rebuilding template", 0, 1, 75, 8);
            int renamed = 0;
            Transaction(document, "Rebuild template", () =>
            {
                // The floor plan type is looked up again after the deletions rather than reusing
                // the earlier reference.
                var planTypes = Collect<ViewFamilyType>(document);
                floor = planTypes.FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
                // Names compare case-insensitively, and the starter view is excluded so its own
                // current name does not block "3D".
                var taken = new HashSet<string>(Collect<View>(document)
                    .Where(v => v.Id != starter!.Id).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
                starter!.Name = TemplateRules.UniqueName("3D", taken);
                first!.Name = "Level 1"; second!.Name = "Level 2";
                foreach (Level level in new[] { first!, second! })
                {
                    var view = ViewPlan.Create(document, floor!.Id, level.Id);
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    // Each plan view gets a unique name from taken, and its id joins keep so the
                    // duplicate deletion and the content check leave it alone.
                    view.Name = TemplateRules.UniqueName(level.Name, taken);
                    keep.Add(Key(view));
                }
                // Sheets are numbered in the ascending title type order from Analyze; the third
                // type gives "T" + 3.ToString("000") = T003.
                int sheetNumber = 1;
                foreach (long typeId in plan.TitleTypes)
                {
                    // Each title type recorded by Analyze must still resolve to a family symbol at
                    // this point.
                    if (document.GetElement(Id(typeId)) is not FamilySymbol symbol)
                        throw new InvalidOperationException("A source title block type was removed.");
                    ViewSheet sheet = ViewSheet.Create(document, symbol.Id);
                    sheet.SheetNumber = "T" + sheetNumber++.ToString("000");
                    sheet.Name = symbol.Family.Name + " - " + Name(symbol);
                    // An empty list leaves the new sheet with no additional revisions.
                    sheet.SetAdditionalRevisionIds(new List<ElementId>());
                    keep.Add(Key(sheet));
                }
                // Renames run only after the deletions, and a missing target throws, so renamed
                // equals the number of planned renames.
                foreach (TemplateRename rename in plan.Renames)
                {
                    Element? element = document.GetElement(Id(rename.Id));
                    if (element == null) throw new InvalidOperationException(
                        "A definition selected for renaming was removed.");
                    element.Name = rename.Proposed; renamed++;
                }
                // Parameters are resolved by enum name with TryParse, so names absent from the
                // loaded BuiltInParameter enum are skipped; only writable string parameters are
                // cleared.
                foreach (string parameterName in new[] { "PROJECT_NAME", "PROJECT_NUMBER",
                    "PROJECT_ADDRESS", "CLIENT_NAME", "PROJECT_ISSUE_DATE", "PROJECT_STATUS",
                    "PROJECT_BUILDING_NAME" })
                    if (Enum.TryParse(parameterName, out BuiltInParameter parameterId))
                    {
                        Parameter? parameter = document.ProjectInformation.get_Parameter(parameterId);
                        if (parameter != null && !parameter.IsReadOnly &&
                            parameter.StorageType == StorageType.String) parameter.Set("");
                    }
            });
            // New plan views and sheets join deleteIds so removing duplicate family types cannot
            // cascade into them.
            deleteIds.UnionWith(keep);
            DeleteBatches(document, plan.Duplicates, deleteIds, progress, "Removing equivalent family types", 83, 7);
            progress("Verifying template", 0, 1, 90, 9);
            // These are the title block instances on the new sheets; adding them to keep stops
            // ContentIds from reporting them as leftovers.
            var remainingTypes = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().ToList();
            keep.UnionWith(remainingTypes.Select(Key));
            var verificationContent = ContentIds(document, keep, protectedIds);
            if (verificationContent.Count != 0) throw new InvalidOperationException(
                "Placed content remains after cleanup (IDs " + string.Join(", ", verificationContent.Take(10)) + ").");
            // Every id still protected must resolve to an element after all deletions.
            if (protectedIds.Any(id => document.GetElement(Id(id)) == null))
                throw new InvalidOperationException("Library preservation check failed.");
            var levels = Collect<Level>(document).OrderBy(l => l.Elevation).ToList();
            // Exactly two levels must remain, named Level 1 and Level 2, at 0 and 9.84251968503937
            // feet (3000 / 304.8), within 1e-8.
            if (levels.Count != 2 || levels[0].Name != "Level 1" || levels[1].Name != "Level 2" ||
                Math.Abs(levels[0].Elevation) > 1e-8 || Math.Abs(levels[1].Elevation - 9.84251968503937) > 1e-8)
                throw new InvalidOperationException("Starter level verification failed.");
            // The units signature is recomputed and compared with the one captured by Analyze.
            if (UnitsSignature(document) != plan.Units)
                throw new InvalidOperationException("Project units changed; cleanup was rolled back.");
            var sheets = Collect<ViewSheet>(document);
            // Requires one sheet per title type, one title block instance per sheet, and placed
            // title block types equal to plan.TitleTypes.
            if (sheets.Count != plan.TitleTypes.Count ||
                remainingTypes.Count != plan.TitleTypes.Count ||
                !new HashSet<long>(remainingTypes.Select(e => RevitCompat.Id(e.GetTypeId())))
                    .SetEquals(plan.TitleTypes)) throw new InvalidOperationException(
                "Title block sheet verification failed.");
            var revisions = Collect<Revision>(document);
            if (revisions.Count != 1 || revisions[0].Description != "" || revisions[0].RevisionDate != "" ||
                revisions[0].IssuedTo != "" || revisions[0].IssuedBy != "")
                throw new InvalidOperationException("Revision history verification failed.");
            // The 3D view and two plan views, plus the sheets, which are views too, must be the
            // only non-template, non-internal views left.
            if (Collect<View>(document).Count(v => !v.IsTemplate && !Internal(v)) != 3 + sheets.Count)
                throw new InvalidOperationException("Starter view verification failed.");
            progress("Verified", 1, 1, 90, 9);
            // Assimilate merges the group's transactions into one undo step; any other status
            // throws and is rolled back below.
            if (group.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rolled back the template cleanup.");
            return new { units = 2, titleTypes = plan.TitleTypes.Count, sheets = sheets.Count,
                templates = plan.Templates.Count, libraryDefinitions = protectedIds.Count,
                equivalentTypesRemoved = plan.Duplicates.Count, definitionsRenamed = renamed,
                inPlaceArchived = plan.Options.ArchiveInPlace ? plan.InPlace.Count : 0,
                noBackup = true, units_verified = true };
        }
        catch
        {
            // Rolling back the group also undoes the inner transactions that already committed.
            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Passes plan.Conflicts to TemplateRules.PlanNames and appends the renames it returns.
    /// </summary>
    static void AddRenames(string kind, IEnumerable<TemplateRename> items, TemplatePlan plan) =>
        plan.Renames.AddRange(TemplateRules.PlanNames(items, plan.Conflicts));

    /// <summary>
    /// The proposed name is the TitleCase form of the current name.
    /// </summary>
    internal static TemplateRename Rename(string kind, long id, string current) => new()
    {
        Kind = kind,
        Id = id,
        Current = current,
        Proposed = TemplateRules.TitleCase(current)
    };
}
