/*
 * Turns JSON requests into Revit ramps, footprint roofs and room separation lines, one event
 * handler class per element kind. Each handler keeps its request in a field set by SetParameters,
 * which must run before ExecuteCore reads it. ExecuteCore walks the request's array and resolves
 * missing levels, types or views by taking fallback elements from the document. Per-item
 * exceptions become error entries in the result list. The success message counts only entries
 * without an error property.
 */
using RevitMCPCommandSet.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateRampEventHandler : BaseEventHandler<List<object>>
    {
        /// <summary>
        /// Request set by SetParameters; ExecuteCore dereferences it without a null check, so it
        /// must be set first.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Ramp";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var ramps = _parameters["ramps"]?.ToObject<JArray>();
            if (ramps == null || ramps.Count == 0) { SetError("No ramps specified"); return; }

            foreach (var ramp in ramps)
            {
                try
                {
                    // A missing or unknown baseLevelId falls back to the lowest level in the
                    // document.
                    long baseLevelId = ramp["baseLevelId"]?.Value<long>() ?? 0;
                    var baseLevel = doc.GetElement(CreateElementId(baseLevelId)) as Level;
                    if (baseLevel == null) baseLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                    if (baseLevel == null) { results.Add(new { error = "No base level found" }); continue; }

                    long? topLevelId = ramp["topLevelId"]?.Value<long?>();
                    var topLevel = topLevelId != null ? doc.GetElement(CreateElementId(topLevelId.Value)) as Level : null;
                    // Without a valid topLevelId, the next level above the base by elevation is
                    // used, so a single-level model yields an error entry.
                    if (topLevel == null) topLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Where(l => l.Elevation > baseLevel.Elevation).OrderBy(l => l.Elevation).FirstOrDefault();
                    if (topLevel == null) { results.Add(new { error = "No top level found" }); continue; }

                    // The first StairsType found is taken; the ramp is built as a sketched stairs
                    // run inside a StairsEditScope.
                    var stairsType = new FilteredElementCollector(doc).OfClass(typeof(StairsType)).Cast<StairsType>().FirstOrDefault();
                    if (stairsType == null) { results.Add(new { error = "No stair type found" }); continue; }

                    var location = ramp["location"];
                    if (location == null) { results.Add(new { error = "No location specified" }); continue; }

                    // The z coordinate is parsed but later replaced by the base level elevation at
                    // the bottom centre.
                    var startPoint = XyzFromMm(location["x"]?.Value<double>() ?? 0, location["y"]?.Value<double>() ?? 0, location["z"]?.Value<double>() ?? 0);
                    double angleDeg = ramp["direction"]?.Value<double>() ?? 0;
                    double angleRad = angleDeg * Math.PI / 180.0;
                    // The direction is in degrees counter-clockwise from the X axis, so 90 gives
                    // runDir (0,1,0).
                    var runDir = new XYZ(Math.Cos(angleRad), Math.Sin(angleRad), 0).Normalize();

                    double width = MmToFeet(ramp["width"]?.Value<double>() ?? 1500);
                    double heightDiff = topLevel.Elevation - baseLevel.Elevation;
                    double slope = ramp["slope"]?.Value<double>() ?? 0.0833; // default rise/run
                    // The run length comes from the level height divided by rise/run, e.g. 10 ft
                    // at the default 0.0833 gives about 120 ft. A slope of 0 divides by zero and
                    // gives an infinite length.
                    double runLength = heightDiff / slope;

                    // runDir × Z points to the right of the run: for runDir (0,1,0) perp is
                    // (1,0,0), so the right edge lies at +X.
                    var perp = runDir.CrossProduct(XYZ.BasisZ).Normalize();
                    var bottomCenter = new XYZ(startPoint.X, startPoint.Y, baseLevel.Elevation);
                    var topCenter = bottomCenter + runDir * runLength;

                    // The four corners sit half the width either side of the bottom and top centre
                    // points, making a rectangle along the run.
                    var leftRun = bottomCenter - perp * (width / 2);
                    var leftRunTop = topCenter - perp * (width / 2);
                    var rightRun = bottomCenter + perp * (width / 2);
                    var rightRunTop = topCenter + perp * (width / 2);

                    // The two side edges, the two cross edges and the centre line go, in that
                    // order, into CreateSketchedRun's three curve lists.
                    var riserCurves = new List<Curve> { Line.CreateBound(leftRun, leftRunTop), Line.CreateBound(rightRun, rightRunTop) };
                    var landingCurves = new List<Curve> { Line.CreateBound(bottomCenter, topCenter) };
                    var pathCurves = new List<Curve> { Line.CreateBound(leftRun, rightRun), Line.CreateBound(leftRunTop, rightRunTop) };

                    using (StairsEditScope editScope = new StairsEditScope(doc, "Ramp Creation"))
                    {
                        // The edit scope must be started before the run can be attached to the
                        // returned stairs id.
                        var stairsId = editScope.Start(baseLevel.Id, topLevel.Id);
                        using (Transaction tx = new Transaction(doc, "Add Ramp Run"))
                        {
                            tx.Start();
                            var run = StairsRun.CreateSketchedRun(doc, stairsId, baseLevel.Elevation, riserCurves, pathCurves, landingCurves);
                            if (run != null)
                            {
                                // The inner transaction is committed before the edit scope. When
                                // the run is null it is rolled back, the scope is disposed
                                // uncommitted and no result entry is added.
                                tx.Commit();
                                editScope.Commit(new StairsEditScopeFailuresPreprocessor());
                                var stairs = doc.GetElement(stairsId) as Stairs;
                                // If the stairs element cannot be read back, the item adds no
                                // result entry.
                                if (stairs != null)
                                    results.Add(new
                                    {
                                        rampId = GetElementIdValue(stairs),
                                        baseLevel = baseLevel.Name,
                                        topLevel = topLevel.Name,
                                        height = FeetToMm(heightDiff)
                                    });
                            }
                            else tx.RollBack();
                        }
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new { error = ex.Message });
                }
            }

            // Successes are counted by reflecting on each anonymous result for an error property.
            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} ramp(s)", results);
        }
    }

    public class CreateRoofEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Roof";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            // Only a missing roofs array is rejected. An empty one commits an empty transaction
            // and reports zero roofs.
            var roofs = _parameters["roofs"]?.ToObject<JArray>();
            if (roofs == null) { SetError("No roofs specified"); return; }

            // All roofs share one transaction, so roofs created before a failing item are still
            // committed.
            using (Transaction t = new Transaction(doc, "Create Roofs"))
            {
                t.Start();

                foreach (var roofData in roofs)
                {
                    try
                    {
                        long levelId = roofData["levelId"]?.Value<long>() ?? 0;
                        var level = doc.GetElement(CreateElementId(levelId)) as Level;
                        // Without a valid levelId the highest level is used. A model with no
                        // levels skips the item without a result entry.
                        if (level == null) level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderByDescending(l => l.Elevation).FirstOrDefault();
                        if (level == null) continue;

                        RoofType roofType = null;
                        long? roofTypeId = roofData["roofTypeId"]?.Value<long?>();
                        if (roofTypeId != null) roofType = doc.GetElement(CreateElementId(roofTypeId.Value)) as RoofType;
                        // Falls back to the first RoofType in the document when roofTypeId is
                        // absent or not a roof type.
                        if (roofType == null) roofType = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().FirstOrDefault();
                        if (roofType == null || level == null) { results.Add(new { error = "No roof type found" }); continue; }

                        var boundaryPoints = ParseBoundaryPoints(roofData["boundary"]);
                        // Fewer than three points cannot close a footprint; the item is skipped
                        // with no result entry.
                        if (boundaryPoints == null || boundaryPoints.Count < 3) continue;

                        var curveArray = new CurveArray();
                        for (int i = 0; i < boundaryPoints.Count; i++)
                        {
                            var p1 = boundaryPoints[i];
                            // The modulo wraps the last point back to the first, e.g. four points
                            // give edges 0-1, 1-2, 2-3 and 3-0. All edges lie at z 0.
                            var p2 = boundaryPoints[(i + 1) % boundaryPoints.Count];
                            curveArray.Append(Line.CreateBound(
                                XyzFromMm(p1["x"].Value<double>(), p1["y"].Value<double>(), 0),
                                XyzFromMm(p2["x"].Value<double>(), p2["y"].Value<double>(), 0)));
                        }

                        var modelCurveArray = new ModelCurveArray();
                        var roof = doc.Create.NewFootPrintRoof(curveArray, level, roofType, out modelCurveArray);

                        // The offset parameter is only written when non-zero, and skipped if the
                        // roof lacks it.
                        double heightOffset = MmToFeet(roofData["heightOffset"]?.Value<double>() ?? 0);
                        if (heightOffset != 0)
                        {
                            var fp = roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
                            fp?.Set(heightOffset);
                        }

                        results.Add(new
                        {
                            roofId = GetElementIdValue(roof),
                            roofTypeName = roofType.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                t.Commit();
            }

            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} roof(s)", results);
        }
    }

    public class CreateRoomSeparationLineEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Room Separation Line";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var lines = _parameters["lines"]?.ToObject<JArray>();
            if (lines == null || lines.Count == 0) { SetError("No room separation lines specified"); return; }

            // Ids default to 0, which the positive checks below treat as not given.
            long viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            long levelId = _parameters["levelId"]?.Value<long>() ?? 0;

            Level level = null;
            View view = null;
            // The level is chosen in this order: the view's generating level, then levelId, then
            // the first level the collector returns.
            if (viewId > 0)
            {
                view = doc.GetElement(CreateElementId(viewId)) as View;
                if (view != null && view.GenLevel != null) level = view.GenLevel;
            }
            if (level == null && levelId > 0)
                level = doc.GetElement(CreateElementId(levelId)) as Level;
            if (level == null)
                level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
            if (level == null) { SetError("No level found"); return; }

            // A floor plan on the chosen level is searched only when no view was resolved. A given
            // view without a generating level is still used.
            if (view == null)
                view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.ViewType == ViewType.FloorPlan && v.GenLevel != null && v.GenLevel.Id == level.Id);
            if (view == null) { SetError("No floor plan view found for level"); return; }

            using (Transaction t = new Transaction(doc, "Create Room Separation Lines"))
            {
                t.Start();

                // Create sketch plane at level elevation
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation));
                // One sketch plane at the level elevation is made per request and shared by every
                // line.
                var sketchPlane = SketchPlane.Create(doc, plane);

                foreach (var line in lines)
                {
                    try
                    {
                        var start = line["startPoint"];
                        var end = line["endPoint"];
                        // Lines missing an endpoint are skipped with no result entry.
                        if (start == null || end == null) continue;

                        var p1 = XyzFromMm(
                            start["x"].Value<double>(),
                            start["y"].Value<double>(),
                            start["z"]?.Value<double>() ?? level.Elevation * 304.8);

                        var p2 = XyzFromMm(
                            end["x"].Value<double>(),
                            end["y"].Value<double>(),
                            end["z"]?.Value<double>() ?? level.Elevation * 304.8);

                        var curve = Line.CreateBound(p1, p2);
                        var curveArray = new CurveArray();
                        curveArray.Append(curve);

                        var roomBoundaryLine = doc.Create.NewRoomBoundaryLines(sketchPlane, curveArray, view);
                        if (roomBoundaryLine != null && roomBoundaryLine.Size > 0)
                        {
                            // Every model curve returned adds its own result entry.
                            foreach (ModelCurve mc in roomBoundaryLine)
                            {
                                results.Add(new { elementId = GetElementIdValue(mc) });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                t.Commit();
            }

            // The transaction is committed even when some lines failed, keeping those that
            // succeeded.
            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} room separation line(s)", results);
        }
    }
}
