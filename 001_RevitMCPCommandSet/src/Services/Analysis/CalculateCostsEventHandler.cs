/*
 * Produces a rough cost estimate per element. Elements come from explicit ids, from the requested
 * categories, or from any model-category instance, capped at 300. Each element gets a surface area
 * from its solid faces or its computed host area, a length from its location curve, and a rate per
 * square foot chosen by category name. One of four pricing rules turns these into a cost, which is
 * then scaled by the caller's multiplier and summed. Rows and the total are reported through
 * SetSuccess, and a failure outside the per-element loop becomes SetError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    public class CalculateCostsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Calculate Costs";

        /// <summary>
        /// Must be called before the run, because ExecuteCore reads _parameters without a null
        /// check.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        /// <summary>
        /// Rates are keyed by a fragment of the category name and matched case-insensitively as a
        /// substring. The Doors and Windows values are per-unit prices, and categories that match
        /// no key use 50.
        /// </summary>
        private static readonly Dictionary<string, double> CostPerSqFtByCategory =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                { "Walls", 45.0 },
                { "Floors", 35.0 },
                { "Roofs", 55.0 },
                { "Ceilings", 25.0 },
                { "Doors", 800.0 },
                { "Windows", 650.0 },
                { "Columns", 120.0 },
                { "Structural Framing", 85.0 },
                { "Foundations", 95.0 }
            };

        protected override void ExecuteCore()
        {
            try
            {
                // A missing costMultiplier means 1.0; a value of 1.2 raises every element's cost
                // by 20%.
                double costMultiplier = _parameters["costMultiplier"]?.Value<double>() ?? 1.0;
                var results = new List<object>();
                double totalCost = 0;

                var categories = _parameters["categories"]?.ToObject<List<string>>();
                var elementIds = _parameters["elementIds"]?.ToObject<List<long>>();

                var elements = new List<Element>();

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
                    var collector = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType();
                    bool filtered = false;

                    if (categories != null && categories.Count > 0)
                    {
                        var catFilters = new List<BuiltInCategory>();
                        foreach (var catName in categories)
                        {
                            // Tries the name as given, then with OST_ added and spaces removed, so
                            // "Structural Framing" becomes OST_StructuralFraming.
                            if (Enum.TryParse<BuiltInCategory>(catName, true, out var bic) ||
                                Enum.TryParse<BuiltInCategory>("OST_" + catName.Replace(" ", ""), true, out bic))
                                catFilters.Add(bic);
                        }
                        if (catFilters.Count > 0)
                        {
                            collector = collector.WherePasses(new ElementMulticategoryFilter(catFilters));
                            filtered = true;
                        }
                    }

                    // If no category parsed, no category filter is applied and every
                    // model-category instance qualifies. Either way, only the first 300 elements
                    // are taken.
                    elements = (filtered ? collector : collector.Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model))
                        .Take(300).ToList();
                }

                foreach (var element in elements)
                {
                    try
                    {
                        string catName = element.Category?.Name ?? "";
                        double areaSqFt = 0;
                        double lengthFt = 0;
                        double unitCount = 1;

                        // Family instances get only a face area; other elements also get a
                        // location-curve length.
                        if (element is FamilyInstance fi)
                        {
                            unitCount = 1;

                            // Area here is the sum of every face of every top-level solid in the
                            // default geometry, which makes it total surface area rather than a
                            // footprint.
                            var geom = element.get_Geometry(new Options());
                            if (geom != null)
                            {
                                foreach (GeometryObject go in geom)
                                {
                                    if (go is Solid solid && solid.Faces.Size > 0)
                                    {
                                        foreach (Face face in solid.Faces)
                                        {
                                            try { areaSqFt += face.Area; } catch { }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            try { lengthFt = (element.Location as LocationCurve)?.Curve?.Length ?? 0; }
                            catch { }

                            var geom = element.get_Geometry(new Options());
                            if (geom != null)
                            {
                                foreach (GeometryObject go in geom)
                                {
                                    if (go is Solid solid && solid.Faces.Size > 0)
                                    {
                                        foreach (Face face in solid.Faces)
                                        {
                                            try { areaSqFt += face.Area; } catch { }
                                        }
                                    }
                                }
                            }
                        }

                        // For non-family elements, a positive HOST_AREA_COMPUTED replaces the
                        // face-area sum.
                        var hostArea = element is FamilyInstance ? null : element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (hostArea != null && hostArea.AsDouble() > 0) areaSqFt = hostArea.AsDouble();

                        double costPerSqFt = 50;
                        // The first key contained in the category name wins; a Walls element, for
                        // example, gets 45.
                        foreach (var kv in CostPerSqFtByCategory)
                        {
                            if (catName.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                costPerSqFt = kv.Value;
                                break;
                            }
                        }

                        double calcArea = areaSqFt > 0 ? areaSqFt : 0;
                        double calcCost = 0;
                        // Doors and windows are recognised by category id rather than by name, and
                        // are priced per unit.
                        bool unitPriced = element.Category != null &&
                            (element.Category.Id.Equals(new ElementId(BuiltInCategory.OST_Doors)) ||
                             element.Category.Id.Equals(new ElementId(BuiltInCategory.OST_Windows)));
                        // Rules apply in order: unit price; otherwise area × rate (200 sq ft of
                        // wall → 9,000); otherwise half the rate per foot of length (20 ft at 50 →
                        // 500); otherwise ten times the rate (500 at the default).
                        if (unitPriced)
                        {
                            calcCost = unitCount * costPerSqFt;
                        }
                        else if (calcArea > 0)
                        {
                            calcCost = calcArea * costPerSqFt;
                        }
                        else if (lengthFt > 0)
                        {
                            calcCost = lengthFt * costPerSqFt * 0.5;
                        }
                        else
                        {
                            calcCost = unitCount * costPerSqFt * 10;
                        }
                        // The multiplier is applied after whichever rule was chosen, so it scales
                        // every branch alike.
                        calcCost *= costMultiplier;

                        totalCost += calcCost;

                        results.Add(new
                        {
                            elementId = GetElementIdValue(element),
                            category = catName,
                            areaSqFt = areaSqFt,
                            lengthFt = lengthFt,
                            estimatedCost = Math.Round(calcCost, 2)
                        });
                    }
                    catch { }

                    // Processing stops at 200 rows, and an element that throws adds neither a row
                    // nor a cost. The payload lists only the first 100 rows, but the total covers
                    // every row.
                    if (results.Count >= 200) break;
                }

                var payload = new
                {
                    success = true,
                    operation = "calculate_costs",
                    totalEstimatedCost = Math.Round(totalCost, 2),
                    elementCount = results.Count,
                    costMultiplier = costMultiplier,
                    elements = results.Take(100)
                };

                // N0 formats the total with thousands separators and no decimals.
                SetSuccess($"Cost estimate: ${totalCost:N0} ({results.Count} elements)", payload);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
