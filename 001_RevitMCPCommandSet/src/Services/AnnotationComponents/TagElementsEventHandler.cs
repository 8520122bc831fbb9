/*
 * Places annotation tags on elements in one Revit view, running as an external event handler
 * because only Revit's API thread may change the document. A caller stores a request with
 * SetParameters, raises the event and blocks in WaitForCompletion; Execute then resolves the view,
 * the target elements and the tag type, skips already-tagged elements, caps the work, and either
 * reports a plan (dry run) or places tags in one transaction. Execute always writes Result and
 * signals the shared reset event, whether the call succeeds or fails. Resolution errors are thrown
 * as exceptions and turned into an ok=false result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Annotation;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    /// <summary>
    /// Places Revit tags on elements visible in a view - via an
    /// ExternalEvent because tag creation writes to the document,
    /// which only Revit's API thread may do.
    ///
    /// The tag category for a model category comes from the
    /// tag-category table. An explicit tagTypeId / tagTypeName must be
    /// able to tag the element - if it cannot, the response says so
    /// with the valid alternatives instead of placing it.
    /// </summary>
    public class TagElementsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>Feet (Revit API units) to millimetres.</summary>
        private const double FeetToMm = 304.8;

        /// <summary>Bounded per call so one request never tries to tag a whole model and never times out the caller.</summary>
        private const int DefaultLimit = 500;

        /// <summary>Hard ceiling regardless of what the caller asks for.</summary>
        private const int MaxLimit = 2000;

        /// <summary>
        /// Also reported as "txn" in the result, so a caller can tell which transaction a change
        /// came from.
        /// </summary>
        private const string TransactionName = "MCP:tag_elements";

        /// <summary>
        /// Set at the start of every Execute; the two properties below read through it on each
        /// access, so they are only usable while Execute runs.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion clear it, and Execute's finally
        /// block sets it, which releases WaitForCompletion.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Lets the caller clear a stale signal from an earlier run before raising the event again.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public TagElementsRequestInfo RequestData { get; private set; }

        /// <summary>
        /// Either a dictionary with ok=true (placed or dry-run), or an anonymous object with
        /// ok=false and the error message; it is never left unassigned once Execute returns.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Must be called before the external event is raised; clearing the event here makes the
        /// next WaitForCompletion wait for this request rather than return on an old signal.
        /// </summary>
        public void SetParameters(TagElementsRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Runs in order: view, targets, tag type, already-tagged filter, limit cap, then a dry-run
        /// report or placement; any exception along the way becomes the ok=false result.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool committed = false;

            try
            {
                // With no request stored, defaults apply and target resolution then fails because
                // no categoryName was given.
                var info = RequestData ?? new TagElementsRequestInfo();
                // Limit null, 0 or negative gives 500; a Limit of 3000 is cut to 2000 with a
                // warning; 750 is used as given.
                int limit = info.Limit ?? DefaultLimit;
                if (limit <= 0) limit = DefaultLimit;
                if (limit > MaxLimit)
                {
                    warnings.Add("limit " + limit + " exceeds the handler cap; using " + MaxLimit + ".");
                    limit = MaxLimit;
                }
                // Tags are placed without a leader, and already-tagged elements are skipped,
                // unless the request says otherwise.
                bool useLeader = info.UseLeader ?? false;
                bool onlyUntagged = info.OnlyUntagged ?? true;

                // [1] Resolve the view - exact, never "closest match".
                View view = ResolveView(info.ViewId);
                // Checked before anything else so a template never reaches element collection or
                // the transaction.
                if (view.IsTemplate)
                    throw new ArgumentException(
                        "View '" + view.Name + "' is a view TEMPLATE. Tags cannot be placed in a template - pass viewId for a real view, or activate one.");

                // [2] Resolve the elements to tag.
                BuiltInCategory modelCat;
                // Also yields the model category used to pick the tag category; for explicit ids
                // it may stay at the -1 sentinel.
                var targets = ResolveTargets(info, view, out modelCat, warnings);
                // An empty set is an error rather than an ok result with zero tags.
                if (targets.Count == 0)
                    throw new ArgumentException(
                        "Nothing to tag: the resolved element set is empty in view '" + view.Name + "'. "
                        + "Either the category has no instances visible in this view, or every id given failed to resolve (see warnings). "
                        + "Returning success here would read as 'the drawing is tagged'.");

                // [3] Resolve the tag type BEFORE opening a transaction, so
                // a refused request fails with a clean message.
                TagChoice choice = ResolveTagType(info, modelCat, warnings);
                // Used only in the dry-run plan; it is null when no type was named and Revit has
                // no default for the tag category.
                FamilySymbol plannedType = choice.RequestedType ?? choice.PredictedDefault;

                // [4] Which of those already carry a tag, if asked.
                var taggedIds = onlyUntagged
                    ? TaggedElementIdsInView(view, warnings)
                    : new HashSet<long>();

                // Targets keep their collector or id-list order, which decides which elements
                // survive truncation below.
                var work = new List<Element>();
                int skipped = 0;
                foreach (var el in targets)
                {
                    // Ids are compared as 64-bit values, matching how TaggedElementIdsInView fills
                    // the set.
                    if (onlyUntagged && taggedIds.Contains(el.Id.GetValue())) { skipped++; continue; }
                    work.Add(el);
                }

                // Example: 650 untagged elements with limit 500 keeps the first 500, sets
                // truncated, and a rerun with onlyUntagged then picks up the other 150.
                bool truncated = false;
                if (work.Count > limit)
                {
                    truncated = true;
                    warnings.Add(work.Count + " elements need tagging but the limit is " + limit + ". Only the first " + limit + " were " + (info.DryRun ? "planned" : "tagged") + " - the view is NOT fully tagged. Re-run to continue (onlyUntagged skips what is already done).");
                    work = work.Take(limit).ToList();
                }
                if (skipped > 0)
                    warnings.Add(skipped + " element(s) already carry a tag in this view and were skipped (onlyUntagged). Pass onlyUntagged:false to tag them again.");

                // The dry run opens no transaction and evaluates no tag points, so wouldTag also
                // counts elements that would later fail for lack of a location.
                if (info.DryRun)
                {
                    sw.Stop();
                    // The plan reports the type that would be requested or the predicted category
                    // default, not a type checked against each element.
                    Result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "dryRun", true },
                        { "txn", null },
                        { "ms", sw.ElapsedMilliseconds },
                        { "warnings", warnings },
                        { "tagCategory", choice.TagCategoryName },
                        { "plan", new
                          {
                              viewId = view.Id.GetValue(),
                              viewName = view.Name,
                              tagTypeId = plannedType != null ? (long?)plannedType.Id.GetValue() : null,
                              tagTypeName = plannedType != null ? SafeTypeLabel(plannedType) : null,
                              wouldTag = work.Count,
                              alreadyTaggedSkipped = skipped,
                              truncated
                          }
                        }
                    };
                    // Returning here still runs the finally block, so the waiting caller is
                    // released.
                    return;
                }

                // [5] Place the tags.
                var placed = new List<object>();
                // Failures are collected per element and do not stop the loop; only a refused tag
                // type aborts the whole run.
                var failures = new List<string>();
                // Holds the type of every tag actually placed, which can differ from the requested
                // type when Revit picks the category default.
                var placedTypeIds = new HashSet<long>();

                // One transaction covers all tags, so either every successful tag is committed
                // together or none are.
                using (Transaction t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    committed = true;
                    try
                    {
                        // A loadable family type that is not active cannot tag -
                        // activate it before use.
                        if (choice.RequestedType != null && !choice.RequestedType.IsActive)
                        {
                            // Activation changes the document, so it must happen inside the
                            // transaction, and Regenerate makes the activated type usable before
                            // the first tag is created.
                            choice.RequestedType.Activate();
                            _doc.Regenerate();
                        }

                        // Each element gets exactly one tag attempt; a failure here leaves that
                        // element untagged but keeps the others.
                        foreach (var el in work)
                        {
                            // Null means neither a location nor a bounding box gave a point, so
                            // there is nothing to anchor the tag to.
                            XYZ point = TagPointOf(el);
                            if (point == null)
                            {
                                failures.Add("element " + el.Id.GetValue() + ": no location or bounding box to place a tag at");
                                continue;
                            }
                            try
                            {
                                IndependentTag tag = PlaceTag(choice, view, el, useLeader, point);

                                if (tag == null)
                                {
                                    failures.Add("element " + el.Id.GetValue() + ": IndependentTag.Create returned null");
                                    continue;
                                }
                                // Read back from the created tag rather than taken from the
                                // request, so the report shows what Revit actually placed.
                                ElementId typeId = tag.GetTypeId();
                                if (typeId != null && typeId != ElementId.InvalidElementId)
                                    placedTypeIds.Add(typeId.GetValue());

                                // The insertion point is reported in millimetres rounded to 0.1:
                                // for example X of 10 ft becomes 3048.0.
                                placed.Add(new Dictionary<string, object>
                                {
                                    { "tagId", tag.Id.GetValue() },
                                    { "elementId", el.Id.GetValue() },
                                    { "tagTypeId", typeId != null ? (long?)typeId.GetValue() : null },
                                    { "atMm", new
                                      {
                                          x = Math.Round(point.X * FeetToMm, 1),
                                          y = Math.Round(point.Y * FeetToMm, 1),
                                          z = Math.Round(point.Z * FeetToMm, 1)
                                      }
                                    }
                                });
                            }
                            catch (TagTypeRefusedException)
                            {
                                // A named type the tag family will not take: this is a
                                // request error, not a per-element skip, so it aborts -
                                // silently tagging with a different type is what this
                                // whole guard exists to prevent.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other exception only marks this element as failed; its
                                // message is kept for the warnings.
                                failures.Add("element " + el.Id.GetValue() + ": " + ex.Message);
                            }
                        }

                        // Throwing here reaches the catch below, which rolls back, so a run that
                        // placed nothing leaves the document unchanged.
                        if (placed.Count == 0)
                        {
                            // Nothing was placed - commit nothing, and say why.
                            throw new InvalidOperationException(
                                "No tag could be created on any of the " + work.Count + " elements. Nothing was committed. First failures: "
                                + string.Join(" | ", failures.Take(3)));
                        }

                        t.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolls back on every exception, including a refused tag type, so tags
                        // already created in this run are discarded too.
                        t.RollBack();
                        throw;
                    }
                }

                // Only the first 10 failure messages are listed; the count always covers all of
                // them.
                if (failures.Count > 0)
                    warnings.Add(failures.Count + " of " + work.Count + " element(s) could NOT be tagged and are untagged on this drawing: "
                        + string.Join(" | ", failures.Take(10))
                        + (failures.Count > 10 ? " | ..." : ""));

                sw.Stop();
                // elementIds holds the new tag ids as strings, while tags holds the full per-tag
                // details with numeric ids.
                Result = new Dictionary<string, object>
                {
                    { "ok", true },
                    { "elementIds", placed.Select(c => ((Dictionary<string, object>)c)["tagId"].ToString()).ToArray() },
                    { "txn", TransactionName },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "viewId", view.Id.GetValue() },
                    { "viewName", view.Name },
                    { "tagTypeName", PlacedTypeLabel(placedTypeIds, choice) },
                    { "tagCategory", choice.TagCategoryName },
                    { "tagged", placed.Count },
                    { "failed", failures.Count },
                    { "alreadyTaggedSkipped", skipped },
                    { "truncated", truncated },
                    { "tags", placed }
                };
            }
            catch (Exception ex)
            {
                // The warnings gathered before the failure are still returned with the error.
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    txn = committed ? TransactionName : null,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Set in finally so WaitForCompletion is released on success, dry run and error
                // alike.
                _resetEvent.Set();
            }
        }

        #region Resolution

        /// <summary>
        /// A blank viewId means the active view; otherwise the id must parse and must name a View,
        /// never a nearby or similarly named one.
        /// </summary>
        private View ResolveView(string viewId)
        {
            if (string.IsNullOrWhiteSpace(viewId))
            {
                View active = _doc.ActiveView;
                if (active == null)
                    throw new InvalidOperationException("No viewId was given and there is no active view to fall back on.");
                return active;
            }

            long id;
            // Surrounding spaces are allowed; anything else that is not a whole number is
            // rejected.
            if (!long.TryParse(viewId.Trim(), out id))
                throw new ArgumentException("viewId '" + viewId + "' is not a number.");

            Element el = _doc.GetElement(NewElementId(id));
            var v = el as View;
            // The message tells apart "no such element" from "an element of another class", naming
            // its runtime type.
            if (v == null)
                throw new ArgumentException(
                    "Element " + id + " is not a View" + (el == null ? " (no element with that id exists)" : " (it is a " + el.GetType().Name + ")") + ".");
            return v;
        }

        /// <summary>
        /// Explicit ids win; otherwise every instance of the category
        /// visible in the view. For an explicit id list, modelCat is the
        /// ids' single category, or (BuiltInCategory)(-1) if they have none.
        /// </summary>
        private List<Element> ResolveTargets(
            TagElementsRequestInfo info, View view, out BuiltInCategory modelCat, List<string> warnings)
        {
            // The -1 sentinel means "no model category known"; ResolveTagType tests for exactly
            // this value.
            modelCat = (BuiltInCategory)(-1L);

            // Explicit ids take priority: when any are given, categoryName is ignored and the ids
            // are not filtered by view.
            if (info.ElementIds != null && info.ElementIds.Count > 0)
            {
                var found = new List<Element>();
                var unknown = new List<string>();

                foreach (var s in info.ElementIds)
                {
                    // Blank entries are skipped without a warning, but still count in the total
                    // shown in the warning.
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    long id;
                    if (!long.TryParse(s.Trim(), out id)) { unknown.Add(s.Trim() + " (not a number)"); continue; }

                    Element el = null;
                    // A lookup that throws is treated the same as an id with no element.
                    try { el = _doc.GetElement(NewElementId(id)); } catch { el = null; }
                    if (el == null) { unknown.Add(s.Trim()); continue; }
                    found.Add(el);
                }

                // Example: 2 of 5 ids failing gives "2 of 5 ids did not resolve...", listing at
                // most 20 of them.
                if (unknown.Count > 0)
                    warnings.Add(unknown.Count + " of " + info.ElementIds.Count + " ids did not resolve and were NOT tagged: " + string.Join(", ", unknown.Take(20)) + (unknown.Count > 20 ? ", ..." : "") + ".");

                // One tag type per call, so the ids must all be one category.
                var cats = found.Where(e => e.Category != null)
                    .Select(e => (BuiltInCategory)ElementIdExtensions.GetValue(e.Category.Id))
                    .Distinct().ToList();
                // Elements without a category are left out of this check, so they never cause a
                // mixed-category error.
                if (cats.Count > 1)
                    throw new ArgumentException(
                        "elementIds spans " + cats.Count + " categories (" + string.Join(", ", found.Where(e => e.Category != null).Select(e => e.Category.Name).Distinct()) + "). "
                        + "One call places ONE tag type, so a mixed list cannot be tagged correctly. Call once per category.");
                // With zero categories (none of the found elements has one) modelCat keeps the
                // sentinel.
                if (cats.Count == 1)
                    modelCat = cats[0];

                return found;
            }

            // Without ids a category name is required; ParseCategory throws if it is blank or
            // unknown.
            modelCat = ParseCategory(info.CategoryName);
            // The view-scoped collector returns only instances visible in that view, with element
            // types excluded.
            return new FilteredElementCollector(_doc, view.Id)
                .OfCategory(modelCat)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();
        }

        /// <summary>
        /// Chooses the tag family symbol.
        ///
        /// ByCategory tagging (the tag category from TagCategoryRules) is
        /// used whenever the model category is known - even if an id was
        /// also given - so the delivered tag is always a tag. An explicit
        /// type id is verified against each element at place time
        /// (GetValidTypes) and re-typed, or refused.
        /// </summary>
        private TagChoice ResolveTagType(
            TagElementsRequestInfo info, BuiltInCategory modelCat, List<string> warnings)
        {
            // ByCategory starts false; every path that returns a choice either sets it true or has
            // a named RequestedType.
            var choice = new TagChoice();

            // A tag type id, when given, wins over tagTypeName; the name is only consulted when no
            // id was supplied.
            if (!string.IsNullOrWhiteSpace(info.TagTypeId))
            {
                long tid;
                if (!long.TryParse(info.TagTypeId.Trim(), out tid))
                    throw new ArgumentException("tagTypeId '" + info.TagTypeId + "' is not a number.");
                // Any FamilySymbol is accepted here; whether it can tag the elements is checked
                // later, per element.
                var fam = _doc.GetElement(NewElementId(tid)) as FamilySymbol;
                if (fam == null)
                    throw new ArgumentException("Element " + tid + " is not a FamilySymbol and cannot be used as a tag type.");
                choice.RequestedType = fam;
            }

            // The tag category for the model category, from the
            // tag-category table - never built by string concatenation.
            string modelCatName = null;
            string tagName = null;
            // Rows are scanned in order and the first key that parses to the model category is
            // used.
            if (modelCat != (BuiltInCategory)(-1L))
            {
                foreach (var row in TagCategoryRules.Rows)
                {
                    BuiltInCategory mc;
                    // Parsing here is case-sensitive, so keys must spell the enum name exactly.
                    if (Enum.TryParse(row.Key, out mc) && mc == modelCat)
                    {
                        modelCatName = row.Key;
                        tagName = row.Value;
                        break;
                    }
                }
            }

            // No table row (or no known model category) leaves only two outcomes: use the named
            // type as given, or refuse.
            if (tagName == null)
            {
                if (choice.RequestedType != null)
                {
                    // A category with no confirmed tag category: never
                    // construct one. The caller named the tag type, so
                    // honour that and let Revit's own type check decide.
                    choice.ByCategory = false;
                    warnings.Add(
                        "'" + modelCat + "' has no row in the tag-category table, so the tag type you named (id "
                        + choice.RequestedType.Id.GetValue() + ", '" + SafeTypeLabel(choice.RequestedType)
                        + "') is placed as given; Revit's own check of the tag type is the only check.");
                    return choice;
                }
                // The refusal message is built by the table itself from the category's enum name
                // and its display name.
                throw new ArgumentException(TagCategoryRules.UnmappedMessage(modelCat.ToString(), CategoryLabel(modelCat)));
            }

            BuiltInCategory tagCat;
            // TryParse also accepts numeric strings, so IsDefined is needed to reject values the
            // installed API does not define.
            if (!Enum.TryParse(tagName, out tagCat) || !Enum.IsDefined(typeof(BuiltInCategory), tagCat))
                throw new ArgumentException(TagCategoryRules.MissingEnumMessage(tagName, RevitVersion()));

            choice.ByCategory = true;
            choice.TagCategory = tagCat;
            choice.TagCategoryName = tagName;

            // Every tag family type of the tag category in the document, loaded or not, is a
            // candidate for name lookup and the count checks below.
            var candidates = new FilteredElementCollector(_doc)
                .OfCategory(tagCat)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();
            choice.CandidateCount = candidates.Count;

            // With a named type but no candidates, the category path has nothing to place, so the
            // named type is used directly.
            if (candidates.Count == 0 && choice.RequestedType != null)
            {
                // No tag family is loaded for this tag category at all:
                // ByCategory cannot produce anything, so honour the named
                // type (Revit will refuse if the model category disagrees).
                choice.ByCategory = false;
                warnings.Add(
                    "No tag family is loaded for '" + tagCat + "', so the tag type you named (id "
                    + choice.RequestedType.Id.GetValue() + ", '" + SafeTypeLabel(choice.RequestedType)
                    + "') is placed as given; Revit's own check of the tag type is the only check.");
                return choice;
            }

            // No named type and no candidates means no tag can be placed by any means, so the call
            // fails before a transaction opens.
            if (candidates.Count == 0)
                throw new InvalidOperationException(
                    "No tag family is loaded for '" + tagCat + "', so nothing in '" + modelCatName + "' can be tagged by any means. "
                    + "LOAD ONE FIRST - use load_family with a tag family .rfa for this category. "
                    + "This is not a tool failure; the project genuinely has no tag to place.");

            // Name lookup is tried in three steps, each used only if the previous found nothing:
            // exact "Family: Type", the same ignoring case, then the type name alone ignoring
            // case.
            if (choice.RequestedType == null && !string.IsNullOrWhiteSpace(info.TagTypeName))
            {
                string want = info.TagTypeName.Trim();
                var matches = candidates.Where(c => string.Equals(SafeTypeLabel(c), want, StringComparison.Ordinal)).ToList();
                if (matches.Count == 0)
                    matches = candidates.Where(c => string.Equals(SafeTypeLabel(c), want, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                    matches = candidates.Where(c => string.Equals(SafeName(c), want, StringComparison.OrdinalIgnoreCase)).ToList();

                // The error lists up to 25 available labels so the caller can retry with a valid
                // name.
                if (matches.Count == 0)
                    throw new ArgumentException(
                        "No tag type named '" + want + "' for '" + tagCat + "'. Available: "
                        + string.Join(", ", candidates.Select(c => "'" + SafeTypeLabel(c) + "'").Take(25)) + ".");
                // Example: a bare type name shared by two tag families matches twice in the last
                // step and is refused rather than picking one.
                if (matches.Count > 1)
                    throw new ArgumentException(
                        "Tag type name '" + want + "' matches " + matches.Count + " tag types for '" + tagCat + "': "
                        + string.Join(", ", matches.Select(c => "'" + SafeTypeLabel(c) + "' (id " + c.Id.GetValue() + ")").Take(25))
                        + ". Pass the full 'Family: Type' or tag_type_id.");

                choice.RequestedType = matches[0];
            }

            // With no type named, the tag category's default type is predicted only for reporting;
            // placement still lets Revit choose.
            if (choice.RequestedType == null)
            {
                try
                {
                    // Any failure getting the default just leaves the prediction null.
                    ElementId def = _doc.GetDefaultFamilyTypeId(new ElementId(tagCat));
                    choice.PredictedDefault = def != null && def != ElementId.InvalidElementId ? _doc.GetElement(def) as FamilySymbol : null;
                }
                catch { choice.PredictedDefault = null; }

                // With a single candidate there is no choice to warn about, so the warning only
                // appears for two or more.
                if (candidates.Count > 1)
                    warnings.Add(
                        candidates.Count + " tag types exist for '" + tagCat + "' and none was named, so Revit's tag for the category ("
                        + (choice.PredictedDefault != null ? "the default '" + SafeTypeLabel(choice.PredictedDefault) + "'" : "its default") + ") is used. "
                        + "Pass tagTypeName to choose - the wrong tag family shows the wrong parameter, which looks like bad data rather than a wrong tag.");
            }

            return choice;
        }

        #endregion

        #region Placement

        /// <summary>
        /// The label of the tag type that ACTUALLY placed the tags:
        /// every distinct placed type is reported, with the requested one
        /// only when nothing was placed.
        /// </summary>
        private string PlacedTypeLabel(HashSet<long> placedTypeIds, TagChoice choice)
        {
            // Ids of types that no longer resolve to a FamilySymbol are dropped, and equal labels
            // are merged.
            var names = placedTypeIds
                .Select(id => _doc.GetElement(NewElementId(id)) as FamilySymbol)
                .Where(f => f != null)
                .Select(SafeTypeLabel)
                .Distinct()
                .ToList();
            // Falls back to the requested type's label, or null when none was requested.
            if (names.Count == 0)
                return choice.RequestedType != null
                    ? SafeTypeLabel(choice.RequestedType)
                    : null;
            // Several labels appear joined by " | " when the run placed tags of more than one
            // type.
            return string.Join(" | ", names);
        }

        /// <summary>
        /// Returns null instead of throwing when the category cannot be looked up, since it only
        /// feeds an error message.
        /// </summary>
        private string CategoryLabel(BuiltInCategory cat)
        {
            try { var c = Category.GetCategory(_doc, cat); return c != null ? c.Name : null; }
            catch { return null; }
        }

        /// <summary>
        /// Used only inside an error message, so a failure gives null rather than an exception.
        /// </summary>
        private string RevitVersion()
        {
            try { return _uiApp.Application.VersionNumber; }
            catch { return null; }
        }

        /// <summary>
        /// Creates one tag on <paramref name="el"/>, honouring the chosen
        /// tag type or refusing if it cannot apply to this element.
        /// </summary>
        private IndependentTag PlaceTag(TagChoice choice, View view, Element el, bool useLeader, XYZ point)
        {
            // This path is reached only when a named type exists, so RequestedType is non-null
            // here.
            if (!choice.ByCategory)
            {
                // Caller named an explicit type - Revit itself is the check.
                return IndependentTag.Create(
                    _doc,
                    choice.RequestedType.Id,
                    view.Id,
                    new Reference(el),
                    useLeader,
                    TagOrientation.Horizontal,
                    point);
            }

            // ByCategory: tag category + default type for that category.
            IndependentTag tag = IndependentTag.Create(
                _doc,
                view.Id,
                new Reference(el),
                useLeader,
                TagMode.TM_ADDBY_CATEGORY,
                TagOrientation.Horizontal,
                point);

            // With no named type the category default placed by Revit is kept as is.
            if (tag == null || choice.RequestedType == null)
                return tag;

            // An explicit type was ALSO given: verify it against this
            // specific element and re-type, or refuse.
            ElementId typeId = choice.RequestedType.Id;
            // Already the requested type: no change or validity check needed.
            if (tag.GetTypeId() == typeId)
                return tag;

            var valid = tag.GetValidTypes();
            // A type outside the tag's valid types is refused for the whole call; the message
            // lists up to 25 alternatives.
            if (valid == null || !valid.Contains(typeId))
            {
                throw new TagTypeRefusedException(
                    "Tag type '" + SafeTypeLabel(choice.RequestedType) + "' (id " + typeId.GetValue()
                    + ") cannot tag element " + el.Id.GetValue() + " (" + (el.Category != null ? el.Category.Name : "no category")
                    + "); this tag can take " + (valid == null || valid.Count == 0 ? "no other type" : string.Join(", ", valid
                            .Select(v => _doc.GetElement(v) as FamilySymbol)
                            .Where(f => f != null)
                            .Select(f => "'" + SafeTypeLabel(f) + "' (id " + f.Id.GetValue() + ")")
                            .Take(25))) + ". Nothing was tagged.");
            }

            // Re-typing happens only after the requested type was confirmed valid for this tag.
            tag.ChangeTypeId(typeId);
            return tag;
        }

        #endregion

        #region Pre-flights

        /// <summary>
        /// Returns the ids of elements that existing tags in the view point at; it may return an
        /// empty set when enumeration fails, which makes the caller skip nothing.
        /// </summary>
        private HashSet<long> TaggedElementIdsInView(View view, List<string> warnings)
        {
            var set = new HashSet<long>();
            try
            {
                // The view-scoped collector limits this to tags owned by this view, so tags in
                // other views do not count.
                foreach (IndependentTag tag in new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>()
                    .ToList())
                {
                    // A single tag that cannot report its targets is ignored, and the rest are
                    // still read.
                    try
                    {
                        foreach (ElementId tagged in tag.GetTaggedLocalElementIds())
                            set.Add(tagged.GetValue());
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only a failure of the whole enumeration produces this warning; per-tag failures
                // above stay silent.
                warnings.Add("Existing tags could not be enumerated (" + ex.Message + "), so onlyUntagged could not be honoured and NOTHING was skipped. Elements already tagged in this view may now carry a second tag.");
            }
            return set;
        }

        /// <summary>
        /// Where to put the tag: the element's location point or curve
        /// midpoint, else the middle of its bounding box.
        /// </summary>
        private static XYZ TagPointOf(Element el)
        {
            // Any exception while reading the geometry gives null, which the caller records as a
            // per-element failure.
            try
            {
                // Evaluate with normalized=true at 0.5 gives the curve's parameter midpoint, for a
                // line the point halfway between its ends.
                var lc = el.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);

                var lp = el.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                    return lp.Point;

                // A null view asks for the model bounding box; example: Min (0,0,0) and Max
                // (4,2,10) give (2,1,5).
                var bb = el.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) / 2.0;
            }
            catch { }
            return null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds an id from the full 64-bit value so user ids are never
        /// truncated.
        /// </summary>
        private static ElementId NewElementId(long value)
        {
            // Every id built from user input or stored values goes through here.
            return new ElementId(value);
        }

        /// <summary>
        /// The model BuiltInCategory. Unknown names produce the valid
        /// list from real category names, never a guessed id.
        /// </summary>
        private static BuiltInCategory ParseCategory(string name)
        {
            // Reached only when no elementIds were given, since explicit ids bypass category
            // parsing.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(
                    "categoryName is required when elementIds is not given - a BuiltInCategory name such as "
                    + "OST_DuctCurves, OST_DuctTerminal, OST_MechanicalEquipment, OST_PipeCurves, OST_CableTray.");

            BuiltInCategory bic;
            // Parsing ignores case here, unlike the table lookup; IsDefined rejects numeric
            // strings that name no enum value.
            if (!Enum.TryParse(name.Trim(), true, out bic) || !Enum.IsDefined(typeof(BuiltInCategory), bic))
                throw new ArgumentException(
                    "Unknown category '" + name + "'. Category names are BuiltInCategory values, e.g. OST_DuctCurves, OST_DuctFitting, OST_DuctTerminal, OST_MechanicalEquipment, OST_PipeCurves, OST_CableTray, OST_Walls, OST_Doors.");
            return bic;
        }

        /// <summary>
        /// Gives "Family: Type" when a family name is available, otherwise the type name alone, and
        /// null if reading either throws.
        /// </summary>
        private static string SafeTypeLabel(FamilySymbol fs)
        {
            try
            {
                string fam = fs.Family != null ? fs.Family.Name : null;
                string typ = fs.Name;
                return string.IsNullOrEmpty(fam) ? typ : fam + ": " + typ;
            }
            catch { return null; }
        }

        /// <summary>
        /// Null on failure, so the last name-matching step simply finds no match for that
        /// candidate.
        /// </summary>
        private static string SafeName(Element el)
        {
            try { return el.Name; }
            catch { return null; }
        }

        #endregion

        /// <summary>
        /// Built by ResolveTagType before the transaction and then only read during placement and
        /// reporting.
        /// </summary>
        private sealed class TagChoice
        {
            /// <summary>
            /// True means tags are created by category and only checked against RequestedType
            /// afterwards; false means RequestedType is placed directly.
            /// </summary>
            public bool ByCategory;
            public BuiltInCategory TagCategory = (BuiltInCategory)(-1L);
            /// <summary>
            /// The tag category's enum name from the table, reported as "tagCategory"; null on the
            /// named-type path with no table row.
            /// </summary>
            public string TagCategoryName;
            public FamilySymbol RequestedType;
            /// <summary>
            /// Set only when no type was named; used for the dry-run plan and the warning text.
            /// </summary>
            public FamilySymbol PredictedDefault;
            /// <summary>
            /// Number of tag types found for the tag category; recorded for the choice and not read
            /// in this handler.
            /// </summary>
            public int CandidateCount;
        }

        /// <summary>Raised when a named tag type cannot tag a given element - aborts the call.</summary>
        private sealed class TagTypeRefusedException : InvalidOperationException
        {
            /// <summary>
            /// Subclassing InvalidOperationException lets Execute's loop rethrow this one while
            /// catching other per-element errors.
            /// </summary>
            public TagTypeRefusedException(string message) : base(message) { }
        }

        /// <summary>
        /// Returns false if the timeout passes before Execute signals; Result may then still be
        /// from an earlier run.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Display name of this handler returned to the external event framework.
            return "Tag Elements";
        }
    }
}
