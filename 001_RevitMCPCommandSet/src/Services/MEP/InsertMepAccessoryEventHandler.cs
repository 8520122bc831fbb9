/*
 * Runs as a Revit external event handler that puts a duct accessory into the model in a single
 * transaction. Execute sends the request down one of three paths, chosen by domain and placement:
 * the pipe path, the node ("at_connector") path, or the station path. The station path checks a
 * straight, level host, then places and turns the accessory. It breaks the host twice, deletes the
 * middle piece and joins the two outer pieces to the accessory's end connectors. Every write and
 * read-back is recorded in a FidelityLedger that can refuse the commit, and the outcome is an
 * envelope stored in Result. The caller sets parameters, raises the event and blocks in
 * WaitForCompletion until Execute signals in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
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
    /// Holds one request at a time. SetParameters stores it and resets the wait handle, Execute
    /// runs on Revit's thread and fills Result, and WaitForCompletion blocks the requesting thread
    /// until Execute has finished, whether it succeeded or failed.
    /// </summary>
    public class InsertMepAccessoryEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// The same name goes to FidelityEnvelope.TxnLabel, so the transaction label in every
        /// envelope matches the transaction that was opened.
        /// </summary>
        private const string TransactionName = "MCP:insert_mep_accessory";
        /// <summary>
        /// Caps how many family type names the error messages from ResolveAccessorySymbol list as
        /// candidates.
        /// </summary>
        private const int MaxCandidates = 20;
        /// <summary>
        /// The tolerance for matching a duct end or connector to a point, converted to feet where
        /// it is used: 0.5 mm is about 0.00164 ft.
        /// </summary>
        private const double EndMatchMm = 0.5;
        /// <summary>
        /// Assigned at the start of each Execute; _uiDoc and _doc are read through it, so they only
        /// hold a value once Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        /// <summary>
        /// Starts unsignalled. It is set in Execute's finally block and cleared by SetParameters
        /// and ResetCompletion.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void ResetCompletion() { _resetEvent.Reset(); }

        public MepAccessoryInsertionInfo AccessoryData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Resetting here makes a wait that starts after this call block until the next Execute
        /// finishes, instead of returning at once on the previous run's signal.
        /// </summary>
        public void SetParameters(MepAccessoryInsertionInfo data) { AccessoryData = data; _resetEvent.Reset(); }

        /// <summary>The host pipe of a pipe-domain insertion, or null for a duct.</summary>
        public string HostPipeId { get; private set; }

        /// <summary>
        /// HostPipeId is stored first because the one-argument overload it then calls only stores
        /// the data and resets the wait handle.
        /// </summary>
        public void SetParameters(MepAccessoryInsertionInfo data, string hostPipeId)
        {
            HostPipeId = hostPipeId;
            SetParameters(data);
        }

        /// <summary>
        /// Never lets an exception escape: every outcome, including errors, ends as an envelope in
        /// Result, and the finally block always signals completion.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Collects every checked value and refusal. Its Strict flag is taken from the request
            // below, and the final envelope is built from it.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            // These two flags feed TxnLabel in both the success and the error envelope, so the
            // label tells whether a transaction was opened and whether it committed.
            bool transactionStarted = false, committed = false;
            // Reported only when the transaction committed.
            string accessoryId = null;
            // Ids of the duct pieces this run created; the accessory's id is put first only after
            // a commit.
            var pieceIds = new List<string>();
            object hostPieces = null;
            try
            {
                // A missing request is thrown and caught below, so it is reported as an error
                // envelope rather than thrown to Revit.
                var info = AccessoryData ?? throw new ArgumentNullException(nameof(AccessoryData), "No accessory data provided");
                ledger.Strict = info.Strict;
                // The domain decides which graph the accessory joins, so check it before the duct-only reads below run.
                var domain = (info.Domain ?? string.Empty).Trim().ToLowerInvariant();
                // The domain is trimmed and compared in lower case, so " Pipe " takes the pipe
                // path; a null domain becomes empty and is refused by the next check.
                if (domain == "pipe") { Result = InsertIntoPipe(info, sw, warnings, ledger); return; }
                if (domain != "duct")
                    throw new ArgumentException($"domain must be \"duct\" or \"pipe\" (got '{info.Domain}').");
                // A pipe host given with a duct domain is refused rather than silently ignored.
                if (!string.IsNullOrWhiteSpace(HostPipeId))
                    throw new ArgumentException("hostPipeId belongs to domain \"pipe\"; a duct accessory names its host with hostDuctId.");
                // The node path validates its own inputs, builds its own envelope and needs no
                // station, so it branches off before the station checks.
                if (AccessoryRules.Placement(info.Placement) == "at_connector")
                {
                    Result = InsertAtConnector(info, sw, warnings, ledger); return;
                }
                // Only a finite station gets past here; whether it lies inside the host is checked
                // once the host's length is known.
                if (!info.StationMm.HasValue || double.IsNaN(info.StationMm.Value) || double.IsInfinity(info.StationMm.Value))
                    throw new ArgumentException("stationMm is required: the distance in millimetres from the host's start to the accessory's centre.");
                // A null Mark leaves Mark unset, while an empty or whitespace string is refused.
                if (info.Mark is not null && string.IsNullOrWhiteSpace(info.Mark))
                    throw new ArgumentException("mark must not be blank; omit it to leave Mark unset.");

                // 1. Validate. Nothing has been edited yet.
                var host = ResolveHost(info.HostDuctId);
                // Arcs and other non-line curves are refused, because the break points and axis
                // below assume a straight line.
                if (!(host.Location is LocationCurve hostLocation) || !(hostLocation.Curve is Line hostLine))
                    throw new ArgumentException(
                        $"Host duct {host.Id.GetValue()} is not a straight duct (its location is not a line); " +
                        "an accessory is inserted on a straight duct only.");
                XYZ hostStart = hostLine.GetEndPoint(0);
                XYZ hostEnd = hostLine.GetEndPoint(1);
                // A unit vector from GetEndPoint(0) to GetEndPoint(1); every station and break
                // position is measured from GetEndPoint(0) along it.
                XYZ dir = (hostEnd - hostStart).Normalize();
                double lengthMm = ParameterUnitHelper.FeetToMillimeters(hostLine.Length);
                double stationMm = info.StationMm.Value;
                // The two ends may differ in height by at most 0.01 mm, so the accessory can be
                // turned about the vertical only.
                if (Math.Abs(ParameterUnitHelper.FeetToMillimeters(hostEnd.Z - hostStart.Z)) > 0.01)
                    throw new ArgumentException(
                        $"Host duct {host.Id.GetValue()} is not horizontal (its ends differ in z); this tool " +
                        "inserts accessories in horizontal ducts only.");
                // Both bounds are strict: for a 3000 mm host, 1 and 2999 pass, but 0 and 3000 are
                // refused. Whether the accessory's body fits is checked only after it is placed
                // and measured.
                if (!(stationMm > 0 && stationMm < lengthMm))
                    throw new ArgumentException(
                        $"stationMm {WriteFidelity.Invariant(stationMm)} is not inside the host: it is " +
                        $"{WriteFidelity.Invariant(lengthMm)} mm long (0 < station < length).");
                var lvl = host.ReferenceLevel
                    ?? throw new ArgumentException(
                        $"Host duct {host.Id.GetValue()} has no reference level, so the accessory cannot be placed on one.");
                // The level's height, used below to turn the absolute z of the insertion point
                // into a height above the level for JZPoint.
                double levelZ = LevelDatum.LevelFeet(lvl);
                var symbol = ResolveSymbol(info.FamilyTypeId, info.FamilyTypeName);
                // An unsupported family type is refused before any element is created.
                var placeRefusal = MepPlacement.Refusal(symbol);
                if (placeRefusal != null) throw new ArgumentException(placeRefusal);
                // Both writers only prepare plans here, so refusals land in the ledger before any
                // edit; the plans are applied to the accessory inside the transaction.
                var provenancePlan = new ProvenanceWriter(_doc, ledger).Prepare(info.Provenance, "provenance");
                var labelPlan = new LabelWriter(_doc, ledger).Prepare(info.Labels, "labels");

                // 2. Read every point and plan every change before the first one.
                if (info.DryRun)
                {
                    sw.Stop();
                    var pre = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    pre.AddWarnings(warnings);
                    pre.Extras["plan"] = new {
                        hostDuctId = host.Id.GetValue().ToString(),
                        familyTypeId = symbol.Id.GetValue().ToString(), levelId = lvl.Id.GetValue().ToString(),
                        hostLengthMm = lengthMm, stationMm = stationMm,
                        accessoryBody = "read from the placed instance's two connectors; the host is broken at station -/+ half of it",
                        mark = info.Mark };
                    if (provenancePlan.Count > 0) pre.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    if (labelPlan.Count > 0) pre.Extras["labels"] = labelPlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = pre.Complete();
                    return;
                }
                // Refusals recorded while preparing provenance or labels stop the insert here,
                // with no transaction opened (Txn is null).
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    var r = new FidelityEnvelope(ledger) { Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds };
                    r.AddWarnings(warnings);
                    Result = r.Complete();
                    return;
                }
                // The host's Mark and shared parameter values, copied onto the pieces after the break.
                var hostMark = host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                var hostParams = new Dictionary<string, string>(StringComparer.Ordinal);
                // Only shared parameters that exist on the host and store strings are copied; any
                // others are skipped without a ledger row.
                foreach (var cp in GardetecParameterGuids.All)
                {
                    var p = host.get_Parameter(cp.Guid);
                    if (p != null && p.StorageType == StorageType.String) hostParams[cp.Name] = p.AsString();
                }
                // Host size snapshot: the pieces must still carry the host's sizes after the break.
                var before = StrictParameterWrite.Snapshot(host);
                // The first end connector found gives the host size that VerifyAccessorySize later
                // compares with both accessory connectors.
                var hostConnector = ((MEPCurve)host).ConnectorManager.Connectors.Cast<Connector>()
                    .FirstOrDefault(c => c.ConnectorType == ConnectorType.End)
                    ?? throw new ArgumentException($"Host duct {host.Id.GetValue()} has no end connector to read its size from.");
                var hostSize = SizeOfConnector(hostConnector);
                // BreakCurve keeps this id on one of the pieces, so the code re-reads that element
                // by the id after each break.
                var hostId = host.Id;

                // 3. Everything changes in ONE transaction; anything unreadable rolls the whole of it back.
                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    transactionStarted = true;
                    // Installed on this transaction so that the failures it captures can be
                    // absorbed into the envelope afterwards.
                    collector = FidelityFailureCollector.Install(t);
                    try
                    {
                        // An inactive family type has to be activated before an instance of it can
                        // be placed.
                        if (!symbol.IsActive) symbol.Activate();
                        var writes = new StrictWriteSet();
                        // The point at the station on the host's centreline: for a station of 1200
                        // mm, it lies 1200 mm from GetEndPoint(0) towards GetEndPoint(1).
                        var point = hostStart + dir * ParameterUnitHelper.MillimetersToFeet(stationMm);
                        // JZPoint takes millimetres, with z given as a height above the reference
                        // level rather than an absolute height.
                        var p1 = new JZPoint(ParameterUnitHelper.FeetToMillimeters(point.X), ParameterUnitHelper.FeetToMillimeters(point.Y),
                            ParameterUnitHelper.FeetToMillimeters(point.Z - levelZ));
                        var accessory = MepPlacement.Place(_doc, symbol, lvl, p1, warnings, ledger, writes, true);
                        accessoryId = StrictParameterWrite.IdOf(accessory);
                        // Turn the body so its own axis lies along the host, then slide it so the midpoint
                        // of its two connectors sits on the point.
                        var boxes = TwoConnectors(accessory);
                        var accAxis = boxes[1].Origin - boxes[0].Origin;
                        // RotationRad takes two plan vectors and returns NaN when either has no
                        // horizontal length, which the next check turns into a refusal.
                        double rotation = AccessoryRules.RotationRad(accAxis.X, accAxis.Y, dir.X, dir.Y);
                        if (double.IsNaN(rotation))
                            throw new InvalidOperationException(
                                "The accessory's connector axis or the host's axis has no horizontal part, so the " +
                                "accessory cannot be turned onto the host.");
                        // Converted to degrees because MepPlacement.Rotate takes degrees; the turn
                        // is about the instance's placement point.
                        double rotationDeg = UnitUtils.ConvertFromInternalUnits(rotation, UnitTypeId.Degrees);
                        MepPlacement.Rotate(_doc, accessory, rotationDeg, ((LocationPoint)accessory.Location).Point, ledger);
                        // Regenerating updates the connector origins, so the midpoint read next
                        // reflects the turn.
                        _doc.Regenerate();
                        boxes = TwoConnectors(accessory);
                        XYZ bodyMid = (boxes[0].Origin + boxes[1].Origin) / 2.0;
                        // The placement point need not be the body's centre, so the body is moved
                        // by the gap between its connector midpoint and the station point.
                        ElementTransformUtils.MoveElement(_doc, accessory.Id, point - bodyMid);
                        _doc.Regenerate();
                        boxes = TwoConnectors(accessory);
                        // The body length is the distance between the two connector origins after
                        // the move, for example 300 mm for a damper whose connectors are 300 mm
                        // apart.
                        double bodyLengthMm = ParameterUnitHelper.FeetToMillimeters(boxes[0].Origin.DistanceTo(boxes[1].Origin));
                        // Thrown inside the transaction, so a body that does not fit in the host
                        // rolls back the placed accessory too.
                        var problem = AccessoryRules.StationProblem(lengthMm, stationMm, bodyLengthMm);
                        if (problem is not null) throw new ArgumentException($"Cannot insert the accessory: {problem}");
                        // The host is broken where the accessory body starts and where it ends.
                        double[] breaks = AccessoryRules.BreakPositionsMm(stationMm, bodyLengthMm);
                        var p1a = hostStart + dir * ParameterUnitHelper.MillimetersToFeet(breaks[0]);
                        var p2a = hostStart + dir * ParameterUnitHelper.MillimetersToFeet(breaks[1]);
                        // Break at the first point. Which piece starts at the host's start is read from the
                        // ducts' own ends, not from the order BreakCurve returns them in.
                        var id1 = MechanicalUtils.BreakCurve(_doc, hostId, p1a);
                        if (id1 == null || id1 == ElementId.InvalidElementId)
                            throw new InvalidOperationException("MechanicalUtils.BreakCurve returned no duct at the first break point.");
                        _doc.Regenerate();
                        var hostPiece = (Duct)_doc.GetElement(hostId);
                        var new1 = (Duct)_doc.GetElement(id1);
                        // Which piece is which is decided by geometry: the piece with an end
                        // within 0.5 mm of the host's start becomes the first piece.
                        bool hostPieceStartsAtHostStart = HasEndAt(hostPiece, hostStart);
                        var first  = hostPieceStartsAtHostStart ? hostPiece : new1;
                        var second = hostPieceStartsAtHostStart ? new1 : hostPiece;
                        // All four ends have to match; otherwise the throw rolls back both the
                        // break and the placed accessory.
                        if (!HasEndAt(first, hostStart) || !HasEndAt(first, p1a) || !HasEndAt(second, p1a) || !HasEndAt(second, hostEnd))
                            throw new InvalidOperationException(
                                "After the first break the two pieces do not run start-to-break and break-to-end; the host is left as it was (rolled back).");

                        // Then break the second piece at the second break point.
                        var id2 = MechanicalUtils.BreakCurve(_doc, second.Id, p2a);
                        if (id2 == null || id2 == ElementId.InvalidElementId)
                            throw new InvalidOperationException("MechanicalUtils.BreakCurve returned no duct at the second break point.");
                        _doc.Regenerate();
                        var s1 = (Duct)_doc.GetElement(second.Id);
                        var s2 = (Duct)_doc.GetElement(id2);
                        // Of the two new pieces, the one with an end at the first break point is
                        // the middle piece that the accessory replaces.
                        bool s1IsMiddle = HasEndAt(s1, p1a);
                        var middle = s1IsMiddle ? s1 : s2;
                        var last   = s1IsMiddle ? s2 : s1;

                        if (!HasEndAt(middle, p1a) || !HasEndAt(middle, p2a) || !HasEndAt(last, p2a) || !HasEndAt(last, hostEnd))
                            throw new InvalidOperationException(
                                "After the second break the pieces do not run as expected; the host is left as it was (rolled back).");

                        // The middle piece makes room for the accessory. Anything deleted with it beyond what
                        // is sanctioned refuses the whole insert.
                        {
                            // The plan is taken before Delete so the middle piece's dependents can
                            // still be read; a duct piece has no separate insulation ids, so the
                            // list passed is empty.
                            int removedWithMiddle = AccountForMiddleDelete(
                                PlanMiddleDelete(_doc, middle, Enumerable.Empty<ElementId>(), "duct"),
                                _doc.Delete(middle.Id), ledger, hostId.GetValue().ToString());
                            // Any deletion outside the sanctioned set throws and so rolls back the
                            // whole transaction.
                            if (removedWithMiddle != 0)
                                throw new InvalidOperationException(
                                    $"Deleting the middle piece of the host would also delete {removedWithMiddle} " +
                                    "dependent element(s) (insulation, lining or tags); refused, rolled back.");
                        }

                        _doc.Regenerate();
                        boxes = TwoConnectors(accessory);
                        // The accessory connector nearest the first break point joins the first
                        // piece, and the other connector joins the last piece.
                        var accAtStart = boxes.OrderBy(c => c.Origin.DistanceTo(p1a)).First();
                        var hostAtBreak = boxes.First(c => c != accAtStart);
                        // The words "start" and "end" are used only in error messages and ledger
                        // field names.
                        JoinTo(accAtStart, first, p1a, "start");
                        JoinTo(hostAtBreak, last, p2a, "end");
                        _doc.Regenerate();
                        // The piece that kept the host's id is not new, so only a piece with a
                        // different id is listed as created.
                        foreach (var piece in new[] { first, last }) if (piece.Id != hostId) pieceIds.Add(StrictParameterWrite.IdOf(piece));
                        // Positions are along the host from its start: for a 3000 mm host with
                        // breaks at 1050 and 1350 mm, piece 0 covers 0 to 1050 mm and piece 1
                        // starts at 1350 mm with a length of 1650 mm.
                        hostPieces = new[] {
                            new { index = 0, id = StrictParameterWrite.IdOf(first), created = first.Id != hostId,
                                  startMm = 0.0, lengthMm = breaks[0], reversed = IsReversed(first, hostStart, dir) },
                            new { index = 1, id = StrictParameterWrite.IdOf(last), created = last.Id != hostId,
                                  startMm = breaks[1], lengthMm = lengthMm - breaks[1], reversed = IsReversed(last, hostStart, dir) } };

                        // The host's Mark and shared parameter values are copied onto both pieces, then the
                        // accessory's own annotation is written.
                        foreach (var copy in AccessoryRules.CopyPlan(hostMark, hostParams, 2))
                        {
                            var target = copy.Half == 0 ? first : last;
                            string prefix = $"hostPieces[{copy.Half}]";
                            if (copy.IsMark)
                                StrictParameterWrite.SetMark(writes, ledger, target, copy.Value);
                            else
                                StrictParameterWrite.SetTextByGuid(writes, ledger, target, copy.Parameter.Guid, copy.Parameter.Name, prefix + "." + copy.Name, copy.Value);
                        }
                        StrictParameterWrite.SetMark(writes, ledger, accessory, info.Mark);
                        provenancePlan.Apply(writes, accessory); labelPlan.Apply(writes, accessory);
                        // Reads back every write collected in the set and records the result in
                        // the ledger before the commit decision.
                        StrictParameterWrite.Verify(_doc, writes, ledger);

                        // Expected lengths are the first piece's break position and the distance
                        // from the second break to the host's end.
                        VerifyPieces(ledger, first, last, before, breaks[0], lengthMm - breaks[1]);
                        VerifyStation(ledger, accessory, hostStart, dir, stationMm);
                        VerifyJoin(ledger, accessory, first, "start");
                        VerifyJoin(ledger, accessory, last, "end");
                        // The accessory's connectors must have the host's size; its measured body length is a row too.
                        VerifyAccessorySize(ledger, accessory, hostSize);
                        ledger.AddRow(accessoryId, "accessory.length", null, bodyLengthMm, "mm", ParameterUnitHelper.MillimetersToFeet(bodyLengthMm), true);

                        // The ledger decides whether to commit: when committed is false the
                        // transaction has been rolled back, and nothing from this run remains.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                        if (committed)
                        {
                            // The accessory's id goes first in the element list, ahead of any
                            // created pieces.
                            pieceIds.Insert(0, accessoryId);
                        }
                    }
                    catch (Exception) { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); throw; }
                }
                sw.Stop();
                // Built after the using block, so the transaction has already been committed or
                // rolled back when the envelope reports it.
                var envelope = new FidelityEnvelope(ledger) { Committed = committed, Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, committed), Ms = sw.ElapsedMilliseconds };
                if (committed) envelope.ElementIds.AddRange(pieceIds);
                envelope.AddWarnings(warnings);
                envelope.AbsorbCaptured(collector?.All, 60);
                envelope.Extras["hostDuctId"] = hostId.GetValue().ToString();
                // Ids exist only inside the transaction, so the accessory and the pieces are
                // reported only when it committed.
                envelope.Extras["accessoryId"] = committed ? accessoryId : null;
                envelope.Extras["hostPieces"] = committed ? hostPieces : null;
                Result = envelope.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The exception's message becomes the envelope's error; the transaction flag shows
                // whether a rollback was needed.
                var env = new FidelityEnvelope(ledger) { Committed = false, Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, false), Ms = sw.ElapsedMilliseconds, Error = ex.Message };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(collector?.All, 60);
                Result = env.Complete();
            }
            finally
            {
                // Always reached, so a waiting caller is released even when the insert failed.
                _resetEvent.Set();
            }
        }

        // ---- the duct branch -------------------------------------------------------------

        /// <summary>Whether either end of the duct lies within <see cref="EndMatchMm"/> of the point.</summary>
        private static bool HasEndAt(Duct duct, XYZ point)
        {
            // A piece whose location is not a line never matches, which makes the checks after
            // each break fail and roll back.
            if (!(duct.Location is LocationCurve location) || !(location.Curve is Line line)) return false;
            double endMatchFeet = ParameterUnitHelper.MillimetersToFeet(EndMatchMm);
            return line.GetEndPoint(0).DistanceTo(point) <= endMatchFeet || line.GetEndPoint(1).DistanceTo(point) <= endMatchFeet;
        }

        /// <summary>Whether a piece's curve runs towards the host's start, by where its own ends sit along
        ///     the host's travel direction.</summary>
        private static bool IsReversed(Duct piece, XYZ hostStart, XYZ hostDir)
        {
            if (!(piece.Location is LocationCurve location) || !(location.Curve is Line line))
                throw new InvalidOperationException($"Host piece {piece.Id.GetValue()} is not a straight duct, so its direction cannot be read.");
            // Each end is projected onto the host's direction. A piece with end 0 at 3000 mm and
            // end 1 at 1350 mm gives e0 > e1, so it counts as reversed.
            double e0 = (line.GetEndPoint(0) - hostStart).DotProduct(hostDir);
            double e1 = (line.GetEndPoint(1) - hostStart).DotProduct(hostDir);
            return e0 > e1;
        }

        /// <summary>
        /// Returns the accessory's two end connectors ordered by Id, so repeated reads give them in
        /// the same order; any other count is refused.
        /// </summary>
        private static Connector[] TwoConnectors(FamilyInstance accessory)
        {
            var set = accessory.MEPModel?.ConnectorManager?.Connectors;
            var end = set == null ? new List<Connector>() : set.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End).OrderBy(c => c.Id).ToList();
            if (end.Count != 2)
                throw new InvalidOperationException(
                    $"The accessory has {end.Count} end connector(s); an in-line accessory has exactly two, " +
                    "so this tool cannot insert it.");
            return end.ToArray();
        }

        /// <summary>What deleting the middle piece may take with it, and the labels of what it depends on.</summary>
        internal sealed class MiddleDeletePlan
        {
            /// <summary>
            /// The id of the middle piece as text, used in messages.
            /// </summary>
            public string MiddleId;
            /// <summary>
            /// Ids that may be deleted along with the middle piece without refusing the insert.
            /// </summary>
            public ISet<string> Allowed;
            /// <summary>
            /// Maps each id to its element's built-in category name, or to null, for the ledger
            /// row.
            /// </summary>
            public Dictionary<string, string> Labels;
        }

        internal static MiddleDeletePlan PlanMiddleDelete(Document doc, MEPCurve middle, IEnumerable<ElementId> insulationIds, string domain)
        {
            var middleKey = middle.Id;
            var mid = middleKey.GetValue().ToString();
            // Tags on the middle piece are deleted with it.
            var tagCategory = (BuiltInCategory)(domain == "pipe" ? -2008045L : -2008001L);
            // Only dependents of the middle piece in that category count as its tags.
            var tags = Labelled(doc, middle.GetDependentElements(new ElementCategoryFilter(tagCategory)));
            var ins = (insulationIds ?? Enumerable.Empty<ElementId>()).ToList();
            // The sanctioned set is built from the middle piece's id, the insulation ids and the
            // tag ids by AccessoryRules.AllowedWithMiddle.
            var allowed = AccessoryRules.AllowedWithMiddle(
                mid, ins.Select(id => id.GetValue().ToString()), tags, domain);
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            // Labels are gathered from every dependent, the insulation, the tags and the middle
            // piece itself; when an id repeats, the later entry overwrites the earlier one.
            foreach (var d in Labelled(doc, middle.GetDependentElements(null))
                .Concat(Labelled(doc, ins)).Concat(tags).Concat(Labelled(doc, new[] { middleKey })))
                labels[d.Key] = d.Value;
            return new MiddleDeletePlan { MiddleId = mid, Allowed = allowed, Labels = labels };
        }

        /// <summary>Records what was deleted with the middle piece and returns how many of those
        ///     were not sanctioned; the caller rolls the transaction back when that is not zero.</summary>
        internal static int AccountForMiddleDelete(
            MiddleDeletePlan plan,
            ICollection<ElementId> removed, FidelityLedger ledger, string rowId)
        {
            // A null result is not the same as "deleted nothing", and must never account as clean.
            if (removed is null)
                throw new InvalidOperationException(
                    $"Deleting the middle piece {plan.MiddleId} returned no deleted ids, so what went with it " +
                    "cannot be checked; refused, rolled back.");
            var removedIds = removed.Select(id => id.GetValue().ToString()).ToList();
            // The ids that were deleted but are not in the sanctioned set, as reported by
            // AccessoryRules.UnexpectedDeletions.
            var unexpected = AccessoryRules.UnexpectedDeletions(removedIds, plan.Allowed);
            // Every deleted id is listed with its label and whether it was sanctioned; the row
            // passes only when nothing unexpected went.
            ledger.AddRow(rowId, "middle.removedWith", null,
                removedIds.Select(id => new { id, label = plan.Labels.TryGetValue(id, out var l) ? l : null,
                                                      sanctioned = plan.Allowed.Contains(id) }).ToList(),
                null, null, unexpected.Count == 0);
            return unexpected.Count;
        }

        /// <summary>Each id with the name of its element's built-in category, or null.</summary>
        private static List<KeyValuePair<string, string>> Labelled(Document doc, IEnumerable<ElementId> ids)
        {
            var output = new List<KeyValuePair<string, string>>();
            if (ids is null) return output;
            foreach (var id in ids)
            {
                // An element that is missing, or has no category, gets a null label; Enum.GetName
                // also gives null for a category value the enum does not name.
                var cat = doc.GetElement(id)?.Category;
                var label = cat == null ? null : Enum.GetName(
                    typeof(BuiltInCategory), cat.Id.GetIntValue());
                output.Add(new KeyValuePair<string, string>(id.GetValue().ToString(), label));
            }
            return output;
        }

        /// <summary>Join an accessory connector to the duct piece's end connector at the point.</summary>
        private void JoinTo(Connector accessoryConnector, Duct piece, XYZ point, string which)
        {
            double tolFt = ParameterUnitHelper.MillimetersToFeet(EndMatchMm);
            // Picks the piece's end connector nearest the point, among those within 0.5 mm of it;
            // a piece with no end that close is refused.
            var endOnPiece = ((MEPCurve)piece).ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End && c.Origin.DistanceTo(point) <= tolFt)
                .OrderBy(c => c.Origin.DistanceTo(point)).FirstOrDefault();
            if (endOnPiece == null)
                throw new InvalidOperationException(
                    $"The host piece at the accessory's {which} has no free end connector at the break " +
                    "point; the accessory cannot be joined to it.");
            accessoryConnector.ConnectTo(endOnPiece);
        }

        // ---- the at_connector branch ------------------------------------------------------

        /// <summary>A host selected by the node, with its far end and its unit vector TOWARDS the node.</summary>
        private sealed class NodeDuct
        {
            /// <summary>
            /// The duct resolved for this node.
            /// </summary>
            public Duct Duct;
            /// <summary>
            /// The request field name, used to prefix messages and ledger fields.
            /// </summary>
            public string Label;
            /// <summary>
            /// The end that lies farther from the node in plan; distances along the duct are
            /// measured from it.
            /// </summary>
            public XYZ Far;
            /// <summary>
            /// Unit vector from the far end towards the near end, so it points at the node.
            /// </summary>
            public XYZ Axis;
            public double LengthFt;
            /// <summary>
            /// Whether GetEndPoint(0) is the far end; SetEndTo uses it to rebuild the curve in its
            /// original direction.
            /// </summary>
            public bool StartIsFar;
        }

        /// <summary>Resolve an at_connector host, requiring an open end at the node.</summary>
        private NodeDuct ResolveNodeDuct(string idText, string label, XYZ node)
        {
            var duct = ResolveHost(idText);
            if (!(duct.Location is LocationCurve location) || !(location.Curve is Line line))
                throw new ArgumentException($"{label} {duct.Id.GetValue()} is not a straight duct (its location is not a line).");
            XYZ s = line.GetEndPoint(0), e = line.GetEndPoint(1);
            if (Math.Abs(ParameterUnitHelper.FeetToMillimeters(e.Z - s.Z)) > 0.01)
                throw new ArgumentException(
                    $"{label} {duct.Id.GetValue()} is not horizontal (its ends differ in z); this tool places " +
                    "accessories on horizontal ducts only.");
            // Ends are lifted to the node's height so the comparison is in plan. On a tie, sFar is
            // false and the start is taken as the near end.
            bool sFar = new XYZ(s.X, s.Y, node.Z).DistanceTo(node) > new XYZ(e.X, e.Y, node.Z).DistanceTo(node);
            XYZ far = sFar ? s : e, near = sFar ? e : s;
            // The end connector nearest the near end must exist and be unconnected, so the
            // accessory joins open ends only.
            var open = ((MEPCurve)duct).ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Origin.DistanceTo(near)).FirstOrDefault();
            if (open == null || open.IsConnected)
                throw new ArgumentException($"{label} {duct.Id.GetValue()}'s end at the accessory's node is " +
                    $"{(open == null ? "missing" : "already connected")}: an accessory at a node joins open duct ends only (no fitting may be there).");
            return new NodeDuct { Duct = duct, Label = label, Far = far,
                Axis = (near - far).Normalize(), LengthFt = line.Length, StartIsFar = sFar };
        }

        /// <summary>Place an accessory centred on a plan node where the host duct, and an optional second
        ///     duct, end openly. Each duct is cut back to the accessory connector that faces it and joined to it.</summary>
        private object InsertAtConnector(
            MepAccessoryInsertionInfo info, Stopwatch sw, List<string> warnings, FidelityLedger ledger)
        {
            FidelityFailureCollector collector = null;
            bool transactionStarted = false, committed = false;
            string accessoryId = null;
            NodeDuct h1 = null, h2 = null;
            try
            {
                // The node must be exactly two finite numbers, x then y, in millimetres.
                if (info.AtXyMm == null || info.AtXyMm.Count != 2 ||
                    info.AtXyMm.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                    throw new ArgumentException(
                        "placement \"at_connector\" needs atXyMm: [x, y] in millimetres, the node the accessory is centred on.");
                if (info.StationMm != null)
                    throw new ArgumentException(
                        "placement \"at_connector\" takes no stationMm (the accessory is centred on atXyMm); send one or the other.");
                if (info.Mark is not null && string.IsNullOrWhiteSpace(info.Mark))
                    throw new ArgumentException("mark must not be blank; omit it to leave Mark unset.");

                // 1. The node and its hosts. Every check here is a read: the transaction opens below.
                var h1r = ResolveHost(info.HostDuctId);
                if (!(h1r.Location is LocationCurve c1) || !(c1.Curve is Line l1))
                    throw new ArgumentException($"Host duct {h1r.Id.GetValue()} is not a straight duct (its location is not a line).");
                // The node takes the host's start height, which the level check in ResolveNodeDuct
                // then applies to the whole host.
                double nodeZ = l1.GetEndPoint(0).Z;
                var node = new XYZ(
                    ParameterUnitHelper.MillimetersToFeet(info.AtXyMm[0]),
                    ParameterUnitHelper.MillimetersToFeet(info.AtXyMm[1]), nodeZ);
                // The host is resolved a second time with the node checks: straight, level and
                // open at the node.
                h1 = ResolveNodeDuct(info.HostDuctId, "hostDuctId", node);
                if (!string.IsNullOrWhiteSpace(info.OtherDuctId))
                {
                    h2 = ResolveNodeDuct(info.OtherDuctId, "otherDuctId", node);
                    // The same duct named twice is refused, since it cannot sit on both sides of
                    // the accessory.
                    if (h2.Duct.Id == h1.Duct.Id)
                        throw new ArgumentException("otherDuctId names the host duct itself.");
                }
                XYZ rel = node - h1.Far;
                double alongH1 = rel.DotProduct(h1.Axis);
                // Splits the node's offset from the far end into a part along the axis and a part
                // across it: a node 2000 mm along and 0.4 mm to the side passes, but 1.5 mm to the
                // side is refused.
                double offH1Mm = ParameterUnitHelper.FeetToMillimeters((rel - h1.Axis * alongH1).GetLength());
                if (offH1Mm > 1.0)   // a node is a point ON the duct's centreline; 1 mm of slack
                    throw new ArgumentException(
                        $"atXyMm is {WriteFidelity.Invariant(offH1Mm)} mm off the host duct's axis (more than {WriteFidelity.Invariant(1.0)} mm): " +
                        "the accessory would not be in line with it.");
                // The foot of the node on h1's centreline; the accessory is centred here rather
                // than at the raw node.
                var attach = h1.Far + h1.Axis * alongH1;
                var lvl = h1r.ReferenceLevel
                    ?? throw new ArgumentException(
                        $"Host duct {h1r.Id.GetValue()} has no reference level, so the accessory cannot be placed on one.");
                var symbol = ResolveSymbol(info.FamilyTypeId, info.FamilyTypeName);
                var placeRefusal = MepPlacement.Refusal(symbol);
                if (placeRefusal != null) throw new ArgumentException(placeRefusal);
                var provenancePlan = new ProvenanceWriter(_doc, ledger).Prepare(info.Provenance, "provenance");
                var labelPlan = new LabelWriter(_doc, ledger).Prepare(info.Labels, "labels");
                // The size of the host's first end connector, which both accessory connectors are
                // checked against.
                var hostSize = SizeOfConnector(((MEPCurve)h1r).ConnectorManager.Connectors.Cast<Connector>()
                    .First(c => c.ConnectorType == ConnectorType.End));

                // As on the station path, a dry run reports the plan without opening a
                // transaction.
                if (info.DryRun)
                {
                    sw.Stop();
                    var preview = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    preview.AddWarnings(warnings);
                    preview.Extras["plan"] = new { placement = "at_connector",
                        hostDuctId = h1r.Id.GetValue().ToString(), otherDuctId = h2?.Duct.Id.GetValue().ToString(),
                        familyTypeId = symbol.Id.GetValue().ToString(), levelId = lvl.Id.GetValue().ToString(), atXyMm = info.AtXyMm,
                        mark = info.Mark };
                    if (provenancePlan.Count > 0) preview.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    if (labelPlan.Count > 0) preview.Extras["labels"] = labelPlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    return preview.Complete();
                }
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    var refused = new FidelityEnvelope(ledger) { Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds };
                    refused.AddWarnings(warnings);
                    return refused.Complete();
                }

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    transactionStarted = true;
                    collector = FidelityFailureCollector.Install(t);
                    try
                    {
                        if (!symbol.IsActive) symbol.Activate();
                        var writes = new StrictWriteSet();
                        // Place the body at the attach point, turn it so its own axis lies along h1, then
                        // slide it so the midpoint of its two connectors sits on the attach point.
                        var accessory = MepPlacement.Place(_doc, symbol, lvl, new JZPoint(
                            ParameterUnitHelper.FeetToMillimeters(attach.X), ParameterUnitHelper.FeetToMillimeters(attach.Y),
                            ParameterUnitHelper.FeetToMillimeters(attach.Z - LevelDatum.LevelFeet(lvl))), warnings, ledger, writes, true);
                        accessoryId = StrictParameterWrite.IdOf(accessory);
                        // The body is turned to h1's axis, which points towards the node, then
                        // centred on the attach point the same way as on the station path.
                        var cs = TwoConnectors(accessory);
                        XYZ axisB = cs[1].Origin - cs[0].Origin;
                        double rot = AccessoryRules.RotationRad(axisB.X, axisB.Y, h1.Axis.X, h1.Axis.Y);
                        if (double.IsNaN(rot))
                            throw new InvalidOperationException(
                                "The accessory's connector axis or the host's axis has no horizontal part, so the " +
                                "accessory cannot be turned onto the host.");
                        MepPlacement.Rotate(_doc, accessory, UnitUtils.ConvertFromInternalUnits(rot, UnitTypeId.Degrees),
                            ((LocationPoint)accessory.Location).Point, ledger);
                        _doc.Regenerate();
                        cs = TwoConnectors(accessory);
                        ElementTransformUtils.MoveElement(_doc, accessory.Id, attach - (cs[0].Origin + cs[1].Origin) / 2.0);
                        _doc.Regenerate();
                        cs = TwoConnectors(accessory);
                        double bodyLenMm = ParameterUnitHelper.FeetToMillimeters(cs[0].Origin.DistanceTo(cs[1].Origin));
                        // Connectors 1 mm apart or less, or a NaN distance, are refused as not
                        // in-line.
                        if (!(bodyLenMm > 1.0))
                            throw new ArgumentException(
                                $"Cannot place the accessory at the node: its two connectors are {WriteFidelity.Invariant(bodyLenMm)} mm " +
                                "apart, so it is not an in-line accessory.");

                        // Which of the body's ends faces h1; each host is cut back to the connector that faces it.
                        int sideNode = AccessoryRules.HostSideConnector(
                            (cs[0].Origin - h1.Far).DotProduct(h1.Axis), (cs[1].Origin - h1.Far).DotProduct(h1.Axis));
                        var boxH1 = cs[sideNode];
                        var boxOther = cs[1 - sideNode];
                        // Each host is shortened so that its open end meets the connector facing
                        // it; with no second duct, only h1 is cut.
                        var newH1End = SetEndTo(ledger, h1, boxH1.Origin, attach);
                        var newOtherEnd = h2 != null ? SetEndTo(ledger, h2, boxOther.Origin, attach) : null;
                        _doc.Regenerate();

                        // The node path joins through the same connector search as the station
                        // path, at each duct's new end.
                        JoinOpenEnd(boxH1, h1.Duct, newH1End, "start");
                        if (h2 != null) JoinOpenEnd(boxOther, h2.Duct, newOtherEnd, "end");
                        _doc.Regenerate();

                        StrictParameterWrite.SetMark(writes, ledger, accessory, info.Mark);
                        provenancePlan.Apply(writes, accessory); labelPlan.Apply(writes, accessory);
                        StrictParameterWrite.Verify(_doc, writes, ledger);

                        // The expected station is the attach point's distance from h1's far end,
                        // so the check is that the body's midpoint sits on the attach point.
                        VerifyStation(ledger, accessory, h1.Far, h1.Axis, ParameterUnitHelper.FeetToMillimeters(alongH1));
                        VerifyJoin(ledger, accessory, h1.Duct, "start");
                        if (h2 != null) VerifyJoin(ledger, accessory, h2.Duct, "end");
                        VerifyAccessorySize(ledger, accessory, hostSize);
                        ledger.AddRow(accessoryId, "accessory.length", null, bodyLenMm, "mm", ParameterUnitHelper.MillimetersToFeet(bodyLenMm), true);
                        // As on the station path, the ledger decides between commit and rollback.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                    }
                    catch (Exception) { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); throw; }
                }
                sw.Stop();
                var envelope = new FidelityEnvelope(ledger) { Committed = committed, Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, committed), Ms = sw.ElapsedMilliseconds };
                if (committed) envelope.ElementIds.Add(accessoryId);
                envelope.AddWarnings(warnings);
                envelope.AbsorbCaptured(collector?.All, 60);
                envelope.Extras["placement"] = "at_connector";
                envelope.Extras["hostDuctId"] = h1.Duct.Id.GetValue().ToString();
                envelope.Extras["otherDuctId"] = h2?.Duct.Id.GetValue().ToString();
                envelope.Extras["accessoryId"] = committed ? accessoryId : null;
                // The node path breaks no duct, so it reports no host pieces.
                envelope.Extras["hostPieces"] = null;
                return envelope.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                var env = new FidelityEnvelope(ledger) { Committed = false, Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, false), Ms = sw.ElapsedMilliseconds, Error = ex.Message };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(collector?.All, 60);
                return env.Complete();
            }
        }

        /// <summary>Cut a host back so its open end sits at the axial foot of the connector that faces it,
        ///     or refuse when that end or its set-back is not acceptable (rolls back).</summary>
        private XYZ SetEndTo(FidelityLedger ledger, NodeDuct d, XYZ connectorPoint, XYZ node)
        {
            // The connector point is split into a distance along the duct from the far end and an
            // offset across it; EndProblem judges both against the duct's length.
            XYZ rel = connectorPoint - d.Far;
            double along = rel.DotProduct(d.Axis);
            double offMm = ParameterUnitHelper.FeetToMillimeters((rel - d.Axis * along).GetLength());
            string problem = AccessoryRules.EndProblem(d.Label, ParameterUnitHelper.FeetToMillimeters(d.LengthFt),
                ParameterUnitHelper.FeetToMillimeters(along), offMm);
            if (problem != null)
                throw new InvalidOperationException("Cannot place the accessory at the node: " + problem);
            // Where the duct's open end is now: the far end plus its full length along the axis.
            var nearEnd = d.Far + d.Axis * d.LengthFt;
            // SetBackProblem compares how far the open end and the connector each lie from the
            // node.
            string setback = AccessoryRules.SetBackProblem(d.Label,
                ParameterUnitHelper.FeetToMillimeters(nearEnd.DistanceTo(node)),
                ParameterUnitHelper.FeetToMillimeters(connectorPoint.DistanceTo(node)));
            if (setback != null)
                throw new InvalidOperationException("Cannot place the accessory at the node: " + setback);
            // The new end is the connector's foot on the centreline. The curve is rebuilt from the
            // far end to that foot, keeping the original direction so GetEndPoint(0) stays the
            // same end.
            XYZ center = d.Far + d.Axis * along;
            ((LocationCurve)d.Duct.Location).Curve = d.StartIsFar
                ? Line.CreateBound(d.Far, center) : Line.CreateBound(center, d.Far);
            string rowId = StrictParameterWrite.IdOf(d.Duct);
            // How much the duct was shortened: a 4000 mm duct cut back to 3850 mm along its axis
            // records 150 mm.
            double setBackFt = d.LengthFt - along;
            ledger.AddRow(rowId, d.Label + ".setBackMm", null, ParameterUnitHelper.FeetToMillimeters(setBackFt), "mm", setBackFt, true);
            return center;
        }

        private void JoinOpenEnd(Connector accessoryConnector, Duct duct, XYZ point, string which)
            { JoinTo(accessoryConnector, duct, point, which); }

        // ---- the pipe branch --------------------------------------------------------------

        /// <summary>Insert the accessory into a pipe run.</summary>
        private object InsertIntoPipe(MepAccessoryInsertionInfo info, Stopwatch sw, List<string> warnings, FidelityLedger ledger)
            => new PipeAccessoryInsertion(_doc, HostPipeId).Insert(info, sw, warnings, ledger);

        // ---- verification ------------------------------------------------------------------

        /// The size carried by a connector: diameter for round, width and height for rectangular and oval.
        private static ConnectorSize SizeOfConnector(Connector c)
        {
            // Sizes are converted from feet to millimetres; a round radius of 0.5 ft gives a 304.8
            // mm diameter. Shapes other than round, rectangular and oval carry no size values.
            switch (c.Shape)
            {
                case ConnectorProfileType.Round:
                    return new ConnectorSize("round", null, null, ParameterUnitHelper.FeetToMillimeters(c.Radius * 2.0));
                case ConnectorProfileType.Rectangular:
                    return new ConnectorSize("rect", ParameterUnitHelper.FeetToMillimeters(c.Width), ParameterUnitHelper.FeetToMillimeters(c.Height), null);
                case ConnectorProfileType.Oval:
                    return new ConnectorSize("oval", ParameterUnitHelper.FeetToMillimeters(c.Width), ParameterUnitHelper.FeetToMillimeters(c.Height), null);
                default:
                    return new ConnectorSize("other", null, null, null);
            }
        }

        private void VerifyAccessorySize(FidelityLedger ledger, FamilyInstance accessory, ConnectorSize hostSize)
        {
            var eqId = StrictParameterWrite.IdOf(accessory);
            var ends = TwoConnectors(accessory);
            for (int i = 0; i < ends.Length; i++)
            {
                // CompareConnectorSize gives one comparison per size field. Each becomes a ledger
                // row, and a mismatch also raises READBACK_MISMATCH, with a 0.01 tolerance for
                // lengths.
                foreach (var cmp in AccessoryRules.CompareConnectorSize(hostSize, SizeOfConnector(ends[i])))
                {
                    string field = $"accessory.connector[{i}].{cmp.Field}";
                    ledger.AddRow(eqId, field, cmp.HostValue, cmp.AccessoryValue, cmp.IsLength ? "mm" : null, null, cmp.Match);
                    if (!cmp.Match)
                        ledger.Raise("READBACK_MISMATCH",
                            $"The accessory's connector {i} does not have the host duct's {cmp.Field} (host {Convert.ToString(cmp.HostValue, CultureInfo.InvariantCulture)}, accessory {Convert.ToString(cmp.AccessoryValue, CultureInfo.InvariantCulture)}{(cmp.IsLength ? " mm" : "")}). Joining does not resize it: pick an accessory family type of the duct's size, or size the type first.",
                            eqId, "accessory", field, cmp.HostValue, cmp.AccessoryValue, cmp.IsLength ? "mm" : null, cmp.IsLength ? 0.01 : (double?)null, null);
                }
            }
        }

        /// The midpoint of the body's two connectors must lie <paramref name="stationMm"/> along the
        ///     axis from <paramref name="start"/>, and off the axis by zero.
        private void VerifyStation(FidelityLedger ledger, FamilyInstance accessory, XYZ start, XYZ dir, double stationMm)
        {
            var eqId = StrictParameterWrite.IdOf(accessory);
            var ends = TwoConnectors(accessory);
            // The midpoint of the two connectors, taken relative to the measuring start and split
            // into a distance along the axis and an offset across it.
            var midpoint = (ends[0].Origin + ends[1].Origin) / 2.0 - start;
            double along = midpoint.DotProduct(dir);
            double off = (midpoint - dir * along).GetLength();
            // The expected offset across the axis is zero, so any sideways drift of the body shows
            // as a failed check.
            ledger.CheckNumber(eqId, "station", stationMm, ParameterUnitHelper.FeetToMillimeters(along), along, "mm", FidelityQuantity.Length, null, "stationMm");
            ledger.CheckNumber(eqId, "station.offAxis", 0, ParameterUnitHelper.FeetToMillimeters(off), off, "mm", FidelityQuantity.Length, null, "stationMm");
        }

        private void VerifyJoin(FidelityLedger ledger, FamilyInstance accessory, Duct piece, string which)
        {
            var eqId = StrictParameterWrite.IdOf(accessory);
            var ends = TwoConnectors(accessory);
            // The join counts when any of the accessory's end connectors is connected to a
            // connector owned by the piece; which connector it is does not matter.
            bool joined = ends.Any(c => c.IsConnected && c.AllRefs.Cast<Connector>()
                .Any(r => r.Owner != null && r.Owner.Id == piece.Id));
            ledger.AddRow(eqId, "join." + which, "connected", joined ? "connected" : "not connected", null, null, joined);
            if (!joined)
                ledger.Raise("READBACK_MISMATCH",
                    $"The accessory is not connected to the host piece at its {which} after the insert; the run is broken.",
                    eqId, which, "join." + which, "connected", "not connected", null, null, null);
        }

        private void VerifyPieces(FidelityLedger ledger, Duct first, Duct last, SizeSnapshot before, double firstLengthMm, double lastLengthMm)
        {
            foreach (var piece in new[] { (Duct: first, Id: "hostPieces[0]", Length: firstLengthMm), (Duct: last, Id: "hostPieces[1]", Length: lastLengthMm) })
            {
                string eqId = StrictParameterWrite.IdOf(piece.Duct);
                // Sizes must still be the host's: each size value is compared with its value before the break.
                foreach (var kv in before.Raw)
                {
                    var p = piece.Duct.get_Parameter(kv.Key);
                    double beforeMm = ParameterUnitHelper.FeetToMillimeters(kv.Value);
                    if (p is null || p.StorageType != StorageType.Double) ledger.CheckUnchanged(eqId, kv.Key.ToString(), beforeMm, null, null);
                    else { double feet = p.AsDouble(); ledger.CheckUnchanged(eqId, kv.Key.ToString(), beforeMm, ParameterUnitHelper.FeetToMillimeters(feet), feet); }
                }
                // A piece without a straight location gets a failed length row and a raised
                // mismatch, then the loop moves to the next piece.
                if (!(piece.Duct.Location is LocationCurve location) || !(location.Curve is Line line))
                {
                    ledger.AddRow(eqId, piece.Id + ".length", piece.Length, null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH", $"{piece.Id}: the piece has no straight location to read its length from.",
                        eqId, piece.Id, "length", null, null, null, null, null);
                    continue;
                }
                // The expected length comes from the break positions, and the measured one from
                // the piece's line.
                ledger.CheckNumber(
                    eqId, "length", piece.Length,
                    ParameterUnitHelper.FeetToMillimeters(line.Length), line.Length,
                    "mm", FidelityQuantity.Length, null, piece.Id);
            }
        }

        // ---- resolution --------------------------------------------------------------------

        private Duct ResolveHost(string idText)
        {
            if (string.IsNullOrWhiteSpace(idText))
                throw new ArgumentException("hostDuctId is required: the element id of the straight duct to insert the accessory into.");
            // The id must parse as a whole number, and the element it names must be a duct.
            if (!long.TryParse(idText.Trim(), out long id))
                throw new ArgumentException($"hostDuctId '{idText}' is not an element id.");
            return _doc.GetElement(ElementIdCompat.New(id)) as Duct
                ?? throw new ArgumentException($"Element {id} is not a duct, so it cannot host an accessory.");
        }

        private FamilySymbol ResolveSymbol(string idStr, string nameStr)
            => ResolveAccessorySymbol(_doc, idStr, nameStr);

        /// <summary>Find a duct accessory family type by id, by "Family: Type", or by a type name that is
        ///     unique across families.</summary>
        internal static FamilySymbol ResolveAccessorySymbol(Document doc, string idStr, string nameStr)
        {
            // Only family types in the duct accessory category are candidates, whichever way the
            // type is named.
            var symbols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctAccessory)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();
            // The list of available types is attached to every refusal below, up to MaxCandidates
            // distinct "Family: Type" names.
            string available = symbols.Count == 0
                ? "No FamilySymbol exists in category OST_DuctAccessory in the document."
                : $"Available duct accessory types (first {Math.Min(MaxCandidates, symbols.Count)}): " +
                  string.Join(", ", symbols.Select(s => s.FamilyName + ": " + s.Name).Distinct().Take(MaxCandidates));

            // When an id is given it decides the type, and any name is ignored.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!long.TryParse(idStr.Trim(), out long id))
                    throw new ArgumentException($"familyTypeId '{idStr}' is not an element id. " + available);
                return symbols.FirstOrDefault(s => s.Id.GetValue() == id)
                    ?? throw new ArgumentException($"No duct accessory family type has id {id}. " + available);
            }
            if (string.IsNullOrWhiteSpace(nameStr))
                throw new ArgumentException("insert_mep_accessory requires familyTypeId or familyTypeName; there is no default accessory. " + available);

            // The name is passed through AccessoryRules.FamilyTypeKey before matching.
            string wanted = AccessoryRules.FamilyTypeKey(nameStr);
            // A full "Family: Type" match, ignoring case, is tried first.
            var exact = symbols.FirstOrDefault(s =>
                string.Equals(s.FamilyName + ": " + s.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // A bare type name is accepted only when exactly one family has it; two or more are
            // refused as ambiguous.
            var byTypeName = symbols.Where(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byTypeName.Count == 1) return byTypeName[0];
            if (byTypeName.Count > 1)
                throw new ArgumentException(
                    $"familyTypeName '{wanted}' is a type name in {byTypeName.Count} families, so it is ambiguous and this tool will not pick one. Pass \"Family: Type\": " +
                    string.Join(", ", byTypeName.Select(s => s.FamilyName + ": " + s.Name).Take(MaxCandidates)));
            throw new ArgumentException($"No duct accessory family type matches '{wanted}'. " + available);
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the timeout passes before Execute signals; the default is 10
            // seconds.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Insert MEP Accessory";
        }
    }
}
