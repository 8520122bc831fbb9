/*
 * Finds elements of one category (set A, chosen by category or by explicit ids) that physically
 * intersect elements of category B, first in the host document and then in each loaded link. The
 * caller stores a request with SetParameters, raises the external event and blocks on
 * WaitForCompletion. Execute fills Result and always signals the shared ManualResetEvent in its
 * finally block. Inside Execute, every exact test goes through one RunBudget that counts time and
 * pair checks across both phases, while maxResults stops collecting once enough clashes are found.
 * Each clash gets ids, categories, names and an approximate overlap centre in millimetres, and
 * every untested part is recorded in warnings or in the links report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Clash detection, both phases, implemented natively.
    ///
    ///   Phase 1 - host model - `ElementIntersectsElementFilter` for each A
    ///   element against the host's B elements.
    ///
    ///   Phase 2 - linked models - `ElementIntersectsSolidFilter`, with the
    ///   A element's solids transformed into each link's coordinates.
    ///
    /// A bounding-box pre-filter runs before every exact test. It only ever
    /// removes pairs whose boxes cannot intersect - bounding boxes cover the
    /// representation, so skipping on them loses no real clashes. It is a
    /// purely internal acceleration and is reported as `method`.
    /// </summary>
    public class ClashDetectionEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Assigned at the start of each Execute; _uiDoc and _doc read through it, so they are only
        /// usable from Execute onward.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion reset it, and Execute sets it on
        /// every path, success or failure, which releases WaitForCompletion.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Revit's internal length unit is the foot; 1 ft = 304.8 mm. It is used only to express
        /// nearMm in millimetres.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Used when MaxResults is null, zero or negative.
        /// </summary>
        private const int DefaultMaxResults = 200;
        /// <summary>
        /// Requests above this are clamped with a warning rather than rejected.
        /// </summary>
        private const int MaxMaxResults = 2000;

        /// <summary>
        /// Wall-clock budget for one run, in milliseconds (90 s), used when the caller gives none.
        /// </summary>
        public const int DefaultBudgetMs = 90000;

        /// <summary>
        /// Cap on exact pairwise intersection tests across the whole run. Each
        /// test is cheap on small sets but the host-side phase is O(A x B);
        /// without a cap a mis-scoped category pair can run for hours.
        /// </summary>
        public const long MaxPairChecks = 200000;

        /// <summary>
        /// Hard cap on the product A x (B + links) for a category-wide run. Each pair still needs its own
        /// bounding-box test and filter setup, so a run that large has to be scoped (elementIdsA = one level
        /// or system). Only evaluated for unscoped runs, because scoped checks are the intended use.
        /// </summary>
        public const long MaxUnscopedPairs = 2000000;

        /// <summary>
        /// Tolerance, in project units (feet), passed to the bounding-box pre-filter.
        /// </summary>
        private const double BoxToleranceFt = 0.01;

        /// <summary>
        /// Read fresh on each access, so it follows whichever document is active when Execute runs.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Re-arms the wait without replacing the stored request.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// May be null; Execute then falls back to a new default ClashRequestInfo.
        /// </summary>
        public ClashRequestInfo RequestData { get; private set; }
        public int BudgetMs { get; private set; } = DefaultBudgetMs;
        /// <summary>
        /// Either a dictionary with ok = true or an anonymous object with ok = false and the error
        /// message.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Call this before raising the event. A zero or negative budget falls back to 90000 ms.
        /// The reset stops a waiter from seeing the previous run's signal.
        /// </summary>
        public void SetParameters(ClashRequestInfo data, int budgetMs = DefaultBudgetMs)
        {
            RequestData = data;
            BudgetMs = budgetMs > 0 ? budgetMs : DefaultBudgetMs;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Passing null asks for the model bounding box, not a view-specific one. Failures become
        /// null, which OutlineOf passes on so that Test skips the pre-filter.
        /// </summary>
        private static BoundingBoxXYZ SafeBox(Element el)
        {
            try { return el.get_BoundingBox(null); } catch { return null; }
        }

        /// <summary>
        /// The box of a solid can carry its own Transform, which OutlineOf applies.
        /// </summary>
        private static BoundingBoxXYZ SafeBox(Solid solid)
        {
            try { return solid.GetBoundingBox(); } catch { return null; }
        }

        /// <summary>
        /// Outline of a bounding box in model coordinates, taking the box's Transform into account: all eight
        /// corners are transformed and the extremes kept, so a rotated box is fully covered.
        /// </summary>
        private static Outline OutlineOf(BoundingBoxXYZ bb)
        {
            // A null result makes Test send every B id to the exact filter instead of
            // pre-filtering.
            if (bb == null || bb.Min == null || bb.Max == null) return null;
            var xf = bb.Transform ?? Transform.Identity;
            // The extremes are seeded so that the first transformed corner replaces them.
            var x0 = double.MaxValue; var y0 = double.MaxValue; var z0 = double.MaxValue;
            var x1 = double.MinValue; var y1 = double.MinValue; var z1 = double.MinValue;
            // Visits all 2 x 2 x 2 = 8 corners. Example: a box (0,0,0)-(2,1,1) rotated 90 degrees
            // about Z gives X from -1 to 0 and Y from 0 to 2, so the outline is (-1,0,0)-(0,2,1).
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        var p = xf.OfPoint(new XYZ(x, y, z));
                        if (p.X < x0) x0 = p.X; if (p.Y < y0) y0 = p.Y; if (p.Z < z0) z0 = p.Z;
                        if (p.X > x1) x1 = p.X; if (p.Y > y1) y1 = p.Y; if (p.Z > z1) z1 = p.Z;
                    }
            // If no corner updated the extremes (NaN coordinates make every comparison false),
            // each minimum stays above its maximum and null is returned.
            if (x0 > x1 || y0 > y1 || z0 > z1) return null;
            try
            {
                // Empty outlines and constructor failures both map to null, so the pre-filter is
                // skipped rather than matching nothing.
                var outline = new Outline(new XYZ(x0, y0, z0), new XYZ(x1, y1, z1));
                return outline.IsEmpty ? null : outline;
            }
            catch { return null; }
        }

        /// <summary>
        /// A loaded link to be tested: its document, the inverse of its transform, its B element ids and its
        /// entry in the `links` report, which is updated as the run goes.
        /// </summary>
        private sealed class LinkPlan
        {
            public RevitLinkInstance Link;
            public Document Doc;
            /// <summary>
            /// Maps host coordinates into link coordinates, so A solids can be tested against B
            /// geometry in the link's own space.
            /// </summary>
            public Transform Inverse;
            public ICollection<ElementId> B;
            /// <summary>
            /// The same dictionary object that sits in linkRecords, so writes made during the link
            /// phase show up in Result's links list.
            /// </summary>
            public Dictionary<string, object> Report;
        }

        /// <summary>
        /// Wall-clock and pair-check accounting for one run, shared by both phases. `Test` is the only place an
        /// exact intersection is performed, so the budget cannot be bypassed by forgetting to call `Check`.
        /// </summary>
        private sealed class RunBudget
        {
            private readonly int _budgetMs;
            private readonly long _maxPairChecks;
            /// <summary>
            /// Starts when the RunBudget is constructed in Execute, so collecting host B and
            /// planning links also counts against the time budget.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();

            public RunBudget(int budgetMs, long maxPairChecks)
            {
                _budgetMs = budgetMs;
                _maxPairChecks = maxPairChecks;
            }

            /// <summary>
            /// Counts exact-filter collector runs only; calls where the box pre-filter left no
            /// candidates are not counted.
            /// </summary>
            public int Tests { get; private set; }
            /// <summary>
            /// Adds the number of candidates that survived the box pre-filter; e.g. 3 survivors out
            /// of 500 B ids adds 3.
            /// </summary>
            public long PairChecks { get; private set; }
            /// <summary>
            /// Once set, it stays set. Callers check it before the next Test, so the test that
            /// crosses a limit still finishes and its hits are kept.
            /// </summary>
            public bool Exhausted { get; private set; }
            public string Reason { get; private set; }
            public long ElapsedMs => _clock.ElapsedMilliseconds;

            /// <summary>
            /// Elements in <paramref name="bIds"/> whose bounding box meets
            /// <paramref name="box"/> (when given) and that pass
            /// <paramref name="exact"/>. The box test only ever removes pairs
            /// whose boxes cannot touch; bounding boxes cover the geometry, so
            /// no real clash is skipped.
            /// </summary>
            public IList<Element> Test(Document doc, ICollection<ElementId> bIds, Outline box, ElementFilter exact)
            {
                // Without a box, the full B id set goes to the exact filter.
                var candidates = bIds;
                if (box != null)
                {
                    // The collector is limited to bIds. The 0.01 ft tolerance (about 3 mm) passed
                    // with the box keeps near-touching elements as candidates.
                    candidates = new FilteredElementCollector(doc, bIds)
                        .WherePasses(new BoundingBoxIntersectsFilter(box, BoxToleranceFt))
                        .ToElementIds();
                }

                // Check still runs here, so a long stretch of empty pre-filter results can still
                // trip the time budget.
                if (candidates.Count == 0)
                {
                    Check();
                    return new List<Element>();
                }

                Tests++;
                PairChecks += candidates.Count;
                // The exact filter runs only on the candidates that survived the box test.
                var hits = new FilteredElementCollector(doc, candidates).WherePasses(exact).ToElements();
                Check();
                return hits;
            }

            private void Check()
            {
                // The first limit that trips fixes Reason; later calls change nothing.
                if (Exhausted) return;
                // Time is checked before the pair cap, so when both are over, Reason names the
                // time budget.
                if (_clock.ElapsedMilliseconds >= _budgetMs)
                {
                    Exhausted = true;
                    // Integer division: 90000 ms gives "90 s" and 1500 ms gives "1 s".
                    Reason = "time budget of " + (_budgetMs / 1000) + " s";
                }
                else if (PairChecks >= _maxPairChecks)
                {
                    Exhausted = true;
                    // Example: with 199,990 checks done, a test with 15 surviving candidates
                    // brings the total to 200,005, and the run stops after that test.
                    Reason = "pair-check cap of " + _maxPairChecks;
                }
            }
        }

        /// <summary>
        /// Order of work: clamp options, parse categoryB, resolve set A, plan links, reject
        /// over-broad unscoped runs, test the host, test each link, then build Result.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            // Times the whole call for the reported ms, separately from the budget clock.
            var sw = Stopwatch.StartNew();
            // Declared outside try so the failure result still returns warnings collected before
            // an exception.
            var warnings = new List<string>();

            try
            {
                var req = RequestData ?? new ClashRequestInfo();

                // Example: null gives 200, 0 gives 200, and 5000 gives 2000 with a warning.
                int maxResults = req.MaxResults ?? DefaultMaxResults;
                if (maxResults <= 0) maxResults = DefaultMaxResults;
                if (maxResults > MaxMaxResults)
                {
                    warnings.Add("maxResults " + maxResults + " exceeds the handler cap; using " + MaxMaxResults + ".");
                    maxResults = MaxMaxResults;
                }
                // Links are included unless the request explicitly sets false.
                bool includeLinks = req.IncludeLinks ?? true;

                // Parsed before set A, so a bad categoryB fails before any element lookup.
                var catB = ParseCategory(req.CategoryB, "categoryB");

                // Set A resolution. ------------------------------------------
                var setA = ResolveSetA(req, warnings);

                // An empty A set answers every loop with nothing, so it would
                // report zero clashes - "all clear" when in fact no work was
                // done. A typo'd element id is the usual cause, and the run has
                // nothing to report on. Refuse it rather than letting a caller
                // mistake an untested scope for a passed one.
                if (setA.Count == 0)
                {
                    // Caught below, so Result becomes ok = false and still carries the
                    // unresolved-id warning from ResolveSetA.
                    throw new ArgumentException("The A set is empty, so there is nothing to test. Either categoryA matched no elements in this document, or every id in elementIdsA failed to resolve (see warnings). An empty A set would otherwise report zero clashes, which reads as 'all clear'.");
                }

                var clashes = new List<object>();
                bool truncated = false;
                var budget = new RunBudget(BudgetMs, MaxPairChecks);

                // Phase 1 - host model, exact element intersection. ----------
                var hostBIds = new FilteredElementCollector(_doc)
                    .OfCategory(catB)
                    .WhereElementIsNotElementType()
                    .ToElementIds();

                // Phase 2 - linked models, exact solid intersection. ---------
                var linkPlans = new List<LinkPlan>();
                // Every link instance gets a record, including skipped ones, so the links list
                // covers all of them.
                var linkRecords = new List<Dictionary<string, object>>();

                if (includeLinks)
                {
                    // Each RevitLinkInstance is handled on its own, so a model placed twice is
                    // planned twice with its own transform.
                    foreach (RevitLinkInstance link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        var linkRecord = new Dictionary<string, object>
                        {
                            ["linkInstanceId"] = link.Id.GetValue(),
                            ["name"] = link.Name
                        };
                        linkRecords.Add(linkRecord);

                        // GetLinkDocument() is null for an unloaded link. Such a link is recorded as not tested and
                        // warned about, so the report never reads an unreached part of the project as clear.
                        Document linkDoc = null;
                        // An exception here is treated the same as an unloaded link.
                        try { linkDoc = link.GetLinkDocument(); } catch { linkDoc = null; }
                        if (linkDoc == null)
                        {
                            linkRecord["tested"] = "no";
                            linkRecord["reason"] = "not loaded";
                            warnings.Add("Link '" + link.Name + "' is not loaded and was NOT tested, so this report says nothing about clashes with the elements in that model.");
                            continue;
                        }

                        Transform linkToHost;
                        // The total transform maps link coordinates to host coordinates; its
                        // inverse is taken below.
                        try { linkToHost = link.GetTotalTransform(); }
                        catch (Exception ex)
                        {
                            linkRecord["tested"] = "no";
                            linkRecord["reason"] = "transform unavailable";
                            warnings.Add("Link '" + link.Name + "' was NOT tested - GetTotalTransform() failed (" + ex.Message + "). Testing it without the transform would compare coordinates in two different spaces and report confident nonsense.");
                            continue;
                        }

                        // B ids belong to the link document and live in its coordinates.
                        var bIds = new FilteredElementCollector(linkDoc)
                            .OfCategory(catB)
                            .WhereElementIsNotElementType()
                            .ToElementIds();

                        // Recorded even when it is zero.
                        linkRecord["bCount"] = bIds.Count;

                        if (bIds.Count == 0)
                        {
                            linkRecord["tested"] = "no";
                            // The enum name is used as is, e.g. "no OST_DuctCurves elements in the
                            // link".
                            linkRecord["reason"] = "no " + catB + " elements in the link";
                            warnings.Add("Link '" + link.Name + "' is loaded but has no " + catB + " elements, so nothing in it was tested. If its services are in another category (an IFC link's ducts can arrive as pipe fittings or generic models), test that category.");
                            continue;
                        }

                        // A DirectShape built from a mesh has no solids, so the exact test cannot register a clash
                        // against it; "none found" for such elements means "not tested", not "clear". Counted rather
                        // than warned per element.
                        int directShapeCount = new FilteredElementCollector(linkDoc, bIds)
                            .OfClass(typeof(DirectShape)).GetElementCount();
                        // Only warned about; these elements stay in B and are still tested.
                        if (directShapeCount > 0)
                        {
                            linkRecord["directShapes"] = directShapeCount;
                            warnings.Add(directShapeCount + " of the " + bIds.Count + " " + catB + " elements in link '" + link.Name + "' are DirectShapes (IFC or imported geometry). The exact test reads solids; a DirectShape built from a mesh has none and cannot register a clash, so no clash against them is not proof they are clear.");
                        }

                        // Replaced after the link phase by "all", "partly" or "no".
                        linkRecord["tested"] = "pending";
                        // The inverse is computed once per link and reused for every A solid.
                        linkPlans.Add(new LinkPlan { Link = link, Doc = linkDoc, Inverse = linkToHost.Inverse, B = bIds, Report = linkRecord });
                    }
                }

                // Only links that will actually be tested add to the count. Each count is widened
                // to long before summing.
                long totalBChecks = hostBIds.Count + linkPlans.Sum(p => (long)p.B.Count);
                // Example: 5,000 A x (300 host + 200 link) = 2,500,000, which is over 2,000,000
                // and is rejected when unscoped.
                long totalPairs = (long)setA.Count * totalBChecks;

                // A category-wide run (no elementIdsA) over the pair limit has to be scoped first.
                bool scoped = req.ElementIdsA != null && req.ElementIdsA.Count > 0;
                // A run counts as scoped whenever elementIdsA had entries, even if some of them
                // failed to resolve.
                if (!scoped && totalPairs > MaxUnscopedPairs)
                {
                    throw new ArgumentException("Too broad to run unscoped: " + setA.Count + " A elements x " + totalBChecks + " " + catB + " elements (host " + hostBIds.Count + ", links " + (totalBChecks - hostBIds.Count) + ") is " + totalPairs + " possible pairs, over the " + MaxUnscopedPairs + " limit for a category-wide run. Pass elementIdsA for one level, one system or one area (for example the ids ai_element_filter returns for a level), then run the next part.");
                }

                // Counts A elements attempted in the host phase, including ones whose test threw.
                int hostATested = 0;
                string hostScopeNote = null;
                // With no host B elements the host phase is skipped and hostATested is reported as
                // null.
                if (hostBIds.Count > 0)
                {
                    foreach (var elA in setA)
                    {
                        // Checked before each A element, so a full result list ends the loop and
                        // marks the output as truncated.
                        if (clashes.Count >= maxResults) { truncated = true; break; }
                        // The budget is read after the previous Test, so the element whose test
                        // exhausted it is already counted as tested.
                        if (budget.Exhausted) break;

                        // One cheap bounding-box clipping of the whole host B collection with the A element, then the
                        // exact test on what survived.
                        IList<Element> hits;
                        // A null box from SafeBox or OutlineOf means every host B id is tested
                        // exactly.
                        try { hits = budget.Test(_doc, hostBIds, OutlineOf(SafeBox(elA)), new ElementIntersectsElementFilter(elA)); }
                        catch (Exception ex)
                        {
                            warnings.Add("Exact intersection test failed for element " + elA.Id.GetValue()
                                + " against the host document: " + ex.Message
                                + ". That element was NOT tested - it is absent from the results, which is not the same as it being clear.");
                            // Counted as attempted so the progress ratio in hostScopeNote reflects
                            // how far the loop got.
                            hostATested++;
                            continue;
                        }
                        hostATested++;
                        foreach (var elB in hits)
                        {
                            if (clashes.Count >= maxResults) { truncated = true; break; }
                            // When A and B share a category, A is itself among hostBIds; a hit on
                            // itself is not a clash.
                            if (elB.Id == elA.Id) continue;
                            // A null link id marks a host B element, so OverlapCentreMm uses the
                            // identity transform.
                            clashes.Add(Describe(elA, elB, "host", _doc.Title, null));
                        }
                    }

                    // The note is written only when the budget stopped the loop before every A
                    // element; it feeds the INCOMPLETE warning.
                    if (budget.Exhausted && hostATested < setA.Count)
                    {
                        hostScopeNote = "the host model (" + hostATested + " of " + setA.Count + " A elements tested)";
                    }
                }

                // Solids of each A element are extracted once and reused for every link.
                var transformedCache = new Dictionary<ElementId, List<Solid>>();

                foreach (var plan in linkPlans)
                {
                    // If the host phase already filled the results, every remaining link is marked
                    // not tested.
                    if (clashes.Count >= maxResults) truncated = true;
                    if (truncated || budget.Exhausted)
                    {
                        plan.Report["tested"] = "no";
                        plan.Report["reason"] = truncated ? "maxResults reached first" : "time or test budget used up first";
                        continue;
                    }

                    // Counted per link, so each link reports its own progress.
                    int aTested = 0;
                    foreach (var elA in setA)
                    {
                        if (clashes.Count >= maxResults) { truncated = true; break; }
                        if (budget.Exhausted) break;

                        List<Solid> solids;
                        // The cache is keyed by A id and kept across links, so each element's
                        // geometry is read once. Cached solids stay in host coordinates and are
                        // transformed per link below.
                        if (!transformedCache.TryGetValue(elA.Id, out solids))
                        {
                            solids = SolidsOf(elA);
                            transformedCache[elA.Id] = solids;
                        }
                        // An element without solids still counts as tested for this link, and gets
                        // one warning per link.
                        if (solids.Count == 0)
                        {
                            warnings.Add("Element " + elA.Id.GetValue() + " yielded no solid geometry, so it could not be tested against link '" + plan.Link.Name + "'. It is absent from the results, which is not the same as clear.");
                            aTested++;
                            continue;
                        }

                        var seenB = new HashSet<ElementId>();
                        foreach (var solid in solids)
                        {
                            if (clashes.Count >= maxResults) { truncated = true; break; }
                            if (budget.Exhausted) break;

                            Solid inLinkSpace;
                            // Applying the inverse moves the host-space solid into the link
                            // document's coordinates, where plan.B geometry lives.
                            try { inLinkSpace = SolidUtils.CreateTransformed(solid, plan.Inverse); }
                            catch (Exception ex)
                            {
                                warnings.Add("Could not transform a solid of element " + elA.Id.GetValue() + " into the space of link '" + plan.Link.Name + "': " + ex.Message);
                                // Only this solid is skipped; the element's other solids are still
                                // tested.
                                continue;
                            }

                            IList<Element> hits;
                            // The box comes from the transformed solid, so the pre-filter compares
                            // boxes in link space.
                            try { hits = budget.Test(plan.Doc, plan.B, OutlineOf(SafeBox(inLinkSpace)), new ElementIntersectsSolidFilter(inLinkSpace)); }
                            catch (Exception ex)
                            {
                                warnings.Add("Exact intersection test failed for element " + elA.Id.GetValue()
                                    + " against link '" + plan.Link.Name + "': " + ex.Message);
                                continue;
                            }

                            // A B element met by several solids of one A element is listed once.
                            foreach (var elB in hits)
                            {
                                if (clashes.Count >= maxResults) { truncated = true; break; }
                                if (!seenB.Add(elB.Id)) continue;
                                clashes.Add(Describe(elA, elB, "link", plan.Link.Name, plan.Link.Id.GetValue()));
                            }
                        }

                        // An element whose solid loop was cut short by the budget is not counted.
                        // One cut short by maxResults is counted.
                        if (!budget.Exhausted) aTested++;
                    }

                    plan.Report["aTested"] = aTested;
                    // Example: with 10 A elements, aTested 10 gives "all", 4 gives "partly" and 0
                    // gives "no".
                    plan.Report["tested"] = aTested >= setA.Count ? "all" : aTested == 0 ? "no" : "partly";
                    // Only the first incomplete source is named, and a host note takes priority
                    // over any link.
                    if (aTested < setA.Count && budget.Exhausted && hostScopeNote == null)
                    {
                        hostScopeNote = "link '" + plan.Link.Name + "' (" + aTested + " of " + setA.Count + " A elements tested)";
                    }
                }

                // Either stopping condition marks the report as incomplete.
                bool complete = !budget.Exhausted && !truncated;

                if (budget.Exhausted)
                {
                    // Seconds come from integer division of the elapsed milliseconds.
                    warnings.Add("INCOMPLETE: stopped after " + budget.ElapsedMs / 1000 + " s and " + budget.PairChecks
                        + " exact pair checks (" + budget.Reason + ") "
                        + (hostScopeNote != null ? "while testing " + hostScopeNote : "between sources (links[] shows which were not tested)")
                        + ". Everything after that point was NOT tested and is not clear. Run it again in parts: elementIdsA for one level, system or area at a time, or a narrower categoryB.");
                }
                if (truncated)
                {
                    warnings.Add("Result truncated at " + maxResults + " clash pairs. THIS REPORT IS INCOMPLETE - it lists some of the clashes, not all of them. Do not read the remaining geometry as clear.");
                }

                sw.Stop();

                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["method"] = "exact-geometry (ElementIntersectsElementFilter host-side, ElementIntersectsSolidFilter into links), after a bounding-box pre-filter that only skips pairs whose boxes cannot touch",
                    ["complete"] = complete,
                    ["setASize"] = setA.Count,
                    ["hostBCount"] = hostBIds.Count,
                    ["hostATested"] = hostBIds.Count > 0 ? (object)hostATested : null,
                    ["links"] = linkRecords,
                    ["testsRun"] = budget.Tests,
                    ["pairChecks"] = budget.PairChecks,
                    ["budget"] = new Dictionary<string, object>
                    {
                        ["ms"] = BudgetMs,
                        ["pairChecks"] = MaxPairChecks,
                        ["used"] = budget.Exhausted ? (object)budget.Reason : null
                    },
                    ["clashCount"] = clashes.Count,
                    ["truncated"] = truncated,
                    ["clashes"] = clashes
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The anonymous failure shape carries ok, error, ms and any warnings gathered so
                // far.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on every path, so WaitForCompletion returns true even when the run failed.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Explicit ids take precedence: when elementIdsA has entries, categoryA is neither parsed
        /// nor used.
        /// </summary>
        private List<Element> ResolveSetA(ClashRequestInfo info, List<string> warnings)
        {
            var setA = new List<Element>();

            if (info.ElementIdsA != null && info.ElementIdsA.Count > 0)
            {
                var unresolved = new List<string>();
                foreach (var idStr in info.ElementIdsA)
                {
                    // Blank ids are skipped without a warning, yet they still count in the
                    // warning's total of elementIdsA.
                    if (string.IsNullOrWhiteSpace(idStr)) continue;
                    long value;
                    // Example: "12a" is reported as "12a (not a number)".
                    if (!long.TryParse(idStr.Trim(), out value))
                    {
                        unresolved.Add(idStr.Trim() + " (not a number)");
                        continue;
                    }
                    Element el = null;
                    // Ids are looked up only in the host document, so ids of linked elements do
                    // not resolve here.
                    try { el = _doc.GetElement(NewElementId(value)); } catch { el = null; }
                    // Repeated ids are not removed, so the same element can enter set A, and be
                    // tested, more than once.
                    if (el == null) unresolved.Add(idStr.Trim());
                    else setA.Add(el);
                }
                if (unresolved.Count > 0)
                {
                    // At most 20 unresolved ids are listed, followed by ", ..." when there are
                    // more.
                    warnings.Add(unresolved.Count + " of " + info.ElementIdsA.Count + " ids in elementIdsA did not resolve and were NOT tested: " + string.Join(", ", unresolved.Take(20)) + (unresolved.Count > 20 ? ", ..." : "") + ". Those elements are absent from this report, which is not the same as them being clear.");
                }
                return setA;
            }

            var catA = ParseCategory(info.CategoryA, "categoryA");
            // Only element instances are collected; element types are excluded.
            setA = new FilteredElementCollector(_doc)
                .OfCategory(catA)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();
            return setA;
        }

        /// <summary>
        /// Builds an ElementId from a 64-bit id value.
        /// </summary>
        private static ElementId NewElementId(long value)
        {
            // Uses the 64-bit ElementId constructor.
            return new ElementId(value);
        }

        private static BuiltInCategory ParseCategory(string name, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(fieldName + " is required - a BuiltInCategory name such as OST_DuctCurves, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_PipeCurves, OST_CableTray, OST_Ceilings.");
            BuiltInCategory c;
            // Matching ignores case. IsDefined rejects numeric strings and comma lists that
            // Enum.TryParse accepts but that name no single member.
            if (!Enum.TryParse(name.Trim(), true, out c) || !Enum.IsDefined(typeof(BuiltInCategory), c))
                throw new ArgumentException("Unknown category '" + name + "' for " + fieldName + ". Category names are BuiltInCategory values, e.g. OST_DuctCurves, OST_DuctFitting, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_Floors, OST_Ceilings, OST_PipeCurves, OST_CableTray.");
            return c;
        }

        /// <summary>
        /// All body solids of an element with non-zero volume, flattened
        /// through any nested GeometryInstance. Solids of zero volume are
        /// skipped rather than counted.
        /// </summary>
        private static List<Solid> SolidsOf(Element el)
        {
            var solids = new List<Solid>();
            try
            {
                // Coarse detail level, and references are not computed because only solids are
                // read for intersection.
                var opts = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse };
                var geom = el.get_Geometry(opts);
                if (geom == null) return solids;
                CollectSolids(geom, solids);
            }
            catch { /* unsupported geometry - caller reports the element as skipped */ }
            return solids;
        }

        private static void CollectSolids(GeometryElement ge, List<Solid> into)
        {
            foreach (var obj in ge)
            {
                var solid = obj as Solid;
                // The volume threshold is in cubic feet; solids at or below it, such as empty
                // placeholders, are skipped.
                if (solid != null && solid.Volume > 1e-9) { into.Add(solid); continue; }
                var gi = obj as GeometryInstance;
                if (gi != null)
                {
                    try
                    {
                        // Instance geometry comes back in the element's model coordinates, so
                        // collected solids share host space.
                        GeometryElement inst = gi.GetInstanceGeometry();
                        if (inst != null) CollectSolids(inst, into);
                    }
                    catch { /* skip this instance */ }
                }
            }
        }

        /// <summary>
        /// bSource is "host" or "link". linkInstanceId is null for host elements and is used to
        /// bring link boxes into host space.
        /// </summary>
        private object Describe(Element a, Element b, string bSource, string bSourceName, long? linkInstanceId)
        {
            return new Dictionary<string, object>
            {
                ["a"] = new { elementId = a.Id.GetValue(), category = a.Category != null ? a.Category.Name : null, name = SafeName(a) },
                ["b"] = new { elementId = b.Id.GetValue(), category = b.Category != null ? b.Category.Name : null, name = SafeName(b), source = bSource, sourceName = bSourceName, linkInstanceId = linkInstanceId },
                ["nearMm"] = OverlapCentreMm(a, b, linkInstanceId)
            };
        }

        /// <summary>
        /// Approximate point of interaction: centre of the overlap of the two bounding boxes (B brought into host coordinates for link elements), in millimetres. Used
        /// only as a locator - the clash itself is the exact geometric result above.
        /// </summary>
        private object OverlapCentreMm(Element a, Element b, long? linkInstanceId)
        {
            try
            {
                // A's box is always in host coordinates.
                var boxA = a.get_BoundingBox(null);
                if (boxA == null) return null;

                Transform linkXf = Transform.Identity;
                if (linkInstanceId.HasValue)
                {
                    // The link is looked up again by id for each clash described.
                    var link = _doc.GetElement(NewElementId(linkInstanceId.Value)) as RevitLinkInstance;
                    if (link != null)
                    {
                        try { linkXf = link.GetTotalTransform(); } catch { linkXf = Transform.Identity; }
                    }
                }

                // B's box is in its own document's coordinates, which are link coordinates for
                // linked elements.
                var boxBRaw = b.get_BoundingBox(null);
                if (boxBRaw == null) return null;
                // Only the Min and Max corners are mapped. The per-axis min/max below reorders
                // them when the transform flips an axis.
                var p0 = linkXf.OfPoint(boxBRaw.Min);
                var p1 = linkXf.OfPoint(boxBRaw.Max);
                double minX = Math.Min(p0.X, p1.X), maxX = Math.Max(p0.X, p1.X);
                double minY = Math.Min(p0.Y, p1.Y), maxY = Math.Max(p0.Y, p1.Y);
                double minZ = Math.Min(p0.Z, p1.Z), maxZ = Math.Max(p0.Z, p1.Z);

                // Per axis: the midpoint of the overlap interval. Example: A on x 0..10 ft and B
                // on x 4..20 ft gives (4 + 10) / 2 = 7 ft, or 2133.6 mm.
                double cx = (Math.Max(boxA.Min.X, minX) + Math.Min(boxA.Max.X, maxX)) / 2.0;
                double cy = (Math.Max(boxA.Min.Y, minY) + Math.Min(boxA.Max.Y, maxY)) / 2.0;
                double cz = (Math.Max(boxA.Min.Z, minZ) + Math.Min(boxA.Max.Z, maxZ)) / 2.0;

                // Rounded to 0.1 mm. The result is only a locator.
                return new
                {
                    x = Math.Round(cx * FeetToMm, 1),
                    y = Math.Round(cy * FeetToMm, 1),
                    z = Math.Round(cz * FeetToMm, 1)
                };
            }
            catch { return null; }
        }

        private static string SafeName(Element el)
        {
            // Failures give a null name rather than failing the clash entry.
            try { return el.Name; } catch { return null; }
        }

        /// <summary>
        /// Returns false on timeout; the event stays unsignalled until Execute finishes.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName() => "Clash Detection";
    }
}
