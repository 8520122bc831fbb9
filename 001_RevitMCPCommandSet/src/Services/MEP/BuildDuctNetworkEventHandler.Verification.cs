/*
 * Reads back a duct network this handler just built and records every difference from the request
 * in the shared _ledger. It checks each duct end against its drawn node, re-reads each recorded
 * fitting, compares that fitting's connector shapes and sizes with the ducts it joins, and checks
 * each terminal's join. When a terminal turns out to be joined through a fitting Revit inserted on
 * its own, TerminalJoinProblem records that fitting in _revitComputed. StampRevitComputed then
 * either labels those fittings in a second transaction or only warns about them.
 * CheckRevitComputed runs after that: it drops fittings that have vanished and, with
 * RequireTakeoffProvenance on, refuses any still unstamped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP {
    /// <summary>
    /// Runs on Revit's API thread: creates the ducts of a whole connected network.
    /// </summary>
    /// <remarks>
    /// Every duct and fitting is read back and compared: each fitting shape is validated
    /// against the ducts it joined, and each duct end is checked against what the call
    /// asked for. A duct end a fitting moved OUTWARD is refused.
    /// </remarks>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Returns how far a fitting set this duct end back from its drawn node, in mm and never
        /// negative. An end with no fitting must sit on the drawn node on each axis. An end with a
        /// fitting may move only back along the duct, and its sideways drift is checked separately.
        /// Example: drawn from (0,0,0) to (1000,0,0), a start read at (150,0,0) gives along 150,
        /// residual 0 and trim 150. An end read at (900,0,0) gives trim 1000 − 900 = 100.
        /// </summary>
        private double VerifyEnd(Duct duct, string id, string at, string which, double[] drawnStartMm, double[] drawnEndMm, XYZ actualFt, double[] actualMm, bool isStart)
        {
            // Only the no-fitting branch uses the single drawn point. The trim maths below always
            // works from both drawn nodes.
            double[] drawn = isStart ? drawnStartMm : drawnEndMm;
            // What translated the end: the fitting family the duct type's routing
            // preferences chose for the junction (R108), identified at its end.
            FamilyInstance fitting = FittingAtEnd(duct, actualFt);
            // No fitting at this end means nothing should have moved it, so each coordinate is
            // compared with the drawn node and no trim is returned.
            if (fitting == null)
            {
                _ledger.CheckNumber(id, which + ".x", drawn[0], actualMm[0], actualFt.X, "mm", FidelityQuantity.Length, null, at);
                _ledger.CheckNumber(id, which + ".y", drawn[1], actualMm[1], actualFt.Y, "mm", FidelityQuantity.Length, null, at);
                _ledger.CheckNumber(id, which + ".z", drawn[2], actualMm[2], actualFt.Z, "mm", FidelityQuantity.Length, null, at);
                return 0;
            }
            // How far the end moved from the drawn node, and whether that move was back
            // along the line (trim) or off it.
            double length = Distance(drawnStartMm, drawnEndMm);
            // The move is always measured from the drawn start, even for the end connector. That
            // is why the end's trim is worked out below as length minus along.
            double[] moved = new[] {
                actualMm[0] - drawnStartMm[0],
                actualMm[1] - drawnStartMm[1],
                actualMm[2] - drawnStartMm[2]
            };
            double along = 0;
            double residual;
            // A zero-length drawn segment has no axis, so the whole move counts as off-axis and
            // along stays 0.
            if (length > 0)
            {
                var axis = new[] {
                    (drawnEndMm[0] - drawnStartMm[0]) / length,
                    (drawnEndMm[1] - drawnStartMm[1]) / length,
                    (drawnEndMm[2] - drawnStartMm[2]) / length
                };
                // Dot product with the unit axis. The part of the move left over after removing
                // this projection is the perpendicular drift.
                along = moved[0] * axis[0] + moved[1] * axis[1] + moved[2] * axis[2];
                var off = new[] { moved[0] - axis[0] * along, moved[1] - axis[1] * along, moved[2] - axis[2] * along };
                residual = Math.Sqrt(off[0] * off[0] + off[1] * off[1] + off[2] * off[2]);
            }
            else
            {
                residual = Math.Sqrt(moved[0] * moved[0] + moved[1] * moved[1] + moved[2] * moved[2]);
            }
            SegmentZRules.CheckOffAxis(_ledger, id, which + ".offAxis", residual, ParameterUnitHelper.MillimetersToFeet(residual), at);
            // For the start, a positive along means the end moved inward. For the end, inward
            // means along is less than length, so 1000 − 990 = 10 mm of trim.
            var trim = isStart ? along : length - along;
            // A 0.01 mm tolerance lets rounding noise such as −0.005 count as backward. An end
            // pushed 10 mm past its node gives trim −10 and is refused.
            var backward = trim >= -0.01;
            _ledger.AddRow(id, which + ".trim", null, trim, "mm", ParameterUnitHelper.MillimetersToFeet(trim), backward);
            if (!backward)
            {
                _ledger.Raise("READBACK_MISMATCH",
                    at + ": the fitting at the " + which + " moved the duct end " + WriteFidelity.Invariant(-trim) + " mm OUTWARD, past where it was drawn.",
                    id, at, which + ".trim", null, trim, "mm", 0.01);
            }
            // PartType is read only when the fitting's MEPModel is a MechanicalFitting. Otherwise
            // null is passed on.
            var kind = MepFacts.FittingKindOf((fitting.MEPModel as MechanicalFitting)?.PartType.ToString());
            Derive(id, which + ".trim", trim, "mm",
                FittingProvenanceRules.RuleFor(DuctTypeNameOf(duct), FittingProvenanceRules.GroupForKind(kind)),
                "the duct end was set back from the drawn node by the fitting the duct type's routing preferences chose");
            // Only the back-off is reported as the trim: the off-axis part of the move is
            // accounted for row by row above.
            return Math.Max(0, trim);
        }

        /// <summary>
        /// Returns null for a null duct or when its type id does not resolve to an ElementType. The
        /// names of all duct types in the document are collected once into _ductTypeNames and
        /// reused on every later call.
        /// </summary>
        private string DuctTypeNameOf(Duct duct)
        {
            if (duct == null || !(_doc.GetElement(duct.GetTypeId()) is ElementType ductType)) return null;
            if (_ductTypeNames == null)
                _ductTypeNames = new FilteredElementCollector(_doc).OfClass(typeof(DuctType)).Cast<DuctType>().Select(t => t.Name).ToList();
            return MepCatalogue.TypeKey(ductType.Name, ductType.FamilyName, _ductTypeNames);
        }

        /// <summary>
        /// The mechanical fitting joined at the duct's end connector nearest the given
        /// point, or <c>null</c> when that end is joined to no fitting.
        /// </summary>
        private static FamilyInstance FittingAtEnd(Duct duct, XYZ point)
        {
            // The end connector whose origin is closest to the read-back point stands for this
            // end. Connectors that are not End type are skipped.
            Connector end = null;
            double best = double.MaxValue;
            foreach (Connector connector in duct.ConnectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End) continue;
                var distance = connector.Origin.DistanceTo(point);
                if (distance < best) { best = distance; end = connector; }
            }
            // An unconnected end, or a duct with no End connectors, reports no fitting.
            if (end == null || !end.IsConnected) return null;
            foreach (Connector other in end.AllRefs)
            {
                // The first mechanical fitting among the joined owners wins. Ducts, terminals and
                // other non-fitting owners are passed over.
                if (other.Owner is FamilyInstance inst && inst.MEPModel is MechanicalFitting) return inst;
            }
            return null;
        }

        /// <summary>
        /// Reads every fitting this call created back out of the model and compares it to
        /// what the call asked for.
        /// </summary>
        private void VerifyFittings()
        {
            // Each fitting gets exactly one "fitting" row: a failed row when it cannot be read,
            // otherwise a row that passes only if it joins at least one duct.
            foreach (FittingRecord fr in _fittings)
            {
                var key = fr.Id.GetValue().ToString();
                // A fitting that is missing or invalid after Regenerate is refused and skipped, so
                // none of its connectors are checked.
                if (!(_doc.GetElement(fr.Id) is FamilyInstance inst) || !inst.IsValidObject)
                {
                    _ledger.AddRow(key, "fitting", fr.Kind, null, null, null, false);
                    _ledger.Raise("READBACK_MISMATCH", fr.Reference + " (kind '" + fr.Kind + "'): the fitting cannot be read back after Regenerate.", key, fr.Reference, "fitting");
                    continue;
                }
                // With no Symbol this yields just ": " as the family label.
                var family = inst.Symbol?.FamilyName + ": " + inst.Symbol?.Name;
                // A rule id stored on the fitting record takes precedence over one derived from
                // its type name and kind.
                Derive(key, "fitting", family, null,
                    fr.RuleId ?? FittingProvenanceRules.RuleFor(fr.TypeName, FittingProvenanceRules.GroupForKind(fr.Kind)),
                    "the fitting family the duct type's routing preferences chose for this junction");
                var joined = 0;
                var connIndex = 0;
                foreach (Connector conn in inst.MEPModel.ConnectorManager.Connectors)
                {
                    // The index is taken before filtering, so connector[n] names the n-th
                    // connector in the manager even when earlier ones were skipped.
                    var index = connIndex++;
                    if (conn.Domain != Domain.DomainHvac || !conn.IsConnected) continue;
                    foreach (Connector other in conn.AllRefs)
                    {
                        // Only End connectors on ducts count. Joins to other fittings or terminals
                        // are not compared and do not count toward joined.
                        if (!(other.Owner is Duct) || other.ConnectorType != ConnectorType.End) continue;
                        joined++;
                        VerifyConnectorPair(key, fr.Reference, index, conn, other);
                    }
                }
                _ledger.AddRow(key, "fitting", fr.Kind, family, null, null, joined > 0);
                if (joined == 0)
                    _ledger.Raise("READBACK_MISMATCH", fr.Reference + " (kind '" + fr.Kind + "'): the fitting is joined to no duct connector after Regenerate, so it connects nothing.",
                        key, fr.Reference, "fitting.joinedDuctConnectors", ">= 1", 0);
                // Only fittings recorded with a trunk segment are checked against it. If the
                // trunk's duct cannot be resolved, the row and refusal say "(not in the model)".
                if (fr.TrunkSegment != null)
                {
                    var join = ResolveDuct(fr.TrunkSegment);
                    var target = join == null ? null : join.Id.GetValue().ToString();
                    var joinedToTarget = join != null && IsJoinedToDuct(inst, join);
                    _ledger.AddRow(key, "fitting.trunkJoin", target, joinedToTarget ? target : null, null, null, joinedToTarget);
                    if (!joinedToTarget)
                        _ledger.Raise("READBACK_MISMATCH",
                            fr.Reference + " (kind 'takeoff'): the takeoff is not joined to its trunk, segment '" + fr.TrunkSegment.Id + "''s duct " + (target ?? "(not in the model)") +
                            ", after Regenerate (it is joined to " + DescribeJoins(inst) + ").",
                            key, fr.Reference, "fitting.trunkJoin", target);
                }
            }
            // Each recorded fitting's (id, "fitting") pair goes to RequireRows, the same keys the
            // loop added rows under.
            var fittingRows = new List<(string, string)>();
            for (var i = 0; i < _fittings.Count; i++) fittingRows.Add((_fittings[i].Id.GetValue().ToString(), "fitting"));
            _ledger.RequireRows(fittingRows);
        }

        /// <summary>
        /// One fitting connector against the duct connector it is joined to: the profile
        /// type and the size must have come out the way they went in.
        /// </summary>
        private void VerifyConnectorPair(string fittingId, string reference, int index, Connector fitting, Connector duct)
        {
            // When the shapes differ the check stops here, so sizes of unlike profiles are never
            // compared.
            var part = string.Format("connector[{0}]", index);
            if (fitting.Shape != duct.Shape)
            {
                _ledger.AddRow(fittingId, part + ".shape", duct.Shape.ToString(), fitting.Shape.ToString(), null, null, false);
                _ledger.Raise("READBACK_MISMATCH",
                    string.Format("{0}: {1} is {2} but the duct it is joined to is {3}.", reference, part, fitting.Shape, duct.Shape),
                    fittingId, reference, part + ".shape", duct.Shape.ToString(), fitting.Shape.ToString());
                return;
            }
            if (fitting.Shape == ConnectorProfileType.Round)
            {
                // Round connectors are compared by diameter, twice the radius.
                _ledger.CheckNumber(fittingId, part + ".diameter", MmOf(duct.Radius * 2), MmOf(fitting.Radius * 2),
                    fitting.Radius * 2, "mm", FidelityQuantity.Length, null, reference);
                return;
            }
            // Rectangular and Oval both report Width and Height.
            var ductMajor = Math.Max(duct.Width, duct.Height);
            var ductMinor = Math.Min(duct.Width, duct.Height);
            var fittingMajor = Math.Max(fitting.Width, fitting.Height);
            var fittingMinor = Math.Min(fitting.Width, fitting.Height);
            _ledger.CheckNumber(fittingId, part + ".sizeMajor", MmOf(ductMajor), MmOf(fittingMajor), fittingMajor, "mm", FidelityQuantity.Length, null, reference);
            _ledger.CheckNumber(fittingId, part + ".sizeMinor", MmOf(ductMinor), MmOf(fittingMinor), fittingMinor, "mm", FidelityQuantity.Length, null, reference);
        }

        /// <summary>
        /// Whether a placed terminal element reports a connected HVAC connector, read back
        /// off the model.
        /// </summary>
        private bool TerminalIsConnected(TerminalSpec term)
        {
            // Any connected HVAC connector counts, whatever it is joined to. A missing or invalid
            // instance counts as not connected.
            var instance = term.InstanceId == null ? null : _doc.GetElement(term.InstanceId) as FamilyInstance;
            if (instance == null || !instance.IsValidObject) return false;
            foreach (Connector connector in ConnectorsOf(instance))
            {
                if (connector.Domain != Domain.DomainHvac || !connector.IsConnected) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Why a terminal did not join, read back off the model, or <c>null</c> when it
        /// did. When a takeoff fitting was recorded for the terminal, that fitting must be
        /// joined to the duct; otherwise the terminal itself must be joined to it.
        /// </summary>
        private string TerminalJoinProblem(TerminalSpec term)
        {
            // A terminal with no segment to join has nothing to verify.
            if (term.ConnectSegment == null) return null;
            var segmentId = term.ConnectSegment.Id;
            try
            {
                var duct = ResolveDuct(term.ConnectSegment);
                if (duct == null)
                    return "segment '" + segmentId + "' has no duct in the committed model";
                // A takeoff is matched to its terminal by the exact reference string, for example
                // "terminals[3].takeoff", and the first match is used.
                var reference = string.Format("terminals[{0}].takeoff", term.Index);
                FittingRecord fitting = null;
                foreach (FittingRecord fr in _fittings)
                    if (fr.Kind == "takeoff" && string.Equals(fr.Reference, reference, StringComparison.Ordinal)) { fitting = fr; break; }
                if (fitting != null)
                {
                    var inst = _doc.GetElement(fitting.Id) as FamilyInstance;
                    if (inst == null || !inst.IsValidObject)
                        return "its takeoff fitting " + fitting.Id.GetValue() + " no longer exists";
                    // On the takeoff path only the takeoff-to-duct join is checked. The terminal's
                    // own connection is not examined here.
                    return IsJoinedToDuct(inst, duct) ? null
                        : "its takeoff fitting " + fitting.Id.GetValue() + " is not joined to segment '" + segmentId + "''s duct " + duct.Id.GetValue();
                }
                var inst2 = term.InstanceId == null ? null : _doc.GetElement(term.InstanceId) as FamilyInstance;
                if (inst2 == null || !inst2.IsValidObject)
                    return "the terminal no longer exists";
                var joined = IsJoinedToDuct(inst2, duct);
                // The detailed join list is built only when the terminal is not directly joined to
                // the duct.
                var joins = joined ? null : NeckJoinsOf(inst2, duct);
                // A join through a fitting Revit inserted itself is accepted and recorded.
                var verdict = NeckJoinRules.Decide(joined, joins, segmentId, duct.Id.GetValue().ToString());
                // An accepted join through an inserted fitting is recorded for labelling. A direct
                // join records nothing.
                if (verdict.Joined && verdict.ViaFittingId != null) RecordRevitComputed(term, verdict, duct);
                return verdict.Joined ? null : verdict.Problem;
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                // Only errors IsRevitRefusal accepts become a problem text. Any other exception
                // propagates to the caller.
                return "the join could not be read (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Everything a terminal's connector is part of, named so a refusal says what the
        /// junction is joined to: ducts and fittings made by this very call are told apart
        /// from anything already in the model.
        /// </summary>
        private List<NeckJoin> NeckJoinsOf(FamilyInstance instance, Duct duct)
        {
            // seen ensures each owner appears once even when it is joined through several
            // connectors. made holds the recorded fitting ids plus every parseable takeoff id, and
            // takeoff ids that do not parse as numbers are ignored.
            var joins = new List<NeckJoin>();
            var seen = new HashSet<long>();
            var made = new HashSet<long>(_fittings.Select(f => f.Id.GetValue()));
            foreach (var id in _takeoffIds) { if (long.TryParse(id, out var fid)) made.Add(fid); }
            try
            {
                foreach (Connector c in ConnectorsOf(instance))
                {
                    if (c.Domain != Domain.DomainHvac || !c.IsConnected) continue;
                    foreach (Connector other in c.AllRefs)
                    {
                        var owner = other.Owner;
                        // Skips the terminal itself and any owner already listed.
                        if (owner == null || owner.Id == instance.Id || !seen.Add(owner.Id.GetValue())) continue;
                        // Logical marks joins that reach the owner through a Reference connector
                        // rather than a physical one.
                        var entry = new NeckJoin
                        {
                            OwnerId = owner.Id.GetValue().ToString(),
                            Category = owner.Category == null ? null : Enum.GetName(typeof(BuiltInCategory), owner.Category.Id.GetIntValue()),
                            Logical = other.ConnectorType == ConnectorType.Reference,
                            MadeByCall = made.Contains(owner.Id.GetValue())
                        };
                        if (owner is FamilyInstance inst)
                        {
                            entry.TypeName = inst.Symbol == null ? null : inst.Symbol.FamilyName + ": " + inst.Symbol.Name;
                            // Only fittings record whether they reach the requested duct and how
                            // many other elements they join, which NeckJoinRules can then weigh.
                            if (inst.MEPModel is MechanicalFitting mf)
                            {
                                entry.FittingKind = MepFacts.FittingKindOf(mf.PartType.ToString());
                                entry.JoinsRequestedDuct = JoinedConnectorOfAny(inst, duct.Id);
                                entry.OtherJoins = OtherJoinsOf(inst, instance.Id, duct.Id);
                            }
                        }
                        joins.Add(entry);
                    }
                }
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                // An error mid-read keeps the entries gathered so far and appends one placeholder
                // entry that carries the message.
                joins.Add(new NeckJoin { OwnerId = "(unreadable: " + ex.Message + ")" });
            }
            return joins;
        }

        /// <summary>
        /// True when any connected connector of the fitting has a join to ductId that
        /// JoinedConnectorOf can find.
        /// </summary>
        private static bool JoinedConnectorOfAny(FamilyInstance fitting, ElementId ductId)
        {
            foreach (Connector c in ConnectorsOf(fitting))
                if (c.IsConnected && JoinedConnectorOf(c, ductId) != null) return true;
            return false;
        }

        /// <summary>How many distinct elements besides the terminal and the duct the fitting is joined to.</summary>
        private static int OtherJoinsOf(FamilyInstance fitting, ElementId terminalId, ElementId ductId)
        {
            // Reference connectors are skipped here, unlike in NeckJoinsOf where they are listed
            // as Logical. Example: a fitting joining the terminal, the duct and one branch returns
            // 1.
            var seen = new HashSet<long>();
            foreach (Connector c in ConnectorsOf(fitting))
            {
                if (!c.IsConnected) continue;
                foreach (Connector other in c.AllRefs)
                {
                    if (other.Owner == null || other.ConnectorType == ConnectorType.Reference) continue;
                    var id = other.Owner.Id.GetValue();
                    if (id != fitting.Id.GetValue() && id != terminalId.GetValue() && id != ductId.GetValue()) seen.Add(id);
                }
            }
            return seen.Count;
        }

        /// <summary>
        /// Adds one Revit-inserted connect fitting to the network result. Deduplicated by
        /// element id: two terminals that joined the inserted fitting name the same element.
        /// </summary>
        private void RecordRevitComputed(TerminalSpec term, NeckVerdict verdict, Duct duct)
        {
            // An id that does not parse as a number is silently not recorded.
            if (!long.TryParse(verdict.ViaFittingId, out var fid)) return;
            if (_revitComputed.Any(r => r.Id.GetValue() == fid)) return;
            _revitComputed.Add(new RevitComputedFitting
            {
                Id = ElementIdCompat.New(fid),
                Reference = string.Format("terminals[{0}]", term.Index),
                Kind = verdict.ViaKind,
                TypeName = verdict.ViaTypeName,
                TerminalId = term.InstanceId?.GetValue().ToString(),
                SegmentId = term.ConnectSegment?.Id,
                DuctId = duct.Id.GetValue().ToString()
            });
        }

        /// <summary>
        /// With requireTakeoffProvenance on, stamps REVIT_COMPUTED onto each recorded
        /// fitting that is still unstamped and read-back-verifies the writes; otherwise it
        /// only warns that those fittings carry no provenance.
        /// </summary>
        private void StampRevitComputed(List<string> warnings)
        {
            // Only unstamped fittings are written, so a repeat call adds no second write. Nothing
            // is stamped once the ledger already holds a refusal.
            var pending = _revitComputed.Where(r => !r.Stamped).ToList();
            if (pending.Count == 0 || _ledger.HasRefusal) return;
            if (!RequireTakeoffProvenance)
            {
                AddWarning(warnings, "R108: " + pending.Count + " fitting(s) Revit inserted on connect (" +
                    string.Join(", ", pending.Select(r => r.Id.GetValue())) +
                    ") are listed in revitComputed as REVIT_COMPUTED (revit:auto-inserted-on-connect) but not stamped: this call writes no fitting provenance.");
                return;
            }
            // A second transaction over committed geometry, present only when the opt-in
            // gate is on and a Revit-inserted fitting needs its label.
            _baseTransactionRan = true;
            using (var t = new Transaction(_doc, RevitComputedTransactionName))
            {
                t.Start();
                try
                {
                    // All writes are collected and then verified before commit. Stamped is set
                    // only after a successful commit, so after a rollback the fittings stay
                    // pending and CheckRevitComputed refuses them.
                    var writes = new StrictWriteSet();
                    foreach (RevitComputedFitting r in pending)
                    {
                        var element = _doc.GetElement(r.Id);
                        StrictParameterWrite.SetTextByGuid(writes, _ledger, element, GardetecParameterGuids.ProvenanceGuid, "Gardetec_Provenance",
                            r.Reference + ".revitComputed", "REVIT_COMPUTED");
                        StrictParameterWrite.SetTextByGuid(writes, _ledger, element, GardetecParameterGuids.RuleIdGuid, "Gardetec_RuleId",
                            r.Reference + ".revitComputed", "revit:auto-inserted-on-connect");
                    }
                    StrictParameterWrite.Verify(_doc, writes, _ledger);
                    if (StrictParameterWrite.CommitOrRollBack(t, _ledger))
                        foreach (RevitComputedFitting r in pending) r.Stamped = true;
                }
                catch (Exception)
                {
                    // The transaction is rolled back only if it is still open, and the exception
                    // is rethrown.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Re-resolves every recorded fitting. One no longer in the model surfaces as a
        /// Warning and is dropped from the list. With requireTakeoffProvenance on, each
        /// fitting left unstamped is refused.
        /// </summary>
        private void CheckRevitComputed(List<string> warnings)
        {
            // The query is copied to a list first, so removing entries does not change the
            // sequence being enumerated. An entry with a null Id is dropped too and shows "?" in
            // the warning.
            foreach (RevitComputedFitting r in _revitComputed.Where(r => r.Id == null || _doc.GetElement(r.Id) == null).ToList())
            {
                _revitComputed.Remove(r);
                AddWarning(warnings, "R108: the fitting " + (r.Id?.GetValue().ToString() ?? "?") + " Revit inserted at " + r.Reference + " is no longer in the model (Revit replaced it); it is not reported.");
            }
            // With provenance not required, unstamped fittings were already warned about by
            // StampRevitComputed and are left alone here.
            if (!RequireTakeoffProvenance) return;
            foreach (RevitComputedFitting r in _revitComputed.Where(x => !x.Stamped))
                _ledger.Raise("DERIVED_WITHOUT_RULE", r.Reference + ": the fitting " + r.Id.GetValue() + " Revit inserted on connect is not stamped REVIT_COMPUTED (revit:auto-inserted-on-connect), so it would stand in the model with no label.",
                    r.Id.GetValue().ToString(), r.Reference + ".revitComputed", "Gardetec_Provenance");
        }

        /// <summary>What a fitting is actually joined to: each connected connector's element, by category and type.</summary>
        private static string DescribeJoins(FamilyInstance instance)
        {
            // Reference connectors are listed as well, tagged with their connector type. Owners
            // without a family symbol are named by their .NET type.
            var seen = new List<string>();
            try
            {
                foreach (Connector c in ConnectorsOf(instance))
                {
                    if (c.Domain != Domain.DomainHvac || !c.IsConnected) continue;
                    foreach (Connector other in c.AllRefs)
                    {
                        var owner = other.Owner;
                        if (owner == null || owner.Id == instance.Id) continue;
                        var name = owner is FamilyInstance inst && inst.Symbol != null ? inst.Symbol.FamilyName + ": " + inst.Symbol.Name : owner.GetType().Name;
                        seen.Add("element " + owner.Id.GetValue() + " (" + (owner.Category?.Name ?? "no category") + ", " + name + ", connector " + other.ConnectorType + ")");
                    }
                }
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                seen.Add("an unreadable connector (" + ex.Message + ")");
            }
            // Duplicate descriptions from several connectors collapse into one. A fitting with no
            // readable joins yields "nothing it reports".
            return seen.Count > 0 ? string.Join("; ", seen.Distinct()) : "nothing it reports";
        }
    }
}
