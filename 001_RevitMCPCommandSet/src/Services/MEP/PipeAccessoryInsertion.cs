/*
 * Cuts an in-line pipe accessory into a straight pipe. Insert checks the request and the host and
 * resolves the accessory type. It then either returns a dry-run plan, or works inside one
 * transaction group holding one transaction: it places, sizes, turns, tilts and seats the
 * accessory, breaks the host twice, deletes the middle piece and connects the accessory's two
 * piping ends to the remaining pieces. Every step writes rows or raises mismatches on the shared
 * FidelityLedger, and the Verify and Check helpers read the model back after the writes and again
 * after the commit. The group is assimilated only when the transaction committed and the ledger
 * holds no refusal; any exception or refusal rolls the whole group back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// <c>insert_mep_accessory</c> with <c>domain:"pipe"</c>.
    ///
    /// The accessory is cut into a straight host pipe at a station measured along its
    /// centreline, all in one transaction group that rolls the whole insert back:
    ///   1. Preflight: the host must be a straight pipe (not a placeholder), the station must
    ///      leave room on the host, and the family's <c>PartType</c> must be allowed on a pipe.
    ///   2. The accessory is placed at the station, sized from the host's connector, turned
    ///      onto the host centreline and, on a sloped host, tilted onto the slope.
    ///   3. The host is broken twice with <c>PlumbingUtils.BreakCurve</c>, either side of the
    ///      accessory. A fitting Revit put at a break is deleted and the pipe ends are moved
    ///      back onto the break point. The middle piece is deleted and the accessory's piping
    ///      connectors are joined to the two remaining pieces.
    ///   4. The host's mark and third-party parameters are copied onto the two pieces, the
    ///      accessory's mark, provenance and labels are written, and everything is read back
    ///      into the ledger.
    /// </summary>
    internal sealed class PipeAccessoryInsertion
    {
        /// <summary>One transaction group: the whole run, or nothing.</summary>
        private const string TransactionName = "MCP:insert_mep_accessory";

        /// <summary>How many candidate types an error names.</summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// How far a pipe end may sit from a point and still be treated as being at it.
        /// </summary>
        private const double EndMatchMm = 0.5;

        /// <summary>
        /// The document that every helper reads from and writes to; every element this class finds,
        /// creates or deletes belongs to it.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// The host id is kept as raw text and only parsed in ResolvePipeHost. A blank or
        /// non-numeric value therefore fails inside Insert's catch and comes back as an envelope
        /// error, not as a constructor exception.
        /// </summary>
        private readonly string _hostPipeId;

        internal PipeAccessoryInsertion(Document doc, string hostPipeId)
        {
            // A null document is the only input refused by throwing out of the constructor; every
            // later problem becomes an Error in the envelope Insert returns.
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _hostPipeId = hostPipeId;
        }

        /// <summary>
        /// Runs the whole insert or a dry run and returns the <c>FidelityEnvelope</c>.
        /// </summary>
        public object Insert(
            MepAccessoryInsertionInfo info,
            Stopwatch sw,
            List<string> warnings,
            FidelityLedger ledger)
        {
            // failures stays null until the transaction starts, so an error thrown during
            // preflight passes null to AbsorbCaptured.
            FidelityFailureCollector failures = null;
            TransactionGroup group = null;
            // groupStarted turns true only once the inner transaction has started, and it is
            // passed to TxnLabel in both the success envelope and the error envelope.
            bool groupStarted = false;
            bool committed = false;
            string accessoryId = null;
            List<string> elementIds = new List<string>();          // every element created by the insert
            object hostPieces = null;                              // the two host pieces after a commit
            // These ids are kept from inside the transaction so that VerifyAfterCommit can fetch
            // the elements again from the committed model.
            ElementId accessoryOut = null, firstOut = null, lastOut = null;
            try
            {
                // The request checks below all run before the host is read. Each one throws
                // ArgumentException, which the outer catch turns into an envelope with Error set
                // and nothing written.
                if (!string.IsNullOrWhiteSpace(info.HostDuctId))
                {
                    throw new ArgumentException(
                        "hostDuctId belongs to domain \"duct\"; a pipe accessory names its host with hostPipeId.");
                }
                // AccessoryRules.Placement reads the requested placement; at_connector is refused
                // because a pipe accessory is placed only by station along a pipe.
                if (AccessoryRules.Placement(info.Placement) == "at_connector")
                {
                    throw new ArgumentException(
                        "placement \"at_connector\" is a duct placement; a pipe accessory is inserted at " +
                        "stationMm along an existing pipe.");
                }
                if (!string.IsNullOrWhiteSpace(info.OtherDuctId) || info.AtXyMm != null)
                {
                    throw new ArgumentException(
                        "otherDuctId and atXyMm belong to a duct accessory at a node; a pipe accessory " +
                        "takes hostPipeId and stationMm.");
                }
                // A null, NaN or infinite station is refused here; the station is checked against
                // the host's length later, in PipeHostProblem, once that length is known.
                if (!info.StationMm.HasValue || double.IsNaN(info.StationMm.Value) || double.IsInfinity(info.StationMm.Value))
                {
                    throw new ArgumentException(
                        "stationMm is required: the distance in millimetres along the host pipe's " +
                        "centreline from its start to the accessory's centre.");
                }
                // Null means Mark is left unset, while an empty or whitespace-only string is
                // refused, so the two cases never mix.
                if (info.Mark != null && string.IsNullOrWhiteSpace(info.Mark))
                {
                    throw new ArgumentException(
                        "mark must not be blank; omit it to leave Mark unset.");
                }

                // ---------------- preflight: everything that can be named is named before anything is cut ----------------
                Pipe hostPipe = ResolvePipeHost(_hostPipeId);
                string hostId = hostPipe.Id.GetValue().ToString();
                if (hostPipe.IsPlaceholder)
                {
                    throw new ArgumentException(
                        "Host pipe " + hostId + " is a pipe placeholder; convert it to a pipe first (a " +
                        "placeholder takes no accessory).");
                }
                // Only a LocationCurve whose curve is a Line passes. An arc, any other curve, or a
                // location that is not a curve leaves hostLine null and is refused.
                Line hostLine = (hostPipe.Location as LocationCurve)?.Curve as Line;
                if (hostLine == null)
                {
                    throw new ArgumentException(
                        "Host pipe " + hostId + " is not a straight pipe (its location is not a line); an " +
                        "accessory is inserted on a straight pipe only.");
                }
                XYZ hostStart = hostLine.GetEndPoint(0);
                XYZ hostEnd = hostLine.GetEndPoint(1);
                // along is the unit vector from endpoint 0 to endpoint 1, so the station is
                // measured from endpoint 0. Every later point on the centreline is hostStart +
                // along * distance in feet.
                XYZ along = (hostEnd - hostStart).Normalize();
                double hostLengthMm = hostLine.Length.FeetToMillimeters();
                // hostRunMm is the plan (XY) length and hostLengthMm the true 3D length. For
                // example, a pipe rising 40 mm over a 4000 mm plan run has hostRunMm 4000 and
                // hostLengthMm about 4000.2. Both go to PipeHostProblem together with the station.
                double hostRunMm = new XYZ(hostEnd.X - hostStart.X, hostEnd.Y - hostStart.Y, 0).GetLength().FeetToMillimeters();
                double station = info.StationMm.Value;
                string stationProblem = AccessoryRules.PipeHostProblem(hostRunMm, hostLengthMm, station, hostId);
                if (stationProblem != null)
                {
                    throw new ArgumentException(stationProblem);
                }
                // PipeTiltRequired decides from the host's two end heights whether the accessory
                // must be tilted. hostSlope, in mm/m, appears in messages and is the target for
                // each half's slope readback.
                bool tilt = AccessoryRules.PipeTiltRequired(hostStart.Z.FeetToMillimeters(), hostEnd.Z.FeetToMillimeters());
                double hostSlope = AccessoryRules.SlopeAlongMmPerM(
                    Mm(hostStart), Mm(hostEnd), along.X, along.Y, along.Z);
                // The accessory is placed on the host's reference level, and its height is later
                // given relative to that level's elevation; a host with no level is refused.
                Level level = hostPipe.ReferenceLevel
                              ?? throw new ArgumentException(
                                  "Host pipe " + hostId + " has no reference level, so the accessory cannot " +
                                  "be placed on one.");
                FamilySymbol symbol = ResolvePipeAccessorySymbol(_doc, info.FamilyTypeId, info.FamilyTypeName);
                string namesIt = symbol.FamilyName + ": " + symbol.Name;
                // A non-null result from MepPlacement.Refusal is itself the refusal message,
                // raised before any transaction starts.
                string layout = MepPlacement.Refusal(symbol);
                if (layout != null)
                {
                    throw new ArgumentException(layout);
                }
                FamilyPlacementType placementOfFamily = symbol.Family.FamilyPlacementType;
                // A WorkPlaneBased family is refused only when a tilt is needed; on a level host
                // it is accepted.
                if (tilt && placementOfFamily == FamilyPlacementType.WorkPlaneBased)
                {
                    throw new ArgumentException(
                        "\"" + namesIt + "\" is a WorkPlaneBased family: it sits flat on a plane parallel " +
                        "to the level and cannot follow host pipe " + hostId + "'s slope of " +
                        WriteFidelity.Invariant(hostSlope) + " mm/m (accessory_work_plane_on_slope). " +
                        "Use a level-based accessory type.");
                }
                // The family's PartType, before anything is placed. The instance is read
                // again after it is placed and checked again.
                string partTypeOfFamily = PartTypeOfFamily(symbol);
                // A null PartType (unreadable, or not a defined PartType value) skips this gate.
                // The placed instance is then checked by the second gate inside the transaction.
                if (partTypeOfFamily != null)
                {
                    string bad = AccessoryRules.PipePartTypeProblem(partTypeOfFamily);
                    if (bad != null)
                    {
                        throw new ArgumentException("Cannot insert \"" + namesIt + "\" into pipe " + hostId + ": " + bad);
                    }
                }
                // Provenance and labels are prepared before any transaction. The dry run can then
                // show their planned values, and any refusal they raise on the ledger stops the
                // run before anything is written.
                ProvenancePlan accessoryWrites = new ProvenanceWriter(_doc, ledger)
                    .Prepare(info.Provenance, "provenance");
                LabelPlan labelWrites = new LabelWriter(_doc, ledger)
                    .Prepare(info.Labels, "labels");

                // Only the first End connector of the host is read for its radius and size; a host
                // with no End connector is refused.
                Autodesk.Revit.DB.Connector hostEnd0 = hostPipe.ConnectorManager.Connectors.Cast<Autodesk.Revit.DB.Connector>()
                    .FirstOrDefault(c => c.ConnectorType == ConnectorType.End);
                if (hostEnd0 == null)
                {
                    throw new ArgumentException("Host pipe " + hostId + " has no end connector to read its size from.");
                }
                // hostRadiusFt is the value written onto mismatched accessory ends. hostSize
                // carries the diameter in mm, null for a non-round end, which the size checks
                // compare against.
                double hostRadiusFt = hostEnd0.Radius;
                ConnectorSize hostSize = PipeConnectorSize(hostEnd0);
                // The system name, system type, system-type parameter, insulation thicknesses and
                // system count are all read before any change, as the baselines for the readback
                // checks after the insert.
                string canSystemName = PipeSystemName(hostPipe);
                string canSystemTypeOfSystem = PipeSystemTypeOfSystem(hostPipe);
                string systemTypeParam = SystemTypeParamOf(hostPipe);
                List<double> hostThicknessMm = InsulationThicknessesMm(hostPipe.Id);
                // systemsBefore counts the piping systems of the host's system type; it is
                // compared with the count after the insert only to raise a warning.
                int systemsBefore = PipingSystemCount(systemTypeParam);

                // ---------------- dry run: the placement math, no Place, no cut, no break ----------------
                if (info.DryRun)
                {
                    // The dry run returns before the transaction group is created, so nothing is
                    // placed, broken or written. The span and break positions need a placed
                    // instance, so the plan describes them in words instead of computing them.
                    sw.Stop();
                    FidelityEnvelope dryRaw = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    dryRaw.AddWarnings(warnings);
                    // The plan echoes the preflight values. partType reads "unread before
                    // placement" when the family gave none, and partTypeCheck then says the check
                    // is left to the placed instance.
                    dryRaw.Extras["plan"] = new
                    {
                        domain = "pipe", hostPipeId = hostId,
                        accessoryTypeId = symbol.Id.GetValue().ToString(),
                        levelId = level.Id.GetValue().ToString(),
                        partType = partTypeOfFamily ?? "unread before placement",
                        partTypeCheck = partTypeOfFamily != null
                            ? "allowed"
                            : "checked on the placed instance before anything is broken",
                        placementType = placementOfFamily.ToString(),
                        hostLengthMm = hostLengthMm, stationMm = station, hostSlope = hostSlope,
                        placementTilt = tilt,
                        connectorDiameterMm = hostSize.DiameterMm,
                        systemName = canSystemName, systemTypeId = systemTypeParam,
                        insulationThicknessMm = hostThicknessMm.Count > 0 ? hostThicknessMm[0] : (double?)null,
                        gaRowMatch = "read from the placed instance's two piping connectors; the host is " +
                                     "broken at station -/+ half of it",
                        mark = info.Mark
                    };
                    // Planned provenance and label values are copied into the plan only when those
                    // plans hold any entries.
                    if (accessoryWrites.Count > 0)
                    {
                        dryRaw.Extras["provenance"] = accessoryWrites.Values
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
                    }
                    if (labelWrites.Count > 0)
                    {
                        dryRaw.Extras["labels"] = labelWrites.Values
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
                    }
                    return dryRaw.Complete();
                }

                // Refused before anything is written.
                if (ledger.HasRefusal)
                {
                    // A refusal already on the ledger, such as one from the provenance or label
                    // plans, ends the run here with Committed false and no transaction label,
                    // because no group was ever started.
                    sw.Stop();
                    FidelityEnvelope earlyRefusal = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    earlyRefusal.AddWarnings(warnings);
                    return earlyRefusal.Complete();
                }

                // ---------------- the insert ----------------
                // The host's mark and third-party values are read before any transaction
                // runs; they are what is copied onto the two pieces.
                string hostMark = hostPipe.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                // Only string-stored third-party parameters on the host are captured, keyed by
                // parameter name with ordinal comparison. A parameter that is missing or stored
                // another way is not copied.
                var hostThirdPartyBefore = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (GardetecParameter p in GardetecParameterGuids.All)
                {
                    Parameter x = hostPipe.get_Parameter(p.Guid);
                    if (x != null && x.StorageType == StorageType.String)
                    {
                        hostThirdPartyBefore[p.Name] = x.AsString();
                    }
                }
                // The host's size parameters are captured here, and each piece is later checked as
                // unchanged against them in VerifyPipePieces.
                SizeSnapshot hostBefore = StrictParameterWrite.Snapshot(hostPipe);
                // After the first break the host's id lives on in one of the pieces. Later code
                // compares piece ids with it to tell the created pieces from the original.
                ElementId hostIdOut = hostPipe.Id;
                // The host's system id is only recorded in a ledger row; it never gates the run.
                string canSystemIdOfHost = PipeSystemIdOf(hostPipe);

                // The group wraps the one transaction plus the after-commit checks. A committed
                // transaction can therefore still be undone by rolling back the group when those
                // checks raise a refusal.
                group = new TransactionGroup(_doc, TransactionName);
                group.Start();
                using (Transaction t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    groupStarted = true;
                    // The failure collector is tied to this transaction, and what it captures is
                    // absorbed into the envelope on both the success path and the error path.
                    failures = FidelityFailureCollector.Install(t);
                    try
                    {
                        // An inactive symbol is activated before placement, as Revit requires
                        // before instances of it are placed.
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                        }
                        // Every strict write to the accessory and the host pieces goes into this
                        // set, so StrictParameterWrite.Verify can read all of them back at the
                        // end.
                        StrictWriteSet accessorySet = new StrictWriteSet();

                        // Where the centreline is cut.
                        XYZ cutPoint = hostStart + along * station.MillimetersToFeet();
                        // The placement height is relative to the level. A cut point at 12 ft over
                        // a level at 10 ft is placed 2 ft, that is 609.6 mm, above it.
                        double stationZ = cutPoint.Z - LevelDatum.LevelFeet(level);
                        JZPoint where = new JZPoint(
                            cutPoint.X.FeetToMillimeters(),
                            cutPoint.Y.FeetToMillimeters(),
                            stationZ.FeetToMillimeters());
                        FamilyInstance accessory = MepPlacement.Place(
                            _doc, symbol, level, where, warnings, true);
                        // accessoryId is taken right after placement so that the error messages
                        // and every later ledger row can name the instance.
                        accessoryId = StrictParameterWrite.IdOf(accessory);
                        // The placed instance's PartType is checked again before anything
                        // is broken.
                        string partTypeOfInstance = PartTypeOfInstance(accessory);
                        // The instance's PartType wins, and the family's is used only when the
                        // instance gives none. A family judged allowed at preflight can still be
                        // refused here, and the placement is then rolled back with the
                        // transaction.
                        string post = AccessoryRules.PipePartTypeProblem(partTypeOfInstance ?? partTypeOfFamily);
                        if (post != null)
                        {
                            throw new ArgumentException(
                                "Cannot insert \"" + namesIt + "\" into pipe " + hostId + ": " + post);
                        }
                        // A mismatched round pipe end is resized to the pipe.
                        SizePipeAccessoryFromHost(accessory, hostRadiusFt, hostSize.DiameterMm);

                        // Turned onto the host centreline.
                        Connector[] pipingEnds = PipingEnds(accessory);
                        // The chord runs from the lower-id piping connector to the higher-id one,
                        // because PipingEnds orders by id. RotationRad compares its horizontal
                        // part with the host's horizontal direction and gives NaN when the chord
                        // has no horizontal part.
                        XYZ chord = pipingEnds[1].Origin - pipingEnds[0].Origin;
                        double turnRad = AccessoryRules.RotationRad(chord.X, chord.Y, along.X, along.Y);
                        if (double.IsNaN(turnRad))
                        {
                            throw new InvalidOperationException(
                                "The accessory's piping connector axis has no horizontal part, so it cannot " +
                                "be turned onto the host pipe.");
                        }
                        // The turn, worked out in radians, is converted to degrees for
                        // MepPlacement.Rotate. It is made about the instance's location point,
                        // which need not lie midway between its connectors.
                        MepPlacement.Rotate(
                            _doc,
                            accessory,
                            UnitUtils.ConvertFromInternalUnits(turnRad, UnitTypeId.Degrees),
                            ((LocationPoint)accessory.Location).Point,
                            ledger);
                        // Regenerate first so the connector origins reflect the turn.
                        // SeatOnStation then moves the connector midpoint back onto the cut point,
                        // undoing any shift the turn caused.
                        _doc.Regenerate();
                        SeatOnStation(accessory, cutPoint);

                        if (tilt)
                        {
                            // The chord is read again because the turn changed it; TiltRad
                            // compares it in 3D with the host's direction.
                            pipingEnds = PipingEnds(accessory);
                            XYZ access = pipingEnds[1].Origin - pipingEnds[0].Origin;
                            double tiltRad = AccessoryRules.TiltRad(
                                access.X, access.Y, access.Z,
                                along.X, along.Y, along.Z);
                            if (double.IsNaN(tiltRad))
                            {
                                throw new InvalidOperationException(
                                    "The tilt onto host pipe " + hostId + " could not be computed " +
                                    "(accessory_tilt_refused).");
                            }
                            // Horizontal, perpendicular to the host, through the cut.
                            XYZ axis = new XYZ(along.X, along.Y, 0).Normalize().CrossProduct(XYZ.BasisZ).Normalize();
                            try
                            {
                                ElementTransformUtils.RotateElement(
                                    _doc, accessory.Id, Line.CreateBound(cutPoint, cutPoint + axis), tiltRad);
                            }
                            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                // Only Revit's argument and invalid-operation exceptions are
                                // rewrapped with the accessory_tilt_refused code; any other
                                // exception passes through unchanged.
                                throw new InvalidOperationException(
                                    "Revit refused to tilt \"" + namesIt + "\" onto host pipe " + hostId +
                                    "'s slope of " + WriteFidelity.Invariant(hostSlope) +
                                    " mm/m (accessory_tilt_refused): " + e.Message);
                            }
                            // The tilt turns about the cut point, but the connector midpoint may
                            // sit off that point, so the accessory is seated on the station again.
                            _doc.Regenerate();
                            SeatOnStation(accessory, cutPoint);
                        }

                        // The check runs after both the turn and the tilt, so it grades the final
                        // pose of the accessory before the host is broken.
                        VerifyPipeOnAxis(ledger, accessory, hostStart, along);

                        // The cut: the host is broken either side of the accessory.
                        pipingEnds = PipingEnds(accessory);
                        // span is the distance between the two piping connectors, in mm, and is
                        // only known now that the accessory is placed and sized.
                        // PipeStationProblem checks it against the host length at this station.
                        double span = pipingEnds[0].Origin.DistanceTo(pipingEnds[1].Origin).FeetToMillimeters();
                        string spanProblem = AccessoryRules.PipeStationProblem(hostLengthMm, station, span);
                        if (spanProblem != null)
                        {
                            throw new ArgumentException("Cannot insert the accessory: " + spanProblem);
                        }
                        // extent holds the two break distances from the host's start, station -/+
                        // half the span as the plan text says. For example, a station of 2500 mm
                        // and a span of 200 mm give breaks at 2400 mm and 2600 mm.
                        double[] extent = AccessoryRules.BreakPositionsMm(station, span);
                        XYZ breakAtFt = hostStart + along * extent[0].MillimetersToFeet();
                        XYZ breakTailFt = hostStart + along * extent[1].MillimetersToFeet();
                        // BreakCurve keeps one piece under the host's id and returns the id of the
                        // new one. A null or invalid id aborts the insert, and the catch rolls
                        // everything back.
                        ElementId tailId = PlumbingUtils.BreakCurve(_doc, hostIdOut, breakAtFt);
                        if (tailId == null || tailId == ElementId.InvalidElementId)
                        {
                            throw new InvalidOperationException(
                                "PlumbingUtils.BreakCurve returned no pipe at the first break point.");
                        }
                        _doc.Regenerate();

                        // Both pieces are fetched again after regeneration. tail is cast with "as"
                        // so that a result that is not a pipe gets its own message.
                        Pipe first = (Pipe)_doc.GetElement(hostIdOut);
                        Pipe tail = _doc.GetElement(tailId) as Pipe;
                        if (tail == null)
                        {
                            throw new InvalidOperationException(
                                "PlumbingUtils.BreakCurve returned element " + tailId.GetValue() +
                                ", which is not a pipe.");
                        }
                        // Any fitting BreakCurve put in is removed, and the pipe ends restored,
                        // before the geometry checks below, which allow only EndMatchMm at each
                        // end.
                        RecordBreakJoint(ledger, warnings, 0, first, tail, breakAtFt, hostId);
                        // Which piece is which is read from the geometry, not assumed from
                        // the ids.
                        bool firstHoldsTheStart = PipeHasEndAt(first, hostStart);
                        Pipe holder = firstHoldsTheStart ? first : tail;   // the piece at the host's start
                        Pipe rest = firstHoldsTheStart ? tail : first;     // the piece at the break
                        // All four ends are checked: holder must run start-to-break and rest
                        // break-to-end, each end within 0.5 mm. Otherwise the insert throws and
                        // the transaction rolls back.
                        if (!PipeHasEndAt(holder, hostStart)
                            || !PipeHasEndAt(holder, breakAtFt)
                            || !PipeHasEndAt(rest, breakAtFt)
                            || !PipeHasEndAt(rest, hostEnd))
                        {
                            throw new InvalidOperationException(
                                "After the first break the two pipes do not run start-to-break and break-to-end within " +
                                WriteFidelity.Invariant(EndMatchMm) +
                                " mm; the host is left as it was (rolled back).");
                        }

                        // The second break, on the piece past the first one.
                        ElementId secondTailId = PlumbingUtils.BreakCurve(_doc, rest.Id, breakTailFt);
                        if (secondTailId == null || secondTailId == ElementId.InvalidElementId)
                        {
                            throw new InvalidOperationException(
                                "PlumbingUtils.BreakCurve returned no pipe at the second break point.");
                        }
                        _doc.Regenerate();

                        Pipe restBroken = (Pipe)_doc.GetElement(rest.Id);
                        Pipe secondTail = _doc.GetElement(secondTailId) as Pipe;
                        if (secondTail == null)
                        {
                            throw new InvalidOperationException(
                                "PlumbingUtils.BreakCurve returned element " + secondTailId.GetValue() +
                                ", which is not a pipe.");
                        }
                        // The same fitting cleanup runs for the second break, recorded as break
                        // index 1 in the ledger.
                        RecordBreakJoint(ledger, warnings, 1, restBroken, secondTail, breakTailFt, hostId);
                        // middle is whichever piece touches the first break point, and last is the
                        // piece that reaches the host's end.
                        bool restHoldsTheBreak = PipeHasEndAt(restBroken, breakAtFt);
                        Pipe middle = restHoldsTheBreak ? restBroken : secondTail;   // the piece the accessory replaces
                        Pipe last = restHoldsTheBreak ? secondTail : restBroken;     // the piece at the host's end
                        if (!PipeHasEndAt(middle, breakAtFt)
                            || !PipeHasEndAt(middle, breakTailFt)
                            || !PipeHasEndAt(last, breakTailFt)
                            || !PipeHasEndAt(last, hostEnd))
                        {
                            throw new InvalidOperationException(
                                "After the second break the pipes do not run as expected; the host is left as it " +
                                "was (rolled back).");
                        }

                        // The connectors at the two breaks are fetched before the middle piece is
                        // deleted. Each must lie within 0.5 mm of its break point, or the insert
                        // throws.
                        Autodesk.Revit.DB.Connector holderEnd = PipeEndAt(holder, breakAtFt)
                                                   ?? throw new InvalidOperationException(
                                                       "The host piece before the accessory has no piping end " +
                                                       "connector at the break point.");
                        Autodesk.Revit.DB.Connector tailEnd = PipeEndAt(last, breakTailFt)
                                                   ?? throw new InvalidOperationException(
                                                       "The host piece after the accessory has no piping end " +
                                                       "connector at the break point.");

                        // The middle piece goes; only its own insulation may go with it.
                        int otherThanHostDeps = InsertMepAccessoryEventHandler.AccountForMiddleDelete(
                            InsertMepAccessoryEventHandler.PlanMiddleDelete(
                                _doc, middle, InsulationLiningBase.GetInsulationIds(_doc, middle.Id), "pipe"),
                            _doc.Delete(middle.Id), ledger, hostId);
                        // PlanMiddleDelete is given the middle piece's own insulation as the
                        // allowed side effects, Delete runs, and AccountForMiddleDelete returns
                        // how many other elements were deleted. Any such element refuses the
                        // insert, and the throw rolls the delete back with the transaction.
                        if (otherThanHostDeps != 0)
                        {
                            throw new InvalidOperationException(
                                "Deleting the middle piece of the host pipe would also delete " +
                                otherThanHostDeps + " dependent element(s) other than its own insulation " +
                                "(tags or other dependents); refused, rolled back.");
                        }

                        // nearerHolder picks the accessory end closer to the first break. If end 0
                        // is 0.1 ft away and end 1 is 0.6 ft away, end 0 joins holder and end 1
                        // joins last.
                        Connector[] ends = PipingEnds(accessory);
                        int nearerHolder = ends[0].Origin.DistanceTo(breakAtFt)
                                           <= ends[1].Origin.DistanceTo(breakAtFt) ? 0 : 1;
                        JoinCoincident(ledger, ends[nearerHolder], holder, holderEnd, "start");
                        // The second join reads PipingEnds afresh, because the first join may have
                        // moved a pipe and regenerated the model; the connector fetched before it
                        // is not reused.
                        JoinCoincident(ledger, PipingEnds(accessory)[1 - nearerHolder], last, tailEnd, "end");
                        // Regenerate so the two connections are in place before the readback
                        // checks read them.
                        _doc.Regenerate();

                        // Only pieces whose id differs from the host's count as created elements;
                        // the piece that keeps the host's id is the original pipe.
                        foreach (Pipe p in new[] { holder, last })
                        {
                            if (p.Id != hostIdOut)
                            {
                                elementIds.Add(StrictParameterWrite.IdOf(p));
                            }
                        }
                        // The piece lengths reported here are the planned ones from extent. Breaks
                        // at 2400 mm and 2600 mm on a 6000 mm host give pieces of 2400 mm and 3400
                        // mm; the measured lengths are graded separately in VerifyPipePieces.
                        hostPieces = new[]
                        {
                            new
                            {
                                index = 0,
                                id = StrictParameterWrite.IdOf(holder),
                                createdNew = holder.Id != hostIdOut,
                                lengthBeforeMm = 0.0,
                                lengthMm = extent[0],
                                reversed = PipeIsReversed(holder, hostStart, along)
                            },
                            new
                            {
                                index = 1,
                                id = StrictParameterWrite.IdOf(last),
                                createdNew = last.Id != hostIdOut,
                                lengthBeforeMm = extent[1],
                                lengthMm = hostLengthMm - extent[1],
                                reversed = PipeIsReversed(last, hostStart, along)
                            }
                        };

                        // Copied forward from the host to each half: the mark and any
                        // third-party values.
                        foreach (CopyItem item in AccessoryRules.CopyPlan(hostMark, hostThirdPartyBefore, 2))
                        {
                            // Half 0 is always holder, the piece at the host's start, and half 1
                            // is last, so the copies follow the geometry rather than the ids.
                            Pipe half = item.Half == 0 ? holder : last;
                            if (item.IsMark)
                            {
                                // Mark writes go through the same strict write set as every other
                                // write, so Verify reads them back too.
                                StrictParameterWrite.SetMark(accessorySet, ledger, half, item.Value);
                            }
                            else
                            {
                                // Third-party values are written by GUID under the field name
                                // hostPieces[n].name, so each ledger row names both the piece and
                                // the parameter.
                                StrictParameterWrite.SetTextByGuid(
                                    accessorySet,
                                    ledger,
                                    half,
                                    item.Parameter.Guid,
                                    item.Parameter.Name,
                                    "hostPieces[" + item.Half + "]." + item.Name,
                                    item.Value);
                            }
                        }

                        // The accessory's own Mark and provenance.
                        StrictParameterWrite.SetMark(accessorySet, ledger, accessory, info.Mark);
                        // Provenance and labels prepared at preflight are applied only to the
                        // accessory, into the same write set.
                        accessoryWrites.Apply(accessorySet, accessory);
                        labelWrites.Apply(accessorySet, accessory);
                        // One Verify call reads back every write made above: marks, third-party
                        // values, provenance and labels alike.
                        StrictParameterWrite.Verify(_doc, accessorySet, ledger);

                        // ---------------- read back ----------------
                        VerifyPipePieces(
                            ledger, holder, last, hostBefore, extent[0], hostLengthMm - extent[1], hostSlope, along);
                        // The station is measured at the connector midpoint and graded against the
                        // requested stationMm, with zero allowed offset from the host's axis.
                        VerifyPipeStation(ledger, accessory, hostStart, along, station);
                        VerifyPipeAccessorySize(ledger, accessory, hostSize);
                        // The empty prefix marks these as checks made inside the transaction;
                        // VerifyAfterCommit repeats them with the "afterCommit." prefix.
                        VerifyPipeJoin(ledger, accessory, holder, "start", "");
                        VerifyPipeJoin(ledger, accessory, last, "end", "");

                        // The run's piping system survived on both halves and on the accessory.
                        VerifyPipeSystem(ledger, accessory, holder, last,
                                         canSystemName, canSystemTypeOfSystem, systemTypeParam);
                        // The host's system id from before the insert is recorded with match true,
                        // so this row can never fail the run.
                        ledger.AddRow(hostId,
                                      "system.idBefore (recorded, not gated)",
                                      null, canSystemIdOfHost, null, default(double?),
                                      match: true);
                        VerifyPipeSystemIds(ledger, accessory, holder, last,
                                            canSystemIdOfHost, canSystemTypeOfSystem, "");
                        VerifyPipeInsulation(ledger, holder, last, hostThicknessMm);

                        // The PartType row passes when either side is unread or when both agree. A
                        // disagreement is raised, but the gate at placement has already used the
                        // instance's value.
                        bool partTypeSettled = partTypeOfInstance == null || partTypeOfFamily == null
                                               || string.Equals(partTypeOfFamily, partTypeOfInstance, StringComparison.Ordinal);
                        ledger.AddRow(accessoryId,
                                      "accessory.partType",
                                      partTypeOfFamily ?? "unread before placement",
                                      partTypeOfInstance ?? "unread on the placed instance",
                                      null, default(double?), match: partTypeSettled);
                        if (!partTypeSettled)
                        {
                            ledger.Raise("READBACK_MISMATCH",
                                "accessory.partType: the family says " + partTypeOfFamily +
                                " and the placed instance says " + partTypeOfInstance +
                                "; the gate used the instance's.",
                                accessoryId, "partType", "accessory.partType",
                                partTypeOfFamily, partTypeOfInstance);
                        }
                        // The accessory's length is the connector span; it is recorded but not
                        // graded.
                        ledger.AddRow(accessoryId, "accessory.length",
                                      null, span, "mm",
                                      span.MillimetersToFeet(), match: true);
                        int systemsAfter = PipingSystemCount(systemTypeParam);
                        ledger.AddRow(hostId, "system.pipingSystemCount (recorded, not gated)",
                            systemsBefore, systemsAfter, null, default(double?), match: true);
                        // A change in the number of piping systems of the host's type only adds a
                        // warning; it never changes the outcome.
                        if (systemsAfter != systemsBefore)
                        {
                            warnings.Add("The number of piping systems of the host's system type went from " +
                                         systemsBefore + " to " + systemsAfter + " during the insert; check " +
                                         "the system in Revit.");
                        }

                        // The ids are kept because the elements are fetched again by id after the
                        // commit.
                        accessoryOut = accessory.Id;
                        firstOut = holder.Id;
                        lastOut = last.Id;

                        // committed is false when the transaction did not commit, and the group is
                        // then rolled back below.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                    }
                    catch (Exception)
                    {
                        // The transaction is rolled back here only if it is still open. The
                        // exception then goes on to the outer catch, which rolls back the group.
                        if (t.GetStatus() == TransactionStatus.Started)
                        {
                            t.RollBack();
                        }
                        throw;
                    }
                }

                if (committed)
                {
                    // This runs outside the transaction but inside the group, reading the model as
                    // committed. Any refusal it raises leads to the group rollback below.
                    VerifyAfterCommit(ledger, accessoryOut, firstOut, lastOut,
                                      canSystemIdOfHost, canSystemTypeOfSystem,
                                      hostSlope, along);
                }

                if (committed && !ledger.HasRefusal)
                {
                    // Assimilate merges the group into a single undoable step. Any status other
                    // than Committed means nothing was kept, so committed is cleared and a refusal
                    // is raised.
                    TransactionStatus groupStatus = group.Assimilate();
                    if (groupStatus != TransactionStatus.Committed)
                    {
                        committed = false;
                        ledger.Raise("COMMIT_ROLLED_BACK",
                                     "Revit did not assimilate the transaction group (status " +
                                     groupStatus + "); nothing was written.");
                    }
                }
                else
                {
                    // Rolling back the group also undoes a transaction that did commit; this is
                    // how a refusal after the commit leaves the model unchanged.
                    group.RollBack();
                    committed = false;
                }

                if (committed)
                {
                    // On success only, the accessory goes first in ElementIds, ahead of the
                    // created pipe pieces.
                    elementIds.Insert(0, accessoryId);
                }

                sw.Stop();
                FidelityEnvelope raw = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, groupStarted, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                if (committed)
                {
                    raw.ElementIds.AddRange(elementIds);
                }
                raw.AddWarnings(warnings);
                // Failures captured by the transaction's collector are reported even when the
                // insert succeeded.
                raw.AbsorbCaptured(failures?.All, 60);
                raw.Extras["hostPipeId"] = hostId;
                // accessoryId and hostPieces are null unless the insert committed, so a caller
                // never sees ids of elements that were rolled back.
                raw.Extras["accessoryId"] = committed ? accessoryId : null;
                raw.Extras["hostPieces"] = committed ? hostPieces : null;
                return raw.Complete();
            }
            catch (Exception e)
            {
                // Everything thrown ends here, from preflight ArgumentExceptions to Revit errors.
                // The group is rolled back only if it was started, and the envelope carries the
                // message as Error.
                if (group != null && group.GetStatus() == TransactionStatus.Started)
                {
                    group.RollBack();
                }
                sw.Stop();
                FidelityEnvelope raw = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, groupStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = e.Message
                };
                raw.AddWarnings(warnings);
                raw.AbsorbCaptured(failures?.All, 60);
                return raw.Complete();
            }
            finally
            {
                // The group is disposed on every path, including the dry-run return and the
                // early-refusal return.
                group?.Dispose();
            }
        }

        /// <summary>
        /// After the commit, the accessory and both host pieces must still be in the model,
        /// still joined, still in the host's system and still on the host's slope.
        /// </summary>
        private void VerifyAfterCommit(
            FidelityLedger ledger,
            ElementId accessoryId,
            ElementId firstId,
            ElementId lastId,
            string hostSystemId,
            string systemTypeOfSystem,
            double hostSlope,
            XYZ along)
        {
            // Each element is looked up again by id. A null result means it is gone from the model
            // after the commit, and that is recorded as present versus deleted.
            FamilyInstance accessory = _doc.GetElement(accessoryId) as FamilyInstance;
            Pipe first = _doc.GetElement(firstId) as Pipe;
            Pipe last = _doc.GetElement(lastId) as Pipe;
            foreach (var check in new (Element found, ElementId id, string field)[]
            {
                (accessory, accessoryId, "accessory"),
                (first, firstId, "hostPieces[0]"),
                (last, lastId, "hostPieces[1]")
            })
            {
                if (check.found == null)
                {
                    string id = check.id.GetValue().ToString();
                    ledger.AddRow(id, "afterCommit." + check.field + ".present",
                        "present", "deleted", null, default(double?), match: false);
                    ledger.Raise("READBACK_MISMATCH",
                        "afterCommit." + check.field + ": element " + id + " is not in the model after commit.",
                        id, check.field, "afterCommit." + check.field + ".present",
                        "present", "deleted");
                }
            }
            // The join, system and slope checks need all three elements, so a missing one ends the
            // checks after its row.
            if (accessory == null || first == null || last == null)
            {
                return;
            }
            VerifyPipeJoin(ledger, accessory, first, "start", "afterCommit.");
            VerifyPipeJoin(ledger, accessory, last, "end", "afterCommit.");

            // These are the same system and slope checks as inside the transaction, now with the
            // "afterCommit." prefix so the two sets of rows stay apart.
            VerifyPipeSystemIds(ledger, accessory, first, last, hostSystemId, systemTypeOfSystem, "afterCommit.");
            CheckHalfSlope(ledger, first, "hostPieces[0]", "afterCommit.hostPieces[0].slope", hostSlope, along);
            CheckHalfSlope(ledger, last, "hostPieces[1]", "afterCommit.hostPieces[1].slope", hostSlope, along);
        }

        /// <summary>
        /// Makes the accessory's end and a host piece's free end one run: a gap between
        /// them is closed by moving the pipe's end onto the accessory's connector, within
        /// the allowed bound, and then the two connectors are connected.
        /// </summary>
        private void JoinCoincident(
            FidelityLedger ledger, Autodesk.Revit.DB.Connector accessoryEnd, Pipe half,
            Autodesk.Revit.DB.Connector freeEnd, string which)
        {
            string halfId = StrictParameterWrite.IdOf(half);
            XYZ target = accessoryEnd.Origin;
            // gap is in feet; it is recorded in both mm and feet before any move is made.
            double gap = freeEnd.Origin.DistanceTo(target);
            ledger.AddRow(halfId, "join." + which + ".gapBeforeMm", null,
                          gap.FeetToMillimeters(), "mm", gap);
            Autodesk.Revit.DB.Connector target2 = freeEnd;
            // A gap that PipeEndNeedsMove says must be closed is checked against EndMatchMm as the
            // bound. A larger gap throws, and the insert rolls back.
            if (AccessoryRules.PipeEndNeedsMove(gap.FeetToMillimeters()))
            {
                string problem = AccessoryRules.PipeEndMoveProblem(
                    gap.FeetToMillimeters(), EndMatchMm,
                    "join." + which);
                if (problem != null)
                {
                    throw new InvalidOperationException(
                        "Cannot join the accessory to host piece " + halfId + ": " + problem);
                }
                // MovePipeEndTo moves the pipe's end nearest the free connector and keeps the far
                // end fixed; Regenerate then updates the connector positions.
                MovePipeEndTo(half, freeEnd.Origin, target);
                _doc.Regenerate();
                // After the move, the pipe's connector is found again as the one nearest the
                // accessory's connector.
                target2 = PipeEndNearest(half, target)
                          ?? throw new InvalidOperationException(
                              "Host piece " + halfId + " has no piping end connector after its end was moved " +
                              "onto the accessory.");
            }
            // The remaining gap must read as zero within length tolerance; ConnectTo then links
            // the two connectors.
            double residual = target2.Origin.DistanceTo(target);
            ledger.CheckNumber(halfId, "join." + which + ".gapMm",
                0.0, residual.FeetToMillimeters(), residual, "mm",
                FidelityQuantity.Length, null, "join." + which);
            accessoryEnd.ConnectTo(target2);
        }

        /// <summary>
        /// Moves the end of a straight pipe nearest <paramref name="near"/> onto
        /// <paramref name="target"/> and returns how far it moved, in feet.
        /// </summary>
        private static double MovePipeEndTo(Pipe piece, XYZ near, XYZ target)
        {
            LocationCurve location = piece.Location as LocationCurve
                                     ?? throw new InvalidOperationException(
                                         "Host piece " + piece.Id.GetValue() + " has no location curve, so its " +
                                         "end cannot be moved.");
            Line line = location.Curve as Line
                        ?? throw new InvalidOperationException(
                            "Host piece " + piece.Id.GetValue() + " is not a straight pipe, so its end cannot " +
                            "be moved.");
            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);
            // The end nearer "near" is replaced, and ties go to endpoint 0. A line from (0,0,0) to
            // (10,0,0) with near at (9.99,0,0) and target (10.01,0,0) becomes (0,0,0) to
            // (10.01,0,0), and 0.01 ft is returned.
            bool nearZero = p0.DistanceTo(near) <= p1.DistanceTo(near);
            double moved = (nearZero ? p0 : p1).DistanceTo(target);
            // Assigning a new curve to the LocationCurve is what moves the pipe's geometry.
            location.Curve = nearZero
                ? Line.CreateBound(target, p1)
                : Line.CreateBound(p0, target);
            return moved;
        }

        /// <summary>
        /// Converts a point from feet to a millimetre triple in X, Y, Z order, the form
        /// SlopeAlongMmPerM takes.
        /// </summary>
        private static double[] Mm(XYZ p)
            => new[] { p.X.FeetToMillimeters(), p.Y.FeetToMillimeters(), p.Z.FeetToMillimeters() };

        /// <summary>
        /// Moves the accessory so the midpoint of its two piping connectors sits on the
        /// station point.
        /// </summary>
        private void SeatOnStation(FamilyInstance accessory, XYZ stationAt)
        {
            Connector[] ends = PipingEnds(accessory);
            // Example: connectors at (4.9,0,10) and (5.3,0,10) have their midpoint at (5.1,0,10);
            // with the station at (5,0,10) the accessory is moved by (-0.1,0,0).
            XYZ centre = (ends[0].Origin + ends[1].Origin) / 2;
            ElementTransformUtils.MoveElement(_doc, accessory.Id, stationAt - centre);
            _doc.Regenerate();
        }

        /// <summary>
        /// The accessory's two piping end connectors, ordered by connector id.
        /// </summary>
        private static Connector[] PipingEnds(FamilyInstance accessory)
        {
            // An instance with no MEP model or no connector manager yields an empty list, which
            // the count check then refuses.
            ConnectorSet cs = accessory.MEPModel?.ConnectorManager?.Connectors;
            List<Connector> pairs = cs?.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End
                            && c.Domain == Domain.DomainPiping)
                .OrderBy(c => c.Id)
                .ToList()
                            ?? new List<Connector>();
            // Exactly two are required, because every caller indexes [0] and [1] and the accessory
            // replaces the host between them.
            if (pairs.Count != 2)
            {
                throw new InvalidOperationException(
                    "The accessory has " + pairs.Count + " piping end connector(s); an in-line pipe " +
                    "accessory has exactly two, so this tool cannot insert it.");
            }
            return pairs.ToArray();
        }

        /// <summary>
        /// The accessory's piping ends are sized from the host. A round end of another
        /// diameter is set to the pipe's own; an end that will not take the size is
        /// refused with accessory_size_not_settable.
        /// </summary>
        private void SizePipeAccessoryFromHost(FamilyInstance accessory, double hostRadiusFt, double? hostDiameterMm)
        {
            for (int i = 0; i < 2; i++)
            {
                // The ends are read afresh on each pass, because the previous pass may have
                // resized a connector and regenerated the model.
                Autodesk.Revit.DB.Connector c = PipingEnds(accessory)[i];
                // A non-round accessory end, or a host whose size carries no diameter, is left as
                // it is.
                if (c.Shape != ConnectorProfileType.Round || !hostDiameterMm.HasValue)
                {
                    continue;
                }
                // Example: an end with a 0.082 ft radius is about 50 mm across. Against a 50 mm
                // host it matches within length tolerance and is skipped.
                double end = (c.Radius * 2).FeetToMillimeters();
                if (WriteFidelity.Compare(FidelityQuantity.Length, hostDiameterMm.Value, end) == CompareOutcome.Match)
                {
                    continue;
                }
                try
                {
                    // Revit may refuse a new radius on the instance's connector; that refusal
                    // becomes accessory_size_not_settable, and the insert rolls back.
                    c.Radius = hostRadiusFt;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException e)
                {
                    throw new InvalidOperationException(
                        "The accessory's piping connector " + i + " is " + WriteFidelity.Invariant(end) +
                        " mm and its size cannot be set to the pipe's " + WriteFidelity.Invariant(hostDiameterMm.Value) +
                        " mm (Revit: " + e.Message +
                        "). Choose an accessory type of that size (accessory_size_not_settable).");
                }
                _doc.Regenerate();
            }
        }

        /// <summary>
        /// After the turn and the tilt both piping connectors must lie on the host
        /// centreline; an end off the axis is a readback mismatch.
        /// </summary>
        private void VerifyPipeOnAxis(FidelityLedger ledger, FamilyInstance accessory, XYZ from, XYZ along)
        {
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Connector[] ends = PipingEnds(accessory);
            for (int i = 0; i < ends.Length; i++)
            {
                XYZ d = ends[i].Origin - from;
                // The off-axis distance is d minus its projection onto along. Example: d = (10,
                // 0.01, 0) ft with along (1, 0, 0) leaves (0, 0.01, 0), about 3.05 mm off the
                // axis.
                double offAxis = (d - along * d.DotProduct(along)).GetLength();
                double offMm = offAxis.FeetToMillimeters();
                string field = "accessory.connector[" + i + "].offAxis";
                // Each connector gets a row, and only a value outside length tolerance of zero
                // raises accessory_not_on_axis.
                bool match = WriteFidelity.Compare(FidelityQuantity.Length, 0.0, offMm) == CompareOutcome.Match;
                ledger.AddRow(accessoryId, field, 0.0, offMm, "mm", offAxis, match);
                if (!match)
                {
                    ledger.Raise("READBACK_MISMATCH",
                        field + ": the accessory's piping connector " + i + " is " +
                        WriteFidelity.Invariant(offMm) + " mm off the host pipe's axis after it was " +
                        "turned and tilted (accessory_not_on_axis).",
                        accessoryId, "accessory", field, 0.0, offMm, "mm", 0.01);
                }
            }
        }

        /// <summary>
        /// What <c>PlumbingUtils.BreakCurve</c> left at the break: the joint is recorded,
        /// a fitting it put at the break is deleted, and the host pieces' ends are then
        /// moved back onto the break point.
        /// </summary>
        private void RecordBreakJoint(
            FidelityLedger ledger, List<string> warnings, int index,
            Pipe a, Pipe b, XYZ point, string hostName)
        {
            string groupPrefix = "break[" + index + "].joint";
            var fittings = new List<FamilyInstance>();
            bool direct = false;
            // Both pieces are examined at their end nearest the break; an end that is not
            // connected adds nothing.
            foreach (Pipe p in new[] { a, b })
            {
                Autodesk.Revit.DB.Connector nearest = PipeEndNearest(p, point);
                if (nearest == null || !nearest.IsConnected)
                {
                    continue;
                }
                foreach (Autodesk.Revit.DB.Connector r in nearest.AllRefs)
                {
                    Element owner = r.Owner;
                    // References owned by a system, by insulation or by the piece itself are not
                    // part of the joint.
                    if (owner == null || owner is MEPSystem || owner is InsulationLiningBase
                        || owner.Id == p.Id)
                    {
                        continue;
                    }
                    // A reference owned by the other piece means BreakCurve joined the two
                    // directly. Any other family instance is treated as a fitting and listed once.
                    if (owner.Id == a.Id || owner.Id == b.Id)
                    {
                        direct = true;
                        continue;
                    }
                    if (owner is FamilyInstance fi && fittings.All(f => f.Id != fi.Id))
                    {
                        fittings.Add(fi);
                    }
                }
            }
            // The joint is recorded as "fitting" with ids and type names, as "direct", or as
            // "open" when neither piece is connected across the break.
            string joint = fittings.Count > 0
                ? "fitting:" + string.Join(",", fittings.Select(f => f.Id.GetValue() + " " +
                                                                    f.Symbol?.FamilyName + ": " +
                                                                    f.Symbol?.Name))
                : direct ? "direct" : "open";
            ledger.AddRow(hostName, groupPrefix, null, joint, null, default(double?));

            double removedFt = 0;
            foreach (FamilyInstance f in fittings)
            {
                ElementId id = f.Id;
                string name = id.GetValue() + " (" + f.Symbol?.FamilyName + ": " + f.Symbol?.Name + ")";
                // The restore bound is the largest connector span of any removed fitting. For
                // example, a fitting whose connectors sit 0.25 ft apart gives 76.2 mm to
                // PipeBreakRestoreLimitMm.
                removedFt = Math.Max(removedFt, ConnectorSpanFt(f));
                ICollection<ElementId> deleted = _doc.Delete(id);
                // The delete must remove exactly that fitting; if it would take any other element
                // with it, the insert is refused and rolled back.
                if (deleted == null || deleted.Count != 1 || !deleted.Contains(id))
                {
                    throw new InvalidOperationException(
                        "BreakCurve put fitting " + name + " at break " + index +
                        "; deleting it would also delete " + (deleted == null ? 0 : deleted.Count - 1) +
                        " other element(s), so the insert is refused and rolled back.");
                }
                warnings.Add("break[" + index + "]: PlumbingUtils.BreakCurve put fitting " + name +
                             " at the break; it was deleted, because the accessory goes there.");
                ledger.AddRow(hostName, "break[" + index + "].fittingRemoved", null, name, null, default(double?));
            }
            // When no fitting was removed, the pieces already end at the break and nothing is
            // moved.
            if (fittings.Count == 0)
            {
                return;
            }
            // Regenerate first so the pieces' geometry reflects the deleted fitting before their
            // ends are measured.
            _doc.Regenerate();
            RestoreEndsAt(ledger, index, a, b, point, removedFt, hostName);
        }

        /// <summary>
        /// Puts each host piece's end back onto the break point after the fitting there
        /// was deleted. The move is bounded by the deleted fitting's own span.
        /// </summary>
        private void RestoreEndsAt(
            FidelityLedger ledger, int index, Pipe a, Pipe b, XYZ point,
            double fittingSpanFt, string hostName)
        {
            // The allowed move for each end comes from PipeBreakRestoreLimitMm, given the deleted
            // fitting's span in mm.
            double limitMm = AccessoryRules.PipeBreakRestoreLimitMm(fittingSpanFt.FeetToMillimeters());
            double movedFt = 0;
            foreach (Pipe p in new[] { a, b })
            {
                Line line = (p.Location as LocationCurve)?.Curve as Line;
                if (line == null)
                {
                    throw new InvalidOperationException(
                        "Host piece " + p.Id.GetValue() + " is not a straight pipe after break " + index + ".");
                }
                // For each piece, the endpoint nearer the break is the one moved; ties go to
                // endpoint 0.
                XYZ e = line.GetEndPoint(0).DistanceTo(point) <= line.GetEndPoint(1).DistanceTo(point)
                    ? line.GetEndPoint(0)
                    : line.GetEndPoint(1);
                double gapMm = e.DistanceTo(point).FeetToMillimeters();
                // An end that PipeEndNeedsMove reports as already at the break is left alone. A
                // gap past the limit throws, and the insert rolls back.
                if (!AccessoryRules.PipeEndNeedsMove(gapMm))
                {
                    continue;
                }
                string problem = AccessoryRules.PipeEndMoveProblem(
                    gapMm, limitMm,
                    "break[" + index + "] piece " + p.Id.GetValue());
                if (problem != null)
                {
                    throw new InvalidOperationException(
                        "After the fitting at break " + index + " was deleted: " + problem);
                }
                // movedFt totals the moves of both pieces and is recorded in mm; a total of zero
                // still gets a row.
                movedFt += MovePipeEndTo(p, e, point);
            }
            // Regenerate only when something actually moved.
            if (movedFt > 0)
            {
                _doc.Regenerate();
            }
            ledger.AddRow(hostName, "break[" + index + "].endRestoredMm",
                null, movedFt.FeetToMillimeters(), "mm", movedFt);
        }

        /// <summary>
        /// The largest distance between two of a placed fitting's own connectors.
        /// </summary>
        private static double ConnectorSpanFt(FamilyInstance fitting)
        {
            List<XYZ> points = fitting.MEPModel
                                   ?.ConnectorManager
                                   ?.Connectors
                                   ?.Cast<Autodesk.Revit.DB.Connector>()
                                   .Select(c => c.Origin)
                                   .ToList()
                               ?? new List<XYZ>();
            // Every pair of connector origins is compared. Origins at (0,0,0), (1,0,0) and
            // (0.5,0.5,0) give 1 ft, and fewer than two connectors give 0.
            double span = 0;
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    span = Math.Max(span, points[i].DistanceTo(points[j]));
                }
            }
            return span;
        }

        /// <summary>
        /// The end connector of <paramref name="piece"/> nearest a point, or null when the
        /// pipe has none.
        /// </summary>
        private static Autodesk.Revit.DB.Connector PipeEndNearest(Pipe piece, XYZ point)
        {
            // Only End connectors are considered, ordered by distance, so the first one is the
            // nearest.
            return piece.ConnectorManager.Connectors.Cast<Autodesk.Revit.DB.Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End)
                .OrderBy(c => c.Origin.DistanceTo(point))
                .FirstOrDefault();
        }

        /// <summary>
        /// The end connector of <paramref name="piece"/> that sits at the point, or null
        /// when none is within <see cref="EndMatchMm"/> of it.
        /// </summary>
        private static Autodesk.Revit.DB.Connector PipeEndAt(Pipe piece, XYZ point)
        {
            Autodesk.Revit.DB.Connector nearest = PipeEndNearest(piece, point);
            // 0.5 mm is about 0.00164 ft. A nearest end farther away than that gives null, which
            // callers turn into an error.
            return nearest != null && nearest.Origin.DistanceTo(point) <= EndMatchMm.MillimetersToFeet()
                ? nearest
                : null;
        }

        /// <summary>
        /// Whether either end of <paramref name="pipe"/>'s straight location lies within
        /// <see cref="EndMatchMm"/> of <paramref name="point"/>.
        /// </summary>
        private static bool PipeHasEndAt(Pipe pipe, XYZ point)
        {
            // Reads the endpoints of the location line, not the connectors, and treats a piece
            // that is not straight as having no end at the point.
            Line line = (pipe.Location as LocationCurve)?.Curve as Line;
            if (line == null)
            {
                return false;
            }
            double limit = EndMatchMm.MillimetersToFeet();
            return line.GetEndPoint(0).DistanceTo(point) <= limit
                   || line.GetEndPoint(1).DistanceTo(point) <= limit;
        }

        /// <summary>
        /// Whether <paramref name="piece"/> runs the OPPOSITE way to the host, read from
        /// its geometry.
        /// </summary>
        private static bool PipeIsReversed(Pipe piece, XYZ hostStart, XYZ hostDir)
        {
            Line line = (piece.Location as LocationCurve)?.Curve as Line
                        ?? throw new InvalidOperationException(
                            "Host piece " + piece.Id.GetValue() + " is not a straight pipe, so its direction " +
                            "cannot be read.");
            // Both endpoints are projected onto the host direction from hostStart, and the piece
            // is reversed when endpoint 0 lies farther along. Example: a host along +X from x=0
            // and a piece from x=8 ft to x=5 ft gives 8 > 5, so true.
            return (line.GetEndPoint(0) - hostStart).DotProduct(hostDir)
                   > (line.GetEndPoint(1) - hostStart).DotProduct(hostDir);
        }

        /// <summary>
        /// Grades each host piece in three ways: every captured double parameter must be unchanged,
        /// the measured length must match the planned one, and the slope must match the host's.
        /// Lengths arrive in mm; the captured values are in feet and are converted here.
        /// </summary>
        private void VerifyPipePieces(
            FidelityLedger ledger, Pipe first, Pipe last,
            SizeSnapshot before, double firstLengthMm, double lastLengthMm,
            double hostSlope, XYZ along)
        {
            foreach (var piece in new[]
                     {
                         (piece: first, label: "hostPieces[0]", length: firstLengthMm),
                         (piece: last, label: "hostPieces[1]", length: lastLengthMm)
                     })
            {
                string id = StrictParameterWrite.IdOf(piece.piece);
                foreach (KeyValuePair<BuiltInParameter, double> kv in before.Raw)
                {
                    Parameter p = piece.piece.get_Parameter(kv.Key);
                    // A parameter that is gone from the piece, or is no longer stored as a double,
                    // is passed to CheckUnchanged with null as its current value.
                    if (p == null || p.StorageType != StorageType.Double)
                    {
                        ledger.CheckUnchanged(id, kv.Key.ToString(), kv.Value.FeetToMillimeters(), null, null);
                    }
                    else
                    {
                        double now = p.AsDouble();
                        ledger.CheckUnchanged(id, kv.Key.ToString(), kv.Value.FeetToMillimeters(), now.FeetToMillimeters(), now);
                    }
                }
                Line line = (piece.piece.Location as LocationCurve)?.Curve as Line;
                // A piece without a straight location gives neither length nor slope, so it gets a
                // failed row and a mismatch, and the loop moves on to the next piece.
                if (line == null)
                {
                    ledger.AddRow(id, piece.label + ".length", piece.length, null, "mm", default(double?), match: false);
                    ledger.Raise("READBACK_MISMATCH",
                        piece.label + ": the piece has no straight location to read its length and slope from.",
                        id, piece.label, "length");
                    continue;
                }
                ledger.CheckNumber(id, "length", piece.length, line.Length.FeetToMillimeters(), line.Length,
                                   "mm", FidelityQuantity.Length, null, piece.label);
                CheckHalfSlope(ledger, piece.piece, piece.label, piece.label + ".slope", hostSlope, along);
            }
        }

        /// <summary>Grades one half's slope against the host's.</summary>
        private void CheckHalfSlope(
            FidelityLedger ledger, Pipe piece, string label, string field,
            double hostSlope, XYZ along)
        {
            string id = StrictParameterWrite.IdOf(piece);
            Line line = (piece.Location as LocationCurve)?.Curve as Line;
            if (line == null)
            {
                ledger.AddRow(id, field, hostSlope, null, "mm/m", default(double?), match: false);
                ledger.Raise("READBACK_MISMATCH",
                    field + ": the piece has no straight location to read its slope from.",
                    id, label, field, hostSlope, null, "mm/m", 0.1);
                return;
            }
            // The piece's slope is computed the same way as the host's, from its endpoints in mm
            // and the host's along vector, and graded with slope tolerance.
            double pieceSlope = AccessoryRules.SlopeAlongMmPerM(
                Mm(line.GetEndPoint(0)), Mm(line.GetEndPoint(1)), along.X, along.Y, along.Z);
            ledger.CheckNumber(id, field, hostSlope, pieceSlope, default(double?), "mm/m",
                               FidelityQuantity.Slope, null, label);
        }

        /// <summary>
        /// The accessory's centre reads back at the station along the host and carries no
        /// offset from the host's axis.
        /// </summary>
        private void VerifyPipeStation(
            FidelityLedger ledger, FamilyInstance accessory, XYZ from, XYZ along, double station)
        {
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Connector[] ends = PipingEnds(accessory);
            // The midpoint minus hostStart is split into a part along the host, graded against
            // stationMm, and the rest, graded against zero. A midpoint 8.2 ft along reads 2499.36
            // mm against a 2500 mm request.
            XYZ d = (ends[0].Origin + ends[1].Origin) / 2 - from;
            double alongFt = d.DotProduct(along);
            double offAxis = (d - along * alongFt).GetLength();
            ledger.CheckNumber(accessoryId, "station",
                station, alongFt.FeetToMillimeters(), alongFt, "mm", FidelityQuantity.Length, null, "stationMm");
            ledger.CheckNumber(accessoryId, "station.offAxis",
                0.0, offAxis.FeetToMillimeters(), offAxis, "mm", FidelityQuantity.Length, null, "stationMm");
        }

        /// <summary>
        /// The accessory's two piping connectors against the host pipe's connector size.
        /// </summary>
        private void VerifyPipeAccessorySize(
            FidelityLedger ledger, FamilyInstance accessory, ConnectorSize pipeSize)
        {
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Connector[] ends = PipingEnds(accessory);
            for (int i = 0; i < ends.Length; i++)
            {
                // CompareConnectorSize yields one comparison per size field. Each becomes a row, a
                // failed one also raises a mismatch, and only length fields carry mm units.
                foreach (SizeCompare cmp in AccessoryRules.CompareConnectorSize(pipeSize, PipeConnectorSize(ends[i])))
                {
                    string field = "accessory.connector[" + i + "]." + cmp.Field;
                    ledger.AddRow(accessoryId, field, cmp.HostValue, cmp.AccessoryValue, cmp.IsLength ? "mm" : null,
                                  default(double?), match: cmp.Match);
                    if (!cmp.Match)
                    {
                        ledger.Raise("READBACK_MISMATCH",
                            "The accessory's piping connector " + i + " does not have the host pipe's " +
                            cmp.Field + " (host " + Convert.ToString(cmp.HostValue, CultureInfo.InvariantCulture) +
                            ", accessory " + Convert.ToString(cmp.AccessoryValue, CultureInfo.InvariantCulture) +
                            (cmp.IsLength ? " mm" : "") + ") after it was sized from the host. Pick an " +
                            "accessory type of the pipe's size.",
                            accessoryId, "accessory", field, cmp.HostValue, cmp.AccessoryValue,
                            cmp.IsLength ? "mm" : null, cmp.IsLength ? 0.01 : (double?)null);
                    }
                }
            }
        }

        /// <summary>
        /// The accessory's piping connector nearest the half must be connected to that
        /// half and to nothing else; any other element it lists is named.
        /// </summary>
        private void VerifyPipeJoin(FidelityLedger ledger, FamilyInstance accessory, Pipe half, string which,
            string prefix = "")
        {
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Line halfLine = (half.Location as LocationCurve)?.Curve as Line;
            Connector[] ends = PipingEnds(accessory);
            // The accessory end nearer either end of the half is the one checked; if the half has
            // no straight location, the check falls back to end 0.
            Connector near = ends[0];
            if (halfLine != null)
            {
                double at0 = Math.Min(ends[0].Origin.DistanceTo(halfLine.GetEndPoint(0)),
                                      ends[0].Origin.DistanceTo(halfLine.GetEndPoint(1)));
                double at1 = Math.Min(ends[1].Origin.DistanceTo(halfLine.GetEndPoint(0)),
                                      ends[1].Origin.DistanceTo(halfLine.GetEndPoint(1)));
                near = at0 <= at1 ? ends[0] : ends[1];
            }
            var foreign = new List<string>();
            if (near.IsConnected)
            {
                foreach (object o in near.AllRefs)
                {
                    Element other = ((Autodesk.Revit.DB.Connector)o).Owner;
                    // Systems, insulation and the accessory itself do not count as joined
                    // elements; every other owner is collected once by id.
                    if (other == null || other is MEPSystem || other is InsulationLiningBase
                        || other.Id == accessory.Id)
                    {
                        continue;
                    }
                    string label = other.Id.GetValue().ToString();
                    if (!foreign.Contains(label))
                    {
                        foreign.Add(label);
                    }
                }
            }
            string halfId = StrictParameterWrite.IdOf(half);
            // The end is joined only when the single other element is the half. A connector that
            // lists the half and a fitting reads as connected to both ids and fails.
            bool joined = near.IsConnected && foreign.Count == 1 && foreign[0] == halfId;
            string observed = !near.IsConnected || foreign.Count == 0 ? "not connected"
                : joined ? "connected" : "connected to " + string.Join(", ", foreign);
            string field = prefix + "join." + which;
            ledger.AddRow(accessoryId, field, "connected", observed, null, default(double?), match: joined);
            if (!joined)
            {
                ledger.Raise("READBACK_MISMATCH",
                    field + ": the accessory's piping connector at its " + which + " is " + observed +
                    ", not joined directly to host piece " + halfId +
                    (foreign.Count > 0 && !joined ? " (Revit may have put a transition between them)" : "") +
                    "; the run is broken.",
                    accessoryId, which, field, "connected", observed);
            }
        }

        /// <summary>
        /// Checks that both halves and the accessory's two piping connectors share one system id,
        /// and that the first half's system type matches the type read from the host before the
        /// insert. The first half's system id is the reference for the others.
        /// </summary>
        private void VerifyPipeSystemIds(
            FidelityLedger ledger, FamilyInstance accessory, Pipe first, Pipe last, string hostSystemId,
            string systemTypeOfSystem, string prefix)
        {
            MEPSystem firstSystem = PipeSystemOf(first);
            string firstId = firstSystem == null ? null : firstSystem.Id.GetValue().ToString();
            string firstPieceId = StrictParameterWrite.IdOf(first);
            if (firstId == null && hostSystemId == null)
            {
                // A host in no system leaves nothing to read back.
                ledger.AddRow(firstPieceId, prefix + "hostPieces[0].system.id", null, null, null, default(double?), match: true);
            }
            else if (firstId == null)
            {
                ledger.AddRow(firstPieceId, prefix + "hostPieces[0].system.id", "a system", null, null, default(double?), match: false);
                ledger.Raise("READBACK_MISMATCH",
                    prefix + "hostPieces[0].system.id: the first half is in no system after the insert, so " +
                    "the run's system cannot be confirmed.",
                    firstPieceId, "hostPieces[0]", prefix + "hostPieces[0].system.id", "a system", null);
            }
            else
            {
                ledger.CheckString(firstPieceId, prefix + "hostPieces[0].system.id",
                    firstId, firstId, "hostPieces[0]");
            }
            // The second half's system id is compared with the first half's, so both halves must
            // sit in one system.
            MEPSystem lastSystem = PipeSystemOf(last);
            ledger.CheckString(StrictParameterWrite.IdOf(last), prefix + "hostPieces[1].system.id",
                firstId, lastSystem == null ? null : lastSystem.Id.GetValue().ToString(), "hostPieces[1]");

            // The accessory's connectors belong to the same system as the first half.
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Connector[] ends = PipingEnds(accessory);
            for (int i = 0; i < ends.Length; i++)
            {
                string got;
                try
                {
                    // Reading a connector's system may throw in Revit. The message then stands as
                    // the value read, so the row fails instead of the whole insert.
                    MEPSystem s = ends[i].MEPSystem;
                    got = s == null ? null : s.Id.GetValue().ToString();
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                          || e is Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    got = "unreadable (" + e.Message + ")";
                }
                ledger.CheckString(accessoryId, prefix + "accessory.connector[" + i + "].system.id",
                    firstId, got, "accessory");
            }
            // The system type is compared as element-id text with the value read from the host
            // before the insert.
            ledger.CheckString(firstPieceId, prefix + "system.type",
                systemTypeOfSystem,
                firstSystem == null ? null : firstSystem.GetTypeId().GetValue().ToString(),
                "hostPieces[0]");
        }

        /// <summary>
        /// A pipe's system, or null when it has none or Revit cannot answer.
        /// </summary>
        private static MEPSystem PipeSystemOf(Pipe pipe)
        {
            // Only Revit's argument and invalid-operation exceptions are absorbed as null; any
            // other exception propagates.
            try
            {
                return pipe.MEPSystem;
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The id of the pipe's piping system, or null when the pipe sits in no system.
        /// </summary>
        private static string PipeSystemIdOf(Pipe pipe)
        {
            MEPSystem ms = PipeSystemOf(pipe);
            return ms != null ? ms.Id.GetValue().ToString() : null;
        }

        /// <summary>
        /// The host's piping system survives the insert on each of its two halves and on
        /// the accessory between them: same system name, same system type.
        /// </summary>
        private void VerifyPipeSystem(
            FidelityLedger ledger, FamilyInstance accessory, Pipe first, Pipe last,
            string systemName, string systemTypeOfSystem, string systemTypeParam)
        {
            foreach (var piece in new[]
                     {
                         (piece: first, label: "hostPieces[0]"),
                         (piece: last, label: "hostPieces[1]")
                     })
            {
                // Each half's system name and system-type parameter are compared with the host's
                // values read before the insert.
                string pieceId = StrictParameterWrite.IdOf(piece.piece);
                ledger.CheckString(pieceId, piece.label + ".system.name",
                    systemName, PipeSystemName(piece.piece), piece.label);
                ledger.CheckString(pieceId, piece.label + ".system.typeId",
                    systemTypeParam, SystemTypeParamOf(piece.piece), piece.label);
            }
            string accessoryId = StrictParameterWrite.IdOf(accessory);
            Connector[] ends = PipingEnds(accessory);
            for (int i = 0; i < ends.Length; i++)
            {
                string name;
                string typeId;
                try
                {
                    // An unreadable system gives the same "unreadable" text for both name and
                    // type, so both rows fail and carry the message.
                    MEPSystem ms = ends[i].MEPSystem;
                    name = ms?.Name;
                    typeId = ms == null ? null : ms.GetTypeId().GetValue().ToString();
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                          || e is Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    name = "unreadable (" + e.Message + ")";
                    typeId = name;
                }
                ledger.CheckString(accessoryId, "accessory.connector[" + i + "].system.name",
                    systemName, name, "accessory");
                // Connector system types are compared with the type of the host's system itself,
                // while the halves were compared through the system-type parameter.
                ledger.CheckString(accessoryId, "accessory.connector[" + i + "].system.typeId",
                    systemTypeOfSystem, typeId, "accessory");
            }
            // The accessory's own system-type parameter is compared only when it exists and holds
            // an element id.
            Parameter typeParam = accessory.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            if (typeParam != null && typeParam.StorageType == StorageType.ElementId)
            {
                ledger.CheckString(accessoryId, "accessory.system.typeId",
                    systemTypeParam, SystemTypeParamOf(accessory), "accessory");
            }
        }

        /// <summary>
        /// How many piping systems of the given system type the document holds; 0 when
        /// the type is unknown. Recorded, never asserted.
        /// </summary>
        private int PipingSystemCount(string systemTypeId)
        {
            if (systemTypeId == null)
            {
                return 0;
            }
            // Type ids are compared as text, the same form SystemTypeParamOf returns, so the
            // before and after counts use one key.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(PipingSystem))
                .Cast<PipingSystem>()
                .Count(s => s.GetTypeId().GetValue().ToString() == systemTypeId);
        }

        /// <summary>Each half's pipe insulation thickness against the host's.</summary>
        private void VerifyPipeInsulation(
            FidelityLedger ledger, Pipe first, Pipe last, List<double> hostThicknessMm)
        {
            // An uninsulated host leaves nothing to check. Otherwise each half must carry
            // insulation, and its first thickness must match the host's first thickness.
            if (hostThicknessMm == null || hostThicknessMm.Count == 0)
            {
                return;
            }
            foreach (var piece in new[]
                     {
                         (piece: first, label: "hostPieces[0]"),
                         (piece: last, label: "hostPieces[1]")
                     })
            {
                string id = StrictParameterWrite.IdOf(piece.piece);
                List<double> got = InsulationThicknessesMm(piece.piece.Id);
                string field = piece.label + ".insulation.thickness";
                // A half that has lost its insulation gets a failed row and a mismatch that names
                // the host's thickness.
                if (got.Count == 0)
                {
                    ledger.AddRow(id, field, hostThicknessMm[0], null, "mm", default(double?), match: false);
                    ledger.Raise("READBACK_MISMATCH",
                        field + ": the host pipe was insulated (" + WriteFidelity.Invariant(hostThicknessMm[0]) +
                        " mm) and this half has no insulation after the insert.",
                        id, piece.label, field, hostThicknessMm[0], null, "mm", 0.01);
                    continue;
                }
                ledger.CheckNumber(id, field,
                    hostThicknessMm[0], got[0], got[0].MillimetersToFeet(), "mm",
                    FidelityQuantity.Length, null, piece.label);
            }
        }

        /// <summary>
        /// The thickness, in millimetres, of every insulation element on the element
        /// (<c>InsulationLiningBase.GetInsulationIds</c>).
        /// </summary>
        private List<double> InsulationThicknessesMm(ElementId hostId)
        {
            var result = new List<double>();
            foreach (ElementId id in InsulationLiningBase.GetInsulationIds(_doc, hostId))
            {
                // Ids that do not resolve to an insulation element are skipped. Thickness is
                // converted from feet, so 0.082 ft reads as about 25 mm.
                if (!(_doc.GetElement(id) is InsulationLiningBase ins))
                {
                    continue;
                }
                result.Add(ins.Thickness.FeetToMillimeters());
            }
            return result;
        }

        /// <summary>
        /// Returns the pipe's system name, null when it is in no system, or "unreadable" text
        /// carrying Revit's message, so a comparison fails rather than the insert throwing.
        /// </summary>
        private static string PipeSystemName(Pipe pipe)
        {
            try
            {
                return pipe.MEPSystem?.Name;
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return "unreadable (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Returns the type id of the pipe's system as text, read from the MEPSystem itself: null
        /// when there is no system, and "unreadable" text on a Revit error.
        /// </summary>
        private static string PipeSystemTypeOfSystem(Pipe pipe)
        {
            try
            {
                MEPSystem ms = pipe.MEPSystem;
                return ms == null ? null : ms.GetTypeId().GetValue().ToString();
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return "unreadable (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Reads the piping system type parameter and returns the id as text. It returns null when
        /// the parameter is missing, is not an element id, or holds the invalid id; it works on
        /// pipes and on the accessory alike.
        /// </summary>
        private static string SystemTypeParamOf(Element element)
        {
            Parameter p = element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            if (p == null || p.StorageType != StorageType.ElementId)
            {
                return null;
            }
            ElementId id = p.AsElementId();
            return id == null || id == ElementId.InvalidElementId
                ? null
                : id.GetValue().ToString();
        }

        /// <summary>
        /// The family's own <c>Part Type</c>, or null when it cannot be read: read at
        /// preflight to refuse a family that cannot sit on a pipe.
        /// </summary>
        private static string PartTypeOfFamily(FamilySymbol symbol)
        {
            try
            {
                Parameter p = symbol?.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                if (p == null || p.StorageType != StorageType.Integer)
                {
                    return null;
                }
                int v = p.AsInteger();
                // Only values defined in PartType are named; an undefined integer gives null,
                // which leaves the check to the placed instance.
                return Enum.IsDefined(typeof(PartType), v) ? ((PartType)v).ToString() : null;
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The placed accessory's own <c>PartType</c>, read from its
        /// <c>MechanicalFitting</c>, or null when it has none.
        /// </summary>
        private static string PartTypeOfInstance(FamilyInstance accessory)
        {
            try
            {
                // An instance whose MEP model is not a MechanicalFitting yields null, and the gate
                // then falls back to the family's PartType.
                return (accessory.MEPModel as MechanicalFitting)?.PartType.ToString();
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns the host id text into a Pipe. Blank text, text that is not a whole number after
        /// trimming, and any element that is not a Pipe are refused with a message, and a FlexPipe
        /// gets an extra note.
        /// </summary>
        private Pipe ResolvePipeHost(string idText)
        {
            if (string.IsNullOrWhiteSpace(idText))
            {
                throw new ArgumentException(
                    "hostPipeId is required for domain \"pipe\": the element id of the straight pipe to " +
                    "insert the accessory into.");
            }
            if (!long.TryParse(idText.Trim(), out long id))
            {
                throw new ArgumentException("hostPipeId '" + idText + "' is not an element id.");
            }
            // ElementIdCompat.New builds the element id from the parsed long before the lookup.
            Element e = _doc.GetElement(ElementIdCompat.New(id));
            if (e is Pipe pipe)
            {
                return pipe;
            }
            throw new ArgumentException(
                "Element " + id + " is not a pipe" +
                (e is FlexPipe ? " (it is a flex pipe, which PlumbingUtils.BreakCurve cannot break)" : "") +
                ", so it cannot host a pipe accessory.");
        }

        /// <summary>
        /// The pipe-accessory symbol to place, resolved by element id (preferred), then
        /// exact "Family: Type", then exact type name when unique.
        /// </summary>
        private static FamilySymbol ResolvePipeAccessorySymbol(Document doc, string idStr, string nameStr)
        {
            // Every pipe-accessory type in the document is a candidate, and the same list feeds
            // the error text.
            List<FamilySymbol> candidates = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PipeAccessory)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();
            // The list named in errors holds distinct "Family: Type" names, at most MaxCandidates
            // (20) of them.
            string available = candidates.Count == 0
                ? "No FamilySymbol exists in category OST_PipeAccessory in the document."
                : "Available pipe accessory types (first " + Math.Min(MaxCandidates, candidates.Count) + "): " +
                  string.Join(", ", candidates.Select(s => s.FamilyName + ": " + s.Name).Distinct().Take(MaxCandidates));

            // An id, when given, takes priority and the name is then ignored; it must be a whole
            // number that belongs to a pipe-accessory type.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!long.TryParse(idStr.Trim(), out long id))
                {
                    throw new ArgumentException("familyTypeId '" + idStr + "' is not an element id. " + available);
                }
                FamilySymbol byId = candidates.FirstOrDefault(s => s.Id.GetValue() == id);
                if (byId == null)
                {
                    throw new ArgumentException("No pipe accessory family type has id " + id + ". " + available);
                }
                return byId;
            }

            if (string.IsNullOrWhiteSpace(nameStr))
            {
                throw new ArgumentException(
                    "insert_mep_accessory requires familyTypeId or familyTypeName; there is no default pipe " +
                    "accessory. " + available);
            }
            // The name is passed through FamilyTypeKey, then matched case-insensitively, first
            // against the full "Family: Type" text and then against the type name alone.
            string key = AccessoryRules.FamilyTypeKey(nameStr);
            FamilySymbol byFull = candidates.FirstOrDefault(
                s => string.Equals(s.FamilyName + ": " + s.Name, key, StringComparison.OrdinalIgnoreCase));
            if (byFull != null)
            {
                return byFull;
            }
            List<FamilySymbol> byName = candidates
                .Where(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A type name that is unique across families is accepted. One shared by several
            // families is refused, listing up to 20 "Family: Type" choices.
            if (byName.Count == 1)
            {
                return byName[0];
            }
            if (byName.Count > 1)
            {
                throw new ArgumentException(
                    "familyTypeName '" + key + "' is a pipe accessory type name in " + byName.Count +
                    " families, so it is ambiguous and this tool will not pick one. Pass \"Family: Type\": " +
                    string.Join(", ", byName.Select(s => s.FamilyName + ": " + s.Name)
                        .Take(MaxCandidates)));
            }
            throw new ArgumentException(
                "No pipe accessory family type matches '" + key + "'. " + available);
        }

        /// <summary>
        /// What a pipe connector is sized by: a round end by its diameter; a non-round one
        /// carries no diameter and is compared on profile only.
        /// </summary>
        private static ConnectorSize PipeConnectorSize(Autodesk.Revit.DB.Connector c)
        {
            if (c.Shape != ConnectorProfileType.Round)
            {
                return new ConnectorSize("other", null, null, null);
            }
            // The diameter is twice the radius, in mm; a radius of 0.082 ft gives about 50 mm.
            return new ConnectorSize("round", null, null, (c.Radius * 2).FeetToMillimeters());
        }
    }
}
