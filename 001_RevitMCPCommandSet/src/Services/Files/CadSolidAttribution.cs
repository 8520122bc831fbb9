/*
 * Counts where the faces and lumps of an imported CAD link fall by layer, and turns totals into
 * report text. Attribute first walks the per-face layers, giving each face its own layer or else
 * the solid's. It then counts lumps per layer and afterwards spreads lumps that reached no layer,
 * using the set of layers the faces reached. ImportWarnings builds sentences from totals computed
 * by the caller and uses Box for the size. Each Attribute call fills a new Result and shares
 * nothing between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Attributes the solids and faces of a CAD import that Revit converted to the layers Revit reports.
    /// Revit's Rhino import can merge many Rhino objects into one solid, so layers are counted per face
    /// as well as per lump.
    /// </summary>
    public static class CadSolidAttribution
    {
        /// <summary>
        /// Sentinel for no layer, used both in the inputs and in the face-to-solid fallback; a face
        /// whose own layer and solid layer are both this value is counted under NoLayerFaces.
        /// </summary>
        public const long NoLayer = -1L;

        /// <summary>
        /// Folds Revit's reading of an imported CAD link together: one solid <paramref name="solidLayer"/>
        /// whose faces carry their own layers (<paramref name="faceLayers"/>, a face with no layer of its
        /// own answered with <see cref="NoLayer"/>) and, when available, <paramref name="lumpFaceLayers"/>
        /// grouped one lump at a time.
        /// </summary>
        public static Result Attribute(long solidLayer, IList<long> faceLayers,
                                       IList<IList<long>> lumpFaceLayers)
        {
            // Passing null flags means no face is planar, so PlanarFaces and PlanarFacesByLayer
            // stay empty.
            return Attribute(solidLayer, faceLayers, null, lumpFaceLayers);
        }

        /// <summary>
        /// <paramref name="facePlanar"/> is one flag per face: <c>true</c> when that face of
        /// <paramref name="faceLayers"/> is planar. Planar faces are counted in total and per layer;
        /// an absent list counts no face as planar.
        /// </summary>
        public static Result Attribute(long solidLayer, IList<long> faceLayers, IList<bool> facePlanar,
                                       IList<IList<long>> lumpFaceLayers)
        {
            var result = new Result();
            // A null face list is treated as empty: Faces is zero, and without grouping the single
            // whole-link lump has no faces, so it is deferred.
            faceLayers = faceLayers ?? new long[0];

            for (int i = 0; i < faceLayers.Count; i++)
            {
                long layer = faceLayers[i];
                // Flags are matched by index; when the flag list is shorter than the face list,
                // the extra faces are treated as non-planar rather than raising an error.
                bool planar = facePlanar != null && i < facePlanar.Count && facePlanar[i];
                // Example: solidLayer 5, faceLayers [-1, 7, -1] and facePlanar [true, false] give
                // effective layers 5, 7, 5. The result is Faces 3, PlanarFaces 1 (the third face
                // has no flag), FacesByLayer {5: 2, 7: 1} and PlanarFacesByLayer {5: 1}.
                long effective = layer != NoLayer ? layer : solidLayer;
                result.Faces++;
                if (planar) result.PlanarFaces++;
                if (effective == NoLayer)
                {
                    result.NoLayerFaces++;
                    if (planar) result.NoLayerPlanarFaces++;
                    continue;
                }
                Add(result.FacesByLayer, effective, 1);
                if (planar) Add(result.PlanarFacesByLayer, effective, 1);
            }

            // The layers the faces reached, used for lumps that name no layer of their own.
            var layers = new HashSet<long>(result.FacesByLayer.Keys);
            IList<IList<long>> lumps;
            if (lumpFaceLayers != null && lumpFaceLayers.Count > 0)
            {
                lumps = lumpFaceLayers;
            }
            else
            {
                // No grouping: the whole link is treated as one lump.
                var whole = new List<IList<long>> { faceLayers };
                lumps = whole;
            }
            result.Lumps = lumps.Count;

            long deferred = 0;
            var credited = new HashSet<long>();
            foreach (var lump in lumps)
            {
                // A lump's faces fall back to the solid layer the same way single faces do, and
                // duplicates collapse, so faces on layers 3, 3 and 4 yield {3, 4}.
                var lumpLayers = new HashSet<long>(
                    (lump ?? new long[0]).Select(f => f != NoLayer ? f : solidLayer)
                                          .Where(l => l != NoLayer));
                if (lumpLayers.Count == 0)
                {
                    // Lumps that reach no layer are only counted here and are resolved after the
                    // loop, because the spreading step below needs to know which layers other
                    // lumps already credited.
                    deferred++;
                    continue;
                }
                // Each lump counts once for every layer it touches.
                foreach (var l in lumpLayers)
                {
                    Add(result.ObjectsByLayer, l, 1);
                    credited.Add(l);
                }
            }

            // Example: solidLayer -1, faceLayers [3, 3, 4] and lumps [[3], [-1, -1]]. The faces
            // reach {3, 4}, the first lump credits 3 and the second is deferred. With two layers
            // known, LumpsLayerUnknown becomes 1 and uncredited layer 4 gets one object, giving
            // ObjectsByLayer {3: 1, 4: 1}.
            if (deferred > 0)
            {
                if (layers.Count == 1)
                {
                    // With one known layer, every deferred lump is placed on it; three deferred
                    // lumps add 3.
                    Add(result.ObjectsByLayer, layers.First(), deferred);
                }
                else if (layers.Count > 1)
                {
                    // Several layers are known but not which lump belongs to which: record the shortfall
                    // and give each layer no lump reached one object.
                    result.LumpsLayerUnknown = deferred;
                    foreach (var l in layers.Where(l => !credited.Contains(l)))
                        Add(result.ObjectsByLayer, l, 1);
                }
                else
                {
                    // No face reached any layer, so the deferred lumps are counted as objects
                    // without a layer.
                    result.NoLayerObjects += deferred;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds n to the count for key, starting from zero on a new key because TryGetValue leaves
        /// existing at 0 when the key is missing.
        /// </summary>
        private static void Add(Dictionary<long, long> map, long key, long n)
        {
            long existing;
            map.TryGetValue(key, out existing);
            map[key] = existing + n;
        }

        /// <summary>
        /// Describes what Revit made of an imported CAD file, so the reader can check whether the
        /// wanted geometry arrived.
        /// </summary>
        public static List<string> ImportWarnings(string ext, long total, bool hitCap, long lumps,
                                                  long solidObjects, long faces, long meshes,
                                                  long curves, long points, int layerCount, double[] sizeMm,
                                                  long planarFaces = -1L, long meshTriangles = -1L,
                                                  string unitsSentence = null)
        {
            // The empty-geometry case returns one entry, a 3dm import can return two, and any
            // other type returns one.
            var warnings = new List<string>();
            string e = (ext ?? "").ToUpperInvariant();
            // Example: faces 10 with planarFaces 4 gives ": 4 planar, 6 curved". The default -1,
            // or zero faces, leaves the split out, and Math.Max keeps the curved count from going
            // below zero.
            string surfaces = planarFaces >= 0 && faces > 0
                ? ": " + planarFaces + " planar, " + Math.Max(0, faces - planarFaces) + " curved"
                : "";
            string triangles = meshTriangles >= 0 && meshes > 0
                ? " (" + meshTriangles + " triangles)" : "";
            string what = "Revit made " + total + (hitCap ? "+" : "")
                        + " geometry objects: " + lumps + " solids or surfaces (" + solidObjects
                        + " Revit solid object(s), " + faces + " faces" + surfaces + "), "
                        + meshes + " meshes" + triangles + ", " + curves + " curves, "
                        + points + " points, on " + layerCount + " layer(s)";
            // The box is reported only for exactly three sizes, which keeps Box from indexing past
            // a shorter array.
            string size = sizeMm != null && sizeMm.Length == 3 ? "; bounding box " + Box(sizeMm) : "";

            if (total == 0)
            {
                warnings.Add("Revit made no geometry from this file. The link element exists but is empty: "
                           + "if the file holds geometry, Revit did not import it.");
                return warnings;
            }

            // The Rhino-specific text applies when ext equals "3dm" exactly as passed; every other
            // value gets the generic sentence with the upper-cased extension.
            if (ext == "3dm")
            {
                warnings.Add(what + size + ". Revit's Rhino import can merge many Rhino objects into "
                    + "one solid and draw its layers on the solid's faces, so layers are counted by faces as "
                    + "well as objects. Compare these counts with the Rhino model before concluding what "
                    + "arrived. " + (string.IsNullOrEmpty(unitsSentence)
                        ? "The file's units were not compared with Revit's import; the sizes are Revit's reading of the file."
                        : unitsSentence));

                // With total nonzero, lumps plus meshes being zero means everything that arrived
                // was curves or points.
                if (lumps + meshes == 0)
                    warnings.Add("No solids, surfaces or meshes arrived, only curves and points. If the "
                        + "Rhino model has surfaces, polysurfaces or SubD, Revit dropped them.");
            }
            else
            {
                warnings.Add(what + size + ". Revit's " + e
                    + " import can drop geometry without a warning; check the parts you need arrived.");
            }
            return warnings;
        }

        /// <summary>bounding box size in metres or mm, enough for the reader to know what arrived.</summary>
        public static string Box(double[] sizeMm)
        {
            var inv = CultureInfo.InvariantCulture;
            // Metres are used only when all three sides reach 1000 mm: [2500, 3000, 1200] gives
            // "2.5 x 3.0 x 1.2 m", while [1500, 2000, 800] gives "1500.0 x 2000.0 x 800.0 mm".
            // Invariant culture keeps the decimal separator a dot.
            bool metres = sizeMm[0] >= 1000 && sizeMm[1] >= 1000 && sizeMm[2] >= 1000;
            double div = metres ? 1000.0 : 1.0;
            return (sizeMm[0] / div).ToString("0.0", inv) + " x "
                 + (sizeMm[1] / div).ToString("0.0", inv) + " x "
                 + (sizeMm[2] / div).ToString("0.0", inv)
                 + (metres ? " m" : " mm");
        }

        /// <summary>
        /// Counts from one Attribute call; the three dictionaries map a layer identifier to a count
        /// and start empty, so a layer never reached has no entry.
        /// </summary>
        public sealed class Result
        {
            public long Lumps;
            public long NoLayerFaces;
            public long NoLayerPlanarFaces;
            public long PlanarFaces;
            public long Faces;
            public long NoLayerObjects;
            /// <summary>
            /// Lumps with no layer while several layers were known, so none could be placed; they
            /// add to ObjectsByLayer only through the one-per-uncredited-layer rule.
            /// </summary>
            public long LumpsLayerUnknown;
            public readonly Dictionary<long, long> FacesByLayer = new Dictionary<long, long>();
            public readonly Dictionary<long, long> PlanarFacesByLayer = new Dictionary<long, long>();
            /// <summary>
            /// Lumps per layer; a lump touching several layers counts once under each, so the
            /// values can sum to more than Lumps.
            /// </summary>
            public readonly Dictionary<long, long> ObjectsByLayer = new Dictionary<long, long>();
        }
    }
}
