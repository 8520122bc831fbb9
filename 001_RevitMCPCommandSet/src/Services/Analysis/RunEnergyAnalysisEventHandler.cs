/*
 * Builds Revit's energy analysis detail model for the document and reports its analytical spaces.
 * The modelType and tier strings from the stored request are parsed case-insensitively into Revit
 * enums, falling back to SpatialElement and Final, and two surface flags are read alongside them.
 * Creation runs inside a transaction that is committed after the spaces are read and rolled back
 * on failure, in which case an error result is set. Each space entry carries its name, its CAD
 * unique id, the id of the matching spatial element and its analytical surface count, with at most
 * 200 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Analysis
{
    /// <summary>
    /// EnergyAnalysis event: run Revit energy analysis on the current model.
    /// Params: { modelType?, tier?, includeShadingSurfaces?, simplifyCurtainSystems? }
    /// Uses EnergyAnalysisDetailModel.Create. Requires Energy Settings configured.
    /// </summary>
    public class RunEnergyAnalysisEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Run Energy Analysis";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var modelTypeStr = _parameters["modelType"]?.Value<string>() ?? "SpatialElement";
                var tierStr = _parameters["tier"]?.Value<string>() ?? "Final";

                var modelType = EnergyModelType.SpatialElement;
                // A misspelt or unknown string keeps the default instead of failing the request.
                if (Enum.TryParse(modelTypeStr, true, out EnergyModelType parsedModelType))
                    modelType = parsedModelType;

                var tier = EnergyAnalysisDetailModelTier.Final;
                if (Enum.TryParse(tierStr, true, out EnergyAnalysisDetailModelTier parsedTier))
                    tier = parsedTier;

                var options = new EnergyAnalysisDetailModelOptions
                {
                    Tier = tier,
                    EnergyModelType = modelType,
                    IncludeShadingSurfaces = _parameters["includeShadingSurfaces"]?.Value<bool>() ?? false,
                    SimplifyCurtainSystems = _parameters["simplifyCurtainSystems"]?.Value<bool>() ?? true
                };

                var spaceList = new List<object>();
                // EnergyAnalysisDetailModel.Create modifies the document, so it needs an open
                // transaction.
                using (Transaction t = new Transaction(doc, "Create Energy Analysis Model"))
                {
                    t.Start();
                    try
                    {
                        var model = EnergyAnalysisDetailModel.Create(doc, options);
                        if (model != null)
                        {
                            var spaces = model.GetAnalyticalSpaces();
                            foreach (var s in spaces)
                            {
                                try
                                {
                                    // cadId stays 0 when the space's CAD unique id does not
                                    // resolve to a SpatialElement.
                                    long cadId = 0;
                                    if (doc.GetElement(s.CADObjectUniqueId) is SpatialElement sp)
                                        cadId = GetElementIdValue(sp);
                                    int surfaceCount = 0;
                                    // A failure while reading surfaces leaves the count at 0
                                    // instead of dropping the space.
                                    try { var surfaces = s.GetAnalyticalSurfaces(); surfaceCount = surfaces?.Count ?? 0; } catch { }
                                    spaceList.Add(new { spaceName = s.SpaceName ?? "", cadId = s.CADObjectUniqueId, roomId = cadId, surfaceCount });
                                }
                                catch { continue; }
                                // The limit is checked after each added space, so the list never
                                // exceeds 200 entries.
                                if (spaceList.Count >= 200) break;
                            }
                        }
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back discards a partially created model, and the early return
                        // skips the success result.
                        t.RollBack();
                        SetError($"{HandlerName} failed: {ex.Message}. Ensure Energy Settings are configured.");
                        return;
                    }
                }

                var result = new 
                {
                    success = true,
                    action = "run_energy_analysis",
                    spaceCount = spaceList.Count,
                    spaces = spaceList,
                    modelType = modelType.ToString(),
                    tier = tier.ToString()
                };
                SetSuccess($"Energy analysis complete: {spaceList.Count} analytical space(s)", result);
            }
            catch (Exception ex)
            {
                // Catches failures outside the transaction, such as reading the request values.
                SetError($"{HandlerName} failed: {ex.Message}");
            }
        }
    }
}
