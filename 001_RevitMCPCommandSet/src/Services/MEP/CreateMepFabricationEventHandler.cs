/*
 * Creates fabrication parts of a given width and depth on a level, all in one transaction. The
 * request does not choose the fabrication service button. It is taken from the service of the
 * first fabrication part already in the document, so the document must hold a fabrication
 * configuration and at least one part. Each entry in parts (or elements) gives width or size and
 * depth in millimetres, plus an optional levelId. Bad entries become error rows while the rest are
 * still created and committed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates MEP fabrication parts (duct/pipe fabrication service items).
    /// </summary>
    public class CreateMepFabricationEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create MEP Fabrication";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                int createdCount = 0;
                // parts takes precedence over elements when both are arrays.
                var parts = _parameters["parts"] as JArray ?? _parameters["elements"] as JArray;
                if (parts == null)
                {
                    SetError("No parts specified. Provide 'parts' array with width, depth (mm), levelId. FabricationServiceButton from existing part required.");
                    return;
                }

                FabricationConfiguration config = null;
                // Any exception from the lookup is treated the same as a missing configuration.
                try { config = FabricationConfiguration.GetFabricationConfiguration(doc); } catch { }
                if (config == null)
                {
                    SetError("Fabrication configuration not loaded. Enable MEP Fabrication in project.");
                    return;
                }

                // Looked up once and reused for every entry, so all parts created in one call
                // share a single service button.
                FabricationServiceButton button = GetFabricationServiceButton(config);
                if (button == null)
                {
                    SetError("No FabricationServiceButton available. Place fabrication parts manually first.");
                    return;
                }

                // Lowest level by elevation; used for entries without a valid levelId.
                var defaultLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                if (defaultLevel == null)
                {
                    SetError("No level found.");
                    return;
                }

                using (var trans = new Transaction(doc, "Create MEP Fabrication Parts"))
                {
                    trans.Start();
                    foreach (var part in parts)
                    {
                        try
                        {
                            // Width prefers width, then size, then 100 mm, and depth defaults to
                            // the final width, so {"size": 250} gives a 250 by 250 mm part.
                            double widthMm = (double?)part["width"] ?? (double?)part["size"] ?? 100.0;
                            double depthMm = (double?)part["depth"] ?? widthMm;
                            long? levelId = (long?)part["levelId"];

                            ElementId levelIdRes = defaultLevel.Id;
                            // An unknown levelId, or one that is not a Level, silently falls back
                            // to the lowest level instead of failing the entry.
                            if (levelId.HasValue && levelId.Value > 0)
                            {
                                var lev = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                                if (lev != null) levelIdRes = lev.Id;
                            }

                            // Millimetre sizes pass through MmToFeet before being handed to
                            // FabricationPart.Create.
                            double w = MmToFeet(widthMm);
                            double d = MmToFeet(depthMm);

                            var created = FabricationPart.Create(doc, button, w, d, levelIdRes);
                            if (created != null)
                            {
                                results.Add(new { elementId = GetElementIdValue(created) });
                                createdCount++;
                            }
                            else
                            {
                                results.Add(new { error = "Failed to create fabrication part" });
                            }
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    // Committed even when some entries produced error rows.
                    trans.Commit();
                }

                SetSuccess($"Created {createdCount} fabrication part(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the button at (0, 0) of the service used by the first fabrication part the
        /// collector finds. If there is no such part, the service lookup returns null, or the
        /// lookup throws, it returns null and the caller fails the whole request.
        /// </summary>
        private FabricationServiceButton GetFabricationServiceButton(FabricationConfiguration config)
        {
            var existing = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>().FirstOrDefault();
            if (existing != null)
            {
                try
                {
                    var svc = config.GetService(existing.ServiceId);
                    if (svc != null)
                        return svc.GetButton(0, 0);
                }
                catch { }
            }
            return null;
        }
    }
}
