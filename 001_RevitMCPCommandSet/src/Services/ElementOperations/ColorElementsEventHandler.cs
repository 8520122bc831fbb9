/*
 * Applies a colour override to elements in one view of a Revit document. SetParameters stores the
 * JSON request. ExecuteCore then parses the ids, an RGB colour and an optional view id, builds one
 * OverrideGraphicSettings and assigns it to each element inside a single transaction. The
 * overrides belong to that view only, so the elements themselves are not modified, and the result
 * lists the ids that were coloured.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    public class ColorElementsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Color Elements";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            var elementIds = _parameters["elementIds"];
            if (elementIds == null) { SetError("elementIds is required"); return; }

            var ids = (elementIds is JArray arr)
                ? arr.Select(t => CreateElementId(t.Value<long>())).ToList()
                : new List<ElementId> { CreateElementId(elementIds.Value<long>()) };
            if (ids.Count == 0) { SetError("At least one element ID is required"); return; }

            // Parse color
            byte r = (byte)(_parameters["r"]?.Value<int>() ?? 255);
            // Each channel falls back to red (255, 0, 0) when it is missing, and any given value
            // is cast straight to byte.
            byte g = (byte)(_parameters["g"]?.Value<int>() ?? 0);
            byte bv = (byte)(_parameters["b"]?.Value<int>() ?? 0);
            var color = new Autodesk.Revit.DB.Color(r, g, bv);

            // Target view
            long? viewIdLong = _parameters["viewId"]?.Value<long?>();
            // Without viewId the active view is used. An id whose element is not a View becomes
            // null, and the request fails.
            var view = viewIdLong.HasValue ? doc.GetElement(CreateElementId(viewIdLong.Value)) as View : doc.ActiveView;
            if (view == null) { SetError("View not found"); return; }

            var coloredIds = new List<long>();

            using (var t = new Transaction(doc, "Color Elements"))
            {
                t.Start();
                try
                {
                    // Override graphic settings
                    var overrideSettings = new OverrideGraphicSettings();
                    // Takes the first solid fill pattern in the document. If there is none, only
                    // the colours are set and no fill pattern id is assigned.
                    var solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>().FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
                    if (solidFill != null)
                    {
                        overrideSettings.SetSurfaceForegroundPatternId(solidFill.Id);
                        overrideSettings.SetCutForegroundPatternId(solidFill.Id);
                    }
                    // The same colour goes to the surface pattern, projection lines, cut pattern
                    // and cut lines, so the element shows one colour both in projection and when
                    // cut.
                    overrideSettings.SetSurfaceForegroundPatternColor(color);
                    overrideSettings.SetProjectionLineColor(color);
                    overrideSettings.SetCutForegroundPatternColor(color);
                    overrideSettings.SetCutLineColor(color);

                    // The settings object is built once and reused for every element.
                    foreach (var eid in ids)
                    {
                        var element = doc.GetElement(eid);
                        // Ids with no element are skipped and are not reported.
                        if (element == null) continue;

                        try
                        {
                            // If one element throws, the failure is swallowed and that element is
                            // left out of coloredElementIds, while the other overrides still
                            // commit.
                            view.SetElementOverrides(eid, overrideSettings);
                            coloredIds.Add(GetElementIdLong(eid));
                        }
                        catch (Exception)
                        {
                            // 跳过无法染色的元素（如链接元素等）
                        }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the per-element handling undoes all overrides set
                    // in this transaction.
                    t.RollBack();
                    SetError($"Color elements failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess($"Applied color to {coloredIds.Count} element(s)", new
            {
                success = true,
                operation = "color_elements",
                coloredElementIds = coloredIds
            });
        }

        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
