/*
 * Estimates embodied carbon for Revit elements. It takes either the listed element ids or up to
 * 500 instances of the requested categories. For each material on each element, it multiplies the
 * material's volume (or its area times an assumed thickness) by a per-cubic-metre factor, chosen
 * by matching part of the material name. One pass builds per-element rows, per-material sums and
 * grand totals, and the result is reported through SetSuccess; an exception outside the
 * per-element loop ends in SetError. SetParameters must come first, because ExecuteCore reads the
 * stored JObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    public class CalculateCarbonFootprintEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Calculate Carbon Footprint";

        /// <summary>
        /// Stores the request that ExecuteCore reads and calls ResetEvent. Without stored
        /// parameters, the first key lookup in ExecuteCore throws and the run reports an error.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        /// <summary>
        /// Kilograms of CO2e per cubic metre, keyed by a fragment of a material name. The lookup is
        /// case-insensitive and by substring, so "Cast-in-Place Concrete" picks 159.
        /// </summary>
        private static readonly Dictionary<string, double> MaterialEmbodiedCarbonKgPerM3 =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "Concrete", 159.0 },
                { "Steel", 1420.0 },
                { "Structural Steel", 1420.0 },
                { "Aluminum", 11340.0 },
                { "Glass", 680.0 },
                { "Timber", 110.0 },
                { "Wood", 110.0 },
                { "Brick", 120.0 },
                { "Masonry", 120.0 },
                { "Insulation", 40.0 },
                { "Drywall", 80.0 },
                { "Gypsum", 80.0 },
                { "Copper", 3800.0 },
                { "Plastic", 350.0 }
            };

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                double totalCarbon = 0;
                double totalVolume = 0;

                var categories = _parameters["categories"]?.ToObject<List<string>>();
                var elementIds = _parameters["elementIds"]?.ToObject<List<long>>();

                var elements = new List<Element>();
                // Explicit ids take priority and make the categories list irrelevant. Ids that
                // resolve to no element are dropped without error.
                if (elementIds != null && elementIds.Count > 0)
                {
                    foreach (var eid in elementIds)
                    {
                        var el = doc.GetElement(CreateElementId(eid));
                        if (el != null) elements.Add(el);
                    }
                }
                else
                {
                    var structuralCats = new List<BuiltInCategory>();
                    if (categories != null)
                        foreach (var c in categories)
                        {
                            var name = c ?? "";
                            // Names may come with or without the OST_ prefix and in any case, so
                            // "walls" parses as OST_Walls. Names that do not parse are skipped,
                            // and if none parse, walls, floors and structural framing are used.
                            if (Enum.TryParse(name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) ? name : "OST_" + name, true, out BuiltInCategory bic))
                                structuralCats.Add(bic);
                        }
                    if (structuralCats.Count == 0)
                        structuralCats = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_Walls,
                            BuiltInCategory.OST_Floors,
                            BuiltInCategory.OST_StructuralFraming
                        };
                    var filter = new ElementMulticategoryFilter(structuralCats);
                    // Only the first 500 matching instances, in collector order, are examined.
                    elements = new FilteredElementCollector(doc)
                        .WherePasses(filter)
                        .WhereElementIsNotElementType()
                        .Take(500)
                        .ToList();
                }

                var materialBreakdown = new Dictionary<string, double>();
                int skippedElements = 0;

                foreach (var element in elements)
                {
                    try
                    {
                        // Each non-paint material is costed on its own. If anything in an element
                        // throws, the element is counted as skipped and its own carbon and volume
                        // are not added to the totals.
                        var materialIds = element.GetMaterialIds(false);
                        double elemCarbon = 0;
                        double elemVolume = 0;

                        foreach (var mid in materialIds)
                        {
                            var mat = doc.GetElement(mid) as Material;
                            if (mat == null) continue;

                            double vol = element.GetMaterialVolume(mid);
                            double area = 0;
                            // Area matters only for materials with no volume. If this call throws,
                            // area stays 0 and a zero-volume material is skipped by the check
                            // below.
                            try { area = element.GetMaterialArea(mid, false); }
                            catch { }

                            if (vol <= 0 && area <= 0) continue;

                            string matName = mat.Name ?? "";
                            // Materials whose name contains no key use this 200 kg per cubic metre
                            // default.
                            double carbonFactor = 200.0;

                            // The first key found inside the name wins, so a name containing two
                            // keys gets whichever the dictionary enumerates first.
                            foreach (var kv in MaterialEmbodiedCarbonKgPerM3)
                            {
                                if (matName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    carbonFactor = kv.Value;
                                    break;
                                }
                            }

                            const double cubicFeetToCubicMeters = 0.0283168;
                            // Revit volumes are in cubic feet. For example, 10 cu ft of a concrete
                            // material gives 10 × 0.0283168 × 159 ≈ 45.02 kg.
                            double kgCarbon = vol * cubicFeetToCubicMeters * carbonFactor;

                            // Surface-only materials convert square feet to square metres
                            // (×0.0929) and assume a 0.15 m thickness. For example, 100 sq ft at
                            // the 200 default gives 100 × 0.0929 × 0.15 × 200 ≈ 278.7 kg, while
                            // the volume total gains 0.
                            if (vol <= 0 && area > 0)
                            {
                                const double assumedThickness = 0.15;
                                kgCarbon = area * 0.0929 * assumedThickness * carbonFactor;
                            }

                            elemCarbon += kgCarbon;
                            elemVolume += vol;

                            // The breakdown is keyed by full material name, so different materials
                            // that share a factor stay separate.
                            if (!materialBreakdown.ContainsKey(matName))
                                materialBreakdown[matName] = 0;
                            materialBreakdown[matName] += kgCarbon;
                        }

                        totalCarbon += elemCarbon;
                        totalVolume += elemVolume;

                        // An element whose materials all contribute zero still passes through the
                        // totals but gets no row.
                        if (elemCarbon > 0)
                        {
                            results.Add(new
                            {
                                elementId = GetElementIdValue(element),
                                category = element.Category?.Name ?? "",
                                volumeCuFt = elemVolume,
                                carbonKgCo2e = Math.Round(elemCarbon, 2)
                            });
                        }
                    }
                    catch { skippedElements++; }

                    // Stops once 200 rows exist, so the totals cover only elements processed up to
                    // that point. The payload lists only the first 100 rows.
                    if (results.Count >= 200) break;
                }

                double totalTons = totalCarbon / 1000.0;

                var payload = new
                {
                    success = true,
                    operation = "calculate_carbon_footprint",
                    totalCarbonKgCo2e = Math.Round(totalCarbon, 2),
                    totalCarbonTCo2e = Math.Round(totalTons, 2),
                    totalVolumeCuFt = Math.Round(totalVolume, 2),
                    elementCount = results.Count,
                    skippedElementCount = skippedElements,
                    breakdownByMaterial = materialBreakdown.ToDictionary(k => k.Key, v => Math.Round(v.Value, 2)),
                    elements = results.Take(100)
                };

                // The message shows tonnes to one decimal; the payload carries kilograms and
                // tonnes rounded to two decimals.
                SetSuccess($"Carbon footprint: {totalTons:F1} tCO2e (embodied)", payload);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
