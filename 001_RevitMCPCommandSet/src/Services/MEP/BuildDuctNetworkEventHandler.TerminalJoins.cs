/*
 * Joins each placed air terminal to the duct of its plan segment, and sets run-end terminals onto
 * a free duct end. TryConnectTerminal tries an on-duct join first, then a takeoff branch, then
 * snapping and a direct join of the nearest coincident, face-to-face connector pair; any failure
 * becomes a warning and a false result. A run-end terminal is placed by PlaceRunEndProbe, which
 * stores the duct end's origin and facing on the spec, and is then moved by AlignRunEndTerminals
 * through ReplaceRunEndPlacement. That step either sets a JoinReason or records an assumption.
 * Under FixMode the takeoff and the direct join each run in their own SubTransaction and are
 * rolled back alone if the duct's ends moved.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Mech = Autodesk.Revit.DB.Mechanical;

using static RevitMCPCommandSet.Utils.ElementIdExtensions;

namespace RevitMCPCommandSet.Services.MEP
{
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>The id's value; `using static` does not reach the extension method as a plain call.</summary>
        private static long GetValue(ElementId id) => id.GetValue();

        public FamilyConnectorCache FamilyCache { get; set; }

        /// <summary>
        /// Joins a placed terminal to its IR segment's duct: an on-duct join first, then a takeoff
        /// branch, then a direct connector join when the two connectors coincide and face each other.
        /// Every failure is reported as a warning and the terminal stays placed unconnected.
        /// </summary>
        private bool TryConnectTerminal(FamilyInstance terminal, TerminalSpec term, int index, List<string> warnings)
        {
            // Every warning carries this prefix so it can be traced to the terminal's index in the
            // plan's terminal list.
            string prefix = string.Format("network.terminals[{0}]: ", index);

            if (term.OnDuct)
            {
                // A null result means TryConnectOnDuct reached no decision, so the takeoff and
                // direct-join paths follow; a true or false result ends the attempt here.
                bool? onDuct = TryConnectOnDuct(terminal, term, prefix, warnings);
                if (onDuct.HasValue)
                {
                    return onDuct.Value;
                }
            }

            List<Connector> terminalConnectors;
            try
            {
                // The null-conditional chain gives null when the instance has no MEPModel, manager
                // or connector set; that case is reported just below, not thrown.
                terminalConnectors = terminal.MEPModel?.ConnectorManager?.Connectors?
                    .Cast<Connector>().ToList();
            }
            catch (Exception ex)
            {
                AddWarning(warnings, prefix + "reading the placed terminal's MEPModel/ConnectorManager threw ("
                    + ex.Message + "); placed unconnected.");
                return false;
            }
            if (terminalConnectors == null || terminalConnectors.Count == 0)
            {
                AddWarning(warnings, prefix + "the placed FamilyInstance has no MEPModel/ConnectorManager connectors "
                    + "(this family may not be a connector-based MEP air terminal family, M2.1 REPORT claim 5 ~80-90%); placed unconnected.");
                return false;
            }

            List<Connector> freeDuctConnectors;
            try
            {
                // Only unconnected connectors are kept. A segment that resolves to no duct gives
                // an empty list, which is reported as having no free connectors.
                freeDuctConnectors = ResolveDuct(term.ConnectSegment)?.ConnectorManager?.Connectors?
                    .Cast<Connector>().Where(c => !c.IsConnected).ToList()
                    ?? new List<Connector>();
            }
            catch (Exception ex)
            {
                AddWarning(warnings, prefix + "reading segment '" + term.ConnectSegment.Id + "''s connectors threw ("
                    + ex.Message + "); placed unconnected.");
                return false;
            }
            if (freeDuctConnectors.Count == 0)
            {
                AddWarning(warnings, prefix + "segment '" + term.ConnectSegment.Id
                    + "' has no free (unconnected) connectors left (a fitting at that node may already have consumed them); placed unconnected.");
                return false;
            }

            // Takeoff branch into the duct; under fix mode it runs in its own SubTransaction so a
            // takeoff that moves the duct is undone alone.
            Mech.Duct takeoffDuct = term.HostsOnRunEnd ? null : ResolveDuct(term.ConnectSegment);
            // Run-end terminals get a null duct here, so they skip the takeoff and go straight to
            // the direct join.
            if (takeoffDuct != null)
            {
                // The takeoff needs a free HVAC connector on the terminal; when there is none, the
                // code falls through to the direct join.
                Connector freeHvac = terminalConnectors.FirstOrDefault(
                    c => c.Domain == Domain.DomainHvac && !c.IsConnected);
                if (freeHvac != null)
                {
                    // This mark is handed to UndoTakeoff when the scoped attempt is rolled back.
                    TakeoffMark mark = MarkTakeoff();
                    SubTransaction takeoffScope = FixMode ? new SubTransaction(_doc) : null;
                    // Duct end positions are captured only under fix mode, where EndMoveOf
                    // compares against them; otherwise a pair of nulls stands in unused.
                    var endsBefore = takeoffScope != null
                        ? CurveEndsMm(takeoffDuct)
                        : ((double[])null, (double[])null);
                    bool built = false;
                    try
                    {
                        takeoffScope?.Start();
                        bool ok = TryBuildTakeoffBranch(freeHvac, takeoffDuct, term, prefix, warnings);
                        if (ok && takeoffScope != null)
                        {
                            // Regenerate first so the duct's geometry reflects the takeoff before
                            // EndMoveOf compares its ends with the snapshot.
                            _doc.Regenerate();
                            string moved = EndMoveOf(term.ConnectSegment, endsBefore);
                            if (moved != null)
                            {
                                AddWarning(warnings, prefix + "R194: the takeoff into segment '" + term.ConnectSegment.Id
                                    + "' moved its duct: " + moved + ".");
                                // A moved duct counts as a failed takeoff, so the finally block
                                // rolls the scope back instead of committing it.
                                ok = false;
                            }
                        }
                        // built is set only after every check has passed. An exception skips this
                        // line and leaves it false, so the finally block rolls back.
                        built = ok;
                    }
                    catch (Exception ex)
                    {
                        AddWarning(warnings, prefix + "building the takeoff branch into segment '" + term.ConnectSegment.Id
                            + "' threw (" + ex.Message + "); falling back to a logical connect, which Revit may drop when it re-solves the system (M16).");
                    }
                    finally
                    {
                        if (takeoffScope != null)
                        {
                            if (built)
                            {
                                takeoffScope.Commit();
                            }
                            else
                            {
                                // The scope is rolled back only while it is still started; if
                                // Start itself threw, there is nothing to roll back.
                                if (takeoffScope.GetStatus() == TransactionStatus.Started)
                                {
                                    takeoffScope.RollBack();
                                }
                                // After the rollback, UndoTakeoff receives the mark taken before
                                // the attempt.
                                UndoTakeoff(mark);
                                AddWarning(warnings, prefix + "R100: the takeoff into segment '" + term.ConnectSegment.Id
                                    + "' was not made, so its branch duct was rolled back (nothing of the attempt stays); the terminal stays at its IR position and type and is joined directly below, or left TERMINAL_NOT_JOINED.");
                            }
                            // The scope is disposed on every path. Outside fix mode there is no
                            // scope, and an unsuccessful attempt leads straight on to the direct
                            // join.
                            takeoffScope.Dispose();
                        }
                    }
                    // A successful takeoff ends the method here, before any snapping or direct
                    // join.
                    if (built)
                    {
                        return true;
                    }
                }
            }

            // Plain terminals are snapped to the duct first. Run-end terminals were already set by
            // AlignRunEndTerminals; any reason it left is reported here, and the direct join is
            // still tried.
            if (!term.HostsOnRunEnd)
            {
                SnapTerminalToDuct(terminal, terminalConnectors, freeDuctConnectors, prefix, warnings);
            }
            else if (term.JoinReason != null)
            {
                AddWarning(warnings, prefix + "R49: " + term.JoinReason);
            }

            // Closest same-domain terminal/duct connector pair.
            Connector terminalConnector = null;
            Connector ductConnector = null;
            // The search keeps the nearest same-domain pair over all combinations. For example,
            // with free duct connectors 2 mm and 400 mm from a terminal connector, the 2 mm pair
            // is chosen. When no pair exists, closest stays at MaxValue.
            double closest = double.MaxValue;
            foreach (Connector tc in terminalConnectors)
            {
                foreach (Connector dc in freeDuctConnectors)
                {
                    if (tc.Domain != dc.Domain)
                        continue;
                    double distance = tc.Origin.DistanceTo(dc.Origin);
                    if (distance < closest)
                    {
                        closest = distance;
                        terminalConnector = tc;
                        ductConnector = dc;
                    }
                }
            }

            // The join goes ahead only if a pair was found and its gap is within
            // CoincidenceToleranceFeet.
            if (terminalConnector == null || closest > CoincidenceToleranceFeet)
            {
                string detail = terminalConnector == null
                    ? "no same-Domain free connector exists on the target segment's duct"
                    : string.Format("the closest terminal/duct connector pair is {0:F3}mm apart ", MmOf(closest))
                      + string.Format("(tolerance {0:F3}mm) - not coincident", MmOf(CoincidenceToleranceFeet));
                // -1 marks the no-pair case; gapMm is compared with 100 only on the branch where a
                // pair exists.
                double gapMm = terminalConnector == null ? -1d : MmOf(closest);
                string advice;
                // The advice depends on the gap. With no pair, another segment is suggested. A 250
                // mm gap is over 100 mm and is treated as a placement error. A 5 mm gap that is
                // still over tolerance gets the family-geometry advice.
                if (terminalConnector == null)
                {
                    advice = "target a segment whose duct still has a free connector";
                }
                else if (gapMm > 100d)
                {
                    advice = "a gap this large is a PLACEMENT error, not a tolerance one - check that the terminal and the segment are actually at the same elevation (z_offset_mm applies to the whole network) and that the terminal's at_xy_mm really sits at the segment's end";
                }
                else
                {
                    advice = "the terminal's own connector position comes from its family geometry, so a schematic point matching the duct end does not guarantee coincidence - nudge the terminal or the segment end, or route the last leg with create_duct_fitting kind:'tap'";
                }
                AddWarning(warnings, prefix + "terminal connector not coincident with a free connector on segment '"
                    + term.ConnectSegment.Id + "' (" + detail + "); placed unconnected - " + advice + ".");
                return false;
            }

            // BasisZ is the direction each connector points. If either coordinate system is
            // missing, the facing check is skipped and the join is still attempted.
            XYZ terminalFacing = terminalConnector.CoordinateSystem?.BasisZ;
            XYZ ductFacing = ductConnector.CoordinateSystem?.BasisZ;
            if (terminalFacing != null && ductFacing != null
                && !TerminalFacingRules.FaceToFace(terminalFacing.X, terminalFacing.Y, terminalFacing.Z,
                    ductFacing.X, ductFacing.Y, ductFacing.Z))
            {
                // The angle is only used for the message; GetValueOrDefault prints 0 if AngleDeg
                // gives no value.
                double? angle = TerminalFacingRules.AngleDeg(terminalFacing.X, terminalFacing.Y, terminalFacing.Z,
                    ductFacing.X, ductFacing.Y, ductFacing.Z);
                AddWarning(warnings, prefix
                    + string.Format("the terminal's connector meets segment '{0}''s free connector but the two point ~{1:F1} degrees apart ",
                        term.ConnectSegment.Id, angle.GetValueOrDefault())
                    + "(a join Revit keeps is ~180, face to face), so it was NOT connected: Revit would drop it when the network re-solves and roll the whole build back (dd0a16ea / 1643aec9). A horizontal connector is turned to face its duct; a vertical neck needs a branch below the trunk.");
                return false;
            }

            // Direct join; under fix mode it is checked for a moved duct and undone alone.
            SubTransaction joinScope = FixMode ? new SubTransaction(_doc) : null;
            // The duct is resolved only under fix mode, to snapshot its ends before the join.
            Mech.Duct joinDuct = joinScope != null ? ResolveDuct(term.ConnectSegment) : null;
            var joinEndsBefore = joinDuct != null
                ? CurveEndsMm(joinDuct)
                : ((double[])null, (double[])null);
            try
            {
                joinScope?.Start();
                // If ConnectTo throws, the scope is rolled back and disposed in the catch block,
                // and the terminal stays unjoined.
                terminalConnector.ConnectTo(ductConnector);
            }
            catch (Exception ex)
            {
                if (joinScope != null)
                {
                    if (joinScope.GetStatus() == TransactionStatus.Started)
                    {
                        joinScope.RollBack();
                    }
                    joinScope.Dispose();
                }
                AddWarning(warnings, prefix + "connectors were coincident on segment '" + term.ConnectSegment.Id
                    + "' but ConnectorManager.ConnectTo threw (" + ex.Message + "); placed unconnected.");
                return false;
            }

            if (joinScope != null)
            {
                string moved = null;
                string readBackError = null;
                try
                {
                    // Regenerate lets EndMoveOf see the duct as it is after the join. Only Revit
                    // refusals and Revit ApplicationExceptions are caught here; anything else
                    // propagates.
                    _doc.Regenerate();
                    moved = EndMoveOf(term.ConnectSegment, joinEndsBefore);
                }
                catch (Exception ex) when (IsRevitRefusal(ex) || ex is Autodesk.Revit.Exceptions.ApplicationException)
                {
                    readBackError = ex.Message;
                }
                // The join is committed only when the duct did not move and the read-back did not
                // throw; otherwise it is rolled back alone while still started.
                if (moved == null && readBackError == null)
                {
                    joinScope.Commit();
                }
                else if (joinScope.GetStatus() == TransactionStatus.Started)
                {
                    joinScope.RollBack();
                }
                joinScope.Dispose();
                if (readBackError != null || moved != null)
                {
                    AddWarning(warnings, prefix + "R194: "
                        + (readBackError != null
                            ? "the read-back after the direct join to segment '" + term.ConnectSegment.Id + "' threw (" + readBackError + ")"
                            : "the direct join to segment '" + term.ConnectSegment.Id + "' moved its duct: " + moved)
                        + "; the join was rolled back alone (its SubTransaction), the duct stays as drawn and the terminal is not joined (TERMINAL_NOT_JOINED).");
                    return false;
                }
            }

            // IsConnected is checked after the scope has been settled, so a join that did not take
            // is reported even though ConnectTo returned normally.
            if (!terminalConnector.IsConnected)
            {
                AddWarning(warnings, prefix + "ConnectTo completed without throwing but the terminal connector still reports IsConnected==false; verify the connection in Revit.");
                return false;
            }

            try
            {
                XYZ joinedTerminalFacing = terminalConnector.CoordinateSystem?.BasisZ;
                XYZ joinedDuctFacing = ductConnector.CoordinateSystem?.BasisZ;
                if (joinedTerminalFacing != null && joinedDuctFacing != null)
                {
                    // AngleTo returns radians, converted here to degrees. A face-to-face pair
                    // gives about 180, which passes; 150 is 30 degrees off the 10-degree band and
                    // warns.
                    double angleDeg = joinedTerminalFacing.AngleTo(joinedDuctFacing) * 180d / Math.PI;
                    if (Math.Abs(180d - angleDeg) > 10d)
                    {
                        AddWarning(warnings, prefix + "connected to segment '" + term.ConnectSegment.Id + "' LOGICALLY, but the connector "
                            + string.Format("directions are ~{0:F1} degrees apart (a clean face-to-face connection is ", angleDeg)
                            + "~180). No physical junction geometry was inserted. Revit accepts this and reports IsConnected, then DROPS it the first time the MEP solver re-solves - writing the terminal's Flow is enough, and that rolls the whole build back as an error that cannot be ignored. Treat this terminal as NOT reliably served: build the takeoff with create_duct_fitting kind:'tap', or drop a short vertical duct into the neck.");
                    }
                }
            }
            catch (Exception)
            {
            }
            // The direction check above only adds a warning. It never changes this result, and an
            // exception while reading the directions is ignored.
            return true;
        }

        /// <summary>The segment's direction pointing out of the end nearest the point.</summary>
        private static XYZ OutwardAtNearestEnd(SegmentSpec seg, XYZ point)
        {
            // Returns the vector from the far end to the nearer end, not normalised, with ties
            // going to the start. For example, with start (0,0,0), end (10,0,0) and point (9,0,0),
            // the end is nearer and the result is (10,0,0).
            return seg.StartXYZ.DistanceTo(point) <= seg.EndXYZ.DistanceTo(point)
                ? seg.StartXYZ - seg.EndXYZ
                : seg.EndXYZ - seg.StartXYZ;
        }

        /// <summary>The free HVAC end connector of the terminal's segment nearest the terminal, or null.</summary>
        private Connector FreeRunEnd(TerminalSpec term)
        {
            try
            {
                // Keeps only unconnected HVAC connectors of End type and takes the one nearest the
                // terminal's plan point; null means no such end.
                return ResolveDuct(term.ConnectSegment)?.ConnectorManager?.Connectors?
                    .Cast<Connector>()
                    .Where(c => c.Domain == Domain.DomainHvac && c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    .OrderBy(c => c.Origin.DistanceTo(term.AtXYZ))
                    .FirstOrDefault();
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                // Only Revit refusals become null; other exceptions reach the caller.
                return null;
            }
        }

        /// <summary>
        /// Places the terminal on a work plane through its segment's free run end, facing that end,
        /// and records the run end on the spec.
        /// </summary>
        private FamilyInstance PlaceRunEndProbe(TerminalSpec term, Level level, List<string> warnings)
        {
            // Failures here throw rather than warn, so the caller decides what happens to the
            // terminal.
            Connector runEnd = FreeRunEnd(term)
                ?? throw new InvalidOperationException("segment '" + term.ConnectSegment.Id
                    + "' has no free duct end for the terminal to join (a fitting may have taken it).");
            // A nearest free end beyond SnapMaxFeet means the end at the terminal is already
            // taken, so the probe is refused rather than placed at a distant end.
            if (runEnd.Origin.DistanceTo(term.AtXYZ) > SnapMaxFeet)
            {
                throw new InvalidOperationException(
                    string.Format("segment '{0}''s free end nearest the terminal is {1:F1} mm from it ",
                        term.ConnectSegment.Id, MmOf(runEnd.Origin.DistanceTo(term.AtXYZ)))
                    + string.Format("(more than {0:F0} mm): the end at the terminal is taken (a fitting may be there), so the terminal has no run end to join.",
                        MmOf(SnapMaxFeet)));
            }

            // The end's origin and facing are kept on the spec because AlignRunEndTerminals and
            // the final verification measure against them.
            term.RunEndOrigin = runEnd.Origin;
            term.RunEndFacing = runEnd.CoordinateSystem.BasisZ;
            // The duct end's facing is used as the work-plane normal for the placement.
            FamilyInstance inst = MepPlacement.PlaceOnRunEnd(_doc, term.Symbol, level, runEnd.Origin, term.RunEndFacing,
                warnings, out ElementId planeId, out bool planeMadeNow, out string failure);
            if (inst == null)
            {
                throw new InvalidOperationException(failure);
            }
            term.RunEndPlaneId = planeId;
            term.RunEndPlaneMadeNow = planeMadeNow;
            // RunEndNormal starts as the end's facing; ReplaceRunEndPlacement overwrites it when a
            // terminal is placed again with another normal.
            term.RunEndNormal = term.RunEndFacing;
            return inst;
        }

        /// <summary>
        /// Moves each run-end terminal so its connector lies on the duct end, face to face (a second
        /// pass only for terminals that had to be flipped), then verifies each one and records the
        /// run-end hosting, or the reason it could not be joined.
        /// </summary>
        private void AlignRunEndTerminals(List<Tuple<FamilyInstance, TerminalSpec, int>> placed,
            List<string> terminalIds, Level level, List<string> warnings)
        {
            // Only run-end terminals take part in alignment; each is referred to by its index into
            // placed.
            List<int> pending = Enumerable.Range(0, placed.Count)
                .Where(i => placed[i].Item2.HostsOnRunEnd).ToList();
            if (pending.Count == 0)
            {
                return;
            }

            // There are at most two passes. The second pass handles only terminals that were
            // flipped in the first, so a terminal that still needs a flip is given a reason
            // instead of being moved again.
            for (int pass = 0; pass < 2 && pending.Count > 0; pass++)
            {
                List<int> flipped = new List<int>();
                foreach (int i in pending)
                {
                    TerminalSpec term = placed[i].Item2;
                    FamilyInstance inst = placed[i].Item1;
                    Connector neck = MepPlacement.NeckConnector(inst);
                    // The instance transform's Z axis is the terminal's current facing. A flip
                    // places it again with this axis reversed.
                    XYZ facing = inst.GetTransform().BasisZ;
                    XYZ location = (inst.Location as LocationPoint)?.Point;
                    if (neck == null || location == null)
                    {
                        term.JoinReason = "the terminal has no single duct connector (or no location point) to set on the duct end; it was left on its run-end plane unjoined.";
                    }
                    else
                    {
                        XYZ neckOrigin = neck.Origin;
                        XYZ neckFacing = neck.CoordinateSystem.BasisZ;
                        XYZ endOrigin = term.RunEndOrigin;
                        XYZ endFacing = term.RunEndFacing;
                        // Positions are passed to RunEndRules in millimetres, and directions as
                        // unit-vector components.
                        RunEndAlignment alignment = RunEndRules.Align(
                            facing.X, facing.Y, facing.Z,
                            MmOf(neckOrigin.X), MmOf(neckOrigin.Y), MmOf(neckOrigin.Z),
                            neckFacing.X, neckFacing.Y, neckFacing.Z,
                            MmOf(endOrigin.X), MmOf(endOrigin.Y), MmOf(endOrigin.Z),
                            endFacing.X, endFacing.Y, endFacing.Z);
                        if (alignment.Problem != null)
                        {
                            term.JoinReason = alignment.Problem;
                        }
                        else if (alignment.Flip && pass > 0)
                        {
                            term.JoinReason = "its connector points with the duct end on a plane facing either way, so it cannot face the end.";
                        }
                        else if (!RunEndRules.AlreadyOnEnd(alignment))
                        {
                            XYZ normal = alignment.Flip ? facing.Negate() : facing;
                            // Without a flip, the instance moves by the neck-to-end offset so that
                            // its neck lands on the end. For example, location (1000,0,0), neck
                            // (1000,0,150) and end (1200,0,150) give target (1200,0,0). A flip
                            // places it at the end's origin, and the next pass checks it again.
                            XYZ target = alignment.Flip ? endOrigin : location + (endOrigin - neckOrigin);
                            // ReplaceRunEndPlacement swaps the entry in placed; iterating the
                            // index list stays valid. A failed placement leaves its reason on the
                            // spec and is not retried.
                            if (ReplaceRunEndPlacement(placed, terminalIds, i, target, normal, level, warnings) != null
                                && alignment.Flip)
                            {
                                flipped.Add(i);
                            }
                        }
                    }
                }
                // Regenerate so the replaced instances report current connector positions for the
                // next pass and the verification below.
                _doc.Regenerate();
                pending = flipped;
            }

            // Every run-end terminal with no reason yet is verified against the recorded end.
            foreach (Tuple<FamilyInstance, TerminalSpec, int> entry in placed)
            {
                TerminalSpec term = entry.Item2;
                if (!term.HostsOnRunEnd || term.JoinReason != null)
                {
                    continue;
                }
                Connector neck = MepPlacement.NeckConnector(entry.Item1);
                if (neck == null)
                {
                    term.JoinReason = "the terminal's duct connector could not be read after it was set on the duct end.";
                    continue;
                }

                double gap = neck.Origin.DistanceTo(term.RunEndOrigin);
                XYZ neckFacing = neck.CoordinateSystem.BasisZ;
                XYZ endFacing = term.RunEndFacing;
                bool facesEnd = TerminalFacingRules.FaceToFace(neckFacing.X, neckFacing.Y, neckFacing.Z,
                    endFacing.X, endFacing.Y, endFacing.Z);
                // Both tests must hold: the neck lies within CoincidenceToleranceFeet of the end,
                // and the two face each other.
                if (gap > CoincidenceToleranceFeet || !facesEnd)
                {
                    term.JoinReason = string.Format("set on the run-end plane, its connector is {0:F3} mm from the duct end and ", MmOf(gap))
                        + (facesEnd ? "faces it" : "does not face it")
                        + string.Format(" (tolerance {0:F0} mm, face to face within {1} deg).", MmOf(CoincidenceToleranceFeet), 10d);
                }
                else
                {
                    XYZ location = (entry.Item1.Location as LocationPoint)?.Point;
                    // A verified run-end host is recorded as an assumption. moved_from_ir is the
                    // distance, in mm to three decimals, between the final location and the plan
                    // point.
                    _assumed.Add(new
                    {
                        kind = "terminal_run_end_host",
                        element_id = GetValue(entry.Item1.Id).ToString(),
                        terminal_index = entry.Item3,
                        moved_from_ir = location != null
                            ? Math.Round(MmOf(location.DistanceTo(term.AtXYZ)), 3)
                            : (double?)null,
                        unit = "mm",
                        plane_normal = new
                        {
                            x = Math.Round(term.RunEndNormal.X, 6),
                            y = Math.Round(term.RunEndNormal.Y, 6),
                            z = Math.Round(term.RunEndNormal.Z, 6)
                        },
                        note = "a work-plane terminal joined at a horizontal duct end is hosted on a Gardetec plane through that end, normal to it, and placed so its connector lies on the end, face to face (the IR carries no work-plane normal; a horizontal plane would point its connector up)"
                    });
                }
            }
        }

        /// <summary>
        /// Places the terminal again at the target on a run-end plane with the given normal, deletes
        /// the old instance (and its old plane when that is allowed), and updates the spec, the id
        /// list and the placed entry. Returns null, with the reason on the spec, when placing fails.
        /// </summary>
        private FamilyInstance ReplaceRunEndPlacement(List<Tuple<FamilyInstance, TerminalSpec, int>> placed,
            List<string> terminalIds, int i, XYZ target, XYZ normal, Level level, List<string> warnings)
        {
            TerminalSpec term = placed[i].Item2;
            FamilyInstance previous = placed[i].Item1;
            // The id string is taken before the instance is deleted, to find its slot in
            // terminalIds afterwards.
            string previousId = GetValue(previous.Id).ToString();

            // The new instance is placed before the old one is deleted, so a failed placement
            // leaves the old terminal and its plane untouched.
            FamilyInstance replacement = MepPlacement.PlaceOnRunEnd(_doc, term.Symbol, level, target, normal,
                warnings, out ElementId planeId, out bool planeMadeNow, out string failure);
            if (replacement == null)
            {
                term.JoinReason = "it could not be placed again so its connector meets the duct end: " + failure;
                return null;
            }
            _doc.Delete(previous.Id);

            // planeShared checks whether any other spec still uses this terminal's old plane.
            // Together with samePlane and whether the plane was made now, it decides through
            // MayDeleteOldPlane whether that plane may go.
            bool samePlane = term.RunEndPlaneId != null && term.RunEndPlaneId == planeId;
            bool planeShared = placed.Any(x => !ReferenceEquals(x.Item2, term) && x.Item2.RunEndPlaneId == term.RunEndPlaneId);
            if (term.RunEndPlaneId != null && _doc.GetElement(term.RunEndPlaneId) != null
                && RunEndRules.MayDeleteOldPlane(term.RunEndPlaneMadeNow, samePlane, planeShared))
            {
                _doc.Delete(term.RunEndPlaneId);
            }
            // When the same plane is reused, the made-now flags are ORed, so a plane created
            // earlier in this build stays marked as created now.
            term.RunEndPlaneMadeNow = samePlane ? term.RunEndPlaneMadeNow | planeMadeNow : planeMadeNow;
            term.RunEndPlaneId = planeId;
            term.RunEndNormal = normal;
            term.InstanceId = replacement.Id;

            // The old id's slot in terminalIds gets the new id; if the old id is not listed, the
            // list is left unchanged.
            int slot = terminalIds.IndexOf(previousId);
            if (slot >= 0)
            {
                terminalIds[slot] = GetValue(replacement.Id).ToString();
            }
            // The entry is rebuilt with the new instance and the same spec and plan index, so
            // later passes and the verification read the replacement.
            placed[i] = Tuple.Create(replacement, term, placed[i].Item3);
            // The neck size is written again because the replacement is a fresh instance; the
            // ledger path uses the terminal's plan index.
            term.NeckWritten = MepPlacement.ApplyNeckSize(_ledger, replacement,
                term.NeckWidthMm, term.NeckHeightMm, term.NeckDiameterMm,
                $"network.terminals[{placed[i].Item3}].neck");
            return replacement;
        }
    }
}
