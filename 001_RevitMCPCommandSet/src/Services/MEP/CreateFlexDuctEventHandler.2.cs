/*
 * Creates one Revit flexible duct on Revit's API thread as an external event, while another thread
 * waits on a signal. The caller stores a request with SetParameters, raises the event and blocks
 * in WaitForCompletion. Execute checks the points, shape and sizes, and resolves the system type,
 * flex duct type and level. It then converts the points to feet and can snap either end onto a
 * nearby free connector of another element. Unless the request is a dry run, creation, sizing and
 * connecting share one transaction whose Revit failure messages become warnings. Every outcome is
 * left in Result, and the signal is set last.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates a Revit FlexDuct from a polyline, sizes it from the request and
    /// optionally joins its ends to free connectors of existing elements.
    /// </summary>
    public class CreateFlexDuctEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Set at the start of each Execute. The two document properties below read through it, so
        /// any helper that touches _doc only works inside or after an Execute call.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, so a waiting caller is
        /// released on success and on every error path alike.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public bool WaitForCompletion(int timeoutMilliseconds = 12500)
        {
            // Returns false if the timeout passes first. Execute keeps running independently and
            // still writes Result when it ends.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public void ResetCompletion()
        {
            // Must run before the event is raised again. A signal still set from the previous run
            // would otherwise let the next wait return at once, with a stale Result.
            _resetEvent.Reset();
        }

        /// <summary>
        /// The request read by the next Execute. Null makes Execute produce a failure result
        /// instead of creating anything.
        /// </summary>
        public FlexDuctCreationInfo FlexDuctData { get; private set; }
        /// <summary>
        /// Anonymous object. It always carries success, durationMs and warnings, plus one of these:
        /// an error, a dry-run plan, or the created id with metrics.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>One transaction per run: creation, sizing and the optional
        /// connects in a single write.</summary>
        private const string TransactionName = "MCP:create_flex_duct";

        /// <summary>
        /// Floor below which the run is considered degenerate and refused before
        /// anything is written.
        /// </summary>
        private const double MinLengthMm = 50.0;

        /// <summary>
        /// Cap on how far an endpoint may move to meet a connector; the measured
        /// displacement is reported as a warning.
        /// </summary>
        private const double MaxEndSnapMm = 300.0;

        /// <summary>
        /// Adjacent points closer together than this are treated as one point.
        /// </summary>
        private const double DuplicatePointToleranceMm = 0.5;

        public void SetParameters(FlexDuctCreationInfo data)
        {
            FlexDuctData = data;
            // Clearing the signal together with storing the request ties each new request to a
            // fresh wait.
            _resetEvent.Reset();
        }

        public string GetName() => "Create Flex Duct";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Lets the failure result name the transaction only when one was actually started.
            bool txStarted = false;

            try
            {
                FlexDuctCreationInfo info = FlexDuctData
                    ?? throw new ArgumentNullException(nameof(FlexDuctData), "No flex duct data provided");

                if (info.Points == null || info.Points.Count < 2)
                {
                    throw new ArgumentException(
                        $"create_flex_duct requires at least two points; got {info.Points?.Count ?? 0}.");
                }

                // Dropping adjacent duplicates leaves only distinct points.
                List<JZPoint> srcRaw = info.Points;
                // The count is checked again after de-duplication. Three requested points that all
                // sit within tolerance of each other collapse to one and are refused, even though
                // the first check passed.
                List<JZPoint> src = DeduplicateAdjacent(srcRaw);
                if (src.Count < 2)
                {
                    throw new ArgumentException(
                        $"create_flex_duct received {srcRaw.Count} points but only {src.Count} distinct " +
                        $"one(s) after removing adjacent duplicates within {DuplicatePointToleranceMm}mm. Revit " +
                        "counts points the same way (\"duplicate points don't take into account\") and needs two.");
                }

                // Shape is part of the request and decides which sizes are required.
                string shape = (info.Shape ?? "").Trim().ToLowerInvariant();
                // Trimming and lower-casing means " Round " and "RECT" are accepted. A null shape
                // becomes an empty string and is refused here.
                if (shape != "round" && shape != "rect")
                {
                    throw new ArgumentException(
                        "create_flex_duct shape must be \"round\" or \"rect\"; got \"" + info.Shape + "\".");
                }
                if (shape == "round")
                {
                    if (!info.DiameterMm.HasValue)
                        throw new ArgumentException("create_flex_duct requires diameterMm when shape is \"round\".");
                }
                if (shape == "rect")
                {
                    if (!info.WidthMm.HasValue || !info.HeightMm.HasValue)
                        throw new ArgumentException(
                            "create_flex_duct requires BOTH widthMm and heightMm when shape is \"rect\".");
                }

                // ---- resolve element ids FIRST (read-only, outside the transaction).
                // Flex duct type and level have no defaults.
                bool canMep = !string.IsNullOrWhiteSpace(info.SystemTypeId)
                              || !string.IsNullOrWhiteSpace(info.SystemTypeName);
                ElementId systemTypeId = ElementId.InvalidElementId;
                // When neither a system type id nor a name is given, systemTypeId stays
                // InvalidElementId, and that is what FlexDuct.Create receives.
                if (canMep)
                {
                    systemTypeId = ResolveByIdOrName<MechanicalSystemType>(info.SystemTypeId, info.SystemTypeName, "MechanicalSystemType");
                    if (systemTypeId == null)
                        throw new ArgumentException($"No MechanicalSystemType matched. {CandidateList<MechanicalSystemType>()}");
                }
                else
                {
                    warnings.Add(
                        "No systemTypeId/systemTypeName provided; the flex duct will be created without a MEP " +
                        "system assignment (ElementId.InvalidElementId), exactly as create_duct behaves.");
                }

                // An id wins over a name. An id that parses but names an element of another class
                // throws. A blank id and a blank name return null, which is the case these null
                // checks turn into errors.
                var flexTypeId = ResolveByIdOrName<FlexDuctType>(info.FlexDuctTypeId, info.FlexDuctTypeName, "FlexDuctType");
                if (flexTypeId == null)
                    throw new ArgumentException(
                        "create_flex_duct requires flexDuctTypeId or flexDuctTypeName - there is no default. " +
                        "FlexDuctType is a SYSTEM family: it cannot be loaded from a library, so if this document " +
                        "has none, create one under Duct Types or use create_duct instead. " +
                        CandidateList<FlexDuctType>());

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException(
                        "create_flex_duct requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());

                // The type's own cross-section must agree with the declared shape.
                var flexType = _doc.GetElement(flexTypeId) as FlexDuctType;
                // An oval type maps to "oval", which can never equal the validated "round" or
                // "rect", so it is always refused below. A missing element or an unrecognised
                // profile yields null and only adds a warning.
                string typeShape = flexType?.Shape switch
                {
                    ConnectorProfileType.Round => "round",
                    ConnectorProfileType.Rectangular => "rect",
                    ConnectorProfileType.Oval => "oval",
                    _ => null
                };
                if (typeShape != null && typeShape != shape)
                    throw new ArgumentException(
                        $"declared shape \"{shape}\" does not match FlexDuctType " +
                        $"\"{flexType!.Name}\", whose actual cross-section is \"{typeShape}\". A duct type fixes " +
                        "the shape, so this would have produced a run of the wrong section with the size silently " +
                        "not applied. Pass a matching type or change the declared shape.");
                if (typeShape == null)
                    warnings.Add($"FlexDuctType \"{flexType?.Name}\" reports an unrecognised cross-section; the " +
                                 "declared shape is being trusted and sizing may not apply.");

                var level = _doc.GetElement(levelId) as Level;

                // ---- points, in feet, level-datum relative ----------------------
                List<XYZ> p = src.Select(jp => LevelDatum.ToProjectFeet(jp, level)).ToList();

                // Targets are measured against the converted points before any snapping. Every
                // lookup problem returns null with a warning, so a bad connect id leaves that end
                // where it was requested.
                var firstConn = ResolveEndTarget(info.ConnectFromElementId, p[0], "first", warnings);
                var lastConn = ResolveEndTarget(info.ConnectToElementId, p[p.Count - 1], "last", warnings);

                // A connected end replaces its point with the connector's origin
                // and takes the run direction from the connector.
                if (firstConn != null)
                {
                    // 304.8 turns Revit's internal feet into millimetres, so a connector 0.5 ft
                    // away reports a 152 mm move. Moves of 1 mm or less are applied without a
                    // warning.
                    double moveMm = firstConn.Origin.DistanceTo(p[0]) * 304.8;
                    if (moveMm > 1.0)
                        warnings.Add($"first point moved {moveMm:F0}mm onto element {info.ConnectFromElementId}'s connector (cap {MaxEndSnapMm:F0}mm).");
                    p[0] = firstConn.Origin;
                }
                if (lastConn != null)
                {
                    double moveMm = lastConn.Origin.DistanceTo(p[p.Count - 1]) * 304.8;
                    if (moveMm > 1.0)
                        warnings.Add($"last point moved {moveMm:F0}mm onto element {info.ConnectToElementId}'s connector (cap {MaxEndSnapMm:F0}mm).");
                    p[p.Count - 1] = lastConn.Origin;
                }

                // A connected start leaves along the connector's outward axis. A free start
                // follows the first polyline segment.
                XYZ startDirection = firstConn != null
                    ? firstConn.CoordinateSystem.BasisZ
                    : (p[1] - p[0]).Normalize();
                // A connected end arrives against the target's outward axis, hence the negation. A
                // free end follows the last segment.
                XYZ endDirection = lastConn != null
                    ? lastConn.CoordinateSystem.BasisZ.Negate()   // BasisZ faces out of the free port
                    : (p[p.Count - 1] - p[p.Count - 2]).Normalize();

                // Polyline length, taken AFTER the ends have been moved onto any
                // connectors.
                double lengthMm = 0;
                // Example in feet: (0,0,0), (0.1,0,0), (0.1,0.1,0) sums to 30.48 + 30.48 = 60.96
                // mm, which clears the 50 mm floor. With only the first two points the total is
                // 30.48 mm and the request is refused.
                for (int i = 1; i < p.Count; i++)
                    lengthMm += p[i - 1].DistanceTo(p[i]) * 304.8;

                if (lengthMm < MinLengthMm)
                {
                    throw new ArgumentException(
                        $"create_flex_duct polyline is {lengthMm:F1}mm end to end (after moving its ends onto their " +
                        $"connectors), below Gardetec's {MinLengthMm}mm floor. Revit documents no numeric minimum but " +
                        "refuses a run whose \"start and end are too close together\" with a failure that rolls the " +
                        "transaction back, so this is refused here where the message can name the number.");
                }

                // A dry run stops after all reads and checks and writes nothing. It returns the
                // resolved ids, the snapped end points in feet and the sizes that would be set.
                if (info.DryRun)
                {
                    sw.Stop();
                    // plan.shape is the type's own profile, so it is null when that profile was
                    // unrecognised. The created-duct metrics fall back to the declared shape
                    // instead.
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transactionName = (string)null,
                        durationMs = sw.ElapsedMilliseconds,
                        warnings,
                        plan = new
                        {
                            systemTypeId = canMep ? systemTypeId.GetValue().ToString() : null,
                            flexDuctTypeId = flexTypeId.GetValue().ToString(),
                            levelId = levelId.GetValue().ToString(),
                            shape = typeShape,
                            pointCount = p.Count,
                            pointsCollapsed = srcRaw.Count - src.Count,
                            lengthMm,
                            start = new { x = p[0].X, y = p[0].Y, z = p[0].Z },
                            end = new { x = p[p.Count - 1].X, y = p[p.Count - 1].Y, z = p[p.Count - 1].Z },
                            sizeParamsFeet = BuildSizeParamsFeet(info, shape)
                        }
                    };
                    return;
                }

                // ---- the ONE write: create + size (+ optional connects) ---------
                using var tx = new Transaction(_doc, TransactionName);
                tx.Start();
                // Set immediately after Start, so an exception thrown by Start itself leaves the
                // failure result without a transaction name.
                txStarted = true;
                // Installed before any change, so failures raised during creation, sizing,
                // connecting and commit all reach the same capture.
                var capture = InstallFailureHandling(tx);

                try
                {
                    var flex = FlexDuct.Create(_doc,
                        systemTypeId ?? ElementId.InvalidElementId,
                        flexTypeId, levelId, startDirection, endDirection, p);
                    if (flex == null)
                        throw new InvalidOperationException(
                            "FlexDuct.Create returned null. " + DescribeCaptured(capture));

                    // Sizing catches its own errors as warnings. A size that cannot be set
                    // therefore still leaves the duct in the transaction and lets it commit.
                    ApplySizing(flex, info, shape, warnings);

                    var connected = new List<string>();
                    // Each call records "first" or "last" in connected only when ConnectTo
                    // returned normally. That list decides which ends are verified after commit.
                    TryConnectEnd(flex, firstConn, first: true, p[0], warnings, connected);
                    TryConnectEnd(flex, lastConn, first: false, p[p.Count - 1], warnings, connected);

                    // Drain what Revit reported during this transaction before commit.
                    DrainFailures(capture, warnings);

                    // Commit runs Revit's failure processing, which can undo joins or the whole
                    // change. That is why the status is checked and the ends are re-read
                    // afterwards.
                    TransactionStatus committed = tx.Commit();
                    // Failures reported while committing are drained as well.
                    DrainFailures(capture, warnings);
                    if (committed != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            $"Revit did not commit the flex duct (status {committed}); nothing was created. " +
                            DescribeCaptured(capture));

                    // Read what each end actually recorded AFTER the write.
                    var connectedEnds = new List<string>();
                    var notConnectedEnds = new List<string>();
                    var ends = new[]
                    {
                        (name: "first", pt: p[0], want: firstConn),
                        (name: "last", pt: p[p.Count - 1], want: lastConn)
                    };
                    foreach (var end in ends)
                    {
                        // Ends that were never requested, or whose join already failed before
                        // commit, are skipped. They already carry a warning and count in neither
                        // list.
                        if (end.want == null || !connected.Contains(end.name)) continue;
                        var targetId = end.want.Owner.Id;
                        // The flex end connector nearest the end point stands for that end, the
                        // same rule TryConnectEnd used to pick it before commit.
                        var port = EndConnectors(flex)
                            .OrderBy(c => c.Origin.DistanceTo(end.pt))
                            .FirstOrDefault();
                        // A join counts only if one of the port's references is an end or curve
                        // connector whose owner is the target element. A join to some other
                        // element is reported as dropped.
                        if (port != null && port.IsConnected && port.AllRefs.Cast<Connector>().Any(r =>
                                (r.ConnectorType == ConnectorType.End || r.ConnectorType == ConnectorType.Curve)
                                && r.Owner != null && r.Owner.Id == targetId))
                        {
                            connectedEnds.Add(end.name);
                        }
                        else
                        {
                            notConnectedEnds.Add(end.name);
                            warnings.Add($"connect {end.name}: Revit dropped the join to element {targetId.GetValue()} at " +
                                         "commit; this end is NOT connected.");
                        }
                    }

                    sw.Stop();
                    // connectableEnds counts only ends that joined before commit. So connectedEnds
                    // lower than connectableEnds means Revit undid a join during commit.
                    Result = new
                    {
                        success = true,
                        createdElementIds = new[] { flex.Id.GetValue().ToString() },
                        transactionName = TransactionName,
                        durationMs = sw.ElapsedMilliseconds,
                        warnings,
                        metrics = new
                        {
                            pointCount = p.Count,
                            lengthMm,
                            shape = typeShape ?? shape,
                            connectedEnds = connectedEnds.Count,
                            connectableEnds = connectedEnds.Count + notConnectedEnds.Count,
                            notConnectedEnds
                        }
                    };
                }
                catch (Exception)
                {
                    DrainFailures(capture, warnings);
                    // After a failed commit the status is no longer Started, so only a transaction
                    // still open is rolled back here. The using declaration disposes it either
                    // way.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    // Rethrown so the outer handler builds the failure result. Warnings gathered
                    // so far, including the drained Revit messages, are kept in it.
                    throw;
                }

            }
            catch (Exception ex)
            {
                sw.Stop();
                // Validation errors land here too, before any transaction exists, so their
                // transactionName is null.
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    transactionName = txStarted ? TransactionName : null,
                    durationMs = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on every path, including thrown validation errors, so WaitForCompletion
                // never waits on a run that has already ended.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Drops null points and points that duplicate the one before within
        /// <see cref="DuplicatePointToleranceMm"/>.
        /// </summary>
        private static List<JZPoint> DeduplicateAdjacent(List<JZPoint> src)
        {
            var result = new List<JZPoint>();
            foreach (var p in src)
            {
                // Null entries are skipped. A list made only of nulls yields an empty result,
                // which the caller's two-point check then refuses.
                if (p == null) continue;
                if (result.Count == 0) { result.Add(p); continue; }
                var prev = result[result.Count - 1];
                double dx = p.X - prev.X, dy = p.Y - prev.Y, dz = p.Z - prev.Z;
                // Each point is compared with the last kept point, not the last one seen. For x =
                // 0, 0.3, 0.6 the 0.3 is within 0.5 of 0 and dropped, but 0.6 is kept. Coordinates
                // are compared as given, before conversion to feet.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > DuplicatePointToleranceMm)
                    result.Add(p);
            }
            return result;
        }

        private static object BuildSizeParamsFeet(FlexDuctCreationInfo info, string shape)
        {
            // Mirrors the sizes ApplySizing would write, in feet. A 200 mm diameter becomes about
            // 0.656 ft. Execute has already required the shape's own sizes, so the zero default is
            // not used for them.
            if (shape == "round")
                return new { diameterFt = info.DiameterMm.GetValueOrDefault() / 304.8 };
            return new { widthFt = info.WidthMm.GetValueOrDefault() / 304.8, heightFt = info.HeightMm.GetValueOrDefault() / 304.8 };
        }

        /// <summary>
        /// Sets the size parameters AFTER creation. Each shape writes only its
        /// own parameters; a sizing failure is reported as a warning.
        /// </summary>
        private static void ApplySizing(FlexDuct flex, FlexDuctCreationInfo info, string shape, List<string> warnings)
        {
            // Any exception from a parameter write becomes a single warning. Writes that already
            // succeeded, such as the width before a failing height, stay in place.
            try
            {
                if (shape == "round")
                {
                    SetLength(flex, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, info.DiameterMm, "diameterMm", warnings);
                }
                else
                {
                    SetLength(flex, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, info.WidthMm, "widthMm", warnings);
                    SetLength(flex, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, info.HeightMm, "heightMm", warnings);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"flex duct created but sizing failed: {ex.Message}");
            }
        }

        private static void SetLength(FlexDuct flex, BuiltInParameter bip, double? mm, string field, List<string> warnings)
        {
            // A size that was not supplied leaves that parameter as the duct was created.
            if (!mm.HasValue) return;
            var p = flex.get_Parameter(bip);
            if (p == null)
            {
                warnings.Add($"flex duct has no {bip} parameter; {field} not applied.");
                return;
            }
            if (p.IsReadOnly)
            {
                warnings.Add($"{bip} is read-only on this flex duct; {field} not applied.");
                return;
            }
            // Revit stores lengths in feet, so 304.8 mm is written as 1.0.
            p.Set(mm.Value / 304.8);
        }

        /// <summary>
        /// Best-effort end connection: the FlexDuct was created either way and a
        /// refused join is REPORTED, not turned into a failure. The free end
        /// connector nearest the requested end is joined to the target connector.
        /// </summary>
        private void TryConnectEnd(FlexDuct flex, Connector best, bool first, XYZ endPoint,
            List<string> warnings, List<string> connected)
        {
            // Null means no target was requested or resolved. Nothing is joined and nothing is
            // recorded in connected.
            if (best == null) return;
            string end = first ? "first" : "last";
            try
            {
                // Already connected ends are excluded, so the call for the last end cannot pick
                // the end the first call just joined.
                var freeConns = EndConnectors(flex).Where(c => !c.IsConnected).ToList();
                if (freeConns.Count == 0)
                {
                    warnings.Add($"connect {end}: the flex duct exposes no free end connector.");
                    return;
                }
                var mine = freeConns.OrderBy(c => c.Origin.DistanceTo(endPoint)).First();

                // Measured before joining and only reported; a gap over 1 mm becomes a warning
                // after the join.
                double snapMm = best.Origin.DistanceTo(mine.Origin) * 304.8;
                mine.ConnectTo(best);

                // Joined connectors should face each other; a large deviation is
                // reported rather than blocked.
                double facingDeg = best.CoordinateSystem.BasisZ.AngleTo(mine.CoordinateSystem.BasisZ)
                    * 180.0 / Math.PI;
                // Example: a 172° angle is within 15° of 180° and passes, while 150° adds the
                // warning. The join is kept in both cases.
                if (Math.Abs(facingDeg - 180.0) > 15.0)
                    warnings.Add($"connect {end}: connectors joined but face {facingDeg:F0}° apart, not ~180°. " +
                                 "Revit reports this as connected and may drop it when the system re-solves.");

                if (snapMm > 1.0) warnings.Add($"connect {end}: connectors were {snapMm:F1}mm apart when joined.");
                // Reached only when ConnectTo and the checks above did not throw, which is what
                // the post-commit verification relies on.
                connected.Add(end);
            }
            catch (Exception ex)
            {
                warnings.Add($"connect {end} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves a connectElementId to the free connector nearest the given
        /// point. Every problem is reported as a warning and yields null.
        /// </summary>
        private Connector ResolveEndTarget(string elementIdText, XYZ near, string end, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(elementIdText)) return null;
            // The id must parse as a 32-bit integer. Unlike ResolveByIdOrName, a bad id here only
            // adds a warning and never stops the request.
            if (!int.TryParse(elementIdText.Trim(), out int idn))
            {
                warnings.Add($"connect {end}: \"{elementIdText}\" is not an element id.");
                return null;
            }
            var host = _doc.GetElement(new ElementId((long)idn));
            if (host == null)
            {
                warnings.Add($"connect {end}: no element with id {elementIdText}.");
                return null;
            }
            // Only connectors not yet joined are considered, and the one closest to the requested
            // end point wins.
            var best = FreeConnectorsOf(host).OrderBy(c => c.Origin.DistanceTo(near)).FirstOrDefault();
            if (best == null)
            {
                warnings.Add($"connect {end}: element {elementIdText} has no free connector " +
                             "(it may not be a connector-based MEP family, or every connector is already joined).");
                return null;
            }
            double mm = best.Origin.DistanceTo(near) * 304.8;
            // Example: a connector 250 mm away is accepted, and the end later moves onto it. At
            // 320 mm it is refused, so the end is neither moved nor joined.
            if (mm > MaxEndSnapMm)
            {
                warnings.Add($"connect {end}: element {elementIdText}'s nearest free connector is {mm:F0}mm from the " +
                             $"{end} point, beyond Gardetec's {MaxEndSnapMm:F0}mm cap; the end is not moved and not joined.");
                return null;
            }
            return best;
        }

        /// <summary>
        /// The end connectors of the strip.
        /// </summary>
        private static List<Connector> EndConnectors(FlexDuct flex)
        {
            var set = flex.ConnectorManager?.Connectors;
            if (set == null) return new List<Connector>();
            // Only End connectors are kept, so the lookups and post-commit checks deal with the
            // run's two ends alone.
            return set.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToList();
        }

        private static List<Connector> FreeConnectorsOf(Element e)
        {
            ConnectorSet set = null;
            // Family instances expose connectors through their MEP model and MEP curves expose
            // them directly. Any other element yields an empty list, which the caller reports as
            // having no free connector.
            if (e is FamilyInstance fi) set = fi.MEPModel?.ConnectorManager?.Connectors;
            else if (e is MEPCurve mc) set = mc.ConnectorManager?.Connectors;
            if (set == null) return new List<Connector>();
            return set.Cast<Connector>().Where(c => !c.IsConnected).ToList();
        }

        /// <summary>
        /// Installs a capturing failure preprocessor on the transaction and clears
        /// failures after a rollback.
        /// </summary>
        private static CapturingFailurePreprocessor InstallFailureHandling(Transaction tx)
        {
            var capture = new CapturingFailurePreprocessor();
            var opts = tx.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(capture);
            // Failures left from a rolled-back attempt are cleared rather than kept pending on the
            // document.
            opts.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(opts);
            return capture;
        }

        /// <summary>
        /// Moves what the preprocessor has captured so far into the warnings list,
        /// de-duplicated, with the "Revit:" tag.
        /// </summary>
        private static void DrainFailures(CapturingFailurePreprocessor capture, List<string> warnings)
        {
            if (capture == null) return;
            foreach (var m in capture.Messages)
            {
                var tagged = "Revit: " + m;
                // The same capture is drained before commit, after commit and on error, so a
                // message already present is not added a second time.
                if (!warnings.Contains(tagged)) warnings.Add(tagged);
            }
        }

        private static string DescribeCaptured(CapturingFailurePreprocessor capture)
        {
            // Appended to error messages, so a null create or a refused commit carries Revit's own
            // explanation when one was captured.
            if (capture == null || capture.Messages.Count == 0) return "Revit reported no failure message.";
            return "Revit reported: " + string.Join(" | ", capture.Messages);
        }

        private ElementId ResolveByIdOrName<T>(string id, string name, string label) where T : Element
        {
            // The id takes precedence, and the name is consulted only when the id is blank.
            if (!string.IsNullOrWhiteSpace(id))
            {
                if (!int.TryParse(id.Trim(), out int idn))
                    throw new ArgumentException($"{label}Id '{id}' is not a valid integer element id. {CandidateList<T>()}");
                var byId = _doc.GetElement(new ElementId((long)idn)) as T;
                if (byId == null)
                    throw new ArgumentException($"No {label} found with id '{id}'. {CandidateList<T>()}");
                return byId.Id;
            }
            // Null only when both inputs are blank; each caller decides whether that is an error.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The name match ignores case, and the first match in collector order wins when
            // several elements share a name.
            var byName = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (byName == null)
                throw new ArgumentException($"No {label} named '{name}'. {CandidateList<T>()}");
            return byName.Id;
        }

        private string CandidateList<T>() where T : Element
        {
            // Distinct names, sorted and capped at ten, keep the error messages short in large
            // documents.
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e.Name).Distinct().OrderBy(n => n).Take(10).ToList();
            if (names.Count == 0) return $"This document contains no {typeof(T).Name}.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}.";
        }
    }
}
