using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Reads the bounding boxes of model elements that can SERVE AS AN OBSTACLE SOURCE for a
    /// route search - by default structural framing, structural and architectural columns and
    /// walls - from the HOST model and from every LOADED Revit link, transformed into the
    /// HOST's Revit-internal frame (link.GetTotalTransform().OfPoint(corner)).
    ///
    /// A bbox's Z is an ABSOLUTE PROJECT ELEVATION. Structural framing is therefore matched BY
    /// Z-OVERLAP against the caller's band, never by Element.LevelId (docs/26 s4 trap 1). A band
    /// derived from a level name runs from that level's ELEVATION to the next higher level's
    /// elevation - the full floor-to-floor span.
    ///
    /// Revit-internal feet throughout; output in millimetres. Link geometry is never used raw:
    /// every element of a link is transformed by that link instance's total transform.
    /// </summary>
    public class GetObstaclesEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        // mm <-> Revit-internal feet. 1 ft = 304.8 mm.
        private const double FeetToMm = 304.8;
        private const double MmToFeet = 1.0 / 304.8;

        private const int DefaultLimit = 1000;
        private const int MaxLimit = 5000;

        private static readonly string[] DefaultCategories =
        {
            "OST_StructuralFraming", "OST_StructuralColumns", "OST_Columns", "OST_Walls"
        };

        /// <summary>
        /// Per-source structural framing counts: matched by bounding-box Z versus matched by
        /// Element.LevelId, so the two can be compared in the response.
        /// </summary>
        private class TrapCounters
        {
            public int FramingByBbox;
            public int FramingByLevelId;
        }

        private readonly System.Threading.ManualResetEvent _resetEvent = new System.Threading.ManualResetEvent(false);

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public ObstaclesRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        // ---------------------------------------------------------------- SetParameters

        public void SetParameters(ObstaclesRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        // ---------------------------------------------------------------- Execute

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                var req = RequestData ?? new ObstaclesRequestInfo();

                // --- categories (Revit API names) --------------------------------------
                // Resolved with Enum.TryParse rather than a switch on ToString(): an unknown category
                // is a CALLER ERROR to name back, not a silent skip - silently skipping would return
                // ok:true with an empty set and read as "no obstacles". The default set is structural
                // framing, structural columns, columns and walls.
                var categoryNames = (req.Categories != null && req.Categories.Count > 0)
                    ? req.Categories
                    : DefaultCategories.ToList();

                var bics = new List<BuiltInCategory>();
                foreach (var raw in categoryNames)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var name = raw.Trim();

                    if (!Enum.TryParse(name, true, out BuiltInCategory bic) || !Enum.IsDefined(typeof(BuiltInCategory), bic))
                        throw new ArgumentException(
                            $"Unknown category '{name}'. Category names are BuiltInCategory values. For obstruction " +
                            "extraction the useful ones are OST_StructuralFraming, OST_StructuralColumns, OST_Columns, " +
                            "OST_Walls, OST_Floors, OST_Ceilings, OST_GenericModel, OST_DuctCurves, OST_PipeCurves, OST_CableTray.");

                    bics.Add(bic);
                }

                if (bics.Count == 0)
                    throw new ArgumentException(
                        "get_obstacles resolved zero usable categories from the 'categories' list. Pass BuiltInCategory " +
                        "names, or omit the field entirely to use the default structural/envelope set.");

                // --- Z band ------------------------------------------------------------
                double? zMinFt = req.ZMinMm.HasValue ? req.ZMinMm.Value * MmToFeet : (double?)null;
                double? zMaxFt = req.ZMaxMm.HasValue ? req.ZMaxMm.Value * MmToFeet : (double?)null;

                Level levelForTrapCheck = null;

                if (!string.IsNullOrWhiteSpace(req.LevelName))
                {
                    levelForTrapCheck = ResolveLevel(req.LevelName);

                    if (!zMinFt.HasValue && !zMaxFt.HasValue)
                    {
                        // Full floor-to-floor span from this level's ABSOLUTE ELEVATION up to the next
                        // HIGHER level's elevation.
                        double next = NextLevelElevation(levelForTrapCheck);
                        zMinFt = levelForTrapCheck.ProjectElevation;
                        zMaxFt = next;

                        warnings.Add(
                            $"Z band derived from level '{levelForTrapCheck.Name}': " +
                            $"{Math.Round(zMinFt.Value * FeetToMm, 1)}mm to {Math.Round(zMaxFt.Value * FeetToMm, 1)}mm " +
                            "(absolute project elevation). Elements are matched by BOUNDING-BOX Z overlap against this " +
                            "band, never by Element.LevelId (docs/26 s4 trap 1).");
                    }
                }

                int limit = req.Limit.HasValue ? req.Limit.Value : DefaultLimit;
                if (limit <= 0) limit = DefaultLimit;
                if (limit > MaxLimit)
                {
                    warnings.Add($"limit {limit} exceeds the handler cap; using {MaxLimit}.");
                    limit = MaxLimit;
                }

                bool includeLinks = req.IncludeLinks ?? true;

                // --- host (identity) -----------------------------------------------------------
                var sources = new List<object>();
                var trapCounters = new TrapCounters();
                sources.Add(ReadOneSource(_doc, null, Transform.Identity, kind: "host", label: _doc.Title,
                    bics, zMinFt, zMaxFt, limit, levelForTrapCheck, trapCounters, warnings));

                // --- every LOADED link, transformed into host-internal space -------------------
                if (includeLinks)
                {
                    var instances = new FilteredElementCollector(_doc)
                        .OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>()
                        .ToList();

                    foreach (var inst in instances)
                    {
                        Document linkDoc = null;
                        try { linkDoc = inst.GetLinkDocument(); }
                        catch { linkDoc = null; }

                        // An UNLOADED link has no geometry to read. Surface it rather than quietly
                        // dropping the link as though it contained nothing.
                        if (linkDoc == null)
                        {
                            warnings.Add($"Link '{inst.Name}' (id {inst.Id.GetValue()}) is not loaded - skipped. " +
                                         "Unloaded links contribute NO obstacles, so a route computed now may pass " +
                                         "through structure that exists.");
                            continue;
                        }

                        Transform xf = Transform.Identity;
                        try
                        {
                            // GetTotalTransform() is PER-INSTANCE: two instances of the same link type
                            // have different transforms, so it is read per instance and never cached.
                            xf = inst.GetTotalTransform();
                        }
                        catch (Exception ex)
                        {
                            // The identity fallback treats link-local coordinates as host coordinates,
                            // so the failure is reported rather than left silent.
                            warnings.Add($"transformFallback: link '{inst.Name}' (id {inst.Id.GetValue()}) - " +
                                         $"GetTotalTransform() failed ({ex.Message}). Its coordinates are LINK-LOCAL " +
                                         "and MUST NOT be used for placement or blocking.");
                        }

                        var linkTraps = new TrapCounters();
                        sources.Add(ReadOneSource(linkDoc, inst, xf,
                            kind: "link", label: inst.Name,
                            bics, zMinFt, zMaxFt, limit, levelForTrapCheck: null, linkTraps, warnings));
                    }
                }

                sw.Stop();

                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["zBandMm"] = new
                    {
                        min = zMinFt.HasValue ? (object)Math.Round(zMinFt.Value * FeetToMm, 3) : null,
                        max = zMaxFt.HasValue ? (object)Math.Round(zMaxFt.Value * FeetToMm, 3) : null
                    },
                    ["sources"] = sources
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------- one source

        /// <summary>
        /// Collect elements of the given categories in one document and transform each element's
        /// bounding box by the source's own transform.
        ///
        /// TWO DELIBERATE CHOICES here:
        /// 1. No view. Bounding boxes are read without a view, so they follow the MODEL, not the
        ///    user's view.
        /// 2. Elements are bounding-box-FILTERED by Z overlap rather than Element.LevelId-filtered.
        ///    The trap-check counters below quantify what LevelId would have matched, so the
        ///    difference is visible in the response.
        /// </summary>
        private object ReadOneSource(
            Document doc,
            RevitLinkInstance instance,
            Transform xf,
            string kind,
            string label,
            List<BuiltInCategory> cats,
            double? zMinFt,
            double? zMaxFt,
            int limit,
            Level levelForTrapCheck,
            TrapCounters counters,
            List<string> warnings)
        {
            var elements = new List<object>();
            int scanned = 0;
            int zRejected = 0;
            int boxless = 0;
            bool truncated = false;

            IList<Element> found;
            try
            {
                found = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch (Exception ex)
            {
                warnings.Add($"Collect failed on {kind} '{label}': {ex.Message}");
                return new Dictionary<string, object>
                {
                    ["kind"] = kind,
                    ["name"] = label,
                    ["ok"] = false,
                    ["elements"] = new List<object>()
                };
            }

            foreach (var el in found)
            {
                scanned++;

                BoundingBoxXYZ bb = null;
                try { bb = el.get_BoundingBox(null); }      // no view: whole-element bbox (see header)
                catch { bb = null; }

                if (bb == null) { boxless++; continue; }

                // Transform the WHOLE box, not just its min/max: with a rotated link the source-space
                // axes do not align with host axes, so min/max-transform alone would understate the
                // true world-space extent.
                var corners = CornersOf(bb)
                    .Select(c => xf.OfPoint(c))
                    .ToArray();

                double minX = corners.Min(c => c.X), maxX = corners.Max(c => c.X);
                double minY = corners.Min(c => c.Y), maxY = corners.Max(c => c.Y);
                double minZ = corners.Min(c => c.Z), maxZ = corners.Max(c => c.Z);

                // Z-overlap against the band.
                if (zMinFt.HasValue && maxZ < zMinFt.Value) { zRejected++; continue; }
                if (zMaxFt.HasValue && minZ > zMaxFt.Value) { zRejected++; continue; }

                bool isFraming = IsCategory(el, BuiltInCategory.OST_StructuralFraming);

                if (isFraming)
                {
                    counters.FramingByBbox++;
                }

                if (isFraming && levelForTrapCheck != null)
                {
                    // Counted so a caller can SEE whether matching by LevelId would diverge from
                    // matching by bounding-box Z.
                    try
                    {
                        if (el.LevelId != null && el.LevelId == levelForTrapCheck.Id)
                            counters.FramingByLevelId++;
                    }
                    catch { }
                }

                if (elements.Count >= limit)
                {
                    truncated = true;
                    continue;
                }

                var entry = new Dictionary<string, object>
                {
                    ["id"] = el.Id.GetValue(),
                    ["category"] = el.Category?.Name,
                    ["name"] = SafeName(el),
                    ["typeName"] = TypeNameOf(doc, el),

                    // Structural framing is "expensive"; every other element is "blocked".
                    ["treatment"] = TreatmentFor(el),

                    ["bboxMm"] = new
                    {
                        min = new { x = Math.Round(minX * FeetToMm, 3), y = Math.Round(minY * FeetToMm, 3), z = Math.Round(minZ * FeetToMm, 3) },
                        max = new { x = Math.Round(maxX * FeetToMm, 3), y = Math.Round(maxY * FeetToMm, 3), z = Math.Round(maxZ * FeetToMm, 3) }
                    }
                };

                // Diagnostic context: raw level id and the reference level's name.
                entry["levelIdRaw"] = SafeLevelId(el);
                entry["referenceLevelParam"] = ReferenceLevelName(doc, el);

                if (el is Wall wall)
                {
                    entry["wallFunction"] = WallFunctionName(doc, wall);

                    var locationCurve = wall.Location as LocationCurve;
                    if (locationCurve?.Curve != null)
                    {
                        var s = xf.OfPoint(locationCurve.Curve.GetEndPoint(0));
                        var e = xf.OfPoint(locationCurve.Curve.GetEndPoint(1));
                        entry["startMm"] = ToMm(s);
                        entry["endMm"] = ToMm(e);
                        entry["lengthMm"] = Math.Round(locationCurve.Curve.Length * FeetToMm, 3);
                    }

                    try { entry["widthMm"] = Math.Round(wall.Width * FeetToMm, 3); } catch { }
                }

                elements.Add(entry);
            }

            // Not silent: a truncated candidate set is a real hazard for obstacle data, so it is
            // reported per source.
            if (truncated)
                warnings.Add($"{kind} '{label}': {found.Count} elements matched the categories but only {limit} were " +
                             "returned (limit). The obstacle set is INCOMPLETE - a route computed from a truncated " +
                             "set may pass through real structure. Narrow the Z band or the categories rather than " +
                             "trusting this result.");

            if (boxless > 0)
                warnings.Add($"{kind} '{label}': {boxless} element(s) had no bounding box and were skipped " +
                             "(typically unplaced or fully-hidden instances).");

            if (levelForTrapCheck != null && counters.FramingByBbox > 0)
            {
                warnings.Add(
                    $"BEAM TRAP CHECK ({kind} '{label}', level '{levelForTrapCheck.Name}'): " +
                    $"{counters.FramingByBbox} structural framing element(s) matched by bounding-box Z; " +
                    $"{counters.FramingByLevelId} would have matched by Element.LevelId. " +
                    "docs/26 s4 trap 1 expects the second number to be 0 - if it is not, that note needs revisiting.");
            }

            return new Dictionary<string, object>
            {
                ["kind"] = kind,
                ["name"] = label,
                ["ok"] = true,
                ["instanceId"] = instance != null ? (object)instance.Id.GetValue() : null,
                ["scanned"] = scanned,
                ["outOfBand"] = zRejected,
                ["returned"] = elements.Count,
                ["truncated"] = truncated,
                ["elements"] = elements
            };
        }

        // ---------------------------------------------------------------- rules

        private static string TreatmentFor(Element el)
        {
            // Structural framing is "expensive"; everything else in this command's category set is
            // an element a route must not pass through: blocked.
            if (IsCategory(el, BuiltInCategory.OST_StructuralFraming)) return "expensive";
            return "blocked";
        }

        private static bool IsCategory(Element el, BuiltInCategory bic)
        {
            try { return el.Category != null && el.Category.Id.GetValue() == (int)bic; }
            catch { return false; }
        }

        /// <summary>
        /// All eight corners of a bounding box, mapped through the box's own Transform
        /// (identity when it has none). The caller's source transform may rotate the box, so
        /// min/max across all eight corners is taken afterwards rather than from two corners.
        /// </summary>
        private static XYZ[] CornersOf(BoundingBoxXYZ bb)
        {
            var lo = bb.Min;
            var hi = bb.Max;
            var t = bb.Transform ?? Transform.Identity;

            return new[]
            {
                new XYZ(lo.X, lo.Y, lo.Z), new XYZ(hi.X, lo.Y, lo.Z),
                new XYZ(lo.X, hi.Y, lo.Z), new XYZ(lo.X, lo.Y, hi.Z),
                new XYZ(hi.X, hi.Y, lo.Z), new XYZ(hi.X, lo.Y, hi.Z),
                new XYZ(lo.X, hi.Y, hi.Z), new XYZ(hi.X, hi.Y, hi.Z)
            }.Select(p => t.OfPoint(p)).ToArray();
        }

        // ---------------------------------------------------------------- level / geometry helpers

        /// <summary>
        /// Exact-then-case-insensitive exact match by name; no partial match (a caller asking for
        /// "Level 1" must never silently obtain "Level 1A"'s band). Candidate names listed on a miss.
        /// </summary>
        private Level ResolveLevel(string name)
        {
            var all = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();

            var level = all.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.Ordinal))
                     ?? all.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

            if (level == null)
            {
                var available = string.Join(", ",
                    all.OrderBy(l => l.Elevation).Select(l => $"'{l.Name}'"));
                throw new ArgumentException($"Level '{name}' not found. Levels in this document: {available}.");
            }

            return level;
        }

        /// <summary>
        /// The Level.ProjectElevation of the next HIGHER level, used as the upper edge of a level-derived
        /// Z band.
        /// </summary>
        private double NextLevelElevation(Level level)
        {
            var next = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.ProjectElevation > level.ProjectElevation + 1e-6)
                .OrderBy(l => l.ProjectElevation)
                .FirstOrDefault();

            // Top level in the model: nothing above it, so extend one floor span (13.123 ft, ~4000mm).
            if (next == null)
                return level.ProjectElevation + 13.123359580052494;

            return next.ProjectElevation;
        }

        private static object SafeLevelId(Element el)
        {
            try { return (el.LevelId != null && el.LevelId != ElementId.InvalidElementId) ? (object)el.LevelId.GetValue() : null; }
            catch { return null; }
        }

        private static string ReferenceLevelName(Document doc, Element el)
        {
            try
            {
                var p = el.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                if (p == null || !p.HasValue) return null;
                var id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return null;
                return doc.GetElement(id)?.Name;
            }
            catch { return null; }
        }

        private static string WallFunctionName(Document doc, Wall wall)
        {
            try
            {
                var wt = doc.GetElement(wall.GetTypeId()) as WallType;
                return wt?.Function.ToString();
            }
            catch { return null; }
        }

        private static string TypeNameOf(Document doc, Element el)
        {
            try
            {
                var typeId = el.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) return null;
                return doc.GetElement(typeId)?.Name;
            }
            catch { return null; }
        }

        private static string SafeName(Element el)
        {
            try { return el.Name; } catch { return null; }
        }

        private static object ToMm(XYZ p) => new
        {
            x = Math.Round(p.X * FeetToMm, 3),
            y = Math.Round(p.Y * FeetToMm, 3),
            z = Math.Round(p.Z * FeetToMm, 3)
        };

        // IWaitableExternalEventHandler - reuses the underlying ManualResetEvent consistently.
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Get Obstacles";
        }
    }
}
