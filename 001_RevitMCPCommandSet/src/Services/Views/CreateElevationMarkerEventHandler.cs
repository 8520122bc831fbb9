/*
 * Creates an elevation marker at a point on a floor plan and one or more elevation views from it,
 * reading all input from the JSON stored by SetParameters. ExecuteCore first resolves the host
 * plan view and the elevation view type through chains of fallbacks, then makes every model change
 * inside one transaction. Failures of single directions are collected and reported rather than
 * aborting, so the marker and the views that succeeded are committed together. Any other exception
 * rolls everything back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    public class CreateElevationMarkerEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Elevation Marker";
        
        /// <summary>
        /// The parameters stay in the field until replaced, so a later run without a new
        /// SetParameters call reuses the previous request.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }
        
        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Missing IDs become 0, which the > 0 checks below treat as not given.
            var planViewId = _parameters["planViewId"]?.Value<long>() ?? 0;
            var levelId = _parameters["levelId"]?.Value<long>() ?? 0;
            // location wins over origin when both are present. Only x, y and z are read from it,
            // each defaulting to 0, and the three values go through XyzFromMm.
            var origin = _parameters["location"] ?? _parameters["origin"];
            if (origin == null) { SetError("location or origin {x, y} is required"); return; }

            var x = origin["x"]?.Value<double>() ?? 0.0;
            var y = origin["y"]?.Value<double>() ?? 0.0;
            var z = origin["z"]?.Value<double>() ?? 0.0;
            var loc = XyzFromMm(x, y, z);
            // Passed unchanged to CreateElevationMarker; defaults to 100 when absent.
            var scale = _parameters["scale"]?.Value<int>() ?? 100;

            // Find the floor plan view
            ViewPlan floorPlan = null;
            // Plan view resolution order: explicit planViewId, then the first floor plan generated
            // from levelId, then the active view if it is any ViewPlan, then the first
            // non-template floor plan in the document. Each step runs only when the previous ones
            // left floorPlan null. For example, a planViewId that points to a section casts to
            // null and falls through to the level lookup.
            if (planViewId > 0)
                floorPlan = doc.GetElement(CreateElementId(planViewId)) as ViewPlan;
            if (floorPlan == null && levelId > 0)
            {
                var level = doc.GetElement(CreateElementId(levelId)) as Level;
                if (level != null)
                {
                    floorPlan = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>()
                        .FirstOrDefault(v => v.ViewType == ViewType.FloorPlan && v.GenLevel != null && v.GenLevel.Id == level.Id);
                }
            }
            if (floorPlan == null)
            {
                floorPlan = doc.ActiveView as ViewPlan;
            }
            if (floorPlan == null)
            {
                floorPlan = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .FirstOrDefault(v => v.ViewType == ViewType.FloorPlan && !v.IsTemplate);
            }
            if (floorPlan == null) { SetError("No floor plan view found"); return; }

            // Find the Elevation ViewFamilyType
            ViewFamilyType elevationType = null;
            // elevationTypeId takes precedence over viewFamilyTypeId. An ID that is not a
            // ViewFamilyType falls back to the first Elevation family type the collector returns.
            var typeId = _parameters["elevationTypeId"]?.Value<long?>() ?? 
                         _parameters["viewFamilyTypeId"]?.Value<long?>();
            if (typeId.HasValue)
                elevationType = doc.GetElement(CreateElementId(typeId.Value)) as ViewFamilyType;
            if (elevationType == null)
            {
                elevationType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Elevation);
            }
            if (elevationType == null) { SetError("No Elevation ViewFamilyType found"); return; }

            using (var trans = new Transaction(doc, "Create Elevation Marker"))
            {
                trans.Start();
                try
                {
                    var marker = ElevationMarker.CreateElevationMarker(doc, elevationType.Id, loc, scale);
                    // A null marker rolls back, so no partial result stays in the model.
                    if (marker != null)
                    {
                        var createdViews = new List<object>();
                        var failedViews = new List<object>();

                        // Parse elevation directions from parameters
                        var directions = _parameters["elevationDirections"]?.ToObject<JArray>();
                        if (directions != null && directions.Count > 0)
                        {
                            // Entries are processed in array order. One with createView false is
                            // skipped, so an array made only of such entries commits a marker with
                            // no views.
                            foreach (var dirParam in directions)
                            {
                                var createView = dirParam["createView"]?.Value<bool>() ?? true;
                                if (!createView) continue;

                                var direction = dirParam["direction"]?.Value<string>() ?? "North";
                                var viewName = dirParam["viewName"]?.Value<string>();

                                int dirIndex;
                                // Case-insensitive mapping to the marker's slot index. Any
                                // unrecognised text, such as "northeast", falls to index 0 exactly
                                // like "south", while the reported direction stays the raw text.
                                switch (direction.ToLower())
                                {
                                    case "south": dirIndex = 0; break;
                                    case "west": dirIndex = 1; break;
                                    case "north": dirIndex = 2; break;
                                    case "east": dirIndex = 3; break;
                                    default: dirIndex = 0; break;
                                }

                                try
                                {
                                    var ev = marker.CreateElevation(doc, floorPlan.Id, dirIndex);
                                    if (ev != null)
                                    {
                                        if (!string.IsNullOrEmpty(viewName))
                                        {
                                            // A rejected name is ignored, so the view keeps the
                                            // name Revit gave it, and that name is what gets
                                            // reported.
                                            try { ev.Name = viewName; } catch { }
                                        }
                                        createdViews.Add(new
                                        {
                                            viewId = GetElementIdValue(ev),
                                            name = ev.Name,
                                            direction
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catching per direction keeps the marker and the earlier
                                    // views, and the transaction still commits below.
                                    failedViews.Add(new { direction, error = ex.Message });
                                }
                            }
                        }
                        else
                        {
                            // Simple: create one elevation view from index
                            var idx = _parameters["elevationIndex"]?.Value<int>() ?? 0;
                            // Without a directions array, exactly one view is made from
                            // elevationIndex clamped to 0..3; for example, 7 becomes 3 and -2
                            // becomes 0. Unlike the loop, an exception here reaches the outer
                            // catch and rolls back the marker too.
                            var ev = marker.CreateElevation(doc, floorPlan.Id, Math.Min(3, Math.Max(0, idx)));
                            if (ev != null)
                                createdViews.Add(new { viewId = GetElementIdValue(ev), name = ev.Name });
                        }

                        trans.Commit();
                        // Two created and one failed gives "Elevation marker created with 2
                        // view(s), 1 view(s) failed". The failure suffix is left out when nothing
                        // failed.
                        SetSuccess($"Elevation marker created with {createdViews.Count} view(s)" +
                            (failedViews.Count > 0 ? $", {failedViews.Count} view(s) failed" : ""),
                            new { markerId = GetElementIdValue(marker), createdViews, failedViews });
                    }
                    else { trans.RollBack(); SetError("Failed to create elevation marker"); }
                }
                catch (Exception ex) { trans.RollBack(); SetError($"{HandlerName} failed: {ex.Message}"); }
            }
        }
    }
}
