/*
 * Places tags on model elements in one Revit view as an external event handler. A caller passes a
 * request to SetParameters, Revit later invokes Execute, and the caller blocks in
 * WaitForCompletion until Execute's finally block signals the shared reset event. Execute resolves
 * the view, then the target elements and their single category, then the tag type. It drops
 * elements already tagged when onlyUntagged is on and caps the count at the limit. It then either
 * returns a plan for a dry run or creates every tag inside one transaction. Result always carries
 * ok, txn, ms and warnings, whether the run succeeded or threw.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Annotation;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    /// <summary>
    /// Tags model elements in a view with IndependentTag - the same mechanism Revit's own
    /// Tag By Category uses.
    ///
    /// Revit exposes NO API for the model-category -> tag-category mapping, so it is an
    /// explicit table, and a category that is not in it is refused rather than defaulted to
    /// the wrong tag.
    ///
    /// The tag family must be IN THE PROJECT. When none is loaded for the category, the call
    /// is refused with a pointer to load_family.
    /// </summary>
    public class TagElementsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, SetParameters and
        /// ResetCompletion clear it, and WaitForCompletion blocks on it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Null until Execute assigns it. _uiDoc and _doc are re-read through it on every access,
        /// so every helper that touches _doc works only while Execute is running.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// When this is null, Execute falls back to a default-constructed request and works from
        /// its defaults.
        /// </summary>
        public TagElementsRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Revit's internal length unit is the foot. For example, a tag point at X = 10 ft is
        /// reported as 3048.0 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Used when limit is absent, zero or negative. Values above MaxLimit are clamped to
        /// MaxLimit with a warning.
        /// </summary>
        private const int DefaultLimit = 500;
        private const int MaxLimit = 2000;

        /// <summary>
        /// Also returned as txn in the success result, and in the failure result once the
        /// transaction has started.
        /// </summary>
        private const string TransactionName = "MCP:tag_elements";

        /// <summary>
        /// Model category -> its tag category. There is no Revit API for this pairing, so it is
        /// an explicit table.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, BuiltInCategory> TagCategoryFor =
            new Dictionary<BuiltInCategory, BuiltInCategory>
            {
                { BuiltInCategory.OST_DuctCurves,          BuiltInCategory.OST_DuctTags },
                { BuiltInCategory.OST_FlexDuctCurves,      BuiltInCategory.OST_FlexDuctTags },
                { BuiltInCategory.OST_DuctFitting,         BuiltInCategory.OST_DuctFittingTags },
                { BuiltInCategory.OST_DuctAccessory,       BuiltInCategory.OST_DuctAccessoryTags },
                { BuiltInCategory.OST_DuctTerminal,        BuiltInCategory.OST_DuctTerminalTags },
                { BuiltInCategory.OST_PipeCurves,          BuiltInCategory.OST_PipeTags },
                { BuiltInCategory.OST_FlexPipeCurves,      BuiltInCategory.OST_FlexPipeTags },
                { BuiltInCategory.OST_PipeFitting,         BuiltInCategory.OST_PipeFittingTags },
                { BuiltInCategory.OST_PipeAccessory,       BuiltInCategory.OST_PipeAccessoryTags },
                { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentTags },
                { BuiltInCategory.OST_CableTray,           BuiltInCategory.OST_CableTrayTags },
                { BuiltInCategory.OST_Conduit,             BuiltInCategory.OST_ConduitTags },
                { BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalEquipmentTags },
                { BuiltInCategory.OST_ElectricalFixtures,  BuiltInCategory.OST_ElectricalFixtureTags },
                { BuiltInCategory.OST_LightingFixtures,    BuiltInCategory.OST_LightingFixtureTags },
                { BuiltInCategory.OST_PlumbingFixtures,    BuiltInCategory.OST_PlumbingFixtureTags },
                { BuiltInCategory.OST_Walls,               BuiltInCategory.OST_WallTags },
                { BuiltInCategory.OST_Doors,               BuiltInCategory.OST_DoorTags },
                { BuiltInCategory.OST_Windows,             BuiltInCategory.OST_WindowTags },
                { BuiltInCategory.OST_Rooms,               BuiltInCategory.OST_RoomTags },
                { BuiltInCategory.OST_MEPSpaces,           BuiltInCategory.OST_MEPSpaceTags },
                { BuiltInCategory.OST_Floors,              BuiltInCategory.OST_FloorTags },
                { BuiltInCategory.OST_Ceilings,            BuiltInCategory.OST_CeilingTags },
                { BuiltInCategory.OST_StructuralFraming,   BuiltInCategory.OST_StructuralFramingTags },
                { BuiltInCategory.OST_StructuralColumns,   BuiltInCategory.OST_StructuralColumnTags },
            };

        /// <summary>
        /// Clears the completion signal along with storing the request. Without the clear, a
        /// WaitForCompletion that follows would return at once on the previous run's signal. Call
        /// this before raising the external event.
        /// </summary>
        public void SetParameters(TagElementsRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            // Must come first, because _doc and _uiDoc read through _uiApp.
            _uiApp = uiapp;
            var clock = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true as soon as the transaction starts. The failure result then names the
            // transaction in txn, even when it was rolled back.
            bool committed = false;

            try
            {
                var info = RequestData ?? new TagElementsRequestInfo();

                // For example, a limit of 0 or null becomes 500, and a limit of 5000 becomes 2000
                // with a warning.
                int limit = info.Limit ?? DefaultLimit;
                if (limit <= 0) limit = DefaultLimit;
                if (limit > MaxLimit)
                {
                    warnings.Add($"limit {limit} exceeds the handler cap; using {MaxLimit}.");
                    limit = MaxLimit;
                }

                // Defaults: no leader line, and elements that already carry a tag in this view are
                // skipped.
                bool useLeader = info.UseLeader ?? false;
                bool onlyUntagged = info.OnlyUntagged ?? true;

                // ResolveView throws on a blank-with-no-active-view case, a non-numeric id or a
                // non-View id. The outer catch turns that into ok:false.
                View view = ResolveView(info.ViewId);
                if (view.IsTemplate)
                    throw new ArgumentException($"View '{view.Name}' is a view TEMPLATE. Tags cannot be "
                        + "placed in a template - pass viewId for a real view, or activate one.");

                // Resolve the targets first: both to know the CATEGORY (which fixes the tag
                // category) and to fail with the right message before touching anything.
                List<Element> targets = ResolveTargets(info, view, out BuiltInCategory modelCat, warnings);
                // An empty target set is an error, not an ok result with nothing tagged.
                if (targets.Count == 0)
                    throw new ArgumentException($"Nothing to tag: the resolved element set is empty in "
                        + $"view '{view.Name}'. Either the category has no instances visible in this view, "
                        + "or every id given failed to resolve (see warnings). Returning success here would "
                        + "read as 'the drawing is tagged'.");

                // Runs after ResolveTargets because the category it reads (modelCat) comes out of
                // that call.
                FamilySymbol tagType = ResolveTagType(info, modelCat, warnings);

                // With onlyUntagged off, the empty set means nothing is skipped.
                HashSet<long> alreadyTagged = onlyUntagged
                    ? TaggedElementIdsInView(view, warnings)
                    : new HashSet<long>();

                var toTag = new List<Element>();
                int skipped = 0;
                foreach (Element e in targets)
                {
                    // Skipping happens before truncation, so the limit counts only elements that
                    // still need a tag.
                    if (onlyUntagged && alreadyTagged.Contains(e.Id.GetValue())) { skipped++; continue; }
                    toTag.Add(e);
                }

                bool truncated = false;
                // For example, 2600 untagged elements with limit 2000 tags the first 2000.
                // Re-running with onlyUntagged skips those and tags the remaining 600.
                if (toTag.Count > limit)
                {
                    truncated = true;
                    warnings.Add($"{toTag.Count} elements need tagging but the limit is {limit}. Only the "
                        + $"first {limit} were {(info.DryRun ? "planned" : "tagged")} - the view is NOT fully "
                        + "tagged. Re-run to continue (onlyUntagged skips what is already done).");
                    toTag = toTag.Take(limit).ToList();
                }

                if (skipped > 0)
                    warnings.Add($"{skipped} element(s) already carry a tag in this view and were skipped " +
                                 "(onlyUntagged). Pass onlyUntagged:false to tag them again.");

                // A dry run returns before any transaction opens, so the model is untouched and
                // txn is null. The plan still reports the resolved view, tag type, counts and
                // truncation.
                if (info.DryRun)
                {
                    clock.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true, ["dryRun"] = true, ["txn"] = null,
                        ["ms"] = clock.ElapsedMilliseconds, ["warnings"] = warnings,
                        ["plan"] = new
                        {
                            viewId = view.Id.GetValue(), viewName = view.Name,
                            tagTypeId = tagType.Id.GetValue(), tagTypeName = SafeTypeLabel(tagType),
                            wouldTag = toTag.Count, wouldSkipAlreadyTagged = skipped, truncated,
                        }
                    };
                    return;
                }

                var tags = new List<object>();
                var failures = new List<string>();

                // All tags are created in this single transaction, so a commit keeps every
                // successful tag together.
                using (Transaction t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    committed = true;
                    try
                    {
                        // Revit requires a family symbol to be active before instances of it are
                        // placed. The regenerate makes the activation take effect before the first
                        // tag is created.
                        if (!tagType.IsActive)
                        {
                            tagType.Activate();
                            _doc.Regenerate();
                        }

                        foreach (Element el in toTag)
                        {
                            // An element with no placement point is recorded as a failure and
                            // skipped, without stopping the others.
                            XYZ point = TagPointOf(el);
                            if (point == null)
                            {
                                failures.Add($"element {el.Id.GetValue()}: no location or bounding box to place a tag at");
                                continue;
                            }

                            try
                            {
                                // IndependentTag is the API behind "Tag By Category".
                                // Rooms and spaces take their own tag classes; IndependentTag refuses them.
                                Element tag;
                                // Room and space tags are placed at a 2D UV taken from the point's
                                // X and Y, and they are created without tagType. Their type is
                                // applied just below.
                                if (el is Autodesk.Revit.DB.Architecture.Room room)
                                    tag = _doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(point.X, point.Y), view.Id);
                                else if (el is Autodesk.Revit.DB.Mechanical.Space space)
                                    tag = _doc.Create.NewSpaceTag(space, new UV(point.X, point.Y), view);
                                else
                                {
                                    // A reference to the element itself, so the tag attaches to
                                    // the whole element rather than to a face or edge.
                                    var refer = new Reference(el);
                                    tag = IndependentTag.Create(
                                        _doc, tagType.Id, view.Id, refer, useLeader,
                                        TagOrientation.Horizontal, point);
                                }

                                // Brings any tag created with a different type, such as a room or
                                // space tag, onto the resolved tag type.
                                if (tag != null && tag.GetTypeId() != tagType.Id)
                                    tag.ChangeTypeId(tagType.Id);

                                if (tag == null)
                                {
                                    failures.Add($"element {el.Id.GetValue()}: IndependentTag.Create returned null");
                                    continue;
                                }

                                // One record per tag. The placement point is converted to
                                // millimetres and rounded to one decimal.
                                tags.Add(new Dictionary<string, object>
                                {
                                    ["tagId"] = tag.Id.GetValue(),
                                    ["elementId"] = el.Id.GetValue(),
                                    ["atMm"] = new
                                    {
                                        x = Math.Round(point.X * FeetToMm, 1),
                                        y = Math.Round(point.Y * FeetToMm, 1),
                                        z = Math.Round(point.Z * FeetToMm, 1),
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                // A per-element exception becomes a failure entry. The loop goes
                                // on, so one bad element does not undo the tags already made.
                                failures.Add($"element {el.Id.GetValue()}: {ex.Message}");
                            }
                        }

                        // When not one tag was created, this throws inside the inner try. That
                        // rolls the transaction back, and the outer catch reports ok:false with up
                        // to three of the failure messages.
                        if (tags.Count == 0)
                            throw new InvalidOperationException(
                                $"No tag could be created on any of the {toTag.Count} elements. Nothing was " +
                                "committed. First failures: " + string.Join(" | ", failures.Take(3)));

                        t.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolls back, then rethrows so the outer catch builds the error result.
                        t.RollBack();
                        throw;
                    }
                }

                // Partial failures still return ok:true. Up to ten reasons are listed, followed by
                // "..." when there are more.
                if (failures.Count > 0)
                    warnings.Add($"{failures.Count} of {toTag.Count} element(s) could NOT be tagged and are "
                                 + "untagged on this drawing: " + string.Join(" | ", failures.Take(10))
                                 + (failures.Count > 10 ? " | ..." : ""));

                clock.Stop();
                // elementIds lists the new tag ids as strings, read back out of each tag record.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["elementIds"] = tags.Select(c => ((Dictionary<string, object>)c)["tagId"].ToString()).ToArray(),
                    ["txn"] = TransactionName,
                    ["ms"] = clock.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["viewId"] = view.Id.GetValue(),
                    ["viewName"] = view.Name,
                    ["tagTypeName"] = SafeTypeLabel(tagType),
                    ["tagged"] = tags.Count,
                    ["failed"] = failures.Count,
                    ["alreadyTaggedSkipped"] = skipped,
                    ["truncated"] = truncated,
                    ["tags"] = tags
                };
            }
            catch (Exception ex)
            {
                clock.Stop();
                // The warnings gathered so far, such as unresolved ids or a clamped limit, are
                // returned alongside the error.
                Result = new { ok = false, error = ex.Message, txn = committed ? TransactionName : null, ms = clock.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Signals on every path, including errors and the dry-run return, so a waiting
                // caller is released rather than timing out.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Blank or whitespace falls back to the active view. Otherwise the trimmed text must parse
        /// as a long and name an element that is a View.
        /// </summary>
        private View ResolveView(string viewId)
        {
            if (string.IsNullOrWhiteSpace(viewId))
            {
                View active = _doc.ActiveView;
                if (active == null) throw new InvalidOperationException("No viewId was given and there is no active view to fall back on.");
                return active;
            }

            if (!long.TryParse(viewId.Trim(), out long id))
                throw new ArgumentException($"viewId '{viewId}' is not a number.");

            Element el = _doc.GetElement(NewElementId(id));
            if (el is not View v)
                throw new ArgumentException($"Element {id} is not a View" + (el == null ? " (no element with that id exists)" : $" (it is a {el.GetType().Name})") + ".");
            return v;
        }

        /// <summary>
        /// Explicit elementIds take precedence over categoryName. Either path sets modelCat, which
        /// ResolveTagType uses to pick the tag category.
        /// </summary>
        private List<Element> ResolveTargets(TagElementsRequestInfo info, View view, out BuiltInCategory modelCat, List<string> warnings)
        {
            // Explicit list wins. The CATEGORY still has to be known - it is what selects the
            // tag family - so it is read off the elements rather than guessed.
            modelCat = unchecked((BuiltInCategory)(-1));
            if (info.ElementIds != null && info.ElementIds.Count > 0)
            {
                var found = new List<Element>();
                var missing = new List<string>();
                foreach (string raw in info.ElementIds)
                {
                    // Blank entries are skipped without being counted as missing. The warning's
                    // total still counts them among the ids given.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    if (!long.TryParse(raw.Trim(), out long n)) { missing.Add($"{raw.Trim()} (not a number)"); continue; }
                    Element e = null;
                    // A GetElement exception is treated the same as an id with no element behind
                    // it.
                    try { e = _doc.GetElement(NewElementId(n)); } catch { e = null; }
                    if (e == null) { missing.Add(raw.Trim()); continue; }
                    found.Add(e);
                }

                if (missing.Count > 0)
                    warnings.Add($"{missing.Count} of {info.ElementIds.Count} ids did not resolve and were NOT "
                                 + "tagged: " + string.Join(", ", missing.Take(20))
                                 + (missing.Count > 20 ? ", ..." : "") + ".");

                // Elements with a null category are left out of this check but are still returned
                // as targets.
                List<BuiltInCategory> cats = found
                    .Where(e => e.Category != null)
                    .Select(e => (BuiltInCategory)e.Category.Id.GetValue())
                    .Distinct().ToList();

                // One tag type per call places ONE kind of tag, so a list spanning several
                // categories cannot be tagged correctly.
                if (cats.Count > 1)
                    throw new ArgumentException($"elementIds spans {cats.Count} categories ("
                        + string.Join(", ", found.Where(e => e.Category != null).Select(e => e.Category.Name).Distinct())
                        + "). One call places ONE tag type, so a mixed list cannot be tagged correctly. "
                        + "Call once per category.");

                // With no categorised element found, modelCat keeps its unmapped starting value.
                if (cats.Count == 1) modelCat = cats[0];
                return found;
            }

            // Collects only instances of the category that the view-scoped collector returns for
            // this view. Element types are excluded.
            modelCat = ParseCategory(info.CategoryName);
            return new FilteredElementCollector(_doc, view.Id)
                .OfCategory(modelCat)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();
        }

        /// <summary>
        /// The loaded tag family for the element's category, or an exact throw. When no tag type
        /// is loaded, the call is refused with a pointer to load_family.
        /// </summary>
        private FamilySymbol ResolveTagType(TagElementsRequestInfo info, BuiltInCategory modelCat, List<string> warnings)
        {
            // An explicit tagTypeId bypasses the category table, the loaded-tag check and name
            // matching. Any FamilySymbol is accepted, whatever its category.
            if (!string.IsNullOrWhiteSpace(info.TagTypeId))
            {
                if (!long.TryParse(info.TagTypeId.Trim(), out long tid))
                    throw new ArgumentException($"tagTypeId '{info.TagTypeId}' is not a number.");
                if (_doc.GetElement(NewElementId(tid)) is not FamilySymbol given)
                    throw new ArgumentException($"Element {tid} is not a FamilySymbol and cannot be used as a tag type.");
                return given;
            }

            // The table lookup happens before tagTypeName is read, so an unmapped category is
            // refused even when a name is given.
            if (!TagCategoryFor.TryGetValue(modelCat, out BuiltInCategory tagCat))
                throw new ArgumentException($"No tag category is mapped for '{modelCat}'. Revit exposes no API "
                    + "for this mapping, so it is an explicit table in TagElementsEventHandler and this category "
                    + "is not in it. Pass tagTypeId or tagTypeName to name the tag family yourself - guessing one "
                    + "would place the wrong annotation.");

            // Only tag types loaded in the project are considered, taken from the tag category the
            // table paired with modelCat.
            var tagTypes = new FilteredElementCollector(_doc)
                .OfCategory(tagCat)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            if (tagTypes.Count == 0)
                throw new InvalidOperationException($"No tag family is loaded for '{tagCat}', so "
                    + $"nothing in '{modelCat}' can be tagged by any means. LOAD ONE FIRST - use "
                    + "load_family with a tag family .rfa for this category. This is not a tool "
                    + "failure; the project genuinely has no tag to place.");

            // The trimmed name is matched in three passes. The passes run: exact "Family: Type"
            // label, then the same label ignoring case, then the type name alone ignoring case.
            // For example, "standard" matches the type Standard in family "Duct Tag" only on the
            // third pass.
            if (!string.IsNullOrWhiteSpace(info.TagTypeName))
            {
                string want = info.TagTypeName.Trim();
                FamilySymbol byName = tagTypes.FirstOrDefault(c => string.Equals(SafeTypeLabel(c), want, StringComparison.Ordinal))
                                   ?? tagTypes.FirstOrDefault(c => string.Equals(SafeTypeLabel(c), want, StringComparison.OrdinalIgnoreCase))
                                   ?? tagTypes.FirstOrDefault(c => string.Equals(SafeName(c), want, StringComparison.OrdinalIgnoreCase));
                if (byName == null)
                    throw new ArgumentException($"No tag type named '{want}' for '{tagCat}'. Available: "
                        + string.Join(", ", tagTypes.Select(c => "'" + SafeTypeLabel(c) + "'").Take(25)) + ".");
                return byName;
            }

            // With no name given, the collector's first result is used. A warning is added when
            // there was a choice to make.
            FamilySymbol chosen = tagTypes.First();
            if (tagTypes.Count > 1)
                warnings.Add($"{tagTypes.Count} tag types exist for '{tagCat}' and none was named, so "
                             + $"'{SafeTypeLabel(chosen)}' was used. Pass tagTypeName to choose - the wrong "
                             + "tag family shows the wrong parameter, which looks like bad data rather than a wrong tag.");
            return chosen;
        }

        /// <summary>
        /// Element ids already carrying a tag in this view. IndependentTag.GetTaggedLocalElementIds
        /// is the read for an existing tag; it is wrapped per tag so one unreadable tag
        /// cannot hide the rest of the set.
        /// </summary>
        private HashSet<long> TaggedElementIdsInView(View view, List<string> warnings)
        {
            // Filled from every tag that can be read. If enumeration itself throws, whatever was
            // gathered is returned, with a warning that skipping could not be relied on.
            var ids = new HashSet<long>();
            try
            {
                var tags = new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(IndependentTag))
                    .Cast<IndependentTag>()
                    .ToList();

                foreach (IndependentTag tag in tags)
                {
                    try
                    {
                        // A single tag can report several tagged elements, and each one is added.
                        foreach (ElementId eid in tag.GetTaggedLocalElementIds())
                            ids.Add(eid.GetValue());
                    }
                    catch { /* one unreadable tag must not void the whole dedupe */ }
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Existing tags could not be enumerated ({ex.Message}), so onlyUntagged could "
                             + "not be honoured and NOTHING was skipped. Elements already tagged in this "
                             + "view may now carry a second tag.");
            }
            return ids;
        }

        /// <summary>
        /// Where the tag goes: the midpoint of the element's curve when it has one, else the
        /// element's point location, else its bounding-box centre. Null only when none exists -
        /// the caller then says so.
        /// </summary>
        private static XYZ TagPointOf(Element el)
        {
            try
            {
                // Evaluate with normalized true at 0.5 is the parameter halfway along the curve,
                // for example the middle of a duct run.
                if (el.Location is LocationCurve lc && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, normalized: true);

                if (el.Location is LocationPoint lp && lp.Point != null)
                    return lp.Point;

                // A null view asks for the element's model bounding box. For example, Min (0,0,0)
                // and Max (4,2,10) give the point (2,1,5).
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) / 2.0;
            }
            catch { }
            return null;
        }

        private static ElementId NewElementId(long value) => new ElementId(value);

        /// <summary>
        /// Trims the name and parses it ignoring case, so "ost_walls" becomes OST_Walls.
        /// Enum.TryParse also accepts numeric text, and IsDefined then rejects any number that is
        /// not a declared member.
        /// </summary>
        private static BuiltInCategory ParseCategory(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("categoryName is required when elementIds is not given - a "
                    + "BuiltInCategory name such as OST_DuctCurves, OST_DuctTerminal, "
                    + "OST_MechanicalEquipment, OST_PipeCurves, OST_CableTray.");

            if (!Enum.TryParse(name.Trim(), ignoreCase: true, out BuiltInCategory bic)
                || !Enum.IsDefined(typeof(BuiltInCategory), bic))
                throw new ArgumentException($"Unknown category '{name}'. Category names are BuiltInCategory "
                    + "values, e.g. OST_DuctCurves, OST_DuctFitting, OST_DuctTerminal, "
                    + "OST_MechanicalEquipment, OST_PipeCurves, OST_CableTray, OST_Walls, OST_Doors.");
            return bic;
        }

        /// <summary>
        /// Returns "Family: Type", or just the type name when the family name is missing or empty.
        /// Returns null if reading either name throws.
        /// </summary>
        private static string SafeTypeLabel(FamilySymbol fs)
        {
            try
            {
                string fam = fs.Family != null ? fs.Family.Name : null;
                string type = fs.Name;
                return string.IsNullOrEmpty(fam) ? type : fam + ": " + type;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null instead of throwing when the name cannot be read, so a bad element cannot
        /// break the name-matching passes.
        /// </summary>
        private static string SafeName(Element el) { try { return el.Name; } catch { return null; } }

        /// <summary>
        /// Waits 10 seconds by default. Returns false if Execute has not signalled within the
        /// timeout.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "Tag Elements";
    }
}
