/*
 * Applies a material to element faces with Document.Paint inside one transaction and returns the
 * ids of elements where at least one face was painted. Input takes one of two shapes: an
 * assignments array that pairs each element with its own material, or elementIds with one shared
 * materialId. The shared material is resolved and checked once. In assignments mode it is the
 * first nonzero materialId seen, and it serves as the fallback for elements without their own
 * entry. For each element the code walks the solids of its geometry and counts faces across all
 * solids. It paints every face, only the face at faceIndex, or only the first face that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Set element material external event handler: paint element faces with a material.
    /// Uses Document.Paint() to apply the material to the element's face(s).
    /// </summary>
    public class SetElementMaterialEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Holds the request stored by SetParameters and stays null until that call.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Set Element Material";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var elementIdToken = _parameters["elementIds"];

            List<ElementId> elementIds;
            long materialId;

            // Support batch format: assignments [{elementId, materialId}, ...]
            var materialMap = new Dictionary<long, long>();
            var assignments = _parameters["assignments"] as JArray;
            // assignments takes priority: when it is a non-empty array, the top-level elementIds
            // and materialId are ignored.
            if (assignments != null && assignments.Count > 0)
            {
                elementIds = new List<ElementId>();
                materialId = 0;
                foreach (var a in assignments)
                {
                    long eidVal = a["elementId"]?.Value<long>() ?? 0;
                    long midVal = a["materialId"]?.Value<long>() ?? 0;
                    // Entries whose elementId is missing or 0 are dropped. An element whose
                    // materialId is missing or 0 is still listed but gets no map entry, so it
                    // falls back to the shared material.
                    if (eidVal > 0) elementIds.Add(CreateElementId(eidVal));
                    if (eidVal > 0 && midVal > 0) materialMap[eidVal] = midVal;
                    // Records the first nonzero material seen. For example, [{1,0},{2,7},{3,9}]
                    // gives materialId 7, so element 1 is painted with 7 and element 3 with 9.
                    if (materialId == 0) materialId = midVal;
                }
                if (elementIds.Count == 0) { SetError("No valid elementIds in assignments"); return; }
                if (materialId == 0) { SetError("materialId required in assignments"); return; }
            }
            else
            {
                if (elementIdToken == null) { SetError("elementIds or assignments is required"); return; }
                // Accepts a single value or an array, the same way the offset and parameter
                // handlers do.
                elementIds = elementIdToken is JArray arr2
                    ? arr2.Select(t => CreateElementId(t.Value<long>())).ToList()
                    : new List<ElementId> { CreateElementId(elementIdToken.Value<long>()) };
                if (elementIds.Count == 0) { SetError("At least one element ID is required"); return; }
                materialId = _parameters["materialId"]?.Value<long>() ?? 0;
                if (materialId == 0) { SetError("materialId is required"); return; }
            }

            // The shared material must exist even in assignments mode. If it is missing, the whole
            // request stops before any painting.
            var material = doc.GetElement(CreateElementId(materialId)) as Autodesk.Revit.DB.Material;
            if (material == null) { SetError("Material not found"); return; }

            // paintAllFaces: if true, paint all faces of each element with the material
            bool paintAllFaces = _parameters["paintAllFaces"]?.Value<bool>() ?? true;
            // This is an optional zero-based index counted across the faces of all solids, in
            // iteration order. When it is set, only that face is attempted.
            int? targetFaceIndex = _parameters["faceIndex"]?.Value<int?>();

            var paintedIds = new List<long>();

            using (var trans = new Transaction(doc, "Set Element Material"))
            {
                trans.Start();
                try
                {
                    foreach (var elemId in elementIds)
                    {
                        var elem = doc.GetElement(elemId);
                        if (elem == null) continue;

                        // If a per-element material does not exist, elemMaterial is null and the
                        // element is skipped; it does not fall back to the shared material.
                        var elemMaterial = materialMap.TryGetValue(GetElementIdLong(elemId), out long elemMatId)
                            ? doc.GetElement(CreateElementId(elemMatId)) as Autodesk.Revit.DB.Material
                            : material;
                        if (elemMaterial == null) continue;

                        try
                        {
                            // Get the solid faces of the element
                            var opts = new Options { ComputeReferences = true };
                            var geomElem = elem.get_Geometry(opts);
                            if (geomElem == null) continue;

                            int faceIndex = 0;
                            foreach (GeometryObject geomObj in geomElem)
                            {
                                // Only top-level Solid objects that have faces are painted, and
                                // any other geometry object is passed over.
                                if (!(geomObj is Solid solid)) continue;
                                if (solid.Faces == null || solid.Faces.Size == 0) continue;

                                foreach (Face face in solid.Faces)
                                {
                                    // Faces before the target index are counted and skipped, so
                                    // faceIndex 2 skips faces 0 and 1 and attempts face 2. Faces
                                    // after the target are skipped too, while the count keeps
                                    // going.
                                    if (targetFaceIndex.HasValue && faceIndex != targetFaceIndex.Value)
                                    {
                                        faceIndex++;
                                        continue;
                                    }

                                    try
                                    {
                                        doc.Paint(elemId, face, elemMaterial.Id);
                                        // Each element id is kept only once, even when several of
                                        // its faces are painted.
                                        if (!paintedIds.Contains(GetElementIdLong(elemId)))
                                            paintedIds.Add(GetElementIdLong(elemId));
                                        // In single-face mode this leaves the current solid after
                                        // the first painted face, and the check after the loop
                                        // then skips the remaining solids.
                                        if (!paintAllFaces)
                                            break;
                                    }
                                    catch (Exception)
                                    {
                                        // Skip face if painting fails
                                    }
                                    // A failed Paint still advances the counter, so indices follow
                                    // face position rather than success.
                                    faceIndex++;
                                }
                                // When no face has been painted yet, the code moves on to the next
                                // solid, so single-face mode paints the first face that succeeds
                                // anywhere in the element.
                                if (!paintAllFaces && paintedIds.Contains(GetElementIdLong(elemId)))
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            // Skip element if face extraction fails
                        }
                    }
                    // The transaction is committed even if nothing was painted, and paintedIds
                    // then comes back empty with a success message.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Only exceptions outside the inner handlers reach this point, such as one
                    // from Commit. RollBack then undoes every paint.
                    trans.RollBack();
                    SetError($"Set material failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess($"Set material on {paintedIds.Count} element(s)", new { success = true, action = "set_element_material", paintedIds = paintedIds });
        }

        private long GetElementIdLong(ElementId id) => id.Value;
    }
}
