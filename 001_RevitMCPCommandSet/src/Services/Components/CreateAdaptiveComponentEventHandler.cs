/*
 * Validates a family symbol ID, reads optional placement coordinates, and then works inside one
 * transaction. There it activates the symbol, creates an adaptive component instance and moves the
 * instance's placement reference points to the given coordinates in order. SetParameters must run
 * before ExecuteCore, which reads the stored JObject directly. A failed check or a failed
 * transaction goes through SetError and stops the run. On success the result holds the instance
 * ID, the family and type names and the IDs of its placement points.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Creates an adaptive component instance from an adaptive family symbol.
    /// Parameters:
    /// - familySymbolId: FamilySymbol of an adaptive component family
    /// - placementPoints: optional array of {x, y, z} in mm, applied to the placement points in order
    /// </summary>
    public class CreateAdaptiveComponentEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request body stored by SetParameters; it is null until then, and ExecuteCore
        /// dereferences it without a check.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Adaptive Component";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            // A missing familySymbolId and an explicit 0 both end up as 0 and are rejected the
            // same way.
            long sid = _parameters["familySymbolId"]?.Value<long>() ?? 0;
            if (sid == 0)
            {
                SetError("familySymbolId is required (FamilySymbol of an adaptive component family)");
                return;
            }

            var symbol = doc.GetElement(CreateElementId(sid)) as FamilySymbol;
            if (symbol == null)
            {
                SetError("Family symbol not found");
                return;
            }
            // A symbol from a non-adaptive family is refused here, before any transaction is
            // opened.
            if (!AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol(symbol))
            {
                SetError("Family symbol is not an adaptive component. Use a FamilySymbol from an adaptive component family.");
                return;
            }

            var points = _parameters["placementPoints"] as JArray;
            var placementXyz = new List<XYZ>();
            if (points != null && points.Count > 0)
            {
                foreach (var point in points)
                {
                    // Each point may be an object with x, y and z or a three-element array. A
                    // missing x, y or z on an object falls back to 0, so {x: 1000} gives (1000, 0,
                    // 0) in mm.
                    double x = (point as JObject)?["x"]?.Value<double>() ?? (point as JArray)?[0]?.Value<double>() ?? 0;
                    double y = (point as JObject)?["y"]?.Value<double>() ?? (point as JArray)?[1]?.Value<double>() ?? 0;
                    double z = (point as JObject)?["z"]?.Value<double>() ?? (point as JArray)?[2]?.Value<double>() ?? 0;
                    placementXyz.Add(XyzFromMm(x, y, z));
                }
            }

            FamilyInstance instance = null;
            using (var tx = new Transaction(doc, "Create Adaptive Component"))
            {
                tx.Start();
                try
                {
                    // Activation changes the document, so it happens inside the transaction and
                    // before the instance is created from the symbol.
                    if (!symbol.IsActive) symbol.Activate();

                    instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);

                    if (instance != null && placementXyz.Count > 0)
                    {
                        var placementIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
                        // Points are applied only up to the shorter list. Five coordinates for a
                        // four-point family move points 0 to 3 and ignore the fifth. Two
                        // coordinates leave points 2 and 3 where creation put them.
                        int count = Math.Min(placementXyz.Count, placementIds.Count);
                        for (int i = 0; i < count; i++)
                        {
                            var refPoint = doc.GetElement(placementIds[i]) as ReferencePoint;
                            if (refPoint != null) refPoint.Position = placementXyz[i];
                        }
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back discards the activation and the new instance together.
                    tx.RollBack();
                    SetError("Failed to create adaptive component: " + ex.Message);
                    return;
                }
            }

            if (instance == null)
            {
                SetError("Failed to create adaptive component instance");
                return;
            }

            var placementIdList = new List<long>();
            try
            {
                // Placement point IDs are read again after commit. A failure here is swallowed, so
                // the list may be empty while the instance still exists.
                foreach (ElementId pid in AdaptiveComponentInstanceUtils
                    .GetInstancePlacementPointElementRefIds(instance))
                {
                    var refPoint = doc.GetElement(pid);
                    if (refPoint != null) placementIdList.Add(GetElementIdValue(refPoint));
                }
            }
            catch { }

            var result = new
            {
                adaptiveInstanceId = GetElementIdValue(instance),
                familyName = symbol.FamilyName,
                typeName = symbol.Name,
                placementPointIds = placementIdList,
                placementPointCount = placementIdList.Count
            };
            SetSuccess($"Created adaptive component '{symbol.FamilyName} : {symbol.Name}'", result);
        }
    }
}
