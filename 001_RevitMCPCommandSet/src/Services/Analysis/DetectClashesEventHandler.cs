/*
 * Finds pairs of Revit elements whose solids overlap in volume and returns them as a capped list.
 * ExecuteCore chooses one of three modes from the JSON parameters. Two caller sets can be compared
 * against each other, one caller set can be compared against every non-type element that has a
 * category, or a category-filtered collection can be compared against itself. Geometry for every
 * involved element is read once into a cache keyed by id value. GetElementPairs then streams the
 * candidate pairs, which are deduplicated, counted against a check budget and passed to
 * ElementsIntersect, which tests bounding boxes before running solid Boolean intersections.
 * SetParameters stores the parameters that ExecuteCore reads, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// Detects precise 3D solid intersections as a bounded pairwise clash query.
    /// </summary>
    public class DetectClashesEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Caps each element set. The collector paths take one element more to detect overflow and
        /// flag truncation, while ResolveElements throws when given more distinct ids than this.
        /// </summary>
        private const int MaxElementsPerSet = 500;
        /// <summary>
        /// Budget of distinct pairs actually tested. The worst cases are 500×500 = 250,000 cross
        /// pairs or 500·499/2 = 124,750 self pairs, so this cap can stop either mode early.
        /// </summary>
        private const int MaxPairChecks = 50000;
        /// <summary>
        /// Enforced inside CollectSolids, so a single pair needs at most 100×100 Boolean
        /// intersections.
        /// </summary>
        private const int MaxSolidsPerElement = 100;
        private JObject _parameters;

        public override string HandlerName => "Detect Clashes";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                // Missing keys become empty lists, and which lists are empty decides the mode
                // below.
                var elementIds = _parameters["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
                var firstElementIds = _parameters["elementIds1"]?.ToObject<List<long>>() ?? new List<long>();
                var secondElementIds = _parameters["elementIds2"]?.ToObject<List<long>>() ?? new List<long>();
                long? categoryId = _parameters["categoryId"]?.Value<long?>();
                // Clamped to 1..10000 with a default of 100. For example, 0 becomes 1 and 20000
                // becomes 10000.
                int limit = Math.Max(1, Math.Min(_parameters["limit"]?.Value<int>() ?? 100, 10000));
                // Either pair list alone turns this mode on, so a request with only one of them is
                // rejected next. In this mode elementIds is ignored.
                bool selectedPairMode = firstElementIds.Count > 0 || secondElementIds.Count > 0;

                if (selectedPairMode && (firstElementIds.Count == 0 || secondElementIds.Count == 0))
                {
                    SetError("Selected element clash detection requires both elementIds1 and elementIds2");
                    return;
                }

                // Category mode runs only when no ids of any kind were supplied. It compares the
                // collected elements against each other.
                bool useCategoryMode = elementIds.Count == 0 && !selectedPairMode;
                List<Element> elements;
                List<Element> secondElements = null;
                bool callerSetsTruncated = false;
                if (useCategoryMode)
                {
                    var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                    // A missing categoryId, 0 or the invalid-id value means no category filter, so
                    // every non-type element with a category is collected.
                    if (categoryId.HasValue && categoryId.Value != 0 && categoryId.Value != ElementId.InvalidElementId.Value)
                    {
                        var categoryFilter = new ElementCategoryFilter(CreateElementId(categoryId.Value));
                        collector = collector.WherePasses(categoryFilter);
                    }
                    // Taking one more than the cap detects overflow without walking the rest of
                    // the document. The extra element is then removed and the result is marked
                    // truncated.
                    elements = collector.Where(e => e.Category != null).Take(MaxElementsPerSet + 1).ToList();
                    callerSetsTruncated = elements.Count > MaxElementsPerSet;
                    if (callerSetsTruncated) elements.RemoveAt(MaxElementsPerSet);
                }
                else if (selectedPairMode)
                {
                    // Both sets are resolved before reporting, so a single error names the missing
                    // ids from both sets.
                    elements = ResolveElements(firstElementIds, out var missingFirst);
                    secondElements = ResolveElements(secondElementIds, out var missingSecond);
                    if (missingFirst.Count > 0 || missingSecond.Count > 0)
                    {
                        var missingSets = new List<string>();
                        if (missingFirst.Count > 0) missingSets.Add("elementIds1 [" + string.Join(", ", missingFirst) + "]");
                        if (missingSecond.Count > 0) missingSets.Add("elementIds2 [" + string.Join(", ", missingSecond) + "]");
                        SetError("Requested element IDs were not found: " + string.Join("; ", missingSets));
                        return;
                    }
                }
                else
                {
                    // The supplied ids are checked against the first 500 categorized elements of
                    // the document. Because the caller's elements usually appear in that list too,
                    // same-id pairs and mirrored duplicates are filtered out in the loop.
                    elements = ResolveElements(elementIds, out var missingElementIds);
                    if (missingElementIds.Count > 0)
                    {
                        SetError("Requested element IDs were not found: elementIds [" + string.Join(", ", missingElementIds) + "]");
                        return;
                    }
                    secondElements = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                        .Where(element => element.Category != null).Take(MaxElementsPerSet + 1).ToList();
                    callerSetsTruncated = secondElements.Count > MaxElementsPerSet;
                    if (callerSetsTruncated) secondElements.RemoveAt(MaxElementsPerSet);
                }

                // Elements present in both lists are cached only once, and every id looked up in
                // the loop is in this cache.
                var geometryCache = BuildGeometryCache(elements.Concat(secondElements ?? Enumerable.Empty<Element>()));
                var clashes = new List<object>();
                var checkedPairs = new HashSet<string>();
                int pairChecks = 0;
                bool truncated = callerSetsTruncated;

                foreach (var pair in GetElementPairs(elements, secondElements))
                {
                    var elemA = pair.Item1;
                    var elemB = pair.Item2;
                    long idA = GetElementIdValue(elemA);
                    long idB = GetElementIdValue(elemB);
                    if (idA == idB) continue;

                    // Putting the smaller id first makes (A,B) and (B,A) share a key, so
                    // overlapping sets don't test or report a pair twice.
                    var pairKey = $"{Math.Min(idA, idB)}-{Math.Max(idA, idB)}";
                    if (!checkedPairs.Add(pairKey)) continue;
                    // This runs after deduplication, so skipped duplicates don't use up the
                    // budget. It also runs before the increment, so pairChecks stops at exactly
                    // 50000.
                    if (pairChecks >= MaxPairChecks)
                    {
                        truncated = true;
                        break;
                    }
                    pairChecks++;

                    var geometryA = geometryCache[idA];
                    var geometryB = geometryCache[idB];

                    if (!ElementsIntersect(geometryA, geometryB)) continue;

                    clashes.Add(new
                    {
                        elementId1 = idA,
                        elementId2 = idB,
                        name1 = elemA.Name ?? elemA.Category?.Name ?? "Unknown",
                        name2 = elemB.Name ?? elemB.Category?.Name ?? "Unknown",
                        category1 = elemA.Category?.Name ?? "",
                        category2 = elemB.Category?.Name ?? ""
                    });

                    // Hitting the limit marks the result truncated even if no further clashes
                    // exist, so truncated with count equal to limit may still be complete.
                    if (clashes.Count >= limit)
                    {
                        truncated = true;
                        break;
                    }
                }

                var summary = new
                {
                    success = true,
                    method = "detect_clashes",
                    count = clashes.Count,
                    limit = limit,
                    pairChecks = pairChecks,
                    truncated = truncated,
                    clashes = clashes
                };
                SetSuccess($"Detected {clashes.Count} clash(es)", summary);
            }
            catch (Exception ex)
            {
                // This also reports the ArgumentException that ResolveElements throws for an
                // oversized set.
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Deduplicates the ids and throws above the per-set cap. Non-positive ids, ids that fail
        /// lookup and ids with no element go to missingElementIds, while the rest are returned as
        /// elements.
        /// </summary>
        private List<Element> ResolveElements(IEnumerable<long> elementIds, out List<long> missingElementIds)
        {
            var requestedIds = elementIds.Distinct().ToList();
            if (requestedIds.Count > MaxElementsPerSet)
                throw new ArgumentException($"At most {MaxElementsPerSet} element IDs are allowed per set");
            var resolvedElements = new List<Element>();
            missingElementIds = new List<long>();
            foreach (var id in requestedIds)
            {
                Element element = null;
                if (id > 0)
                {
                    try { element = doc.GetElement(CreateElementId(id)); }
                    catch (Exception) { /* Keep the requested ID in the missing list below */ }
                }
                if (element == null) missingElementIds.Add(id);
                else resolvedElements.Add(element);
            }
            return resolvedElements;
        }

        /// <summary>
        /// With a second set it yields the full cross product. Otherwise it yields each unordered
        /// pair i&lt;j once. Iteration is lazy, so breaking out of the caller's loop stops pair
        /// generation.
        /// </summary>
        private static IEnumerable<Tuple<Element, Element>> GetElementPairs(
            IReadOnlyList<Element> elements,
            IReadOnlyList<Element> secondElements)
        {
            if (secondElements != null)
            {
                foreach (var elementA in elements)
                    foreach (var elementB in secondElements)
                        yield return Tuple.Create(elementA, elementB);
                yield break;
            }
            for (int i = 0; i < elements.Count; i++)
                for (int j = i + 1; j < elements.Count; j++)
                    yield return Tuple.Create(elements[i], elements[j]);
        }

        private Dictionary<long, ElementGeometry> BuildGeometryCache(IEnumerable<Element> elements)
        {
            var geometryCache = new Dictionary<long, ElementGeometry>();
            foreach (var element in elements)
            {
                var id = GetElementIdValue(element);
                if (geometryCache.ContainsKey(id)) continue;

                BoundingBoxXYZ bb = null;
                // A null view asks for the model bounding box. On failure the box stays null,
                // which later makes BoundingBoxesOverlap reject every pair involving this element.
                try { bb = element.get_BoundingBox(null); } catch (Exception) { }
                geometryCache[id] = new ElementGeometry(bb, GetSolids(element));
            }
            return geometryCache;
        }

        private sealed class ElementGeometry
        {
            public ElementGeometry(BoundingBoxXYZ boundingBox, IReadOnlyList<Solid> solids)
            {
                BoundingBox = boundingBox;
                Solids = solids;
            }

            public BoundingBoxXYZ BoundingBox { get; }
            public IReadOnlyList<Solid> Solids { get; }
        }

        /// <summary>
        /// The cheap box test runs first. Only solids whose Boolean intersection has volume above
        /// 1e-9 in internal units count, so touching faces never register as a clash. A solid pair
        /// that Revit cannot intersect is skipped rather than failing the whole pair.
        /// </summary>
        private static bool ElementsIntersect(ElementGeometry geometryA, ElementGeometry geometryB)
        {
            if (!BoundingBoxesOverlap(geometryA.BoundingBox, geometryB.BoundingBox)) return false;
            if (geometryA.Solids.Count == 0 || geometryB.Solids.Count == 0) return false;

            foreach (var solidA in geometryA.Solids)
            {
                foreach (var solidB in geometryB.Solids)
                {
                    try
                    {
                        var intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            solidA, solidB, BooleanOperationsType.Intersect);
                        if (intersection != null && intersection.Volume > 1e-9) return true;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { /* Skip non-intersectable geometry */ }
                }
            }
            return false;
        }

        /// <summary>
        /// Overlap must be strictly positive on all three axes. For example, boxes spanning x 0..2
        /// and 2..4 share only a face, give 0 overlap and are rejected.
        /// </summary>
        private static bool BoundingBoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null) return false;
            return Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > 1e-9
                && Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > 1e-9
                && Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > 1e-9;
        }

        private static List<Solid> GetSolids(Element element)
        {
            var solids = new List<Solid>();
            // Fine detail level, with non-visible objects excluded, decides which solids are
            // available for the intersection test.
            var options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            try { CollectSolids(element.get_Geometry(options), solids, 0); }
            catch (Exception) { /* Geometry is unavailable for some element types */ }
            return solids;
        }

        /// <summary>
        /// Keeps solids with positive volume and recurses into instance geometry, ignoring all
        /// other geometry objects. Recursion stops past depth 8 or once the per-element solid cap
        /// is reached.
        /// </summary>
        private static void CollectSolids(GeometryElement geometry, ICollection<Solid> solids, int depth)
        {
            if (geometry == null || depth > 8 || solids.Count >= MaxSolidsPerElement) return;
            foreach (var geometryObject in geometry)
            {
                if (solids.Count >= MaxSolidsPerElement) return;
                if (geometryObject is Solid solid)
                {
                    if (solid.Volume > 1e-9) solids.Add(solid);
                    continue;
                }
                if (geometryObject is GeometryInstance instance)
                {
                    try { CollectSolids(instance.GetInstanceGeometry(), solids, depth + 1); }
                    catch (Exception) { /* Continue with other geometry */ }
                }
            }
        }
    }
}
