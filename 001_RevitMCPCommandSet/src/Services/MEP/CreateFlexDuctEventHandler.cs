/*
 * Turns a request of level-relative points, a shape, sizes, a type, a level and an optional system
 * into one Revit flex duct, and reports the outcome through a fidelity envelope stored in Result.
 * The caller passes the request through SetParameters, raises the external event and waits on
 * WaitForCompletion. Revit then runs Execute, which validates and deduplicates the points and
 * resolves the named elements. It can snap either end onto a nearby free connector, then either
 * returns a dry-run plan or creates, sizes, joins and verifies the run inside one transaction.
 * Every outcome, failures included, ends by signalling the wait handle.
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
    /// create_flex_duct: creates a Revit.Mechanical.FlexDuct.
    ///
    /// FlexDuct is a Revit SYSTEM FAMILY: it has no .rfa and cannot be loaded into a
    /// project, so the flex duct type must already exist in the document.
    ///
    /// Sizes are required: with strict:true a missing size is recorded as missing,
    /// never defaulted.
    ///
    /// The points are level-relative and are converted to project feet through
    /// Utils.LevelDatum.ToProjectFeet.
    ///
    /// When an element to connect to is named, an endpoint within the cap of that
    /// element's nearest free connector is moved onto the connector's origin and
    /// joined; otherwise the endpoint is left where it is and a warning says why.
    /// </summary>
    public class CreateFlexDuctEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block on every path, so a thread
        /// blocked in WaitForCompletion is released even when the command throws.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Returns false when the 12,500 ms default passes before Execute has finished; Result only
        /// holds this request's outcome after a true return.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 12_500) => _resetEvent.WaitOne(timeoutMilliseconds);

        public void ResetCompletion() => _resetEvent.Reset();

        public FlexDuctCreationInfo FlexDuctData { get; private set; }
        public object Result { get; private set; }

        private const string TransactionName = "MCP:create_flex_duct";

        // Floor on the run length. Revit documents no numeric minimum; this one is
        // where the message can name it.
        private const double MinLengthMm = 50.0;
        /// <summary>
        /// The furthest an endpoint may be moved onto a host connector. ResolveEndTarget rejects a
        /// connector farther away: with a connector 250 mm from the point, the end is moved and
        /// joined, while at 350 mm it stays in place with a warning.
        /// </summary>
        private const double MaxEndSnapMm = 300.0;
        // Adjacent points closer than this are dropped; see DeduplicateAdjacent below.
        private const double DuplicatePointToleranceMm = 0.5;

        /// <summary>
        /// Set at the start of each Execute. _uiDoc and _doc read through it, so the helpers that
        /// use _doc only work while Execute is running against whichever document is active at that
        /// moment.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resetting here clears the signal left by the previous run, so the next wait blocks until
        /// this request's Execute finishes instead of returning at once.
        /// </summary>
        public void SetParameters(FlexDuctCreationInfo data) { FlexDuctData = data; _resetEvent.Reset(); }
        public string GetName() => "Create Flex Duct";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            var ledger = new FidelityLedger(true);
            // Stays null until the transaction starts, which is why the envelope builders pass
            // failures?.All. opened and committed likewise feed the transaction label reported on
            // success and on error.
            FidelityFailureCollector failures = null;
            bool opened = false, committed = false;
            string createdId = null;
            object summary = null;

            try
            {
                var info = FlexDuctData ?? throw new ArgumentNullException(nameof(FlexDuctData), "No flex duct data provided");

                // The request's strict flag replaces the constructor's value before any entry is
                // recorded, so the missing-size handling below follows the caller's choice.
                ledger.Strict = info.Strict;

                // This count includes null entries, so one point plus one null passes here and is
                // caught after deduplication instead.
                if (info.Points == null || info.Points.Count < 2)
                    throw new ArgumentException($"create_flex_duct requires at least two points; got {info.Points?.Count ?? 0}.");

                // Deduplicate before anything else touches the points, so that adjacent
                // duplicates never reach the API.
                var points = DeduplicateAdjacent(info.Points);
                // Example: (0,0,0), (0.3,0,0) and (0.4,0,0) collapse to a single point, because
                // both later points lie within 0.5 of the first kept point, so the request fails
                // here.
                if (points.Count < 2)
                    throw new ArgumentException(
                        $"create_flex_duct received {info.Points.Count} points but only {points.Count} distinct " +
                        $"one(s) after removing adjacent duplicates within {DuplicatePointToleranceMm}mm. Revit " +
                        $"counts points the same way (\"duplicate points don't take into account\") and needs two.");

                // Trimmed and lower-cased, so " Round " is accepted as round; a null shape becomes
                // an empty string and is rejected.
                var shape = (info.Shape ?? "").Trim().ToLowerInvariant();
                if (shape != "round" && shape != "rect")
                    throw new ArgumentException($"create_flex_duct shape must be \"round\" or \"rect\"; got \"{info.Shape}\".");

                // Missing sizes do not throw here. Each one is recorded in the ledger, and what
                // that record means for the create is left to the ledger and the later refusal
                // check.
                var missing = MissingSizes(info, shape);
                foreach (var gap in missing)
                    ledger.Missing(gap.param.ToString(), gap.name,
                        $"{gap.name} is required for a {shape} flex duct: with strict:true a size is never defaulted (docs/48 section 1.2).");

                // --- resolve -------------------------------------------------
                var systemRequested = !string.IsNullOrWhiteSpace(info.SystemTypeId)
                                   || !string.IsNullOrWhiteSpace(info.SystemTypeName);
                // Only a system that is asked for gets resolved. An id that is not an integer, or
                // an id or name with no match, throws from ResolveByIdOrName with the available
                // names listed.
                var systemTypeId = ElementId.InvalidElementId;
                if (systemRequested)
                {
                    systemTypeId = ResolveByIdOrName<MechanicalSystemType>(info.SystemTypeId, info.SystemTypeName, "MechanicalSystemType");
                    if (systemTypeId == null)
                        throw new ArgumentException(
                            $"No MechanicalSystemType matched. {CandidateList<MechanicalSystemType>()}");
                }
                else
                {
                    warnings.Add("No systemTypeId/systemTypeName provided; the flex duct will be created without a MEP " +
                                 "system assignment (ElementId.InvalidElementId), exactly as create_duct behaves.");
                }

                // The flex duct TYPE is mandatory. A FlexDuctType is a SYSTEM FAMILY:
                // it cannot come from a library.
                var flexTypeId = ResolveByIdOrName<FlexDuctType>(info.FlexDuctTypeId, info.FlexDuctTypeName, "FlexDuctType");
                // Unlike the system, the type and level have no fallback. ResolveByIdOrName
                // returns null only when neither an id nor a name was given, and that null becomes
                // an error here.
                if (flexTypeId == null)
                    throw new ArgumentException(
                        "create_flex_duct requires flexDuctTypeId or flexDuctTypeName - there is no default. " +
                        "FlexDuctType is a SYSTEM family: it cannot be loaded from a library, so if this document " +
                        "has none, create one under Duct Types or use create_duct instead. " + CandidateList<FlexDuctType>());

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException(
                        "create_flex_duct requires levelId or levelName - there is no default level. " + CandidateList<Level>());

                var flexType = _doc.GetElement(flexTypeId) as FlexDuctType;
                // MEPCurveType.Shape is the cross-section of the chosen duct TYPE.
                // A declared shape that disagrees with it would produce the wrong
                // section, so it is checked.
                string actualShape = flexType?.Shape switch
                {
                    ConnectorProfileType.Round => "round",
                    ConnectorProfileType.Rectangular => "rect",
                    ConnectorProfileType.Oval => "oval",
                    _ => null
                };
                // An oval type therefore fails against either declared shape, and a round type
                // fails against rect. Only an unrecognised profile falls through to the warning
                // below.
                if (actualShape != null && actualShape != shape)
                    throw new ArgumentException(
                        $"declared shape \"{shape}\" does not match FlexDuctType \"{flexType.Name}\", whose actual cross-section is " +
                        $"\"{actualShape}\". A duct type fixes the shape, so this would have produced a run of the wrong section " +
                        $"with the size silently not applied. Pass a matching type or change the declared shape.");
                if (actualShape == null)
                    warnings.Add($"FlexDuctType \"{flexType?.Name}\" reports an unrecognised cross-section; the declared shape is " +
                                 $"being trusted and sizing may not apply.");

                // --- points: level-relative -> project feet -------------------
                Level level = _doc.GetElement(levelId) as Level;
                // Conversion happens after deduplication, so the duplicate tolerance applies to
                // the request's own coordinates, not to project feet.
                var pts = points.Select(p => LevelDatum.ToProjectFeet(p, level)).ToList();

                // --- endpoint connecting --------------------------------------
                // A point within the cap of the nominated element's connector is
                // MOVED onto that connector, and the move is reported as a warning.
                Connector first = ResolveEndTarget(info.ConnectFromElementId, pts[0], "first", warnings);
                Connector last = ResolveEndTarget(info.ConnectToElementId, pts[pts.Count - 1], "last", warnings);
                if (first != null)
                {
                    // The distance is only reported above 1 mm, so an end already sitting on the
                    // connector snaps without noise. The point is replaced either way, so the run
                    // starts exactly at the connector origin.
                    var moved = ParameterUnitHelper.FeetToMillimeters(first.Origin.DistanceTo(pts[0]));
                    if (moved > 1.0)
                        warnings.Add($"first point moved {moved:F0}mm onto element {info.ConnectFromElementId}'s connector (cap {MaxEndSnapMm:F0}mm).");
                    pts[0] = first.Origin;
                }
                if (last != null)
                {
                    var moved = ParameterUnitHelper.FeetToMillimeters(last.Origin.DistanceTo(pts[pts.Count - 1]));
                    if (moved > 1.0)
                        warnings.Add($"last point moved {moved:F0}mm onto element {info.ConnectToElementId}'s connector (cap {MaxEndSnapMm:F0}mm).");
                    pts[pts.Count - 1] = last.Origin;
                }

                // Tangents from the connector faces when connecting, so the run
                // leaves the host normal to its face; otherwise along the end segments.
                XYZ startTangent = first != null ? first.CoordinateSystem.BasisZ : (pts[1] - pts[0]).Normalize();
                // A connector's BasisZ points out of its host, so the start uses it as is to leave
                // the host, while the end negates it so the run arrives moving into the host. Ends
                // that are not connecting use the direction of the first or last segment.
                XYZ endTangent = last != null ? last.CoordinateSystem.BasisZ.Negate() : (pts[pts.Count - 1] - pts[pts.Count - 2]).Normalize();

                // Polyline length from the points actually passed to the API.
                double lengthMm = 0.0;
                // Sums the straight segments in millimetres after the ends were snapped. For
                // example, points 30 mm apart three times along a line give 60 mm and pass,
                // whereas a single 40 mm segment is refused below the 50 mm floor.
                for (int i = 1; i < pts.Count; i++)
                    lengthMm += ParameterUnitHelper.FeetToMillimeters(pts[i - 1].DistanceTo(pts[i]));
                if (lengthMm < MinLengthMm)
                    throw new ArgumentException(
                        $"create_flex_duct polyline is {lengthMm:F1}mm end to end (after moving its ends onto their " +
                        $"connectors), below Gardetec's {MinLengthMm}mm floor. Revit documents no numeric minimum but " +
                        $"refuses a run whose \"start and end are too close together\" with a failure that rolls the transaction back, so this is refused here where the message can name the number.");

                // --- provenance (strict refusal before commit) ----------------
                var provenance = new ProvenanceWriter(_doc, ledger).Prepare(
                    info.Provenance, "provenance");

                // Provenance is prepared just above, before either branch, so its strict checks
                // reach the ledger in time. The dry run returns before the refusal check, so a
                // preview is still produced for a request that would be refused, with the ledger's
                // findings carried in the envelope.
                if (info.DryRun)
                {
                    // Under strict:false, each missing size is also flagged as an assumed type
                    // default, so the preview says what the real call would fall back to.
                    if (!ledger.Strict)
                        foreach (var gap in missing)
                            ledger.Raise("ASSUMED_TYPE_DEFAULT", gap.name + " was not given: with strict:false the real call would use the type default.",
                                         null, gap.name, gap.param.ToString(), null, null, null, default(double?), null);

                    sw.Stop();
                    var preview = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    preview.AddWarnings(warnings);
                    // The plan reports the resolved ids and the type's actual shape (null if
                    // unrecognised). It also gives the number of dropped entries, which counts
                    // null points skipped by deduplication, the snapped end coordinates in project
                    // feet, and the sizes converted to feet.
                    preview.Extras["plan"] = new
                    {
                        systemTypeId = systemRequested ? ElementIdExtensions.GetValue(systemTypeId).ToString() : null,
                        flexDuctTypeId = ElementIdExtensions.GetValue(flexTypeId).ToString(),
                        levelId = ElementIdExtensions.GetValue(levelId).ToString(),
                        shape = actualShape,
                        pointCount = pts.Count,
                        pointsRemovedAsDuplicates = info.Points.Count - points.Count,
                        lengthMm,
                        first = new { x = pts[0].X, y = pts[0].Y, z = pts[0].Z },
                        last = new { x = pts[pts.Count - 1].X, y = pts[pts.Count - 1].Y, z = pts[pts.Count - 1].Z },
                        sizeParametersFeet = BuildSizeParamsFeet(info, shape)
                    };
                    if (provenance.Count > 0)
                        preview.Extras["provenance"] = provenance.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = preview.Complete();
                    return;
                }

                // A refusal recorded in the ledger stops the create before the
                // transaction starts.
                if (ledger.HasRefusal)
                {
                    // No transaction is opened on this path, so Txn stays null and the document is
                    // not touched.
                    sw.Stop();
                    var refused = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    refused.AddWarnings(warnings);
                    Result = refused.Complete();
                    return;
                }

                // Creation, sizing, the mark, provenance and both joins all happen inside this one
                // transaction, so a rollback removes all of them together.
                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    opened = true;
                    // Installed right after Start so that failures Revit raises during creation
                    // and commit are captured for the envelope.
                    failures = FidelityFailureCollector.Install(t);
                    try
                    {
                        // When no system was asked for, systemTypeId is still InvalidElementId, so
                        // the run is created without a system assignment, as the earlier warning
                        // states.
                        var flex = FlexDuct.Create(_doc, systemTypeId, flexTypeId, levelId, startTangent, endTangent, pts);
                        if (flex == null)
                            throw new InvalidOperationException("FlexDuct.Create returned null.");
                        // Captured before commit, but only added to the envelope when committed is
                        // true, so a rolled-back run never reports an id.
                        createdId = StrictParameterWrite.IdOf(flex);

                        var writes = new StrictWriteSet();
                        ApplySizing(flex, info, shape, writes, ledger);
                        StrictParameterWrite.SetMark(writes, ledger, flex, info.Mark);
                        provenance.Apply(writes, flex);

                        // Host snapshots are taken after the duct is created and sized but before
                        // the joins, so the later comparison covers any change the connects make
                        // to the host elements.
                        var hostBefore = first?.Owner != null ? StrictParameterWrite.Snapshot(first.Owner) : null;
                        var hostBefore2 = last?.Owner != null ? StrictParameterWrite.Snapshot(last.Owner) : null;

                        var attached = new List<string>();
                        TryConnectEnd(flex, first, first: true, pts[0], warnings, attached);
                        TryConnectEnd(flex, last, first: false, pts[pts.Count - 1], warnings, attached);

                        // The written sizes, mark and provenance, and both host snapshots, are
                        // checked before CommitOrRollBack, so their ledger findings can still
                        // decide whether the transaction commits.
                        StrictParameterWrite.Verify(_doc, writes, ledger);
                        StrictParameterWrite.VerifyUnchanged(ledger, hostBefore);
                        StrictParameterWrite.VerifyUnchanged(ledger, hostBefore2);
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);

                        if (committed)
                        {
                            var onHost = new List<string>();
                            var notOnHost = new List<string>();
                            // Only ends that were both targeted and joined by TryConnectEnd are
                            // checked. Ends with no target, or whose join threw, are skipped and
                            // count in neither total.
                            var ends = new[] { ("first", pts[0], first), ("last", pts[pts.Count - 1], last) };
                            foreach (var (which, pt, target) in ends)
                            {
                                if (target == null || !attached.Contains(which))
                                    continue;
                                // Judge the join from the FlexDuct's own connector
                                // on that end after commit.
                                var mine = EndConnectors(flex)
                                    .OrderBy(c => c.Origin.DistanceTo(pt))
                                    .FirstOrDefault();
                                // A join counts only if the duct's end connector nearest that
                                // point is connected and one of its references is an end or curve
                                // connector owned by the target element. Otherwise the end is
                                // listed as not connected and a warning is added.
                                var confirmed = mine != null && mine.IsConnected &&
                                    mine.AllRefs.Cast<Connector>().Any(r =>
                                        (r.ConnectorType == ConnectorType.End || r.ConnectorType == ConnectorType.Curve) &&
                                        r.Owner != null && r.Owner.Id == target.Owner.Id);
                                if (confirmed) onHost.Add(which);
                                else
                                {
                                    notOnHost.Add(which);
                                    warnings.Add($"connect {which}: Revit dropped the join to element {ElementIdExtensions.GetValue(target.Owner.Id)} at " +
                                        $"commit; this end is NOT connected.");
                                }
                            }
                            // endpointsRequested counts only the ends that were joined before
                            // commit, so when a connect attempt already failed, fewer requested
                            // ends are shown than were named.
                            summary = new
                            {
                                pointCount = pts.Count,
                                lengthMm,
                                shape = actualShape ?? shape,
                                endpointsConnectedToHost = onHost.Count,
                                endpointsRequested = onHost.Count + notOnHost.Count,
                                endpointsNotConnected = notOnHost
                            };
                        }
                    }
                    catch (Exception)
                    {
                        // Rolls back only a transaction that is still open, since CommitOrRollBack
                        // may already have ended it, then rethrows so the outer handler builds the
                        // error envelope.
                        if (t.GetStatus() == TransactionStatus.Started)
                            t.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, opened, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                // The element id is listed only for a committed run. Failures captured during the
                // transaction are folded in after the warnings and the summary.
                if (committed)
                    env.ElementIds.Add(createdId);
                env.AddWarnings(warnings);
                if (summary != null)
                    env.Extras["summary"] = summary;
                env.AbsorbCaptured(failures?.All, 60);
                Result = env.Complete();
            }
            catch (Exception ex)
            {
                // Any exception ends here, whether from validation or rethrown from the
                // transaction block. Its message becomes Error, and the label still reflects
                // whether a transaction had been opened.
                sw.Stop();
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, opened, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(failures?.All, 60);
                Result = env.Complete();
            }
            finally
            {
                // Signalled on every path, including the early returns for dry runs and refusals,
                // so the waiting caller is never left to time out after a finished run.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Drops each point that sits within the duplicate tolerance of the one
        /// before it, keeping the first of every run. Null points are skipped.
        /// Returns a new list; the caller's is untouched.
        /// </summary>
        private static List<JZPoint> DeduplicateAdjacent(List<JZPoint> src)
        {
            // Each point is compared with the last one kept, not the raw previous one. For
            // (0,0,0), (0.4,0,0), (0.8,0,0), the second is dropped and the third, 0.8 from the
            // first, is kept.
            var kept = new List<JZPoint>();
            foreach (var p in src)
            {
                if (p == null) continue;
                if (kept.Count == 0)
                {
                    kept.Add(p);
                    continue;
                }
                var prev = kept[kept.Count - 1];
                var dx = p.X - prev.X;
                var dy = p.Y - prev.Y;
                var dz = p.Z - prev.Z;
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) <= DuplicatePointToleranceMm)
                    continue;
                kept.Add(p);
            }
            return kept;
        }

        /// <summary>Width and height are required for a rectangular duct even though
        /// Revit would substitute the type default. Round takes a diameter instead.
        /// Empty when all are present.</summary>
        private static List<(BuiltInParameter param, string name)> MissingSizes(FlexDuctCreationInfo info, string shape)
        {
            // shape is already validated, so the else branch is the rectangular case. A rect
            // request with neither size yields two entries, width first.
            var gaps = new List<(BuiltInParameter, string)>();
            if (shape == "round")
            {
                if (!info.DiameterMm.HasValue)
                    gaps.Add((BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "diameterMm"));
            }
            else
            {
                if (!info.WidthMm.HasValue)
                    gaps.Add((BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "widthMm"));
                if (!info.HeightMm.HasValue)
                    gaps.Add((BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "heightMm"));
            }
            return gaps;
        }

        /// <summary>
        /// Used only for the dry-run plan. A rect request with just one of width or height gives an
        /// empty object, as does a round one without a diameter; a 200 mm diameter appears as about
        /// 0.656 feet.
        /// </summary>
        private static object BuildSizeParamsFeet(FlexDuctCreationInfo info, string shape)
        {
            if (shape == "round")
                return info.DiameterMm.HasValue
                    ? (object)new { diameter = ParameterUnitHelper.MillimetersToFeet(info.DiameterMm.Value) }
                    : new { };
            if (info.WidthMm.HasValue && info.HeightMm.HasValue)
                return new { width = ParameterUnitHelper.MillimetersToFeet(info.WidthMm.Value),
                             height = ParameterUnitHelper.MillimetersToFeet(info.HeightMm.Value) };
            return new { };
        }

        /// <summary>
        /// Size by cross-section: DIAMETER for round, WIDTH+HEIGHT for rect, each
        /// strict-written as a length.
        /// </summary>
        private static void ApplySizing(FlexDuct flex, FlexDuctCreationInfo info, string shape, StrictWriteSet writes, FidelityLedger ledger)
        {
            // Passes the nullable sizes through unchanged, so handling of a missing value is left
            // to ApplyLength and the ledger, matching what MissingSizes already recorded.
            if (shape == "round")
            {
                StrictParameterWrite.ApplyLength(writes, ledger, flex,
                    BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "diameterMm", info.DiameterMm);
            }
            else
            {
                StrictParameterWrite.ApplyLength(writes, ledger, flex,
                    BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "widthMm", info.WidthMm);
                StrictParameterWrite.ApplyLength(writes, ledger, flex,
                    BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "heightMm", info.HeightMm);
            }
        }

        /// <summary>
        /// Connects one end of the run to the nominated element. The endpoint has
        /// already been moved onto that element's connector, so this joins the
        /// flex duct's nearest free end connector to it. Whether the join survives
        /// commit is checked by Execute afterwards.
        /// </summary>
        private void TryConnectEnd(FlexDuct flex, Connector best, bool first, XYZ endPoint,
                                   List<string> warnings, List<string> connected)
        {
            // A null target means ResolveEndTarget already warned or no join was asked for, so
            // there is nothing to do.
            if (best == null) return;
            string which = first ? "first" : "last";
            try
            {
                // Only unconnected end connectors are candidates, so once the first end is joined,
                // the second call chooses from the one that is left.
                var flexConnector = EndConnectors(flex).Where(c => !c.IsConnected).ToList();
                if (flexConnector.Count == 0)
                {
                    warnings.Add($"connect {which}: the flex duct exposes no free end connector.");
                    return;
                }
                var mine = flexConnector.OrderBy(c => c.Origin.DistanceTo(endPoint)).First();
                // Normally near zero, because the point was already moved onto the host connector;
                // a larger gap is reported below.
                double before = ParameterUnitHelper.FeetToMillimeters(best.Origin.DistanceTo(mine.Origin));

                mine.ConnectTo(best);

                // The signals available at attach time: face alignment and gap.
                double faceAngle = best.CoordinateSystem.BasisZ.AngleTo(mine.CoordinateSystem.BasisZ) * 180.0 / Math.PI;
                if (Math.Abs(faceAngle - 180.0) > 15.0)
                    warnings.Add($"connect {which}: connectors joined but face {faceAngle:F0}° apart, not ~180°. " +
                        $"Revit reports this as connected and may drop it when the system re-solves.");
                if (before > 1.0)
                    warnings.Add($"connect {which}: connectors were {before:F1}mm apart when joined.");
                connected.Add(which);
            }
            catch (Exception e)
            {
                // An exception from ConnectTo becomes a warning and the end is not added to the
                // joined list, so the transaction continues and the post-commit check skips this
                // end.
                warnings.Add($"connect {which} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Resolves one of info.ConnectFrom/ToElementId to a free connector the
        /// endpoint can be snapped onto. Returns null when the endpoint is left
        /// where it was; the reason is written to warnings.
        /// </summary>
        private Connector ResolveEndTarget(string elementIdText, XYZ near, string end, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(elementIdText))
                return null;

            // The id must parse as an int. Anything else, such as a name, produces a warning
            // rather than an error, unlike the type and level lookups.
            if (!int.TryParse(elementIdText.Trim(), out int intId))
            {
                warnings.Add($"connect {end}: \"{elementIdText}\" is not an element id.");
                return null;
            }
            Element e = _doc.GetElement(new ElementId(intId));
            if (e == null)
            {
                warnings.Add($"connect {end}: no element with id {elementIdText}.");
                return null;
            }

            // Chooses, among all of the element's free connectors, the one nearest the end point
            // already converted to project feet.
            var best = FreeConnectorsOf(e).OrderBy(c => c.Origin.DistanceTo(near)).FirstOrDefault();
            if (best == null)
            {
                warnings.Add($"connect {end}: element {elementIdText} has no free connector (it may not be a " +
                    $"connector-based MEP family, or every connector is already joined).");
                return null;
            }

            // The cap is applied to that nearest connector only; beyond 300 mm, the end is neither
            // moved nor joined.
            double moveMm = ParameterUnitHelper.FeetToMillimeters(best.Origin.DistanceTo(near));
            if (moveMm > MaxEndSnapMm)
            {
                warnings.Add($"connect {end}: element {elementIdText}'s nearest free connector is {moveMm:F0}mm from the " +
                    $"{end} point, beyond Gardetec's {MaxEndSnapMm:F0}mm cap; the end is not moved and not joined.");
                return null;
            }

            return best;
        }

        private static List<Connector> EndConnectors(FlexDuct flex)
        {
            // The null-conditional on ConnectorManager gives an empty list rather than an
            // exception when the duct exposes no connectors.
            var set = flex.ConnectorManager?.Connectors;
            if (set == null) return new List<Connector>();
            return set.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).ToList();
        }

        private static List<Connector> FreeConnectorsOf(Element e)
        {
            ConnectorSet set = null;
            // Only family instances, through their MEPModel, and MEP curves supply connectors
            // here. Any other element yields an empty list, which ResolveEndTarget reports as
            // having no free connector.
            if (e is FamilyInstance fi)
                set = fi.MEPModel?.ConnectorManager?.Connectors;
            else if (e is MEPCurve mc)
                set = mc.ConnectorManager?.Connectors;
            if (set == null) return new List<Connector>();
            return set.Cast<Connector>().Where(c => !c.IsConnected).ToList();
        }

        /// <summary>
        /// Resolves an element by id or name. id wins, and an unknown id is an
        /// error rather than a fallback. Returns null when neither was given;
        /// callers decide what null means.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string id, string name, string label)
            where T : Element
        {
            // An id, when given, wins outright and any name passed with it is ignored. An id that
            // parses but belongs to an element of another class fails the cast and is reported as
            // not found.
            if (!string.IsNullOrWhiteSpace(id))
            {
                if (!int.TryParse(id.Trim(), out int rawId))
                    throw new ArgumentException($"{label}Id '{id}' is not a valid integer element id. {CandidateList<T>()}");
                T byId = _doc.GetElement(new ElementId(rawId)) as T;
                if (byId == null)
                    throw new ArgumentException($"No {label} found with id '{id}'. {CandidateList<T>()}");
                return byId.Id;
            }
            if (string.IsNullOrWhiteSpace(name))
                return null;
            // Names match case-insensitively and the first match in collector order is taken, so
            // with two levels named "L1" and "l1", either may be returned.
            var match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new ArgumentException($"No {label} named '{name}'. {CandidateList<T>()}");
            return match.Id;
        }

        private string CandidateList<T>() where T : Element
        {
            // Distinct() before Take(), so several elements sharing a name are
            // listed once.
            var all = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>();
            // Names are sorted and capped at ten, so the message lists at most ten distinct names
            // even in a large document.
            var names = all.Select(e => e.Name).Distinct().OrderBy(n => n).Take(10).ToList();
            if (names.Count == 0)
                return $"This document contains no {typeof(T).Name}.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}.";
        }
    }
}
