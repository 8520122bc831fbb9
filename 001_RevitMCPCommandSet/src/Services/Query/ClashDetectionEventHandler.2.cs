/*
 * Finds geometry clashes between an A set of elements and every element of category B, in the host
 * document and, optionally, in each loaded Revit link. Execute reads RequestData, clamps the
 * result cap, resolves the A set (explicit ids or a whole category), and runs one exact
 * intersection query per A element against the host's B elements. It then transforms each A solid
 * into every loaded link and runs one solid query per solid against that link's B elements. Pairs,
 * warnings, counts and a truncation flag go into Result, and the wait handle is released. The
 * caller calls SetParameters, raises the external event, then WaitForCompletion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Handler for find_clashes - exact, geometry-vs-geometry detection between element categories.
    ///
    /// Detection method is FilteredElementCollector.WherePasses(ElementIntersectsElementFilter):
    /// this is the geometry clash test. It does NOT use bounding boxes.
    ///
    /// Scope: categories across the host document and its **loaded** Revit links.
    /// Links participate via the A set only: for each link, the A-set solids are transformed into
    /// the link's space and tested against the link's elements with ElementIntersectsSolidFilter.
    /// </summary>
    public class ClashDetectionEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. SetParameters or ResetCompletion clears it, and the finally block of
        /// Execute sets it, so a waiter in WaitForCompletion is released on success and on failure
        /// alike.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Revit internal lengths are decimal feet, and one foot is 304.8 mm, so multiplying by
        /// this gives millimetres.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Used when MaxResults is absent, zero or negative. Requests above MaxMaxResults are
        /// lowered to it with a warning.
        /// </summary>
        private const int DefaultMaxResults = 200;
        private const int MaxMaxResults = 2000;

        /// <summary>
        /// Assigned only at the start of Execute, so _uiDoc and _doc are usable only inside Execute
        /// and the helpers it calls.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Re-read on every access rather than cached, so each run works on whichever document is
        /// active when Execute runs.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resets the completion state before a new request.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ClashRequestInfo RequestData { get; private set; }

        /// <summary>
        /// Execution result.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set the request parameter.
        /// </summary>
        public void SetParameters(ClashRequestInfo data)
        {
            RequestData = data;
            // Clears any completion signal from an earlier run, so a wait that starts after this
            // call cannot return before the new run finishes.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                // A missing request becomes an empty one, so validation below reports the missing
                // category rather than failing on null.
                var info = RequestData ?? new ClashRequestInfo();
                // Examples: null gives 200, -5 gives 200, 5000 gives 2000 with a warning, and 150
                // stays 150.
                int maxResults = info.MaxResults ?? DefaultMaxResults;
                if (maxResults <= 0) maxResults = DefaultMaxResults;
                if (maxResults > MaxMaxResults)
                {
                    warnings.Add($"maxResults {maxResults} exceeds the handler cap; using {MaxMaxResults}.");
                    maxResults = MaxMaxResults;
                }

                // Links are searched unless the request sets IncludeLinks to false explicitly.
                bool includeLinks = info.IncludeLinks ?? true;

                // ---------------------------------------------------------------
                // Category B is the detection set
                // ---------------------------------------------------------------
                var bCat = ParseCategory(info.CategoryB, "categoryB");

                // ----------------------------------------------------
                // 1. Resolve the A-set: explicit ids win, else category A.
                // ----------------------------------------------------
                var setA = ResolveSetA(info, warnings);

                // With explicit ids, this also fires when every id was blank, non-numeric or
                // unknown. The warnings already added by ResolveSetA are still returned in the
                // failure result.
                if (setA.Count == 0)
                {
                    throw new ArgumentException(
                        "The A set is empty, so there is nothing to test. Either categoryA matched no " +
                        "elements in this document, or every id in elementIdsA failed to resolve (see " +
                        "warnings). An empty A set would otherwise report zero clashes, which reads as 'all clear'.");
                }

                // ---------------------------------------------------------------
                // 2. For each A element, run the exact ElementIntersectsElementFilter
                //    against the host's B elements and report genuine geometry
                //    clashes only.
                // ---------------------------------------------------------------
                var clashes = new List<object>();
                // Set when the cap stops any loop early. The checks run at the top of each loop,
                // so a run that fills the cap with the last possible pair finishes without setting
                // it.
                bool truncated = false;
                // Counts intersection queries, not pairs. The host adds one per A element, and
                // each link adds one per successfully transformed A solid.
                int testsRun = 0;

                // ---- host document ----
                var hostB = new FilteredElementCollector(_doc)
                    .OfCategory(bCat)
                    .WhereElementIsNotElementType()
                    .ToElementIds();

                // The id-restricted collector constructor does not accept an empty id set, so the
                // host pass is skipped when the host has no B elements.
                if (hostB.Count > 0)
                {
                    foreach (var a in setA)
                    {
                        if (clashes.Count >= maxResults)
                        {
                            truncated = true;
                            break;
                        }

                        // Counted before the query, so a query that throws is still included in
                        // testsRun.
                        testsRun++;
                        IList<Element> hits;
                        try
                        {
                            // ElementIntersectsElementFilter tests each candidate against A's own
                            // geometry. Passing hostB into the collector limits candidates to
                            // category B.
                            hits = new FilteredElementCollector(_doc, hostB)
                                .WherePasses(new ElementIntersectsElementFilter(a))
                                .ToElements();
                        }
                        catch (Exception ex)
                        {
                            // The failing A element is skipped and the loop moves on, so one bad
                            // element does not abort the whole run.
                            warnings.Add($"Exact intersection test failed for element {a.Id.GetValue()} against the host document: {ex.Message}. That element was NOT tested - it is absent from the results, which is not the same as it being clear.");
                            continue;
                        }

                        foreach (var b in hits)
                        {
                            if (clashes.Count >= maxResults)
                            {
                                truncated = true;
                                break;
                            }
                            // When A and B are the same category, an element intersects itself and
                            // would otherwise be reported as its own clash.
                            if (b.Id == a.Id) continue;
                            // Host pairs carry a null link instance id, which tells
                            // OverlapCentreMm to use B's bounding box untransformed.
                            clashes.Add(Describe(a, b, "host", _doc.Title, null));
                        }
                    }
                }

                // ---- loaded links: cross-document intersection ----------------
                //
                // ElementIntersectsElementFilter cannot cross a link, so the A-set solids are
                // transformed into the link's coordinate space and tested there with
                // ElementIntersectsSolidFilter against the link's own elements.

                if (includeLinks && clashes.Count < maxResults)
                {
                    var links = new FilteredElementCollector(_doc)
                        .OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>()
                        .ToList();

                    foreach (var li in links)
                    {
                        if (clashes.Count >= maxResults)
                        {
                            truncated = true;
                            break;
                        }

                        // A failure from GetLinkDocument is treated the same as an unloaded link:
                        // the link is reported as not tested.
                        Document linkDoc = null;
                        try { linkDoc = li.GetLinkDocument(); }
                        catch { linkDoc = null; }

                        if (linkDoc == null)
                        {
                            // Unloaded link: do not silently skip - say you did not look.
                            warnings.Add($"Link '{li.Name}' is not loaded and was NOT tested. An unloaded structural link means this report cannot say the run is clear of that structure.");
                            continue;
                        }

                        Transform total;
                        Transform toLink;
                        try
                        {
                            // The total transform maps link coordinates into host coordinates.
                            total = li.GetTotalTransform();
                        }
                        catch (Exception ex)
                        {
                            warnings.Add($"Link '{li.Name}' was NOT tested - GetTotalTransform() failed ({ex.Message}). Testing it without the transform would compare coordinates in two different spaces and report confident nonsense.");
                            continue;
                        }
                        // Its inverse maps host coordinates into the link, which is where the A
                        // solids have to go before testing against link elements.
                        toLink = total.Inverse;

                        // Category B resolved once in the link's own element stream.
                        var linkB = new FilteredElementCollector(linkDoc)
                            .OfCategory(bCat)
                            .WhereElementIsNotElementType()
                            .ToElementIds();

                        // Same empty-set constraint as the host pass: an id-restricted collector
                        // cannot be built from zero ids.
                        if (linkB.Count == 0) continue;

                        foreach (var a in setA)
                        {
                            if (clashes.Count >= maxResults)
                            {
                                truncated = true;
                                break;
                            }

                            // Geometry is read again for every link. A, being a host element,
                            // always has its geometry expressed in host coordinates.
                            var aSolids = SolidsOf(a);
                            if (aSolids.Count == 0)
                            {
                                warnings.Add($"Element {a.Id.GetValue()} yielded no solid geometry, so it could not be tested against link '{li.Name}'. It is absent from the results, which is not the same as clear.");
                                continue;
                            }

                            // An A element with several solids can hit the same B element more
                            // than once. This set keeps one pair per A and B within a link.
                            var seenB = new HashSet<ElementId>();
                            foreach (var aSolid in aSolids)
                            {
                                if (clashes.Count >= maxResults)
                                {
                                    truncated = true;
                                    break;
                                }

                                // A host solid expressed in the link's space.
                                Solid inLink;
                                try
                                {
                                    // The transform result is a new solid; aSolid itself is not
                                    // changed, so it stays valid for the next link.
                                    inLink = SolidUtils.CreateTransformed(aSolid, toLink);
                                }
                                catch (Exception ex)
                                {
                                    warnings.Add($"Could not transform a solid of element {a.Id.GetValue()} into the space of link '{li.Name}': {ex.Message}");
                                    continue;
                                }

                                testsRun++;
                                IList<Element> hits;
                                try
                                {
                                    // Unlike the host pass, this tests a solid rather than an
                                    // element, because the element filter cannot cross into a link
                                    // document.
                                    hits = new FilteredElementCollector(linkDoc, linkB)
                                        .WherePasses(new ElementIntersectsSolidFilter(inLink))
                                        .ToElements();
                                }
                                catch (Exception ex)
                                {
                                    warnings.Add($"Exact intersection test failed for element {a.Id.GetValue()} against link '{li.Name}': {ex.Message}");
                                    continue;
                                }

                                foreach (var b in hits)
                                {
                                    if (clashes.Count >= maxResults)
                                    {
                                        truncated = true;
                                        break;
                                    }
                                    // The first solid that hits a given B element records the
                                    // pair; later solids of the same A element skip it.
                                    if (!seenB.Add(b.Id)) continue;
                                    // The link instance id is passed on so OverlapCentreMm can
                                    // bring B's box back into host space.
                                    clashes.Add(Describe(a, b, "link", li.Name, li.Id.GetValue()));
                                }
                            }
                        }
                    }
                }

                // Added last, after all passes have run, so it appears once however many loops
                // stopped at the cap.
                if (truncated)
                {
                    warnings.Add($"Result truncated at {maxResults} clash pairs. THIS REPORT IS INCOMPLETE - it lists some of the clashes, not all of them. Do not read the remaining geometry as clear.");
                }

                sw.Stop();
                // The success result is a dictionary, while the failure result below is an
                // anonymous object; both carry ok, ms and warnings.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["method"] = "exact-geometry (ElementIntersectsElementFilter host-side, ElementIntersectsSolidFilter into links) - NOT bounding box",
                    ["setASize"] = setA.Count,
                    ["testsRun"] = testsRun,
                    ["clashCount"] = clashes.Count,
                    ["truncated"] = truncated,
                    ["clashes"] = clashes
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Any exception escaping the passes, such as a bad category or an empty A set,
                // ends up here. Pairs found before the failure are not returned.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                // Runs on every path, so WaitForCompletion never has to rely on its timeout just
                // because Execute threw.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Resolve the A-set. elementIdsA, when present, is authoritative; otherwise the A set is
        /// every element of categoryA. An id that cannot be resolved is reported in warnings rather
        /// than silently dropped - a dropped id is an element that was never tested.
        /// </summary>
        private List<Element> ResolveSetA(ClashRequestInfo info, List<string> warnings)
        {
            var setA = new List<Element>();

            // A non-empty id list takes precedence over categoryA, which is then neither parsed
            // nor required.
            if (info.ElementIdsA != null && info.ElementIdsA.Count > 0)
            {
                var unresolved = new List<string>();
                foreach (var raw in info.ElementIdsA)
                {
                    // Blank entries are skipped without a warning, but they are still counted in
                    // the total shown in the warning below.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Example: " 1234 " is trimmed and parsed to 1234. "abc" is listed as "abc
                    // (not a number)".
                    if (!long.TryParse(raw.Trim(), out long id))
                    {
                        unresolved.Add(raw.Trim() + " (not a number)");
                        continue;
                    }

                    Element el = null;
                    try
                    {
                        // Lookups run only in the host document, so ids of elements inside links
                        // never resolve here.
                        el = _doc.GetElement(NewElementId(id));
                    }
                    catch
                    {
                        el = null;
                    }

                    if (el == null)
                    {
                        unresolved.Add(raw.Trim());
                        continue;
                    }
                    setA.Add(el);
                }

                if (unresolved.Count > 0)
                {
                    // At most 20 unresolved ids are listed; ", ..." marks that more were left out.
                    warnings.Add($"{unresolved.Count} of {info.ElementIdsA.Count} ids in elementIdsA did not resolve and were NOT tested: {string.Join(", ", unresolved.Take(20))}{(unresolved.Count > 20 ? ", ..." : "")}. Those elements are absent from this report, which is not the same as them being clear.");
                }

                return setA;
            }

            // Reached only when no ids were supplied. Every non-type element of category A in the
            // host becomes part of the set.
            var aCat = ParseCategory(info.CategoryA, "categoryA");
            setA = new FilteredElementCollector(_doc)
                .OfCategory(aCat)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();
            return setA;
        }

        /// <summary>
        /// Builds an element id from a 64-bit value, used for both A ids and link instance ids.
        /// </summary>
        private static ElementId NewElementId(long value)
        {
            return new ElementId(value);
        }

        /// <summary>
        /// Solids of an element, descending into GeometryInstances for family pieces placed within
        /// it. Returns every solid with volume found; an empty solid is not treated as a solid and
        /// never manufactures a clash.
        /// </summary>
        private static List<Solid> SolidsOf(Element el)
        {
            // A failure partway through returns whatever solids were collected before it, so the
            // result may be partial or empty.
            var solids = new List<Solid>();

            try
            {
                // Fine detail gives the most complete geometry to test. No view is set, so the
                // geometry is not tied to any view.
                var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
                var geo = el.get_Geometry(opt);
                if (geo == null) return solids;
                CollectSolids(geo, solids);
            }
            catch
            {
                // Fall through with whatever was collected - an element with no readable
                // geometry is reported by the caller rather than thrown here.
            }

            return solids;
        }

        private static void CollectSolids(GeometryElement ge, List<Solid> into)
        {
            foreach (var obj in ge)
            {
                // Solids with near-zero volume (in cubic feet) are skipped, so empty geometry
                // pieces are never tested.
                if (obj is Solid s && s.Volume > 1e-9)
                {
                    into.Add(s);
                    continue;
                }

                // Family geometry is nested inside instances. Recursing handles instances nested
                // at any depth.
                if (obj is GeometryInstance gi)
                {
                    try
                    {
                        // GetInstanceGeometry returns the symbol geometry already placed by the
                        // instance transform, so collected solids share the element's coordinates.
                        var inner = gi.GetInstanceGeometry();
                        if (inner != null) CollectSolids(inner, into);
                    }
                    catch
                    {
                        // Undescendable symbol - nothing to test beyond what was collected.
                    }
                }
            }
        }

        private object Describe(Element a, Element b, string bSource, string bSourceName, long? linkInstanceId)
        {
            // Builds one clash pair. The "b" block names the document B came from, which lets a
            // reader match a link pair to its link instance.
            return new Dictionary<string, object>
            {
                ["a"] = new
                {
                    elementId = a.Id.GetValue(),
                    category = a.Category?.Name,
                    name = SafeName(a)
                },
                ["b"] = new
                {
                    elementId = b.Id.GetValue(),
                    category = b.Category?.Name,
                    name = SafeName(b),
                    source = bSource,
                    sourceName = bSourceName,
                    linkInstanceId = linkInstanceId
                },
                ["nearMm"] = OverlapCentreMm(a, b, linkInstanceId)
            };
        }

        /// <summary>
        /// Rough overlap centre in mm - a locating hint only, never a detection result.
        /// Element B's bounding box is brought into A's space through the link transform when it
        /// came from a link, otherwise every B clash reports its centre in the wrong place.
        /// </summary>
        private object OverlapCentreMm(Element a, Element b, long? linkInstanceId)
        {
            try
            {
                // Passing null asks for the model box rather than a view's box. A missing box
                // gives a null location hint, not an error.
                var bbA = a.get_BoundingBox(null);
                if (bbA == null) return null;

                // Identity leaves host boxes unchanged. A link B box is moved into host space so
                // it can be compared with A's box.
                var xform = Transform.Identity;
                if (linkInstanceId.HasValue)
                {
                    var li = _doc.GetElement(NewElementId(linkInstanceId.Value)) as RevitLinkInstance;
                    if (li != null)
                    {
                        // If the transform cannot be read, the box is used as-is rather than
                        // dropping the hint.
                        try { xform = li.GetTotalTransform(); } catch { xform = Transform.Identity; }
                    }
                }

                var bbBRaw = b.get_BoundingBox(null);
                if (bbBRaw == null) return null;
                // Only the two corners are transformed, so under rotation the result spans those
                // two points rather than the full rotated box.
                var c1 = xform.OfPoint(bbBRaw.Min);
                var c2 = xform.OfPoint(bbBRaw.Max);
                // A transform can swap which corner is smaller on an axis, so min and max are
                // taken again per axis.
                double minBx = Math.Min(c1.X, c2.X), maxBx = Math.Max(c1.X, c2.X);
                double minBy = Math.Min(c1.Y, c2.Y), maxBy = Math.Max(c1.Y, c2.Y);
                double minBz = Math.Min(c1.Z, c2.Z), maxBz = Math.Max(c1.Z, c2.Z);

                // The intersection of the two boxes. Example on X: A spans 0..10 ft and B spans
                // 5..20 ft, giving 5..10.
                double minX = Math.Max(bbA.Min.X, minBx), maxX = Math.Min(bbA.Max.X, maxBx);
                double minY = Math.Max(bbA.Min.Y, minBy), maxY = Math.Min(bbA.Max.Y, maxBy);
                double minZ = Math.Max(bbA.Min.Z, minBz), maxZ = Math.Min(bbA.Max.Z, maxBz);

                // Continuing the example: the centre is 7.5 ft, which rounds to 2286.0 mm. When
                // the boxes do not overlap, this still gives the midpoint of the inverted range.
                var cx = (minX + maxX) / 2.0;
                var cy = (minY + maxY) / 2.0;
                var cz = (minZ + maxZ) / 2.0;

                return new
                {
                    x = Math.Round(cx * FeetToMm, 1),
                    y = Math.Round(cy * FeetToMm, 1),
                    z = Math.Round(cz * FeetToMm, 1)
                };
            }
            catch
            {
                return null;
            }
        }

        private static string SafeName(Element el)
        {
            // Reading Name can throw for some elements. Null is returned instead, so one element
            // cannot fail the whole pair list.
            try { return el.Name; } catch { return null; }
        }

        private static BuiltInCategory ParseCategory(string name, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException($"{fieldName} is required - a BuiltInCategory name such as OST_DuctCurves, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_PipeCurves, OST_CableTray, OST_Ceilings.");
            }

            // Matching ignores case, so "ost_walls" is accepted. IsDefined rejects numeric strings
            // that parse but name no BuiltInCategory member.
            if (!Enum.TryParse<BuiltInCategory>(name.Trim(), true, out var cat) || !Enum.IsDefined(typeof(BuiltInCategory), cat))
            {
                throw new ArgumentException($"Unknown category '{name}' for {fieldName}. Category names are BuiltInCategory values, e.g. OST_DuctCurves, OST_DuctFitting, OST_StructuralFraming, OST_StructuralColumns, OST_Walls, OST_Floors, OST_Ceilings, OST_PipeCurves, OST_CableTray.");
            }

            return cat;
        }

        // ---------------------------------------------------------------
        // IWaitableExternalEventHandler implementation
        // ---------------------------------------------------------------

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if the run has not finished within the timeout. Result is then not yet
            // set for this request.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Clash Detection";
        }
    }
}
