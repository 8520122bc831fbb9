/*
 * Resolves catalogue elements by id or name and joins air terminals to the duct of the segment
 * they connect to. It also checks whether building moved any duct ends. A terminal is either
 * seated on the side of its duct inside a SubTransaction that commits only when the read-back
 * agrees, or reached by a short branch duct tapped into the trunk with a takeoff fitting; a dry
 * run predicts the on-duct join from the declared segment points instead. Every outcome, including
 * success, becomes a line in the caller's warnings list. Built ids, derived values, assumptions
 * and fitting records go into shared accumulators that MarkTakeoff and UndoTakeoff snapshot and
 * cut back. The end checks compare duct curve ends read before and after work against the
 * segment's declared ends and classify how each end is joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        #region Helper Methods

        /// <summary>
        /// Resolves an id, or else a (FamilyName: TypeName) pair or bare type name, to the matching
        /// element's ElementId. An id wins when both are given; null when neither is given.
        /// </summary>
        ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // The id is tried first, and a bad id throws rather than falling back to the name, so
            // a caller that passes both gets the id's verdict only.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Only plain integers are accepted; text or a value outside the int range fails
                // here with the list of known names appended.
                if (!int.TryParse(idStr.Trim(), out var id))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                }

                // An element that exists but is not a T is treated the same as a missing id.
                return _doc.GetElement(new ElementId(id)) is T hit
                    ? hit.Id
                    : throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
            }

            // The name is used only when no id was given.
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                // The colon is searched in the untrimmed text, and both halves are trimmed
                // afterwards. For example "Supply: 600x600" gives family "Supply" and type
                // "600x600". A leading colon (index 0) leaves the whole text as the type name.
                var colon = nameStr.IndexOf(':');

                // With no colon, familyPart stays null and the type name matches in any family.
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // Names compare case-insensitively and the first match in collector order wins
                // when several share a name. When a family part is given, only ElementType
                // instances can match, because the family is read from ElementType.FamilyName.
                var match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().FirstOrDefault(e =>
                    string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase) &&
                    (familyPart == null || (e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));

                // A failed name lookup throws with the candidate list, so the caller never
                // receives null for a name that was supplied.
                return match?.Id ?? throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
            }

            // Null tells the caller that neither an id nor a name was given, which is distinct
            // from a lookup that failed.
            return null;
        }

        /// <summary>
        /// Lists up to MaxCandidates names of type T for a not-found error message.
        /// </summary>
        string CandidateList<T>() where T : Element
        {
            // Names are formatted as "Family: Type" where a family name exists. Blanks are dropped
            // and duplicates removed before the list is cut to MaxCandidates, so the count shown
            // is of distinct names.
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName) ? $"{et.FamilyName}: {e.Name}" : e.Name)
                .Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(MaxCandidates).ToList();

            // An empty document yields a different sentence, so the error still explains why
            // nothing matched.
            return names.Count > 0
                ? $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}"
                : $"No {typeof(T).Name} elements exist in the document.";
        }

        /// <summary>
        /// Adds a warning line to the reply.
        /// </summary>
        static void AddWarning(List<string> warnings, string message)
        {
            // Every note goes through here, including success reports such as the takeoff and
            // on-duct confirmations, so the list is a full trace rather than only problems.
            warnings.Add(message);
        }

        #endregion

        #region On-duct terminal placement

        /// <summary>
        /// A snapshot of the Execute's accumulator counts, so that UndoTakeoff can put the lists
        /// back to this mark when a takeoff is rejected.
        /// </summary>
        TakeoffMark MarkTakeoff() => new TakeoffMark
        {
            Lengths = _writes.Lengths.Count, Texts = _writes.Texts.Count, Defaults = _writes.Defaults.Count,
            TakeoffIds = _takeoffIds.Count, Assumed = _assumed.Count, Derived = _derived.Count,
            Fittings = _fittings.Count
        };

        /// <summary>
        /// Cuts each accumulator back to the count stored by MarkTakeoff, discarding entries a
        /// rejected takeoff appended. It touches only these lists, not the document.
        /// </summary>
        void UndoTakeoff(TakeoffMark m)
        {
            Truncate(_writes.Lengths, m.Lengths);
            Truncate(_writes.Texts, m.Texts);
            Truncate(_writes.Defaults, m.Defaults);
            Truncate(_takeoffIds, m.TakeoffIds);
            Truncate(_assumed, m.Assumed);
            Truncate(_derived, m.Derived);
            Truncate(_fittings, m.Fittings);
        }

        /// <summary>Drops the entries past <paramref name="count"/>.</summary>
        private static void Truncate<T>(List<T> list, int count)
        {
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
        }

        /// <summary>
        /// Joins a connect_to terminal to its segment's duct by drawing a short branch duct from
        /// the neck up to that duct and tapping it with a takeoff fitting. Returns true when the
        /// branch was built and tapped. Any refusal here is a warning, never a thrown failure.
        /// </summary>
        bool TryBuildTakeoffBranch(Connector neck, Duct trunk, TerminalSpec term, string prefix, List<string> warnings)
        {
            // Only a straight Line trunk is usable, because the branch end and the span check work
            // from its two end points.
            var trunkLine = (trunk.Location as LocationCurve)?.Curve as Line;
            if (trunkLine == null)
            {
                AddWarning(warnings, prefix + "the target segment's duct has no straight centreline, so no takeoff branch was built.");
                return false;
            }

            var neckPoint = neck.Origin;
            // BasisZ of the connector's coordinate system is taken as the direction the neck
            // points, and the branch is drawn along it.
            var neckDirection = neck.CoordinateSystem?.BasisZ;
            if (neckDirection == null || neckDirection.IsZeroLength())
            {
                AddWarning(warnings, prefix + "the terminal's connector reports no direction; no branch built.");
                return false;
            }
            // Normalised so that dividing the rise by its Z component gives the true branch length
            // along that direction.
            neckDirection = neckDirection.Normalize();

            // The trunk height is taken from its first end point, so the branch is aimed at that
            // z.
            var trunkZ = trunkLine.GetEndPoint(0).Z;
            var rise = trunkZ - neckPoint.Z;
            // The branch must climb to the trunk along the neck direction. With a rise of 1 ft and
            // a BasisZ.Z of 1, the length is 1 ft. A downward neck (Z = -1) gives -1 ft and is
            // refused. A horizontal neck (Z near 0) is refused before any division.
            if (Math.Abs(neckDirection.Z) < 1e-9 || rise / neckDirection.Z <= 0d)
            {
                AddWarning(warnings, prefix
                    + $"the terminal's neck is at or above the trunk centreline (neck z {MmOf(neckPoint.Z):F0}mm, trunk z {MmOf(trunkZ):F0}mm), so there is no room for a "
                    + "branch. Give this terminal its own z_offset_mm BELOW the network's and a takeoff can be built; without one the connection stays logical and Revit may drop it (M16).");
                return false;
            }

            // In internal feet: a rise of 1 ft with BasisZ.Z 0.5 gives a 2 ft branch, because the
            // tilted neck has to travel further to gain the same height.
            var branchLength = rise / neckDirection.Z;
            // A stub below MinBranchLengthFeet is refused before Duct.Create, so the warning
            // carries the measured gap instead of Revit's own error.
            if (branchLength < MinBranchLengthFeet)
            {
                AddWarning(warnings, prefix
                    + $"the gap between the terminal's neck and the trunk is {MmOf(branchLength):F0}mm, under the "
                    + $"{MmOf(MinBranchLengthFeet):F0}mm minimum a duct can be. Lower this terminal's "
                    + "z_offset_mm; a shorter stub trips Revit's own \"line is too short\".");
                return false;
            }

            // Only round necks pass, because the branch diameter is taken from the connector's
            // Radius.
            if (neck.Shape != ConnectorProfileType.Round)
            {
                AddWarning(warnings, prefix
                    + $"the terminal's neck connector is {neck.Shape}, not round, so there is no neck diameter to size a "
                    + "takeoff branch from; no branch was built and the connection stays logical (Revit may drop it, M16).");
                return false;
            }

            // The end point lands exactly at the trunk's z, because the length was derived from
            // the rise divided by the direction's Z.
            var branchEnd = neckPoint + neckDirection.Multiply(branchLength);
            // JunctionRules judges the tap point from millimetre coordinates of the trunk ends,
            // its half width and the branch end. Any message it returns stops the build before
            // anything is created.
            var spanProblem = JunctionRules.TakeoffSpanProblem(MmPoint(trunkLine.GetEndPoint(0)), MmPoint(trunkLine.GetEndPoint(1)),
                TrunkHalfWidthMm(trunk), MmPoint(branchEnd));
            if (spanProblem != null)
            {
                AddWarning(warnings, prefix + "R120: " + spanProblem + ".");
                return false;
            }

            // The branch uses the handler's branch system type, duct type and level, and runs from
            // the neck point to the computed end.
            var branch = Duct.Create(_doc, _systemTypeIdForBranches, _ductTypeId, _levelIdForBranches, neckPoint, branchEnd);
            if (branch == null)
            {
                AddWarning(warnings, prefix + "Duct.Create returned null for the takeoff branch.");
                return false;
            }

            var branchId = StrictParameterWrite.IdOf(branch);
            // The branch id joins _takeoffIds as soon as the duct exists, so the MarkTakeoff
            // counts cover it.
            _takeoffIds.Add(branchId);
            // Radius is in feet, so the diameter is doubled and converted. For example, a radius
            // of 0.25 ft gives 0.5 ft, which is 152.4 mm.
            var neckDiameterMm = ParameterUnitHelper.FeetToMillimeters(neck.Radius * 2d);
            StrictParameterWrite.SetLengthMm(_writes, _ledger, branch, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
                $"terminals[{term.Index}].neck", neckDiameterMm);
            // The diameter is recorded as derived from the family neck rule, so the written value
            // can be traced to its source.
            Derive(branchId, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM.ToString(), neckDiameterMm, "mm", RuleFamilyNeck,
                $"the takeoff branch is sized to the neck connector of terminal {term.Index}'s family type");
            // Logged as an assumption with its length in mm, rounded to three places, tied to the
            // branch and the terminal index.
            _assumed.Add(new
            {
                kind = "takeoff_branch", subject = branchId, terminal = term.Index,
                length = Math.Round(MmOf(branchLength), 3), unit = "mm",
                why = "a short branch duct was drawn from the terminal's neck up to the trunk, because a takeoff needs a duct connector to tap with and a logical connect to the neck does not survive Revit's re-solve (M16/M17)"
            });

            Connector neckEnd = null, tapEnd = null;
            foreach (Connector c in branch.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                // The End connector nearest the neck point is taken as the branch's neck end.
                if (neckEnd == null || c.Origin.DistanceTo(neckPoint) < neckEnd.Origin.DistanceTo(neckPoint)) neckEnd = c;
            }
            foreach (Connector c in branch.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                // Any other End connector is taken as the tap end; with two ends this is the far
                // one.
                if (neckEnd == null || c.Id != neckEnd.Id) tapEnd = c;
            }
            // When this refusal fires, the branch already created stays in the model and its id
            // stays in _takeoffIds.
            if (neckEnd == null || tapEnd == null)
            {
                AddWarning(warnings, prefix + "the takeoff branch has no usable end connectors.");
                return false;
            }

            // The neck end is joined to the terminal's connector before tapping, so the finished
            // branch is connected at both ends.
            neckEnd.ConnectTo(neck);
            // Revit places the takeoff from the branch's far connector onto the trunk duct.
            var takeoff = _doc.Create.NewTakeoffFitting(tapEnd, trunk);
            if (takeoff == null)
            {
                AddWarning(warnings, prefix + "NewTakeoffFitting returned null; the branch exists but is untapped.");
                return false;
            }
            // The fitting's id is added next to the branch's, so both built elements are counted
            // together.
            _takeoffIds.Add(StrictParameterWrite.IdOf(takeoff));

            var record = new FittingRecord
            {
                Id = takeoff.Id, Kind = "takeoff", Reference = $"terminals[{term.Index}].takeoff",
                TypeName = DuctTypeNameOf(trunk), InputSegmentIds = new List<string> { term.ConnectSegment.Id }
            };
            // The plan is looked up by the trunk's duct type name and the "takeoff" kind, and its
            // RuleId is null when no plan exists.
            var plan = FittingProvenanceRules.PlanFor(record.TypeName, record.Kind);
            record.RuleId = plan?.RuleId;
            // The provenance steps run only when RequireTakeoffProvenance is set; otherwise the
            // record is kept with whatever RuleId was found.
            if (RequireTakeoffProvenance)
            {
                if (plan == null)
                {
                    // A missing plan is raised in the ledger as DERIVED_WITHOUT_RULE. The record
                    // is still added below, without provenance.
                    _ledger.Raise("DERIVED_WITHOUT_RULE",
                        $"{record.Reference}: the takeoff fitting {takeoff.Id.GetValue()} cannot be given a rule (duct type '{record.TypeName}' and group Junctions do not make template:routing-pref:<duct type>:<group>), so it would read as an engineered value.",
                        StrictParameterWrite.IdOf(takeoff), record.Reference, "Gardetec_RuleId", null, null, null, null, null);
                }
                else if (FittingProvenanceRules.Check(_ledger, plan, record.Reference + ".provenance", true))
                {
                    // Provenance is prepared only when the ledger check passes; a failed check
                    // leaves Provenance unset.
                    record.Provenance = _provenance.Prepare(plan, record.Reference + ".provenance");
                }
            }
            // The record is added whether or not provenance succeeded.
            _fittings.Add(record);

            // The success note names the branch, its length and the fitting, so the trace shows
            // how the terminal was joined.
            AddWarning(warnings, prefix + $"connected to segment '{term.ConnectSegment.Id}' through a TAKEOFF: branch duct "
                + $"{branch.Id.GetValue()} ({MmOf(branchLength):F0}mm) from the terminal's neck, tapped into the "
                + $"trunk by fitting {takeoff.Id.GetValue()}. Real junction geometry, so it survives Revit "
                + "re-solving the system and the terminal's Flow can be written.");
            return true;
        }

        /// <summary>
        /// Joins the terminal on the side of its segment's duct with
        /// MechanicalUtils.ConnectAirTerminalOnDuct, inside its own SubTransaction, and reads the
        /// join and the duct's two curve ends back. Returns null when the on-duct join does not
        /// apply (the takeoff and direct join are tried instead), false when it was not made (the
        /// attempt is rolled back alone), and true when the terminal was joined.
        /// </summary>
        bool? TryConnectOnDuct(FamilyInstance terminal, TerminalSpec term, string prefix, List<string> warnings)
        {
            var segId = term.ConnectSegment.Id;
            // The segment's duct is resolved afresh here rather than taken from the caller.
            var duct = ResolveDuct(term.ConnectSegment);
            if (duct == null) { AddWarning(warnings, $"{prefix}R193: segment '{segId}' has no duct to join the terminal on; placed unconnected."); return false; }

            Connector tc;
            double[] ductStart, ductEnd;
            try
            {
                // The first HVAC connector that is still free is used, and connector reads that
                // Revit refuses are turned into a warning.
                tc = ConnectorsOf(terminal).FirstOrDefault(c => c.Domain == Domain.DomainHvac && !c.IsConnected);
                (ductStart, ductEnd) = CurveEndsMm(duct);
            }
            catch (Exception e) when (IsRevitRefusal(e))
            {
                AddWarning(warnings, $"{prefix}R193: the terminal's or segment '{segId}''s connectors could not be read ({e.Message}); placed unconnected.");
                return false;
            }
            if (tc == null) { AddWarning(warnings, $"{prefix}R193: the terminal has no free duct (HVAC) connector to join on the duct; placed unconnected."); return false; }
            // CurveEndsMm returns both ends null for a duct without a straight curve, so checking
            // the start is enough.
            if (ductStart == null) { AddWarning(warnings, $"{prefix}R193: segment '{segId}''s duct has no straight centreline, so the terminal cannot be joined on it; placed unconnected."); return false; }

            // The connector's span problem is checked first; only when it is clean is the
            // predicted attachment point judged. Either message returns null so the caller falls
            // back to the takeoff and the direct join.
            var problem = OnDuctRules.SpanProblem(ductStart, ductEnd, MmPoint(tc.Origin), "the terminal's duct connector")
                          ?? OnDuctRules.Predict(ductStart, ductEnd, MmPoint(term.OnDuctAtXYZ)).Problem;
            if (problem != null)
            {
                AddWarning(warnings, $"{prefix}R193: {problem}; the on-duct join does not apply on segment '{segId}' as built, so the takeoff and direct join are tried.");
                return null;
            }

            // The attempt is committed only when it succeeded; otherwise it is rolled back alone.
            var attempt = new SubTransaction(_doc);
            // These are declared outside the try so the finally block and the code after it can
            // read them.
            string miss = null; double[] d1 = null, tupRead = null;
            try
            {
                attempt.Start();
                if (!MechanicalUtils.ConnectAirTerminalOnDuct(_doc, terminal.Id, duct.Id))
                { miss = "MechanicalUtils.ConnectAirTerminalOnDuct returned false (Revit did not make the connection)"; }
                else
                {
                    // Regenerate makes the join and the duct's curve current before they are read
                    // back.
                    _doc.Regenerate();
                    // The segment must still resolve to the same duct id; if it does not, joined
                    // stays false and the read-back reports a miss.
                    var liveDuct = ResolveDuct(term.ConnectSegment);
                    var joined = false;
                    if (liveDuct != null && liveDuct.Id == duct.Id)
                        foreach (Connector c in ConnectorsOf(terminal))
                        {
                            if (c.Domain != Domain.DomainHvac || !c.IsConnected) continue;
                            // The attachment point d1 is the origin of the duct-side connector
                            // this terminal connector is joined to.
                            var read = JoinedConnectorOf(c, duct.Id);
                            if (read != null) { joined = true; d1 = MmPoint(read.Origin); break; }
                        }
                    (double[] e1, double[] e2) = liveDuct != null ? CurveEndsMm(liveDuct) : (null, null);
                    // The terminal's up direction is read from its transform so the read-back can
                    // compare it with term.OnDuctUp when one is given.
                    var up = terminal.GetTransform()?.BasisZ;
                    tupRead = up == null ? null : new[] { up.X, up.Y, up.Z };
                    // A null result from ReadbackProblem means the join, attachment, duct ends and
                    // up direction all agree. Any text becomes the miss that forces a rollback.
                    miss = OnDuctRules.ReadbackProblem(joined, MmPoint(term.OnDuctAtXYZ), d1, ductStart, ductEnd, e1, e2, tupRead, term.OnDuctUp);
                }
            }
            catch (Exception e) when (IsRevitRefusal(e) || e is Autodesk.Revit.Exceptions.ApplicationException)
            { miss = "MechanicalUtils.ConnectAirTerminalOnDuct threw (" + e.Message + ")"; }
            finally
            {
                // Commit or rollback happens only while the SubTransaction is still started, so a
                // failed Start does not lead to a second error here.
                if (attempt.GetStatus() == TransactionStatus.Started)
                {
                    if (miss == null) attempt.Commit(); else attempt.RollBack();
                }
                // Disposed on every path, whether the attempt was committed, rolled back or never
                // started.
                attempt.Dispose();
            }
            // A miss leaves the document as it was before this attempt, so false here means the
            // terminal is placed but not joined.
            if (miss != null)
            {
                AddWarning(warnings, $"{prefix}R193: the on-duct join to segment '{segId}' was not made: {miss}; the attempt was rolled back alone (its SubTransaction), the duct is as it was and the terminal is not joined (TERMINAL_NOT_JOINED).");
                return false;
            }
            var termId = StrictParameterWrite.IdOf(terminal);
            // The gap between the read-back attachment and the intended point, in mm. It is logged
            // in the ledger next to its value in feet.
            var distance = OnDuctRules.Len(OnDuctRules.Sub(d1, MmPoint(term.OnDuctAtXYZ)));
            _ledger.AddRow(termId, "connection.onDuct", 0d, distance, "mm",
                ParameterUnitHelper.MillimetersToFeet(distance), true);
            // The assumption records the attachment rounded to three places and the up direction
            // rounded to six, and notes whether an up direction was available to check against.
            _assumed.Add(new
            {
                kind = "terminal_on_duct", subject = termId, terminal = term.Index, duct = segId,
                attachment = d1.Select(v => Math.Round(v, 3)).ToArray(),
                upDirection = tupRead?.Select(v => Math.Round(v, 6)).ToArray(),
                withUpDirection = term.OnDuctUp != null, unit = "mm",
                why = "the original joins this terminal on the side of its duct with no fitting (connect_to, PRESERVED, not at a run node); Revit's MechanicalUtils.ConnectAirTerminalOnDuct seated it on the duct face it chose"
                      + (term.OnDuctUp != null ? ", read back against the original's up direction" : "; the IR carries no up direction for the original, so that face is not checked against the original's")
            });
            AddWarning(warnings,
                $"{prefix}R193: joined on segment '{segId}''s duct by MechanicalUtils.ConnectAirTerminalOnDuct (duct connector within {WriteFidelity.Invariant(distance)} mm of the original's, the duct's ends unchanged).");
            return true;
        }

        /// <summary>
        /// Dry-run prediction of the on-duct join from the segment's own end points, for a run
        /// that builds nothing to read back. True when the join is predicted; false when it is
        /// refuted or there is nothing to judge against.
        /// </summary>
        bool PredictOnDuct(TerminalSpec term, List<string> warnings)
        {
            var seg = term.ConnectSegment;
            // With no segment, no target point or missing declared ends there is nothing to judge,
            // so false is returned without a warning.
            if (seg == null || term.OnDuctAtXYZ == null || seg.StartXYZ == null || seg.EndXYZ == null)
                return false;
            // Only the declared end points are used, since a dry run has no built duct to read.
            var p = OnDuctRules.Predict(MmPoint(seg.StartXYZ), MmPoint(seg.EndXYZ), MmPoint(term.OnDuctAtXYZ));
            if (p.Problem != null)
            {
                AddWarning(warnings,
                    $"network.terminals[{term.Index}]: R193 dry run: {p.Problem}; the on-duct join does not apply on segment '{seg.Id}', so the takeoff and direct join are predicted.");
                return false;
            }
            AddWarning(warnings,
                $"network.terminals[{term.Index}]: R193 on-duct join predicted: MechanicalUtils.ConnectAirTerminalOnDuct on segment '{seg.Id}' at "
                + $"{WriteFidelity.Invariant(p.AlongMm)} mm of its {WriteFidelity.Invariant(p.LengthMm)} mm; the terminal stays at its IR point and Revit chooses the duct face.");
            return true;
        }


        /// <summary>
        /// The duct's straight centreline ends in millimetres, or both null when the duct has no
        /// straight location curve.
        /// </summary>
        static (double[], double[]) CurveEndsMm(Duct duct)
        {
            // Both ends are null for a missing duct or a curved location. Callers test the first
            // item to detect that case.
            if (!(duct?.Location is LocationCurve lc) || !(lc.Curve is Line line)) return (null, null);
            return (MmPoint(line.GetEndPoint(0)), MmPoint(line.GetEndPoint(1)));
        }

        #endregion

        /// <summary>
        /// How the duct's end nearest a point is joined: free, through a mechanical fitting, or
        /// to some other element.
        /// </summary>
        static EndJoinKind EndJoinOf(Duct duct, XYZ point)
        {
            // Only the End connector nearest the point is inspected.
            var c = NearestEnd(duct, point);
            if (c == null || !c.IsConnected) return EndJoinKind.Free;
            var other = false;
            foreach (Connector r in c.AllRefs)
            {
                // References back to the duct itself, reference connectors and system owners are
                // skipped, so they never count as a join.
                if (r.Owner == null || r.Owner.Id == duct.Id || r.ConnectorType == ConnectorType.Reference
                    || r.Owner is MEPSystem) continue;
                // A mechanical fitting returns at once, so Fitting wins over any other neighbour
                // on the same end.
                if (r.Owner is FamilyInstance fi && fi.MEPModel is MechanicalFitting) return EndJoinKind.Fitting;
                other = true;
            }
            // An end whose only references were skipped reports Free even though IsConnected is
            // true.
            return other ? EndJoinKind.Other : EndJoinKind.Free;
        }

        /// <summary>
        /// Only End connectors count. On equal distances the first one found is kept, and null
        /// comes back when the duct has none.
        /// </summary>
        static Connector NearestEnd(Duct duct, XYZ point)
        {
            Connector best = null; var bestD = double.MaxValue;
            foreach (Connector c in duct.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                var d = c.Origin.DistanceTo(point);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Describes what the duct's end nearest a point is joined to, naming every connected
        /// neighbour by category, type and MEP model.
        /// </summary>
        static string DescribeEndJoin(Duct duct, XYZ point)
        {
            // Revit refusals while reading connectors are caught below, so the description is
            // always a string.
            try
            {
                if (duct == null || point == null) return "nothing it reports (the duct or its end could not be read)";
                var c = NearestEnd(duct, point);
                if (c == null) return "nothing it reports (no end connector)";
                if (!c.IsConnected) return "nothing (free)";
                var named = new List<string>();
                foreach (Connector r in c.AllRefs)
                {
                    var owner = r.Owner;
                    if (owner == null || owner.Id == duct.Id) continue;
                    // The category is named by its BuiltInCategory enum name where the id maps to
                    // one, otherwise by its display name.
                    var cat = owner.Category != null
                        ? Enum.GetName(typeof(BuiltInCategory), owner.Category.Id.GetIntValue()) ?? owner.Category.Name
                        : "no category";
                    var type = owner is FamilyInstance fi && fi.Symbol != null
                        ? fi.Symbol.FamilyName + ": " + fi.Symbol.Name
                        : owner.GetType().Name;
                    var mep = owner is FamilyInstance f && f.MEPModel != null
                        ? f.MEPModel.GetType().Name + (f.MEPModel is MechanicalFitting mf ? ", PartType " + mf.PartType : "")
                        : "no MEPModel";
                    named.Add($"element {owner.Id.GetValue()} ({cat}, {type}, {mep}, connector {r.ConnectorType})");
                }
                // Distinct keeps a neighbour that appears through several references from being
                // listed twice.
                return named.Count == 0 ? "nothing (free)" : string.Join("; ", named.Distinct());
            }
            catch (Exception e) when (IsRevitRefusal(e))
            {
                return "an unreadable connector (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Reports a moved duct end: null when the built curve ends are unchanged from the ends
        /// read before, or when EndMoveRules finds nothing wrong against the segment's declared
        /// end points; otherwise a message naming the segment and its duct.
        /// </summary>
        string EndMoveOf(SegmentSpec seg, (double[] First, double[] Second)? before = null)
        {
            var leaf = ResolveDuct(seg);
            Line line;
            // Without declared ends or a straight duct there is nothing to compare, so no move is
            // reported.
            if (seg?.StartXYZ == null || seg.EndXYZ == null || !(leaf?.Location is LocationCurve lc)
                || !(lc.Curve is Line l)) return null;
            line = l;
            var builtStart = line.GetEndPoint(0);
            var builtEnd = line.GetEndPoint(1);
            // When ends read before are given and both built ends are within 0.01 mm of them,
            // nothing changed and no rule check runs.
            if (before != null && before.Value.First != null && before.Value.Second != null
                && Distance(MmPoint(builtStart), before.Value.First) <= 0.01 && Distance(MmPoint(builtEnd), before.Value.Second) <= 0.01) return null;
            var declaredStartMm = MmPoint(seg.StartXYZ);
            var declaredEndMm = MmPoint(seg.EndXYZ);
            var builtStartMm = MmPoint(builtStart);
            var builtEndMm = MmPoint(builtEnd);
            // Decides whether the duct runs against its declared direction. For example, declared
            // (0,0,0)→(1000,0,0) built as (1000,0,0)→(0,0,0) gives a crossed sum of 0 against a
            // straight sum of 2000, so the ends are switched.
            var switchedEnds = Distance(builtStartMm, declaredEndMm) + Distance(builtEndMm, declaredStartMm)
                               < Distance(builtStartMm, declaredStartMm) + Distance(builtEndMm, declaredEndMm);
            // declared is the built end that pairs with the declared start, and moved is the other
            // end.
            var declared = switchedEnds ? builtEnd : builtStart;
            var moved = switchedEnds ? builtStart : builtEnd;
            // EndMoveRules decides from the declared ends, both built ends and how each end is
            // joined whether the change is a problem.
            var reason = EndMoveRules.Problem(
                declaredStartMm, declaredEndMm,
                MmPoint(declared),
                MmPoint(moved),
                EndJoinOf(leaf, declared), EndJoinOf(leaf, moved));
            return reason == null ? null : $"segment '{seg.Id}' (duct {leaf.Id.GetValue()}): {reason}";
        }

        /// <summary>
        /// The first end move EndMoveOf reports for any of the fitting's segments, or null.
        /// </summary>
        string EndMovesAt(FittingSpec fit, Dictionary<string, (double[] First, double[] Second)> before)
        {
            // A segment with no entry in before, or a null map, is checked without the unchanged
            // shortcut. The first segment that reports a move wins.
            foreach (var seg in fit.Segments)
            { var move = EndMoveOf(seg, before != null && before.TryGetValue(seg.Id, out var ends) ? (ends.First, ends.Second) : ((double[] First, double[] Second)?)null); if (move != null) return move; }
            return null;
        }

        /// <summary>
        /// Each segment's duct curve ends in millimetres, keyed by segment id. Segments whose
        /// duct no longer resolves are skipped.
        /// </summary>
        Dictionary<string, (double[] First, double[] Second)> CurveEndsBefore(IEnumerable<SegmentSpec> segs)
        {
            // Segment ids are compared ordinally, so ids differing only in case get separate
            // entries.
            var map = new Dictionary<string, (double[], double[])>(StringComparer.Ordinal);
            foreach (var s in segs)
            {
                var duct = ResolveDuct(s);
                // A repeated segment id keeps its first entry, and segments without a duct are
                // left out.
                if (duct == null || map.ContainsKey(s.Id)) continue;
                // A duct without a straight curve is stored as (null, null), which makes EndMoveOf
                // skip the unchanged shortcut for that segment.
                map[s.Id] = CurveEndsMm(duct);
            }
            return map;
        }
    }
}
