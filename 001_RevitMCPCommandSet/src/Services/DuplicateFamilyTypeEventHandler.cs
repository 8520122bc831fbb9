/*
 * Duplicates an existing element type under a new name and, in the same transaction, writes
 * requested parameter values and reshapes the layer structure of the copy when it is a host type
 * such as a wall or floor. A caller stores the request with SetParameters, the host application
 * later runs Execute on its own thread, and the caller blocks in WaitForCompletion until Execute
 * signals the shared reset event. Execute always records its outcome in Result before releasing
 * the waiter: either the new type's id or the exception message.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using RevitMCPSDK.API.Base;

namespace RevitMCPCommandSet.Services
{
    public class DuplicateFamilyTypeEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        /// <summary>
        /// Starts unsignalled. SetParameters resets it for each new request and Execute sets it in
        /// its finally block, so a waiter is released whether the run succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication uiApp;
        /// <summary>
        /// Holds the outcome of the last Execute run and is overwritten by each run, so read it
        /// only after WaitForCompletion returns true.
        /// </summary>
        public AIResult<int> Result { get; private set; }
        /// <summary>
        /// Resolved on every read from the UI application captured in Execute, so it refers to the
        /// document that is active during the current run.
        /// </summary>
        private Document doc => uiApp.ActiveUIDocument.Document;

        private JObject _parameters;

        /// <summary>
        /// Must be called before the event is raised, because Execute reads _parameters without a
        /// null check. A run with no stored request fails into the catch and reports that error
        /// through Result.
        /// </summary>
        public void SetParameters(JObject parameters)
        {
            _parameters = parameters;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;
            try
            {
                // A missing sourceTypeId becomes -1, which selects the lookup by name below. When
                // an id is given it wins and the name is never consulted, even if the id does not
                // resolve.
                int sourceTypeId = _parameters["sourceTypeId"]?.Value<int>() ?? -1;
                string sourceTypeName = _parameters["sourceTypeName"]?.Value<string>();
                string category = _parameters["category"]?.Value<string>();
                string newTypeName = _parameters["newTypeName"]?.Value<string>();

                if (string.IsNullOrEmpty(newTypeName)) throw new Exception("newTypeName is required.");

                ElementType sourceType = null;
                if (sourceTypeId != -1)
                {
                    // An id that exists but is not an element type yields null here and ends in
                    // the not-found exception.
                    sourceType = doc.GetElement(new ElementId(sourceTypeId)) as ElementType;
                }
                else if (!string.IsNullOrEmpty(sourceTypeName))
                {
                    var collector = new FilteredElementCollector(doc).OfClass(typeof(ElementType));
                    // An OST_ prefix is stripped from the category and the rest is parsed ignoring
                    // case. The search is narrowed only when that parse succeeds; otherwise every
                    // element type in the document is searched by name.
                    if (!string.IsNullOrEmpty(category) && Enum.TryParse(category.Replace("OST_", ""), true, out BuiltInCategory catEnum))
                    {
                        collector.OfCategory(catEnum);
                    }
                    // Names are compared ignoring case and the first match in collector order is
                    // taken, so types that share a name in different categories are told apart
                    // only by a working category filter.
                    sourceType = collector.Cast<ElementType>().FirstOrDefault(t => t.Name.Equals(sourceTypeName, StringComparison.OrdinalIgnoreCase));
                }

                if (sourceType == null) throw new Exception("Source ElementType not found.");

                ElementType newType = null;
                // All edits share one transaction. Any exception after Start skips Commit, and
                // disposing the uncommitted transaction rolls back the duplicate together with
                // every change made to it.
                using (Transaction tx = new Transaction(doc, "Duplicate and Modify Type"))
                {
                    tx.Start();
                    newType = sourceType.Duplicate(newTypeName);

                    var parameters = _parameters["parameters"] as JObject;
                    if (parameters != null)
                    {
                        foreach (var p in parameters)
                        {
                            // Parameters are looked up by name on the new type; unknown names and
                            // read-only parameters are skipped without error.
                            var param = newType.LookupParameter(p.Key);
                            if (param != null && !param.IsReadOnly)
                            {
                                // The JSON token type picks the overload. Strings, and integers for
                                // parameters not stored as doubles, are written as they are, while every
                                // floating-point value, and an integer for a double-stored parameter, is
                                // treated as millimetres and divided by 304.8, so 200.0 and 200 both
                                // become about 0.656. Booleans, nulls and objects are ignored.
                                if (p.Value.Type == JTokenType.String) param.Set(p.Value.ToString());
                                else if (p.Value.Type == JTokenType.Integer) { if (param.StorageType == StorageType.Double) param.Set(p.Value.Value<double>() / 304.8); else param.Set(p.Value.Value<int>()); }
                                else if (p.Value.Type == JTokenType.Float) param.Set(p.Value.Value<double>() / 304.8);
                            }
                        }
                    }

                    // structuralThickness và Layers
                    double? structuralThickness = _parameters["structuralThickness"]?.Value<double>();
                    // Layer edits apply only when the copy is a host type with a compound
                    // structure; for any other type, structuralThickness and layers are read but
                    // have no effect.
                    var layersToUpdate = _parameters["layers"] as JArray;

                    if (newType is HostObjAttributes hostType)
                    {
                        CompoundStructure cs = hostType.GetCompoundStructure();
                        if (cs != null)
                        {
                            // Layers are edited in this detached list and reach the type only
                            // through SetLayers and SetCompoundStructure at the end, which run
                            // only when modified is true.
                            var layers = cs.GetLayers();
                            bool modified = false;

                            // 1. Structural Thickness
                            if (structuralThickness.HasValue)
                            {
                                // Tìm core layer (Structure)
                                for (int i = 0; i < layers.Count; i++)
                                {
                                    // Only the first layer whose function is Structure is resized.
                                    // Its function and material are kept, and the value is
                                    // converted from millimetres to feet.
                                    if (layers[i].Function == MaterialFunctionAssignment.Structure)
                                    {
                                        layers[i] = new CompoundStructureLayer(structuralThickness.Value / 304.8, layers[i].Function, layers[i].MaterialId);
                                        modified = true;
                                        break;
                                    }
                                }
                            }

                            // 2. Update specific layers
                            if (layersToUpdate != null)
                            {
                                // Each array element is cast to JObject, so a non-object entry
                                // throws and rolls back the whole request.
                                foreach (JObject layerUpdate in layersToUpdate)
                                {
                                    int? layerIndex = layerUpdate["index"]?.Value<int>();
                                    string functionName = layerUpdate["function"]?.Value<string>();
                                    double? newThickness = layerUpdate["thickness"]?.Value<double>();
                                    string matName = layerUpdate["materialName"]?.Value<string>();

                                    int targetIdx = -1;
                                    // An in-range index wins. A missing or out-of-range index
                                    // falls back to the function name, which is parsed ignoring
                                    // case, and the first layer with that function is used. An
                                    // entry with neither is skipped.
                                    if (layerIndex.HasValue && layerIndex.Value >= 0 && layerIndex.Value < layers.Count)
                                    {
                                        targetIdx = layerIndex.Value;
                                    }
                                    else if (!string.IsNullOrEmpty(functionName))
                                    {
                                        if (Enum.TryParse(functionName, true, out MaterialFunctionAssignment mfa))
                                        {
                                            // Pairs each layer with its position so that the index
                                            // of the first match comes back, or -1 when no layer
                                            // has that function.
                                            targetIdx = layers.Select((l, idx) => new { l, idx }).FirstOrDefault(x => x.l.Function == mfa)?.idx ?? -1;
                                        }
                                    }

                                    if (targetIdx != -1)
                                    {
                                        var oldLayer = layers[targetIdx];
                                        // An omitted thickness keeps the old width in feet; a
                                        // given one is in millimetres, so 15 becomes about 0.049
                                        // feet.
                                        double thickness = newThickness.HasValue ? newThickness.Value / 304.8 : oldLayer.Width;
                                        ElementId materialId = oldLayer.MaterialId;

                                        if (!string.IsNullOrEmpty(matName))
                                        {
                                            // Material names match ignoring case, and an unknown
                                            // name keeps the existing material instead of failing.
                                            var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name.Equals(matName, StringComparison.OrdinalIgnoreCase));
                                            if (mat != null) materialId = mat.Id;
                                        }

                                        // Entries are applied in array order. A later entry for
                                        // the same layer, or any entry after the
                                        // structural-thickness step, overwrites the earlier width
                                        // and material.
                                        layers[targetIdx] = new CompoundStructureLayer(thickness, oldLayer.Function, materialId);
                                        modified = true;
                                    }
                                }
                            }

                            if (modified)
                            {
                                cs.SetLayers(layers);
                                hostType.SetCompoundStructure(cs);
                            }
                        }
                    }

                    if (tx.Commit() != TransactionStatus.Committed) throw new Exception("Transaction was not committed.");
                }

                // Reached only after Commit, so a success result always names a type that was
                // committed to the document.
                Result = new AIResult<int>
                {
                    Response = newType.Id.GetIntValue(),
                    Success = true
                };
            }
            catch (Exception ex)
            {
                Result = new AIResult<int> { Success = false, Message = ex.Message };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        public string GetName() => "Duplicate Family Type Event Handler";

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);
    }
}
