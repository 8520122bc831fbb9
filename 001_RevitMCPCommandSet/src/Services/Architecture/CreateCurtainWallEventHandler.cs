/*
 * Three Revit handlers each turn a JSON request into model elements: curtain walls, floors, and
 * foundations as wall footings or slabs. SetParameters stores the request and must be called
 * before ExecuteCore, which reads it without a null check. Each ExecuteCore opens one transaction
 * for the whole batch and handles each array entry in its own try/catch. A failed entry adds an
 * error object to the results list and processing moves on to the next entry. Coordinates and
 * lengths are passed through XyzFromMm and MmToFeet before reaching the Revit API. The floor
 * handler alone checks the commit result and attaches a failure preprocessor, so it can report an
 * error for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Architecture
{
    /// <summary>
    /// Builds each curtain wall along a straight location line, then reports one result per entry,
    /// either an id with type name or an error.
    /// </summary>
    public class CreateCurtainWallEventHandler : BaseEventHandler<List<object>>
    {
        /// <summary>
        /// The request given to SetParameters; it stays null until that call, and ExecuteCore
        /// dereferences it directly.
        /// </summary>
        private JObject _parameters;
        public override string HandlerName => "Create Curtain Wall";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            // The "curtainWalls" key takes priority, and "walls" is read only when the first key
            // is absent.
            var curtainWalls = _parameters["curtainWalls"]?.ToObject<JArray>()
                ?? _parameters["walls"]?.ToObject<JArray>();
            if (curtainWalls == null || curtainWalls.Count == 0)
            { SetError("No curtain walls specified"); return; }

            using (Transaction trans = new Transaction(doc, "Create Curtain Walls"))
            {
                trans.Start();
                foreach (JToken cwData in curtainWalls)
                {
                    try
                    {
                        var sp = cwData["locationLine"]?["startPoint"];
                        var ep = cwData["locationLine"]?["endPoint"];
                        if (sp == null || ep == null)
                        { results.Add(new { error = "locationLine.startPoint and endPoint required" }); continue; }

                        // A missing z defaults to 0, but a missing x or y throws here, and that
                        // entry is turned into an error result by the catch below.
                        var p1 = XyzFromMm(sp["x"].Value<double>(), sp["y"].Value<double>(), sp["z"]?.Value<double>() ?? 0);
                        var p2 = XyzFromMm(ep["x"].Value<double>(), ep["y"].Value<double>(), ep["z"]?.Value<double>() ?? 0);
                        Line line = Line.CreateBound(p1, p2);

                        var levelId = cwData["baseLevelId"]?.Value<long>() ?? 0;
                        // A missing baseLevelId becomes 0. Any id that does not resolve to a Level
                        // falls back to whichever Level the collector returns first.
                        Level level = doc.GetElement(CreateElementId(levelId)) as Level;
                        if (level == null) level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        if (level == null)
                        { results.Add(new { error = "No level found" }); continue; }

                        WallType wallType = null;
                        // curtainWallTypeId wins over wallTypeId. A supplied id is used whenever
                        // it resolves to any WallType, curtain or not; only when it does not
                        // resolve is the first type with WallKind.Curtain used.
                        var wallTypeId = cwData["curtainWallTypeId"]?.Value<long?>() ?? cwData["wallTypeId"]?.Value<long?>();
                        if (wallTypeId.HasValue) wallType = doc.GetElement(CreateElementId(wallTypeId.Value)) as WallType;
                        if (wallType == null)
                            wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                                .FirstOrDefault(wt => wt.Kind == WallKind.Curtain);
                        if (wallType == null)
                        { results.Add(new { error = "No curtain wall type found" }); continue; }

                        // When unconnectedHeight is absent, 3000 is used in the same input units
                        // as the other lengths.
                        double height = MmToFeet(cwData["unconnectedHeight"]?.Value<double>() ?? 3000);
                        double baseOffset = MmToFeet(cwData["baseOffset"]?.Value<double>() ?? 0);

                        // The two false arguments are flip and structural, so the wall is created
                        // unflipped and non-structural.
                        Wall cw = Wall.Create(doc, line, wallType.Id, level.Id, height, baseOffset, false, false);
                        if (cw != null)
                        {
                            var topLevelId = cwData["topLevelId"]?.Value<long?>();
                            if (topLevelId.HasValue)
                            {
                                // WALL_HEIGHT_TYPE is the wall's top constraint, so setting it to
                                // a level id ties the wall top to that level instead of the
                                // unconnected height. When the parameter is missing, the step is
                                // skipped, and the bool returned by Set is ignored.
                                Parameter p = cw.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                                p?.Set(CreateElementId(topLevelId.Value));
                            }
                            results.Add(new { id = GetElementIdValue(cw), typeName = wallType.Name });
                        }
                    }
                    catch (Exception ex) { results.Add(new { error = ex.Message }); }
                }
                trans.Commit();
            }
            // Successes are counted by reflection as the result objects that have no "error"
            // property. The transaction commits and success is reported even when every entry
            // failed, which gives a count of 0.
            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} curtain wall(s)", results);
        }
    }

    public class CreateFloorEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Floor";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var floors = _parameters["floors"]?.ToObject<JArray>();
            if (floors == null || floors.Count == 0)
            { SetError("No floors specified"); return; }

            // The first FloorType found is the default for every entry. The whole request fails
            // before any transaction if the project has no floor type or no level.
            FloorType ft = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
            if (ft == null) { SetError("No floor types found in project"); return; }
            Level defaultLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
            if (defaultLevel == null) { SetError("No levels found in project"); return; }

            int createdCount = 0;
            using (Transaction trans = new Transaction(doc, "Create Floors"))
            {
                trans.Start();
                // The preprocessor decides the commit outcome. SetClearAfterRollback(true)
                // discards the posted failures once the transaction rolls back.
                var failureOptions = trans.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new FloorCreationFailuresPreprocessor());
                failureOptions.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(failureOptions);

                foreach (JToken fData in floors)
                {
                    try
                    {
                        var levelId = fData["levelId"]?.Value<long>() ?? 0;
                        Level level = doc.GetElement(CreateElementId(levelId)) as Level;
                        if (level == null) level = defaultLevel;

                        // The parsed boundary must hold at least three point objects with x and y
                        // keys, because fewer points cannot enclose an area.
                        JArray boundaryPoints = ParseBoundaryPoints(fData["boundary"]);
                        if (boundaryPoints == null || boundaryPoints.Count < 3)
                        { results.Add(new { success = false, error = "Floor boundary must contain at least 3 points" }); continue; }

                        CurveLoop boundary = new CurveLoop();
                        for (int i = 0; i < boundaryPoints.Count; i++)
                        {
                            JToken p1 = boundaryPoints[i];
                            // The modulo wraps the last point back to the first, which closes the
                            // loop. With four points, i = 3 pairs point 3 with point 0. If the
                            // input repeats the first point at the end, that segment has zero
                            // length, and Line.CreateBound rejects it inside the catch.
                            JToken p2 = boundaryPoints[(i + 1) % boundaryPoints.Count];
                            XYZ pt1 = XyzFromMm(p1["x"].Value<double>(), p1["y"].Value<double>(), p1["z"]?.Value<double>() ?? 0);
                            XYZ pt2 = XyzFromMm(p2["x"].Value<double>(), p2["y"].Value<double>(), p2["z"]?.Value<double>() ?? 0);
                            boundary.Append(Line.CreateBound(pt1, pt2));
                        }

                        FloorType floorType = ft;
                        var floorTypeId = fData["floorTypeId"]?.Value<long?>();
                        // An id that does not resolve to a FloorType is ignored silently, and the
                        // default type is kept.
                        if (floorTypeId.HasValue)
                        {
                            var selectedType = doc.GetElement(CreateElementId(floorTypeId.Value)) as FloorType;
                            if (selectedType != null) floorType = selectedType;
                        }

                        var profiles = new List<CurveLoop> { boundary };
                        Floor floor = Floor.Create(doc, profiles, floorType.Id, level.Id);
                        double heightOffset = MmToFeet(fData["heightOffset"]?.Value<double>() ?? 0);
                        // The offset parameter is written only when it is non-zero, so a
                        // level-based floor keeps its default offset otherwise.
                        if (heightOffset != 0)
                            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(heightOffset);
                        createdCount++;
                        results.Add(new { success = true, id = GetElementIdValue(floor), typeName = floorType.Name });
                    }
                    catch (Exception ex) { results.Add(new { success = false, error = ex.Message }); }
                }

                // If no entry succeeded, nothing is committed. The error message joins each
                // anonymous result's ToString, for example "{ success = False, error = ... }".
                if (createdCount == 0)
                {
                    trans.RollBack();
                    SetError("No floors could be created. " + string.Join("; ", results.Select(result => result.ToString())));
                    return;
                }

                // The preprocessor can force a rollback during commit. In that case every floor
                // counted in createdCount is discarded, and the batch reports one error.
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    SetError("Floor creation was rolled back due to an error during commit");
                    return;
                }
            }
            SetSuccess($"Created {createdCount} floor(s)", results);
        }

        /// <summary>
        /// Runs during commit. It deletes each warning so commit can proceed without it, and asks
        /// for a rollback as soon as any message has a non-warning severity.
        /// </summary>
        private class FloorCreationFailuresPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
                bool hasError = false;

                foreach (FailureMessageAccessor failureMessage in failureMessages)
                {
                    if (failureMessage.GetSeverity() == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(failureMessage);
                    }
                    else
                    {
                        hasError = true;
                    }
                }

                return hasError
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }
    }

    public class CreateFoundationEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Foundation";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var foundations = _parameters["foundations"]?.ToObject<JArray>();
            if (foundations == null || foundations.Count == 0)
            { SetError("No foundations specified"); return; }

            using (Transaction trans = new Transaction(doc, "Create Foundations"))
            {
                trans.Start();
                foreach (JToken fData in foundations)
                {
                    try
                    {
                        // The type is read from foundationType, then type, and defaults to "slab".
                        var foundationType = fData["foundationType"]?.Value<string>() ?? fData["type"]?.Value<string>() ?? "slab";

                        // A type counts as a wall foundation when it equals "wall" or contains
                        // "wall" in any case. So "StripWallFooting" takes this branch, while
                        // "strip" or "isolated" becomes a slab.
                        if (foundationType.Equals("wall", StringComparison.OrdinalIgnoreCase) || foundationType.Contains("Wall", StringComparison.OrdinalIgnoreCase))
                        {
                            // hostElementId is preferred over wallId. When both are missing, 0 is
                            // used, which must still resolve to a Wall to get past the next check.
                            var hostId = fData["hostElementId"]?.Value<long>() ?? fData["wallId"]?.Value<long>() ?? 0;
                            Wall host = doc.GetElement(CreateElementId(hostId)) as Wall;
                            if (host == null)
                            { results.Add(new { error = "Wall not found" }); continue; }

                            WallFoundationType wft = null;
                            var wftId = fData["foundationTypeId"]?.Value<long?>();
                            // An id that is not a WallFoundationType falls back to the first one
                            // the collector returns.
                            if (wftId.HasValue) wft = doc.GetElement(CreateElementId(wftId.Value)) as WallFoundationType;
                            if (wft == null)
                                wft = new FilteredElementCollector(doc).OfClass(typeof(WallFoundationType)).Cast<WallFoundationType>().FirstOrDefault();
                            if (wft == null)
                            { results.Add(new { error = "No wall foundation type found" }); continue; }

                            WallFoundation wallFoundation = WallFoundation.Create(doc, wft.Id, host.Id);
                            // If Create returns null, the entry adds no result at all, so it
                            // counts neither as a success nor as an error.
                            if (wallFoundation != null)
                                results.Add(new { id = GetElementIdValue(wallFoundation), typeName = "WallFoundation" });
                        }
                        else
                        {
                            // Create structural slab foundation
                            var levelId = fData["levelId"]?.Value<long>() ?? 0;
                            // The slab branch uses the same level fallback as the curtain wall
                            // handler: the first Level collected replaces an id that does not
                            // resolve.
                            Level level = doc.GetElement(CreateElementId(levelId)) as Level
                                ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                            if (level == null)
                            { results.Add(new { error = "No level found" }); continue; }

                            JArray boundaryPoints = ParseBoundaryPoints(fData["boundary"]);
                            if (boundaryPoints == null || boundaryPoints.Count < 3)
                            { results.Add(new { error = "boundary with 3+ points required" }); continue; }
                            CurveLoop boundary = new CurveLoop();
                            for (int i = 0; i < boundaryPoints.Count; i++)
                            {
                                JToken p1 = boundaryPoints[i];
                                JToken p2 = boundaryPoints[(i + 1) % boundaryPoints.Count];
                                XYZ pt1 = XyzFromMm(p1["x"].Value<double>(), p1["y"].Value<double>(), p1["z"]?.Value<double>() ?? 0);
                                XYZ pt2 = XyzFromMm(p2["x"].Value<double>(), p2["y"].Value<double>(), p2["z"]?.Value<double>() ?? 0);
                                boundary.Append(Line.CreateBound(pt1, pt2));
                            }

                            // Use structural floor type if available, or default floor type
                            FloorType ft = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                                .FirstOrDefault(f => f.IsFoundationSlab);
                            if (ft == null) ft = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
                            if (ft == null)
                            { results.Add(new { error = "No floor type found" }); continue; }

                            var profiles = new List<CurveLoop> { boundary };
                            Floor floor = Floor.Create(doc, profiles, ft.Id, level.Id);
                            if (floor != null)
                                results.Add(new { id = GetElementIdValue(floor), typeName = "FoundationSlab" });
                        }
                    }
                    catch (Exception ex) { results.Add(new { error = ex.Message }); }
                }
                // The commit status is not checked here, unlike in the floor handler, so the
                // reported results assume the commit succeeded.
                trans.Commit();
            }
            // Successes are counted the same way as for curtain walls: results without an "error"
            // property.
            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} foundation(s)", results);
        }
    }
}
