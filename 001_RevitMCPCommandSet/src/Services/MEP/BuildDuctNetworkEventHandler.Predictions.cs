/*
 * Predicts which duct joins the network build would fail to make, before anything is committed,
 * using connector geometry read from each family document rather than from placed instances.
 * PredictJoins handles terminals first. Each one goes through the on-duct check, the neck check in
 * PredictNeck, or a run-end rule, and terminals that pass the run-end rule go on to
 * PredictAutoTransition. It then plans each equipment connection against family connectors that
 * are mirrored, turned and offset to where the instance will stand. PredictReach, CheckElbowBends
 * and CheckJunctions judge the network's topology and fitting geometry alone. Certain failures are
 * raised on the shared _ledger, undecidable cases are appended to the caller's warnings list, and
 * expected auto-inserted transitions go to _predictedRevitComputed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.MEP
{
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        // Dry run of the joins the build will make, read from the family
        // documents' connectors: each terminal's neck or run-end join, and
        // each equipment connection. A join the run would certainly leave
        // unmade is raised on the ledger; one it cannot decide is a warning.
        private void PredictJoins(Level level, List<TerminalSpec> terminals, List<EquipmentSpec> equipment, List<string> warnings)
        {
            // The cache is created on first use and kept in the FamilyCache field, so every read
            // in this and later calls shares one cache.
            var cache = FamilyCache ?? (FamilyCache = new FamilyConnectorCache());
            foreach (var t in terminals)
            {
                // An on-duct terminal is finished only when PredictOnDuct returns true; otherwise
                // it falls through to the neck or run-end checks below like any other terminal.
                if (t.OnDuct && PredictOnDuct(t, warnings)) continue;
                if (!t.HostsOnRunEnd)
                {
                    // Terminals that do not host on a run end are judged only by the neck rule,
                    // under the connector.isConnected field.
                    PredictNeck(t, cache, "connector.isConnected");
                    continue;
                }
                string elementPath = $"terminals[{t.Index}]";
                var read = FamilyConnectorReader.Read(_doc, t.Symbol, cache);
                // An unreadable family passes null instead of a list. Otherwise only HVAC
                // connectors that carry a facing vector are handed to the run-end rule, which also
                // reports through the out flag whether it could decide at all.
                string problem = RunEndRules.FamilyProblem(read.Unreadable != null ? null
                    : read.Connectors.Where(c => c.Domain == "DomainHvac" && c.Facing != null).Select(c => c.Facing).ToList(),
                    out bool unpredictable);
                if (unpredictable)
                {
                    // When the rule cannot decide but the family was read, the message falls back
                    // to saying no duct connector was found.
                    AddWarning(warnings, $"network.terminals[{t.Index}]: R50 dry run: the run-end join of " +
                        $"'{t.Symbol.Family.Name}: {t.Symbol.Name}' cannot be predicted " +
                        $"({read.Unreadable ?? "no duct connector in the family document"}).");
                }
                else if (problem != null && read.HasNested)
                {
                    // Nested families hold connectors this reader does not see, so a found problem
                    // is only a warning here.
                    AddWarning(warnings, $"network.terminals[{t.Index}]: R50 dry run: " +
                        $"'{t.Symbol.Family.Name}: {t.Symbol.Name}' may not join at the run end ({problem}); " +
                        "the family also nests families whose connectors are not read, so this is not refused here.");
                }
                else if (problem != null)
                {
                    // Only a definite problem in a fully read family becomes a mismatch on the
                    // ledger.
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{elementPath}: R50 dry run: connect_to_segment_id '{t.ConnectSegment.Id}' asks for a join at the run end, " +
                        $"and '{t.Symbol.Family.Name}: {t.Symbol.Name}' cannot make it: {problem} " +
                        "The run would commit it unconnected (an orphan) and roll the build back.",
                        null, elementPath, "connector.isConnected", true, false);
                }
                else
                {
                    // Transitions are predicted only for run-end terminals whose join passed the
                    // rule above.
                    PredictAutoTransition(t, read, warnings);
                }
            }
            // Each equipment connection, predicted from the family document's
            // connectors placed, mirrored and turned as the run places them.
            // Equipment whose connectors cannot be read predicts nothing.
            foreach (var eq in equipment)
            {
                // Equipment without connections is skipped before its family is read.
                if (eq.Connections == null || eq.Connections.Count == 0) continue;
                var read = FamilyConnectorReader.Read(_doc, eq.Symbol, cache);
                if (read.Unreadable != null)
                {
                    AddWarning(warnings, $"network.equipment[{eq.Index}] (id '{eq.Id}'): " +
                        $"R50 dry run: its connections cannot be predicted ({read.Unreadable}).");
                    continue;
                }
                // The placement point is converted to project feet against the level and then to
                // millimetres, the unit that all connector offsets below use.
                var loc = LevelDatum.ToProjectFeet(eq.AtMm, level);
                double px = MmOf(loc.X), py = MmOf(loc.Y), pz = MmOf(loc.Z);
                // A missing rotation is treated as zero for placing connectors; whether it was
                // given still matters to the first connection's plan below.
                double angDeg = eq.RotationDeg ?? 0;
                // The placed instance's connectors, where the commit finds them
                var predicted = new List<JoinConnector>();
                foreach (var fc in read.Connectors)
                {
                    // Connectors without an origin get no predicted position, so no plan can
                    // choose them.
                    if (fc.OriginMm == null) continue;
                    // The family offset is mirrored in X first and then turned about the family
                    // origin. Z is never turned, so a connector 50 mm up in the family sits at
                    // placement Z + 50.
                    EquipmentJoinRules.Turn(0, 0, angDeg,
                        OrientationRules.MirrorX(fc.OriginMm[0], eq.Mirrored == true), fc.OriginMm[1], out var tx, out var ty);
                    predicted.Add(new JoinConnector
                    {
                        Index = fc.Index,
                        Id = fc.Index,
                        Domain = fc.Domain,
                        Classification = fc.Classification,
                        Direction = fc.Direction,
                        X = px + tx,
                        Y = py + ty,
                        Z = pz + fc.OriginMm[2],
                    });
                }
                // All connections of one equipment share the predicted list, so a connector taken
                // or turned for an earlier connection stays so for later ones.
                for (int k = 0; k < eq.Connections.Count; k++)
                {
                // Each connection names a segment; its two ends are each planned below against the
                // predicted connectors.
                var c = eq.Connections[k];
                string path = $"equipment[{eq.Index}].connections[{k}]";
                // An explicit connector_index is never predicted, because the numbering cannot be
                // matched to the family document.
                if (c.ConnectorIndex != null)
                {
                    // connector_index numbers the placed instance's
                    // connectors; the family document numbers them
                    // differently, so equating the two would predict a join
                    // onto the wrong port.
                    AddWarning(warnings, $"network.{path} (equipment '{eq.Id}'): R50 dry run: " +
                        $"connector_index {c.ConnectorIndex} numbers the placed instance's connectors, " +
                        "which the family document does not, so this join is not predicted.");
                    continue;
                }
                // Nearest segment end first.
                var ends = new[] { c.Segment.StartXYZ, c.Segment.EndXYZ }
                    .OrderBy(e => Math.Sqrt((MmOf(e.X) - px) * (MmOf(e.X) - px) + (MmOf(e.Y) - py) * (MmOf(e.Y) - py)))
                    .Select(e => EquipmentJoinRules.Plan(_networkClassification, predicted, null, px, py,
                        MmOf(e.X), MmOf(e.Y), MmOf(e.Z),
                        eq.RotationDeg == null && k == 0))
                    .ToList();
                // Least turn first (the zero-turn connection when one exists),
                // then the first plan without a problem, else the nearest end.
                var og = ends.FirstOrDefault(o => o.Problem == null && o.TurnDeg == 0) ?? ends.FirstOrDefault(o => o.Problem == null) ?? ends[0];
                // Plans are built for both segment ends, nearest first by plan distance only,
                // ignoring Z. Only the first connection of equipment with no given rotation passes
                // true as the plan's last argument. If every plan has a problem, the nearest end's
                // plan is kept and judged here.
                if (EquipmentJoinRules.DryRunRefusesUnreached(og))
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{path} (equipment '{eq.Id}', segment '{c.Segment.Id}'): R50 dry run: " +
                        $"the run would leave this connection unmade, so the network would not reach " +
                        $"the equipment and the build would roll back: {og.Problem}",
                        null, path, "connector.isConnected", true, false);
                    continue;
                }
                // This is a second refusal with the same message, decided by the network
                // classification, the chosen plan and whether the family nests others.
                if (EquipmentJoinRules.DryRunRefusesAmbiguous(_networkClassification, og, read.HasNested))
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{path} (equipment '{eq.Id}', segment '{c.Segment.Id}'): R50 dry run: " +
                        $"the run would leave this connection unmade, so the network would not reach " +
                        $"the equipment and the build would roll back: {og.Problem}",
                        null, path, "connector.isConnected", true, false);
                    continue;
                }
                // A problem neither check refuses is only warned about; the connector is then not
                // marked taken and nothing is turned.
                if (og.Problem != null)
                {
                    AddWarning(warnings, $"network.{path} (equipment '{eq.Id}'): R50 dry run: " +
                        $"{og.Problem} " +
                        (read.HasNested
                            ? "The family also nests families whose connectors are not read, so this is not refused here."
                            : "The run reads the placed connectors' directions and may decide it."));
                    continue;
                }
                // A nonzero turn means the run would rotate the instance, so the warning records
                // that rotation as assumed.
                if (og.TurnDeg != 0)
                {
                    AddWarning(warnings, $"network.{path} (equipment '{eq.Id}'): " +
                        $"R49: the run turns the equipment {EquipmentJoinRules.Invariant(og.TurnDeg)} deg " +
                        $"about its placement point so its connector ({og.Basis}) meets segment '{c.Segment.Id}' " +
                        "(ASSUMED: the IR gives no rotation).");
                    // The placed instance turned, so does everything that was
                    // predicted of it.
                    foreach (var o in predicted)
                    {
                        // Every predicted connector, not only the chosen one, is turned about the
                        // placement point, so later connections plan against the rotated
                        // positions.
                        EquipmentJoinRules.Turn(px, py, og.TurnDeg, o.X, o.Y, out var tx, out var ty);
                        o.X = tx;
                        o.Y = ty;
                    }
                }
                og.Chosen.Taken = true; // whatever comes after this connection can take no more
                // The base-equipment problem is checked only when the equipment has exactly one
                // connection; with more, baseProblem stays null.
                string baseProblem = eq.Connections.Count == 1
                    ? EquipmentJoinRules.BaseProblem(_networkClassification, og.Chosen) : null;
                // Whether to raise is left to DryRunPredictsBase, given the problem and whether
                // nested families exist.
                if (EquipmentJoinRules.DryRunPredictsBase(baseProblem, read.HasNested))
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"network.equipment[{eq.Index}] (equipment '{eq.Id}', segment '{c.Segment.Id}'): " +
                        "R50 dry run: " + baseProblem, null,
                        $"network.equipment[{eq.Index}]", "system.base_equipment");
                }
                }
            }
        }

        // A terminal whose family has exactly one duct connector: when its
        // neck size (the IR's declared neck, else the family's) differs from
        // its segment's, Revit inserts a transition on connect. That fitting
        // is recorded as predicted REVIT_COMPUTED (revit:auto-inserted-on-connect)
        // and reported as a warning.
        private void PredictAutoTransition(TerminalSpec term, FamilyConnectorRead read,
            List<string> warnings)
        {
            // Without a segment, or without a readable family, there is nothing to compare the
            // neck to.
            if (term.ConnectSegment == null || read == null || read.Unreadable != null) return;
            var duct = read.Connectors.Where(c => c.Domain == "DomainHvac").ToList();
            if (duct.Count != 1) return; // PredictNeck's own precondition
            var fc = duct[0];
            // Declared neck dimensions, when given, replace the family connector's shape and sizes
            // everywhere below, including in the recorded sizeSource.
            bool declared = TerminalNeckRules.Given(term.NeckWidthMm, term.NeckHeightMm, term.NeckDiameterMm);
            string sizedShape = declared
                ? TerminalNeckRules.Shape(term.NeckWidthMm, term.NeckHeightMm, term.NeckDiameterMm)
                : fc.Shape;
            var seg = term.ConnectSegment;
            // Only a definite true from the rule goes on to record a transition; any other result
            // returns silently.
            if (NeckJoinRules.PredictsTransition(
                    sizedShape,
                    declared ? term.NeckWidthMm : fc.WidthMm,
                    declared ? term.NeckHeightMm : fc.HeightMm,
                    declared ? term.NeckDiameterMm : fc.DiameterMm,
                    seg.Shape, seg.WidthMm, seg.HeightMm, seg.DiameterMm) != true)
                return;
            string neckShape = sizedShape;
            double? neckWidth = declared ? term.NeckWidthMm : fc.WidthMm;
            double? neckHeight = declared ? term.NeckHeightMm : fc.HeightMm;
            double? neckDia = declared ? term.NeckDiameterMm : fc.DiameterMm;
            string src = declared ? "ir" : "family";
            // The record names the terminal and its segment, puts the neck's size under realised
            // and the duct's under produced, and is collected with the other predicted
            // REVIT_COMPUTED items.
            _predictedRevitComputed.Add(new
            {
                element = $"terminals[{term.Index}]",
                segment = seg.Id,
                field = "transition",
                // the neck's own effective size (declared, else the family's)
                // and the segment's duct size.
                realised = new { shape = neckShape, widthMm = neckWidth,
                    heightMm = neckHeight, diameterMm = neckDia, sizeSource = src },
                produced = new { shape = seg.Shape, widthMm = seg.WidthMm,
                    heightMm = seg.HeightMm, diameterMm = seg.DiameterMm },
                fidelity = "REVIT_COMPUTED",
                witnessBy = "revit:auto-inserted-on-connect"
            });
            // The same prediction is also reported to the caller as a warning.
            AddWarning(warnings, $"network.terminals[{term.Index}]: R108 predicted: " +
                $"its neck ({neckShape}) and segment '{seg.Id}''s duct ({seg.Shape}) " +
                "differ, so Revit inserts a " +
                "transition between them on connect; the run accepts that one fitting " +
                "as REVIT_COMPUTED (revit:auto-inserted-on-connect) and lists it in revitComputed.");
        }

        // A terminal placed level- or work-plane-based, joining a horizontal
        // segment, whose family (no nested families) has exactly one duct
        // connector: raised when that neck cannot reach the segment and the
        // run would leave it unconnected.
        private void PredictNeck(TerminalSpec term, FamilyConnectorCache cache, string field)
        {
            // A terminal missing its segment, symbol or position cannot be checked and is silently
            // skipped.
            if (term.ConnectSegment == null || term.Symbol == null || term.AtXYZ == null) return;
            var placement = term.Symbol.Family?.FamilyPlacementType.ToString();
            // Other family placement types make no prediction.
            if (placement != "OneLevelBased" && placement != "WorkPlaneBased") return;
            var seg = term.ConnectSegment;
            // The segment ends may differ in height by at most 1 mm. For example, Z 3000.0 and
            // 3000.8 mm pass, while 3000.0 and 3002.0 mm return without predicting.
            if (Math.Abs(MmOf(seg.StartXYZ.Z) - MmOf(seg.EndXYZ.Z)) > 1.0)
                return; // only a horizontal run predicts
            var read = FamilyConnectorReader.Read(_doc, term.Symbol, cache);
            // Unreadable or nesting families predict nothing and give no warning.
            if (read.Unreadable != null || read.HasNested) return;
            var duct = read.Connectors.Where(c => c.Domain == "DomainHvac").ToList();
            if (duct.Count != 1 || duct[0].OriginMm == null || duct[0].Facing == null) return;
            // The neck's height is the terminal's Z plus the connector's family Z offset. It is
            // compared with the segment's start elevation and the minimum branch length, both in
            // millimetres.
            string neckProblem = JunctionRules.OrphanNeckProblem(
                MmOf(term.AtXYZ.Z) + duct[0].OriginMm[2], duct[0].Facing,
                MmOf(seg.StartXYZ.Z), MmOf(MinBranchLengthFeet), true);
            // A vertical neck at the family origin taps the duct from above
            // or below: it joins only where its point lies within the
            // segment's span, else the run leaves it unconnected. Checked
            // only once the orphan-neck rule has passed.
            if (neckProblem == null && Math.Abs(duct[0].OriginMm[0]) <= 1.0 && Math.Abs(duct[0].OriginMm[1]) <= 1.0
                && duct[0].Facing.Length == 3
                && Math.Abs(duct[0].Facing[2]) >= 0.99 * Math.Sqrt(duct[0].Facing[0] * duct[0].Facing[0]
                    + duct[0].Facing[1] * duct[0].Facing[1] + duct[0].Facing[2] * duct[0].Facing[2]))
            {
                // For a round duct the radius is half the diameter; otherwise it is half the
                // larger of width and height, with missing sizes counting as zero. For example,
                // 600 × 300 gives 300.
                double radius = seg.DiameterMm.HasValue ? seg.DiameterMm.Value / 2.0
                    : Math.Max(seg.WidthMm ?? 0, seg.HeightMm ?? 0) / 2.0;
                // The terminal's plan point is tested at the segment's own elevation, so only its
                // horizontal position against the span matters.
                string spanProblem = JunctionRules.TakeoffSpanProblem(
                    MmPoint(seg.StartXYZ), MmPoint(seg.EndXYZ), radius,
                    new[] { MmOf(term.AtXYZ.X), MmOf(term.AtXYZ.Y), MmOf(seg.StartXYZ.Z) });
                if (spanProblem != null)
                    neckProblem = "R120 dry run: " + spanProblem +
                        "; a vertical neck cannot face a horizontal duct end either: " +
                        "the run would leave it unconnected (an orphan).";
            }
            // No problem from either rule means the neck is expected to join.
            if (neckProblem == null) return;
            string elementPath = $"terminals[{term.Index}]";
            _ledger.Raise("READBACK_MISMATCH",
                $"{elementPath}: R77 dry run: connect_to_segment_id '{seg.Id}' asks for a join, " +
                $"and '{term.Symbol.Family.Name}: {term.Symbol.Name}' cannot make it: {neckProblem}",
                null, elementPath, field, true, false);
        }

        // Terminals on a piece of the network that no fitting ties to a
        // segment the equipment connects to: they would be in no system the
        // equipment is the base of, and the run would roll back.
        private void PredictReach(List<SegmentSpec> segments, List<FittingSpec> fittings,
            List<TerminalSpec> terminals, List<EquipmentSpec> equipment)
        {
            // These are the segment ids the equipment connects to, possibly repeated; duplicates
            // are removed only in the message.
            var equipIds = equipment.Where(e => e.Connections != null)
                .SelectMany(e => e.Connections).Where(c => c.Segment != null).Select(c => c.Segment.Id).ToList();
            // The rule receives every segment id, each fitting's list of segment ids, the
            // equipment's segments and each connected terminal's index paired with its segment. It
            // yields the indices of terminals it finds cut off.
            foreach (int bad in JunctionRules.TerminalsOffEquipment(
                segments.Select(sg => sg.Id).ToList(),
                fittings.Select(f => (IReadOnlyList<string>)f.Segments.Select(sg => sg.Id).ToList()).ToList(),
                equipIds,
                terminals.Where(t => t.ConnectSegment != null)
                    .Select(t => new KeyValuePair<int, string>(t.Index, t.ConnectSegment.Id)).ToList()))
            {
                // The yielded index is matched back to its terminal to name the segment in the
                // message.
                var bt = terminals.First(t => t.Index == bad);
                string elementPath = $"terminals[{bad}]";
                _ledger.Raise("READBACK_MISMATCH",
                    $"{elementPath}: R77 dry run: connect_to_segment_id '{bt.ConnectSegment.Id}' is on a piece " +
                    "of the network that no fitting joins to the segment(s) the equipment is connected to " +
                    $"({string.Join(", ", equipIds.Distinct().Select(x => $"'{x}'"))}): " +
                    "segments that meet with no fitting form separate systems, so the terminal is in no system " +
                    "the equipment is the base of and the run would roll the build back.",
                    null, elementPath, "system.terminal_membership", 1, 0);
            }
        }

        // Elbows whose two legs, each running away from the fitting's node,
        // make a bend the elbow rules refuse.
        private void CheckElbowBends(List<FittingSpec> fittings)
        {
            // The index i is kept so the ledger entry can point at fittings[i].
            for (int i = 0; i < fittings.Count; i++)
            {
                var f = fittings[i];
                // Only elbows with exactly two segments and a known node are judged; other kinds
                // are left to CheckJunctions.
                if (!string.Equals(f.Kind, "elbow", StringComparison.Ordinal)
                    || f.Segments == null || f.Segments.Count != 2 || f.NodeXYZ == null)
                    continue;
                // Both legs are expressed as directions leaving the node, so the bend rule sees
                // them on a common footing regardless of how each segment was drawn.
                var aw = AwayFromNode(f.Segments[0], f.NodeXYZ);
                var bw = AwayFromNode(f.Segments[1], f.NodeXYZ);
                string problem = ElbowRules.Problem(aw.X, aw.Y, aw.Z, bw.X, bw.Y, bw.Z);
                if (problem != null)
                    _ledger.Raise("FITTING_NOT_INSERTED",
                        $"network.fittings[{i}] (kind 'elbow', segments " +
                        $"'{f.Segments[0].Id}' and '{f.Segments[1].Id}'): {problem}",
                        null, $"fittings[{i}]", "fitting", "elbow");
            }
        }

        // Tees and crosses whose leg axes (each running away from the node)
        // the junction rules refuse, and takeoffs whose branch segment does
        // not reach the main segment's run line.
        private void CheckJunctions(List<FittingSpec> fittings)
        {
            for (int i = 0; i < fittings.Count; i++)
            {
                var f = fittings[i];
                // Fittings without a node or segment list are skipped for every kind.
                if (f.NodeXYZ == null || f.Segments == null) continue;
                string problem = null;
                if (f.Kind == "tee" || f.Kind == "cross")
                {
                    var axes = f.Segments.Select(sg => AwayFromNode(sg, f.NodeXYZ))
                        .Select(v => new[] { v.X, v.Y, v.Z }).ToList();
                    // Tees and crosses pass all their leg axes, whatever their count, and leave
                    // count checks to the junction rules.
                    problem = f.Kind == "tee" ? JunctionRules.TeeProblem(axes) : JunctionRules.CrossProblem(axes);
                }
                else if (f.Kind == "takeoff" && f.Segments.Count == 2)
                {
                    // The first segment is taken as the main run and the second as the branch.
                    var mn = f.Segments[0]; var tap = f.Segments[1];
                    // The main's end nearest the node becomes p0, so the run line is passed to the
                    // rule starting at the junction; a tie picks the start.
                    bool atStart = mn.StartXYZ.DistanceTo(f.NodeXYZ) <= mn.EndXYZ.DistanceTo(f.NodeXYZ);
                    var p0 = atStart ? mn.StartXYZ : mn.EndXYZ;
                    var p1 = atStart ? mn.EndXYZ : mn.StartXYZ;
                    // The branch's section supplies the radius and minimum length the takeoff rule
                    // is given.
                    var (radius, minimum) = HalfSection(tap);
                    problem = JunctionRules.TakeoffProblem(Mm3(tap.StartXYZ), Mm3(tap.EndXYZ), radius, minimum,
                        Mm3(p0), Mm3(p1));
                }
                // Every kind checked here is reported under FITTING_NOT_INSERTED with the
                // fitting's kind.
                if (problem != null)
                    _ledger.Raise("FITTING_NOT_INSERTED",
                        $"network.fittings[{i}] (kind '{f.Kind}', segments " +
                        string.Join(", ", f.Segments.Select(sg => $"'{sg.Id}'")) + "): " + problem,
                        null, $"fittings[{i}]", "fitting", f.Kind);
            }
        }
    }
}
