/*
 * Counts the geometry of one import instance by layer and by kind, for a per-layer report. Of
 * gathers the ids of the import category's subcategories as the set of valid layers, chooses
 * geometry options and walks the geometry tree recursively. Geometry instances are descended into,
 * solids go through CountSolid and every other object through CountLoose. Both resolve a graphics
 * style to a layer through LayerOf, which caches each style's answer in a map shared across the
 * whole walk. A solid is split into lumps and attributed by CadSolidAttribution, and that result
 * is added into the same counters that Kinds, RowOf, NoLayerRow and Layers later read.
 */
using Autodesk.Revit.DB;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Walks an import instance's geometry and tallies it by the layer each object came on (the object's
    /// graphics style) and by kind of geometry. Geometry instances (block instances) are not counted
    /// themselves; what they contain is.
    /// </summary>
    public sealed class CadGeometryCensus
    {
        /// <summary>Nesting limit for walking geometry instances (block instances inside block instances).</summary>
        private const int MaxDepth = 16;

        /// <summary>Name reported for geometry whose graphics style is not a layer of the import.</summary>
        public const string NoLayerName = CadLayerReport.NoLayerName;

        /// <summary>
        /// Cap on Total. Walk checks it before each object, so reading stops with HitCap set once
        /// Total reaches it; a solid is still counted in full even when its lumps carry Total past
        /// the cap.
        /// </summary>
        private readonly int _maxObjects;
        /// <summary>
        /// Ids of the import category's subcategories. A style whose category is not in this set
        /// resolves to -1, the no-layer key.
        /// </summary>
        private readonly HashSet<long> _layerIds;
        /// <summary>
        /// Map from graphics style id to resolved layer id, or -1, filled by LayerOf so that each
        /// style is looked up in the document only once per census.
        /// </summary>
        private readonly Dictionary<long, long> _styleToCategory = new Dictionary<long, long>();

        private CadGeometryCensus(int maxObjects, HashSet<long> layerIds)
        {
            _maxObjects = maxObjects;
            _layerIds = layerIds;
        }

        /// <summary>Objects whose graphics style is not one of the import's own layers.</summary>
        public long NoLayer { get; private set; }

        /// <summary>
        /// Set when Walk stopped at the object cap or when a solid's lumps pushed Total past it;
        /// the counts are then partial.
        /// </summary>
        public bool HitCap { get; private set; }

        /// <summary>Solids that failed to split into their separate lumps.</summary>
        public long UnsplitSolids { get; private set; }

        public Dictionary<long, long> ByLayer { get; } = new Dictionary<long, long>();

        /// <summary>Faces whose layer could not be resolved.</summary>
        public long NoLayerFaces { get; private set; }

        /// <summary>
        /// The share of NoLayerFaces that are planar; only solids add to it.
        /// </summary>
        public long NoLayerPlanarFaces { get; private set; }

        /// <summary>
        /// Triangles of meshes that have no layer; only CountLoose adds to it.
        /// </summary>
        public long NoLayerTriangles { get; private set; }

        /// <summary>Faces by the layer they are on.</summary>
        public Dictionary<long, long> FacesByLayer { get; } = new Dictionary<long, long>();

        /// <summary>
        /// Planar faces by layer, a subset of FacesByLayer for the same key.
        /// </summary>
        public Dictionary<long, long> PlanarFacesByLayer { get; } = new Dictionary<long, long>();

        /// <summary>Mesh triangles by the layer the mesh is on.</summary>
        public Dictionary<long, long> TrianglesByLayer { get; } = new Dictionary<long, long>();

        /// <summary>
        /// One per loose object plus one per solid lump; geometry instances and faceless solids add
        /// nothing.
        /// </summary>
        public long Total { get; private set; }
        public long PlanarFaces { get; private set; }
        public long SolidObjects { get; private set; }
        public long Faces { get; private set; }
        public long Meshes { get; private set; }
        public long MeshTriangles { get; private set; }
        /// <summary>
        /// Lumps whose layer the attribution left unknown; Kinds reports this only when it is
        /// non-zero.
        /// </summary>
        public long LumpsLayerUnknown { get; private set; }
        public long Curves { get; private set; }

        public long Points { get; private set; }

        public long Other { get; private set; }

        /// <summary>Lumps of solids and surfaces.</summary>
        public long SolidsOrSurfaces { get; private set; }

        /// <summary>The totals by kind of geometry.</summary>
        public Dictionary<string, object> Kinds() => new Dictionary<string, object>
        {
            // total = solidsOrSurfaces + meshes + curves + points + other.
            { "total", Total },
            { "solidsOrSurfaces", SolidsOrSurfaces },
            { "solidObjects", SolidObjects },
            { "faces", Faces },
            { "planarFaces", PlanarFaces },
            { "curvedFaces", Math.Max(0, Faces - PlanarFaces) },
            { "meshes", Meshes },
            { "meshTriangles", MeshTriangles },
            { "curves", Curves },
            { "points", Points },
            { "other", Other },
            { "noLayer", NoLayer },
            { "noLayerFaces", NoLayerFaces },
        }
            .Concat(UnsplitSolids > 0 ? new[] { new KeyValuePair<string, object>("unsplitSolids", UnsplitSolids) } : Enumerable.Empty<KeyValuePair<string, object>>())
            .Concat(LumpsLayerUnknown > 0 ? new[] { new KeyValuePair<string, object>("solidsLayerUnknown", LumpsLayerUnknown) } : Enumerable.Empty<KeyValuePair<string, object>>())
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        /// <summary>A named row from the counts tallied under a layer id.</summary>
        public CadLayerReport.Row RowOf(long key, string name) => new CadLayerReport.Row
        {
            Name = name,
            Id = key,
            Objects = Get(ByLayer, key),
            Faces = Get(FacesByLayer, key),
            PlanarFaces = Get(PlanarFacesByLayer, key),
            MeshTriangles = Get(TrianglesByLayer, key)
        };

        /// <summary>The row for geometry whose style names no layer.</summary>
        public CadLayerReport.Row NoLayerRow() => new CadLayerReport.Row
        {
            Name = NoLayerName,
            Objects = NoLayer,
            Faces = NoLayerFaces,
            PlanarFaces = NoLayerPlanarFaces,
            MeshTriangles = NoLayerTriangles
        };

        /// <summary>
        /// A missing key reads as zero, so a layer that has faces but no objects gets Objects = 0
        /// in its row.
        /// </summary>
        public static long Get(Dictionary<long, long> map, long key) => map.TryGetValue(key, out long n) ? n : 0;

        /// <summary>Counts an import instance's geometry by layer, up to <paramref name="maxObjects"/> objects.</summary>
        public static CadGeometryCensus Of(Document doc, ImportInstance instance, int maxObjects)
        {
            // With no category the set stays empty, and every style then resolves to no layer.
            var layerIds = new HashSet<long>();
            Category category = instance.Category;
            if (category != null)
            {
                foreach (Category sub in category.SubCategories)
                {
                    layerIds.Add(sub.Id.GetValue());
                }
            }

            var census = new CadGeometryCensus(maxObjects, layerIds);
            // A view-specific import is read in its owner view; a model one at fine detail.
            var options = new Options();
            if (instance.ViewSpecific)
            {
                // If the owner view is not found, the options stay at their defaults.
                if (doc.GetElement(instance.OwnerViewId) is View view)
                {
                    options.View = view;
                }
            }
            else
            {
                options.DetailLevel = ViewDetailLevel.Fine;
            }

            // A null geometry leaves the census at all zeros.
            GeometryElement geometry = instance.get_Geometry(options);
            if (geometry != null)
            {
                census.Walk(doc, geometry, 0);
            }

            return census;
        }

        private void Walk(Document doc, GeometryElement geometry, int depth)
        {
            foreach (GeometryObject go in geometry)
            {
                // An inner Walk that returns here hands control back to its caller's loop, which
                // meets the same check on its next object and returns as well.
                if (Total >= _maxObjects)
                {
                    HitCap = true;
                    return;
                }

                // A GeometryInstance is not counted itself: what is inside it is.
                if (go is GeometryInstance instance)
                {
                    // Contents nested deeper than MaxDepth are skipped without setting HitCap, so
                    // they are missing from every count.
                    if (depth >= MaxDepth)
                    {
                        continue;
                    }
                    // Symbol geometry is in the symbol's own coordinates, which is enough because
                    // only counts are taken.
                    GeometryElement inner = instance.GetSymbolGeometry();
                    if (inner != null)
                    {
                        Walk(doc, inner, depth + 1);
                    }
                    continue;
                }

                if (go is Solid solid)
                {
                    // A solid without faces is not counted.
                    if (solid.Faces.Size > 0) CountSolid(doc, solid);
                    continue;
                }

                CountLoose(doc, go);
            }
        }

        private void CountLoose(Document doc, GeometryObject go)
        {
            // Every loose object adds one to Total and exactly one to a kind counter, which keeps
            // Meshes + Curves + Points + Other in step with the loose share of Total.
            Total++;
            long triangles = 0;
            switch (go)
            {
                case Mesh mesh:
                    Meshes++;
                    try
                    {
                        // A failed read counts the mesh with zero triangles instead of ending the
                        // walk.
                        triangles = mesh.NumTriangles;
                    }
                    catch (Exception)
                    {
                        triangles = 0;
                    }
                    MeshTriangles += triangles;
                    break;
                case Curve _:
                case PolyLine _:
                    Curves++;
                    break;
                case Point _:
                    Points++;
                    break;
                default:
                    // Anything else, kept so the kinds add up to the total.
                    Other++;
                    break;
            }

            // The kinds are counted before the layer is resolved, so objects with no layer still
            // appear in the kind totals.
            long style = LayerOf(doc, go.GraphicsStyleId);
            if (style == -1)
            {
                NoLayer++;
                NoLayerTriangles += triangles;
                return;
            }
            Add(ByLayer, style, 1);
            // Only positive counts create an entry, so layers without meshes have no key here and
            // read as zero.
            if (triangles > 0)
            {
                Add(TrianglesByLayer, style, triangles);
            }
        }

        private void CountSolid(Document doc, Solid solid)
        {
            // SolidObjects counts whole solids, while Total and SolidsOrSurfaces count their lumps
            // as returned by the attribution.
            SolidObjects++;

            // The layer and planarity of each of the whole solid's faces.
            var ownPlanar = new List<bool>(solid.Faces.Size);
            // ownPlanar is filled in parallel with own, so both lists share one index per face.
            List<long> own = FaceLayers(doc, solid, ownPlanar);

            CadSolidAttribution.Result r;
            List<IList<long>> lumps = null;
            try
            {
                // Only a split into more than one piece yields lumps; a single piece or a null
                // result leaves lumps null, and the solid goes to attribution whole.
                IList<Solid> split = SolidUtils.SplitVolumes(solid);
                if (split != null && split.Count > 1)
                {
                    lumps = new List<IList<long>>();
                    foreach (Solid lump in split)
                    {
                        // Empty lumps are skipped.
                        if (lump == null || lump.Faces.Size == 0)
                        {
                            continue;
                        }
                        // Faces with no layer take the lump's own layer, when it has one.
                        long own2 = LayerOf(doc, lump.GraphicsStyleId);
                        // Lumps need only face layers, so no planarity list is collected for them.
                        List<long> layers = FaceLayers(doc, lump, null);
                        // Example: a lump styled on layer 12 with face layers [-1, 7] becomes [12,
                        // 7].
                        if (own2 != -1) layers = layers.Select(l => l != -1 ? l : own2).ToList();
                        lumps.Add(layers);
                    }
                }
            }
            catch (Exception)
            {
                // A solid that fails to split is attributed as a whole.
                lumps = null;
                UnsplitSolids++;
            }

            // The solid's own style layer, its face layers with their planarity, and the lump
            // layers (null when unsplit) go to the attribution; everything below folds its result
            // into this census.
            r = CadSolidAttribution.Attribute(
                LayerOf(doc, solid.GraphicsStyleId),
                own,
                ownPlanar,
                lumps);

            Total += r.Lumps;
            // The cap is checked only after the whole solid is counted: with a cap of 100, Total
            // 98 and a 5-lump solid, Total becomes 103 and HitCap is set.
            if (Total > _maxObjects) HitCap = true;
            SolidsOrSurfaces += r.Lumps;
            Faces += r.Faces;
            NoLayerFaces += r.NoLayerFaces;
            NoLayerPlanarFaces += r.NoLayerPlanarFaces;
            PlanarFaces += r.PlanarFaces;
            NoLayer += r.NoLayerObjects;
            LumpsLayerUnknown += r.LumpsLayerUnknown;
            foreach (var kv in r.ObjectsByLayer) Add(ByLayer, kv.Key, kv.Value);
            foreach (var kv in r.FacesByLayer) Add(FacesByLayer, kv.Key, kv.Value);
            foreach (var kv in r.PlanarFacesByLayer) Add(PlanarFacesByLayer, kv.Key, kv.Value);
        }

        /// <summary>The layer each face of a solid carries, and, when asked, which of them are planar.</summary>
        private List<long> FaceLayers(Document doc, Solid solid, List<bool> planar)
        {
            var own = new List<long>(solid.Faces.Size);
            foreach (Face face in solid.Faces)
            {
                // -1 marks a face whose style is not one of the import's layers.
                own.Add(LayerOf(doc, face.GraphicsStyleId));
                if (planar != null)
                {
                    planar.Add(face is PlanarFace);
                }
            }
            return own;
        }

        private static void Add(Dictionary<long, long> map, long key, long n)
        {
            // TryGetValue leaves count at 0 when the key is absent, so the first Add stores n.
            map.TryGetValue(key, out long count);
            map[key] = count + n;
        }

        /// <summary>The per-layer rows, named from the import category's subcategories.</summary>
        public List<Dictionary<string, object>> Layers(Category importCategory, int max)
        {
            // Layer ids with no matching subcategory name are shown as "(layer id)".
            var names = new Dictionary<long, string>();
            if (importCategory != null)
            {
                foreach (Category sub in importCategory.SubCategories)
                {
                    names[sub.Id.GetValue()] = sub.Name;
                }
            }

            Dictionary<long, long> rowObjects = ByLayer;
            Dictionary<long, long> rowFaces = FacesByLayer;
            // The union gives a row to a layer that has faces but no objects. Clearing Id keeps
            // the id key out of the output dictionaries.
            var rows = rowObjects.Keys.Union(rowFaces.Keys)
                .Select(key => RowOf(key, names.TryGetValue(key, out string n) ? n : "(layer " + key + ")"))
                .Select(r => { r.Id = null; return r; })
                .ToList();
            // The no-layer row is always added; ToRows drops it when it has neither objects nor
            // faces.
            rows.Add(NoLayerRow());
            return CadLayerReport.ToRows(rows, max);
        }

        private long LayerOf(Document doc, ElementId styleId)
        {
            // -1 is the no-layer key used by every counter in this class.
            if (styleId == null || styleId == ElementId.InvalidElementId)
            {
                return -1;
            }
            long styleKey = styleId.GetValue();
            if (!_styleToCategory.TryGetValue(styleKey, out long category))
            {
                GraphicsStyle style = doc.GetElement(styleId) as GraphicsStyle;
                // A missing element, a non-style element or a style with no category all resolve
                // to -1.
                category = style?.GraphicsStyleCategory != null
                    ? style.GraphicsStyleCategory.Id.GetValue()
                    : -1;
                // Only the import's own layers count.
                if (!_layerIds.Contains(category))
                {
                    category = -1;
                }
                // -1 results are cached too, so an unresolvable style is looked up only once.
                _styleToCategory[styleKey] = category;
            }
            return category;
        }
    }
}
