/*
 * Places one MEP Space on a level from a request that gives a level by id or name, a point, and
 * optionally an upper level, a limit offset, a name and a number. SetParameters stores the request
 * and re-arms the wait handle. Revit then runs Execute, which resolves the levels and either
 * returns a dry-run resolution or creates the space inside one transaction. Execute always ends by
 * setting Result and signalling the handle, so a caller blocked in WaitForCompletion can read the
 * outcome. Parameter, name and number failures after creation become warnings rather than errors.
 * A space with zero area is still reported as a success, with Enclosed false.
 */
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
    /// Create MEP spaces (Autodesk.Revit.DB.Mechanical.Space) -
    /// <c>Document.Create.NewSpace(Level, UV)</c>.
    ///
    /// <para>
    /// The point is given in millimetres and only its X/Y are used: NewSpace places the space
    /// on the level plane. When neither <c>upperLimitLevelId</c> nor <c>limitOffsetMm</c> is
    /// given, the space takes Revit's default vertical extent, which is reported as a warning.
    /// </para>
    ///
    /// <para>
    /// A space whose area comes back as 0 is still committed; the likely causes are reported
    /// as warnings, including a low Room Computation Height on the level.
    /// </para>
    /// </summary>
    public class CreateSpaceEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Re-arms the completion handle without replacing RequestData, so a later
        /// WaitForCompletion blocks until the next Execute finishes.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }
        private const string TransactionName = "MCP:create_space";
        /// <summary>
        /// Revit lengths are in feet, so millimetre inputs are divided by this; for example, a
        /// limit offset of 3048mm becomes 10 feet.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Starts unsignalled, and Execute sets it in its finally block on every path: success, dry
        /// run and failure alike.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Read by Execute; if it is null, Execute reports a failure result instead of throwing
        /// into Revit.
        /// </summary>
        public SpaceCreationInfo RequestData { get; private set; }
        /// <summary>
        /// An anonymous object with one of three shapes: a dry-run resolution, a created space with
        /// its area, or a failure carrying Error.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Must be called before the external event runs Execute; the reset means a wait started
        /// afterwards waits for this request, not for the previous signal.
        /// </summary>
        public void SetParameters(SpaceCreationInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Set at the start of Execute; the two properties below read the active document each time
        /// and are usable only after that assignment.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Validation errors thrown before the transaction and exceptions raised inside it all
        /// reach the outer catch, which builds the failure result from the warnings gathered so
        /// far.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true as soon as the transaction starts, so the failure result names the
            // transaction only when one was actually opened.
            bool committed = false;

            try
            {
                var info = RequestData ?? throw new ArgumentException("create_space requires parameters.");
                if (info.XyzPoint == null)
                    throw new ArgumentException("xyzPoint is required (millimetres).");

                // levelId takes precedence over levelName; an unknown level throws, listing the
                // available levels.
                var level = ResolveLevel(info);

                // XY only: Document.NewSpace(Level, UV) is level-relative by definition, so Z
                // contributes nothing to where the space sits.
                if (Math.Abs(info.XyzPoint.Z) > 1e-6)
                    warnings.Add(
                        $"xyzPoint.z ({info.XyzPoint.Z}mm) is IGNORED: Document.NewSpace takes a UV on the " +
                        "level plane. The space's vertical extent comes from the level plus upperLimitLevelId/limitOffsetMm, not from this point.");

                // JZPoint.ToXYZ gives the model point, and only its X and Y feed the UV passed to
                // NewSpace.
                var point = JZPoint.ToXYZ(info.XyzPoint);
                var uv = new UV(point.X, point.Y);

                Level upperLevel = null;
                // An upperLimitLevelId that cannot be resolved fails the whole call instead of
                // becoming a warning.
                if (!string.IsNullOrWhiteSpace(info.UpperLimitLevelId))
                    upperLevel = ResolveLevelById(info.UpperLimitLevelId!, "upperLimitLevelId");

                // Surface the zero-height default *before* anything is created so dry_run
                // reports it too.
                if (upperLevel == null && info.LimitOffsetMm == null)
                    warnings.Add(
                        "Neither upperLimitLevelId nor limitOffsetMm given — the space will take Revit's " +
                        "default vertical extent, which is commonly ZERO HEIGHT. A zero-height space has zero " +
                        "volume and therefore produces no usable load or airflow data. Set one of them.");

                // ---- Dry run: resolve everything, touch nothing ----
                if (info.DryRun)
                {
                    sw.Stop();
                    // Nothing is created and no transaction is opened; the resolved level ids, the
                    // point in feet and the converted offset are returned so the caller can check
                    // them first, e.g. limitOffsetMm 3048 shows as LimitOffsetFeet 10.
                    Result = new
                    {
                        Success = true,
                        DryRun = true,
                        Error = (string)null,
                        ElapsedMs = sw.ElapsedMilliseconds,
                        Warnings = warnings,
                        Resolution = new
                        {
                            LevelId = level.Id.GetValue().ToString(),
                            LevelName = level.Name,
                            UpperLevelId = upperLevel != null ? upperLevel.Id.GetValue().ToString() : null,
                            Point = new
                            {
                                UFeet = uv.U,
                                VFeet = uv.V
                            },
                            LimitOffsetFeet = info.LimitOffsetMm.HasValue ? (double?)(info.LimitOffsetMm.Value / MmPerFoot) : null,
                            Name = info.Name,
                            Number = info.Number
                        }
                    };
                    return;
                }

                string spaceId = null;
                // Its Messages are appended to the warnings once the transaction commits.
                var failurePreprocessor = new CapturingFailurePreprocessor();

                using (var trans = new Transaction(_doc, TransactionName))
                {
                    var failureOptions = trans.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(failurePreprocessor);
                    // Pending failures are discarded if the transaction is rolled back.
                    failureOptions.SetClearAfterRollback(true);
                    trans.SetFailureHandlingOptions(failureOptions);
                    trans.Start();
                    committed = true;

                    try
                    {
                        // A null return is turned into an exception so the catch below rolls the
                        // transaction back and nothing half-made is kept.
                        var space = _doc.Create.NewSpace(level, uv);
                        if (space == null)
                            throw new InvalidOperationException(
                                "Document.NewSpace returned null. The most common cause is that the point is not inside any " +
                                "enclosed region on this level. If the boundaries come from a LINKED architectural model, that " +
                                "link must be set ROOM-BOUNDING first — it is OFF by default (see set_link_room_bounding).");

                        spaceId = space.Id.GetValue().ToString();

                        // ---- Optional upper bound (ROOM_UPPER_LEVEL / ROOM_UPPER_OFFSET) ----
                        if (upperLevel != null)
                            TrySetParam(space, BuiltInParameter.ROOM_UPPER_LEVEL, upperLevel.Id, "upper limit level", warnings);
                        // Each set goes through TrySetParam, so a missing or read-only parameter
                        // adds a warning and the space is still committed.
                        if (info.LimitOffsetMm != null)
                            TrySetParam(space, BuiltInParameter.ROOM_UPPER_OFFSET,
                                        info.LimitOffsetMm.Value / MmPerFoot, "limit offset", warnings);

                        // ---- Name / Number ----
                        if (!string.IsNullOrWhiteSpace(info.Name))
                        {
                            // A rejected name or number is likewise downgraded to a warning rather
                            // than aborting creation.
                            try { space.Name = info.Name; }
                            catch (Exception ex) { warnings.Add($"could not set name: {ex.Message}"); }
                        }
                        if (!string.IsNullOrWhiteSpace(info.Number))
                        {
                            try { space.Number = info.Number; }
                            catch (Exception ex) { warnings.Add($"could not set number: {ex.Message}"); }
                        }

                        // Area is read only after the commit; if reading it throws, area stays 0
                        // and the space is reported as not enclosed.
                        var commitStatus = trans.Commit();
                        warnings.AddRange(failurePreprocessor.Messages);
                        if (commitStatus != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                $"Transaction '{TransactionName}' did not commit (status: {commitStatus}); the space was not kept. See warnings for the reported failures.");

                        double area = 0;
                        try { area = space.Area; } catch { }
                        if (area <= 0)
                        {
                            warnings.Add(
                                "SPACE IS NOT ENCLOSED (Area = 0). It was created, but it bounds nothing, so it will produce " +
                                "no volume, no load and no airflow. Most likely causes, in the order they actually occur: " +
                                "(1) another Space ALREADY occupies this enclosed region, making this one a redundant space - " +
                                "check the other warnings on this call, Revit reports that explicitly; (2) the level's Room " +
                                "Computation Height is 0 - see the dedicated warning below if that applies here; (3) the point " +
                                "is outside every enclosed region on this level; (4) the boundaries come from a linked model " +
                                "whose link is not set room-bounding.");
                            try
                            {
                                var computationHeight = level?.get_Parameter(BuiltInParameter.LEVEL_ROOM_COMPUTATION_HEIGHT);
                                // The parameter is stored in feet; for example, 0.5 ft is 152.4mm,
                                // which is below the 500mm threshold and adds the likely-cause
                                // warning, while 4 ft (1219.2mm) adds nothing.
                                if (computationHeight != null
                                    && computationHeight.StorageType == StorageType.Double
                                    && computationHeight.AsDouble() * MmPerFoot < 500)
                                {
                                    warnings.Add(
                                        "LIKELY CAUSE: level '" + level.Name + "' has Room Computation Height = " +
                                        $"{Math.Round(computationHeight.AsDouble() * MmPerFoot, 1)}mm. Below ~500mm this level can " +
                                        "compute NO boundary segments at all even when the walls are correct - verified on Hotel " +
                                        "Project IFC Level 2, where 0mm gave 0 segments and 500mm+ gave the right area from identical " +
                                        "geometry. Set it to 1200mm (Revit's usual value) on that level and re-place the space. Check " +
                                        "this BEFORE suspecting the geometry, the phase, or the room-bounding flag.");
                                }
                            }
                            catch (Exception ex) { warnings.Add($"could not read Room Computation Height: {ex.Message}"); }
                        }

                        sw.Stop();
                        // Area is in square feet, and 0.09290304 is 0.3048 squared, so 100 sq ft
                        // is reported as 9.2903 sq m.
                        Result = new
                        {
                            Success = true,
                            ElementIds = new[] { spaceId },
                            TransactionName = TransactionName,
                            ElapsedMs = sw.ElapsedMilliseconds,
                            Warnings = warnings,
                            Area = Math.Round(area, 4),
                            AreaSqMeters = Math.Round(area * 0.09290304, 4),
                            Enclosed = (area > 0)
                        };
                        return;
                    }
                    catch
                    {
                        // The status check leaves a transaction that already committed untouched
                        // if a later step throws; the exception is rethrown to build the failure
                        // result.
                        if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    Success = false,
                    ElementIds = new string[0],
                    TransactionName = committed ? TransactionName : null,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Warnings = warnings,
                    Error = ex.Message
                };
            }
            finally
            {
                // Signalled on every path, so a waiter is released even after an exception instead
                // of running out its timeout.
                _resetEvent.Set();
            }
        }

        // ------------------------------------------------------------------------------
        // Mutators
        // ------------------------------------------------------------------------------

        private void TrySetParam(Space space, BuiltInParameter bip, ElementId value, string label, List<string> warnings)
        {
            // Adds exactly one warning and returns when the parameter is missing or read-only;
            // exceptions from Set are caught and reported, never thrown.
            try
            {
                var p = space.get_Parameter(bip);
                if (p == null || p.IsReadOnly) { warnings.Add($"could not set {label}: parameter unavailable"); return; }
                p.Set(value);
            }
            catch (Exception ex) { warnings.Add($"could not set {label}: {ex.Message}"); }
        }

        /// <summary>
        /// Same contract as the ElementId overload; callers must already have converted the value
        /// to feet.
        /// </summary>
        private void TrySetParam(Space space, BuiltInParameter bip, double value, string label, List<string> warnings)
        {
            try
            {
                var p = space.get_Parameter(bip);
                if (p == null || p.IsReadOnly) { warnings.Add($"could not set {label}: parameter unavailable"); return; }
                p.Set(value);
            }
            catch (Exception ex) { warnings.Add($"could not set {label}: {ex.Message}"); }
        }

        // ------------------------------------------------------------------------------
        // Resolution helpers
        // ------------------------------------------------------------------------------

        private Level ResolveLevel(SpaceCreationInfo info)
        {
            // An id, when present, is used even if levelName is also given.
            if (!string.IsNullOrWhiteSpace(info.LevelId))
                return ResolveLevelById(info.LevelId!, "levelId");

            if (string.IsNullOrWhiteSpace(info.LevelName))
                throw new ArgumentException("At least one of levelId or levelName is required.");

            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Matching is case-insensitive on the trimmed name; when several levels share it, the
            // first one collected wins.
            var matches = levels.Where(l => string.Equals(l.Name, info.LevelName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
                throw new ArgumentException($"No Level named '{info.LevelName}'. Available: " +
                    string.Join("; ", levels.Select(l => l.Name)));
            return matches[0];
        }

        private Level ResolveLevelById(string idText, string field)
        {
            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Compares the id as text against the trimmed input, so non-numeric input simply
            // matches no level and throws with the id/name list.
            var level = levels.FirstOrDefault(l => l.Id.GetValue().ToString() == idText.Trim());
            if (level == null)
                throw new ArgumentException($"No Level with {field} '{idText}'. Available: " +
                    string.Join("; ", levels.Select(l => $"{l.Id.GetValue()} = {l.Name}")));
            return level;
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, which defaults to 10
        /// seconds; Result should not be relied on in that case.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);


        public string GetName()
        {
            return "create_space";
        }
    }
}
