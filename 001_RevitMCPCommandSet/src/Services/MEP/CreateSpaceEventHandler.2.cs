using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External event handler that creates a Space (room-volume for MEP energy analysis) on a level.
    /// 
    /// THE LOAD-BEARING CONTRACT
    /// 
    ///   COMMAND: create_space.
    ///   Parameters: xyzPoint, levelId | levelName, upperLimitLevelId, limitOffsetMm, name, number, dryRun.
    ///   Point units: MILLIMETRES - xyzPoint and limitOffsetMm are millimetres, converted at this
    ///   boundary only (JZPoint.ToXYZ for the point, 1mm = 1/304.8 ft for the offset).
    ///   Transaction name: "MCP:create_space".
    ///   
    ///   RESPONSE
    ///     success, elementIds (the new space's id), transaction, elapsedMs, warnings,
    ///     areaFeet2, areaM2, enclosed.
    ///   
    ///   FAILURE
    ///     success=false, no element ids, transaction = the transaction name once it was started
    ///     (null before that), warnings carries every warning gathered so far, error.
    /// 
    /// Two Spaces on the same region, a level whose Room Computation Height is below 500mm,
    /// and a point outside every enclosed region do not fail the call - Revit simply leaves
    /// the Space unenclosed. That is why `enclosed` and `areaFeet2` are in the response: the
    /// caller must be able to tell "created" from "created AND bounded". The area is read
    /// after commit.
    /// </summary>
    public class CreateSpaceEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private const string TransactionName = "MCP:create_space";
        private const double MmPerFoot = 304.8;

        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void ResetCompletion() => _resetEvent.Reset();
        public SpaceCreationInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(SpaceCreationInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transactionCommitted = false;

            try
            {
                var info = RequestData ?? throw new ArgumentException("create_space requires parameters.");
                // XyzPoint is REQUIRED on this tool - the space is created AT this point - and
                // silently defaulting a missing point to Origin would create a space in the
                // wrong place with no indication.
                if (info.XyzPoint == null)
                    throw new ArgumentException("xyzPoint is required (millimetres).");

                // --- Resolve the level (the space's own plan position) ---
                var level = ResolveLevel(info);

                // --- The point: XY only is used, in millimetres converted at this boundary ---
                // Document.NewSpace(Level, UV) takes a UV on the level - the space is created
                // on the level's plane. Z is IGNORED; the space's vertical extent comes from
                // the level and upperLimitLevelId/limitOffsetMm instead.
                if (Math.Abs(info.XyzPoint.Z) > 1e-6)
                    warnings.Add(
                        $"xyzPoint.z ({info.XyzPoint.Z}mm) is IGNORED: Document.NewSpace takes a UV on the " +
                        "level plane. The space's vertical extent comes from the level plus upperLimitLevelId/limitOffsetMm, " +
                        "not from this point.");
                var point = JZPoint.ToXYZ(info.XyzPoint);   // millimetres -> internal feet, at the boundary only
                var uv = new UV(point.X, point.Y);

                // --- Upper limit: level and/or offset. A space with NEITHER gets Revit's
                // default and is VERY OFTEN ZERO HEIGHT. Warn rather than guess - a wrong
                // default volume silently corrupts every load and airflow computation
                // downstream, which is worse than an empty field. ---
                Level upperLimit = null;
                if (!string.IsNullOrWhiteSpace(info.UpperLimitLevelId))
                    upperLimit = ResolveLevelById(info.UpperLimitLevelId, "upperLimitLevelId");
                if (upperLimit == null && !info.LimitOffsetMm.HasValue)
                    warnings.Add(
                        "Neither upperLimitLevelId nor limitOffsetMm given — the space will take Revit's default vertical " +
                        "extent, which is commonly ZERO HEIGHT. A zero-height space has zero volume and " +
                        "therefore produces no usable load or airflow data. Set one of them.");

                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transaction = (string)null,
                        elapsedMs = sw.ElapsedMilliseconds,
                        warnings,
                        validation = new
                        {
                            levelId = level.Id.GetValue().ToString(),
                            levelName = level.Name,
                            upperLimitLevelId = upperLimit?.Id.GetValue().ToString(),
                            point = new { xFeet = uv.U, yFeet = uv.V },
                            limitOffsetFeet = info.LimitOffsetMm.HasValue ? info.LimitOffsetMm.Value / MmPerFoot : (double?)null,
                            name = info.Name,
                            number = info.Number,
                        },
                    };
                    return;
                }

                var failureLog = new CapturingFailurePreprocessor();

                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    var options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(failureLog);
                    options.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);

                    transaction.Start();
                    transactionCommitted = true;

                    try
                    {
                        var space = _doc.Create.NewSpace(level, uv);
                        if (space == null)
                            throw new InvalidOperationException(
                                "Document.NewSpace returned null. The most common cause is that the point is not " +
                                "inside any enclosed region on this level. If the boundaries come from a LINKED " +
                                "architectural model, that link must be set ROOM-BOUNDING first — it is OFF by " +
                                "default (see set_link_room_bounding).");

                        var spaceId = space.Id.GetValue().ToString();

                        // --- Optional upper limit and offset ---
                        if (upperLimit != null)
                            TrySetParam(space, BuiltInParameter.ROOM_UPPER_LEVEL, upperLimit.Id, "upper limit level", warnings);
                        if (info.LimitOffsetMm.HasValue)
                            TrySetParam(space, BuiltInParameter.ROOM_UPPER_OFFSET, info.LimitOffsetMm.Value / MmPerFoot, "limit offset", warnings);

                        // --- Optional name and number ---
                        if (!string.IsNullOrWhiteSpace(info.Name))
                            try { space.Name = info.Name; } catch (Exception e) { warnings.Add("could not set name: " + e.Message); }
                        if (!string.IsNullOrWhiteSpace(info.Number))
                            try { space.Number = info.Number; } catch (Exception e) { warnings.Add("could not set number: " + e.Message); }

                        var commitStatus = transaction.Commit();
                        // Everything captured since the transaction started rides out with the response.
                        warnings.AddRange(failureLog.Messages);
                        if (commitStatus != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                $"Transaction '{TransactionName}' did not commit (status: {commitStatus}); the space was not created.");

                        // Read AFTER commit from the live object.
                        double areaFt2 = 0;
                        try { areaFt2 = space.Area; } catch { }

                        // An unenclosed space makes no sense as a zone. `enclosed` is here so the
                        // caller can refuse to proceed rather than model a zone of area 0.
                        bool enclosed = areaFt2 > 0;
                        if (!enclosed)
                        {
                            warnings.Add(
                                "SPACE IS NOT ENCLOSED (Area = 0). It was created, but it bounds nothing, so it will produce " +
                                "no volume, no load and no airflow. Most likely causes, in the order they actually occur: " +
                                "(1) another Space ALREADY occupies this enclosed region, making this one a redundant " +
                                "space - check the other warnings on this call, Revit reports that explicitly; " +
                                "(2) the level's Room Computation Height is 0 - see the dedicated warning below if " +
                                "that applies here; (3) the point is outside every enclosed region on this level; " +
                                "(4) the boundaries come from a linked model whose link is not set room-bounding.");

                            // A level whose Room Computation Height is below ~500mm can compute no
                            // boundary at all even on a correctly enclosed region. Worth saying here
                            // because a caller whose space came back Area=0 cannot otherwise tell
                            // "point outside" from "level badly configured".
                            try
                            {
                                var rch = level?.get_Parameter(BuiltInParameter.LEVEL_ROOM_COMPUTATION_HEIGHT);
                                if (rch != null && rch.StorageType == StorageType.Double && rch.AsDouble() * MmPerFoot < 500)
                                    warnings.Add(
                                        $"LIKELY CAUSE: level '{level.Name}' has Room Computation Height = " +
                                        $"{Math.Round(rch.AsDouble() * MmPerFoot, 1)}mm. Below ~500mm this level can " +
                                        "compute NO boundary segments at all even when the walls are correct - verified on " +
                                        "Hotel Project IFC Level 2, where 0mm gave 0 segments and 500mm+ gave the right " +
                                        "area from identical geometry. Set it to 1200mm (Revit's usual value) on that level " +
                                        "and re-place the space. Check this BEFORE suspecting the geometry, the phase, or " +
                                        "the room-bounding flag.");
                            }
                            catch (Exception e) { warnings.Add("could not read Room Computation Height: " + e.Message); }
                        }

                        sw.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { spaceId },
                            transaction = TransactionName,
                            elapsedMs = sw.ElapsedMilliseconds,
                            warnings,
                            areaFeet2 = Math.Round(areaFt2, 4),
                            areaM2 = Math.Round(areaFt2 * 0.09290304, 4),
                            enclosed,
                        };
                    }
                    catch
                    {
                        if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    elementIds = new string[0],
                    transaction = transactionCommitted ? TransactionName : null,
                    elapsedMs = sw.ElapsedMilliseconds,
                    warnings,
                    error = ex.Message,
                };
            }
            finally { _resetEvent.Set(); }
        }

        // -----------------------------------------------------------------------------------
        // Parameter setting. A missing or read-only parameter produces a warning rather than
        // tearing down the transaction.
        // -----------------------------------------------------------------------------------
        private void TrySetParam(Space space, BuiltInParameter bip, ElementId value, string label, List<string> warnings)
        {
            try
            {
                var p = space.get_Parameter(bip);
                if (p == null || p.IsReadOnly) { warnings.Add($"could not set {label}: parameter unavailable"); return; }
                p.Set(value);
            }
            catch (Exception ex) { warnings.Add($"could not set {label}: " + ex.Message); }
        }

        private void TrySetParam(Space space, BuiltInParameter bip, double value, string label, List<string> warnings)
        {
            try
            {
                var p = space.get_Parameter(bip);
                if (p == null || p.IsReadOnly) { warnings.Add($"could not set {label}: parameter unavailable"); return; }
                p.Set(value);
            }
            catch (Exception ex) { warnings.Add($"could not set {label}: " + ex.Message); }
        }

        // -----------------------------------------------------------------------------------
        // Level resolution
        // -----------------------------------------------------------------------------------
        private Level ResolveLevel(SpaceCreationInfo info)
        {
            if (!string.IsNullOrWhiteSpace(info.LevelId))
                return ResolveLevelById(info.LevelId, "levelId");

            if (string.IsNullOrWhiteSpace(info.LevelName))
                throw new ArgumentException("At least one of levelId or levelName is required.");

            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var hits = levels.Where(l => string.Equals(l.Name, info.LevelName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0)
                throw new ArgumentException($"No Level named '{info.LevelName}'. Available: " +
                    string.Join("; ", levels.Select(l => l.Name)));
            return hits[0];
        }

        private Level ResolveLevelById(string idText, string field)
        {
            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var lvl = levels.FirstOrDefault(l => l.Id.GetValue().ToString() == idText.Trim());
            if (lvl == null)
                throw new ArgumentException($"No Level with {field} '{idText}'. Available: " +
                    string.Join("; ", levels.Select(l => $"{l.Id.GetValue()} = {l.Name}")));
            return lvl;
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "create_space";
    }
}
