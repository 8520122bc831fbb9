/*
 * Builds the equipment stage of a duct network and the fallback reporting for fittings that could
 * not be made. RunEquipmentStage places every unit and applies its orientation, then regenerates
 * once and reads each unit back. It then turns units that have no declared rotation onto their
 * ducts, regenerates again if any turned, and joins each declared connection. PlanJoin and
 * EquipmentJoinRules choose the connector pair; TryConnectEquipment joins it or records why not.
 * PredictedChains, ChainOf and FixLocations attach predicted fitting chains and planned locations
 * to ledger flags. These members share _doc, _ledger, _assumed and _predictedFallbacks with the
 * rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Runs <paramref name="checks"/> with _ledger swapped to a fresh
        /// ledger, then copies every flag those checks raised onto the real
        /// ledger. Each FITTING_NOT_INSERTED flag gets the chain its planned
        /// fitting would predict appended to its message and is recorded as
        /// a predicted fallback.
        /// </summary>
        private void PredictedChains(Action checks, List<FittingSpec> fittings)
        {
            // Keep the real ledger so it can be restored; the finally block puts it back even when
            // checks throws. In that case the loop below never runs, so the swapped flags are not
            // copied.
            var published = _ledger;
            // The scratch ledger copies the real ledger's Strict setting.
            var swapped = new FidelityLedger(published.Strict);
            _ledger = swapped;
            try { checks(); }
            finally { _ledger = published; }
            foreach (var flag in swapped.Flags)
            {
                // Flags of any other code are copied across unchanged, field for field.
                if (flag.Code != "FITTING_NOT_INSERTED")
                {
                    published.Raise(flag.Code, flag.Message,
                        flag.ElementId, flag.Ref, flag.Field, flag.Requested, flag.Actual,
                        flag.Unit, flag.Tolerance, flag.RuleId);
                    continue;
                }
                int index;
                // The number between the first '[' and the first ']' of the payload path picks the
                // planned fitting by list position. For example, "network.fittings[3]" selects
                // fittings[3]. A path that is null, has no brackets, fails to parse or is out of
                // range leaves fitting null.
                var payloadPath = FixListRules.PayloadPathOf(flag.Ref);
                var lb = payloadPath == null ? -1 : payloadPath.IndexOf('[');
                var rb = payloadPath == null ? -1 : payloadPath.IndexOf(']');
                FittingSpec fitting = (lb >= 0 && rb > lb
                    && int.TryParse(payloadPath.Substring(lb + 1, rb - lb - 1), out index)
                    && index < fittings.Count)
                    ? fittings[index] : null;
                var mayJoin = false;
                string revitKind = null;
                // With no planned fitting, a fixed note replaces the predicted chain. The bend
                // angle that ChainOf reports is discarded here.
                var chain = fitting != null
                    ? ChainOf(fitting, flag.Message, out mayJoin, out revitKind, out _)
                    : "R98 chain not predicted (the flag names no planned fitting)";
                // The re-raised flag keeps every field except the message, which becomes the
                // original message, a space, the chain and a full stop.
                published.Raise(flag.Code,
                    flag.Message + " " + chain + ".",
                    flag.ElementId, flag.Ref, flag.Field, flag.Requested, flag.Actual,
                    flag.Unit, flag.Tolerance, flag.RuleId);
                if (fitting != null)
                {
                    // Only flags tied to a planned fitting are recorded as predicted fallbacks,
                    // together with the fitting's segment ids and the join outcome that ChainOf
                    // predicted.
                    _predictedFallbacks.Add(new
                    {
                        fixRef = flag.Ref,
                        fittingKind = fitting.Kind,
                        fittingSegmentIds = fitting.Segments.Select(sg => sg.Id).ToList(),
                        predicted = chain,
                        mayJoin,
                        revitKind,
                    });
                }
            }
        }

        /// <summary>
        /// The chain FixListRules.PredictChain predicts for a declared
        /// fitting, from its kind, its branch count, the bend between its
        /// two segments at the node and whether both segments share an IR
        /// size.
        /// </summary>
        private static string ChainOf(FittingSpec fit, string step1,
            out bool mayJoin, out string revitKind, out double bendDeg)
        {
            // A takeoff always counts as one branch; every other kind counts its segments.
            var branches = fit.Kind == "takeoff" ? 1 : fit.Segments.Count;
            // The bend stays NaN unless there are exactly two segments, the node is known and both
            // away-from-node directions have length.
            bendDeg = double.NaN;
            bool sameIrSize = false;
            if (fit.Segments.Count == 2 && fit.NodeXYZ != null)
            {
                var a = AwayFromNode(fit.Segments[0], fit.NodeXYZ);
                var b = AwayFromNode(fit.Segments[1], fit.NodeXYZ);
                if (!a.IsZeroLength() && !b.IsZeroLength())
                {
                    // AngleTo measures the angle between the two directions leading away from the
                    // node. A straight run gives 180°, so the bend is 0; a right-angle elbow gives
                    // 90°, so the bend is 90.
                    bendDeg = 180.0 - UnitUtils.ConvertFromInternalUnits(
                        a.AngleTo(b), UnitTypeId.Degrees);
                }
                // The size comparison is made only for two-segment fittings; every other fitting
                // passes false.
                sameIrSize = SameIrSize(fit.Segments[0], fit.Segments[1]);
            }
            return FixListRules.PredictChain(fit.Kind, branches, bendDeg,
                0.0,
                sameIrSize,
                step1, out mayJoin, out revitKind);
        }

        /// <summary>
        /// Reports whether two segments carry the same size in the IR. Each dimension is compared
        /// through WriteFidelity's length comparison, and a dimension missing on either side never
        /// matches.
        /// </summary>
        private static bool SameIrSize(SegmentSpec a, SegmentSpec b)
        {
            bool Eq(double? x, double? y)
                => x.HasValue && y.HasValue &&
                    WriteFidelity.Compare(FidelityQuantity.Length, x.Value, y.Value, null)
                        == CompareOutcome.Match;
            // If either segment is round, both must be, and their diameters must match. A round
            // segment paired with a rectangular one therefore returns false.
            if (a.DiameterMm.HasValue || b.DiameterMm.HasValue)
                return Eq(a.DiameterMm, b.DiameterMm);
            if (!a.WidthMm.HasValue || !a.HeightMm.HasValue
                || !b.WidthMm.HasValue || !b.HeightMm.HasValue)
                return false;
            // Rectangular sides are compared regardless of orientation, larger side against larger
            // and smaller against smaller. So 400×200 matches 200×400.
            return Eq(Math.Max(a.WidthMm.Value, a.HeightMm.Value),
                        Math.Max(b.WidthMm.Value, b.HeightMm.Value))
                && Eq(Math.Min(a.WidthMm.Value, a.HeightMm.Value),
                        Math.Min(b.WidthMm.Value, b.HeightMm.Value));
        }

        /// <summary>
        /// For each fix finding whose payload path names a planned fitting,
        /// terminal or piece of equipment, that element's planned location
        /// (x, y, z in mm), keyed by the payload path. Any other payload
        /// path is skipped.
        /// </summary>
        private Dictionary<string, double[]> FixLocations(
            List<FittingSpec> fittings, List<TerminalSpec> terminals,
            List<EquipmentSpec> equipment)
        {
            // Keys are payload paths compared ordinally.
            var fix = new Dictionary<string, double[]>(StringComparer.Ordinal);
            // Only flags with severity "fix" are given locations.
            foreach (var f in _ledger.Flags.Where(x => x.Severity == "fix"))
            {
                var path = FixListRules.PayloadPathOf(f.Ref);
                // The first flag for a given path sets its location; later flags for the same path
                // are skipped.
                if (path == null || fix.ContainsKey(path)) continue;
                var lb = path.IndexOf('[');
                var rb = path.IndexOf(']');
                if (lb < 0 || rb < lb
                    || !int.TryParse(path.Substring(lb + 1, rb - lb - 1), out var i))
                    continue;
                // Fittings are indexed by list position and located at their node (AtX, AtY,
                // NodeZMm).
                if (path.StartsWith("network.fittings[", StringComparison.Ordinal)
                    && fittings != null && i < fittings.Count)
                {
                    fix[path] = new[] { fittings[i].AtX, fittings[i].AtY, fittings[i].NodeZMm };
                }
                else if (path.StartsWith("network.terminals[", StringComparison.Ordinal)
                    && terminals != null)
                {
                    // Terminals and equipment are found by their Index property, not by list
                    // position. An entry with no AtMm gets no location.
                    var t = terminals.FirstOrDefault(x => x.Index == i);
                    if (t?.AtMm != null) fix[path] = new[] { t.AtMm.X, t.AtMm.Y, t.AtMm.Z };
                }
                else if (path.StartsWith("network.equipment[", StringComparison.Ordinal)
                    && equipment != null)
                {
                    var e = equipment.FirstOrDefault(x => x.Index == i);
                    if (e?.AtMm != null) fix[path] = new[] { e.AtMm.X, e.AtMm.Y, e.AtMm.Z };
                }
            }
            return fix;
        }

        // The segment's free (unconnected) connector nearest the node, if it
        // lies within the node tolerance. Returns null with a reason in
        // `why` when the connectors cannot be read, none is free, or the
        // nearest one is too far from the node.
        private Connector PickFreeConnectorAtNode(
            SegmentSpec seg, XYZ nodeXYZ, out string why)
        {
            List<Connector> connectors;
            try
            {
                // A duct that cannot be resolved, or has no connector manager, yields an empty
                // list instead of throwing. It is then reported as having no free connectors.
                var frees = (ResolveDuct(seg)?.ConnectorManager?.Connectors)?
                    .Cast<Connector>()
                    .Where(c => !c.IsConnected);
                connectors = frees?.ToList() ?? new List<Connector>();
            }
            catch (Exception ex)
            {
                why = "reading the duct's ConnectorManager threw: " + ex.Message;
                return null;
            }
            if (connectors.Count == 0)
            {
                why = "the duct has no free (unconnected) connectors left - an " +
                    "earlier fitting or terminal at this node may already have " +
                    "consumed them";
                return null;
            }
            Connector best = null;
            // Connector origins and the node are in Revit internal feet; MmOf converts them only
            // for the message.
            var bestFeet = double.MaxValue;
            foreach (var c in connectors)
            {
                var d = c.Origin.DistanceTo(nodeXYZ);
                // A strict comparison means that, among equally near connectors, the first in
                // ConnectorManager order wins.
                if (d < bestFeet) { bestFeet = d; best = c; }
            }
            if (bestFeet > NodeMatchToleranceFeet)
            {
                why = $"its nearest free connector is {MmOf(bestFeet):F3}mm from the " +
                    $"declared node (node tolerance {MmOf(NodeMatchToleranceFeet):F3}mm) " +
                    "- check that at_xy_mm matches this segment's from_xy_mm/to_xy_mm";
                return null;
            }
            why = null;
            return best;
        }

        /// <summary>
        /// The error for a fitting that doc.Create could not make: the
        /// fitting family is selected from the duct type's routing
        /// preferences, so the message points there. Pass the underlying
        /// Revit message as innerError to append it.
        /// </summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            // The method name in the message follows the fitting kind.
            var methodName = FittingMethodName(kind);
            // With no inner error the message ends at the retry advice.
            var detail = innerError != null
                ? " Underlying Revit error: " + innerError : string.Empty;
            return $"doc.Create.{methodName} could not create a {kind} fitting - " +
                $"this call SELECTS the fitting family from the duct type's " +
                $"RoutingPreferenceManager rather than being independent of routing " +
                $"preferences (M2.1 REPORT claim 3 correction, docs/03 §0(b)); the " +
                $"most likely cause is that no {kind} fitting family is loaded in " +
                "the duct type's routing preferences. Load/enable a " + kind +
                " entry in Routing Preferences for this duct type (or use a duct " +
                "type that has one) and retry." + detail;
        }

        private static string FittingMethodName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "NewElbowFitting";
                case "transition": return "NewTransitionFitting";
                case "union": return "NewUnionFitting";
                case "tee": return "NewTeeFitting";
                case "cross": return "NewCrossFitting";
                case "takeoff": return "NewTakeoffFitting";
                // An unmapped kind is spliced in as it stands, so "offset" becomes
                // "NewoffsetFitting".
                default: return "New" + kind + "Fitting";
            }
        }

        /// <summary>
        /// Runs in three passes: place and orient every unit, then regenerate once and read them
        /// all back, then turn and connect. A placement or read-back failure throws
        /// StageFailureException carrying the equipment index, which stops the stage. A failed
        /// connection is only recorded in the results and warnings.
        /// </summary>
        private void RunEquipmentStage(List<EquipmentSpec> equipment, Level level,
            List<string> equipmentIds, List<EquipmentConnectionResult> connections,
            List<string> warnings)
        {
            // An empty list returns before any regeneration or connection work.
            if (equipment.Count == 0) return;
            for (int i = 0; i < equipment.Count; i++)
            {
                var eq = equipment[i];
                FamilyInstance instance;
                try
                {
                    // The symbol is activated if it is not already active before an instance of it
                    // is placed.
                    if (!eq.Symbol.IsActive) eq.Symbol.Activate();
                    instance = MepPlacement.Place(_doc, eq.Symbol, level, eq.AtMm,
                        warnings, false);
                }
                catch (Exception ex)
                {
                    // Any placement exception is rethrown as a stage failure naming the unit's id
                    // and family type.
                    throw new StageFailureException("equipment", i,
                        $"placing network.equipment[{i}] (id '{eq.Id}', family type " +
                        "'" + eq.Symbol?.FamilyName + ": " + eq.Symbol?.Name + "') failed: "
                        + ex.Message);
                }
                if (instance == null)
                {
                    throw new StageFailureException("equipment", i,
                        $"placing network.equipment[{i}] (id '{eq.Id}') returned no instance.");
                }
                // When a mirror state is declared, Orient applies rotation and mirror together. A
                // refusal is only a warning here, because the read-back's VerifyOrientation
                // records the mismatch in the ledger.
                if (eq.Mirrored.HasValue)
                {
                    var oriWhy = MepPlacement.Orient(_doc, instance, eq.RotationDeg,
                        eq.Mirrored, JZPoint.ToXYZ(eq.AtMm));
                    if (oriWhy != null)
                        AddWarning(warnings,
                            $"network.equipment[{i}] (id '{eq.Id}'): the IR's orientation was not " +
                            $"applied ({oriWhy}); the read-back after the stage refuses it.");
                }
                else
                {
                    // Without a declared mirror state, only the rotation is applied, and that
                    // rotation may itself be absent.
                    MepPlacement.Rotate(_doc, instance, eq.RotationDeg,
                        JZPoint.ToXYZ(eq.AtMm), warnings);
                }
                // The later passes and TryConnectEquipment find the instance again through this
                // stored id.
                eq.InstanceId = instance.Id;
                equipmentIds.Add(instance.Id.GetValue().ToString());
            }
            // One regeneration, then read back every placed instance.
            _doc.Regenerate();
            // Read-back runs after the single regeneration, so each unit's reported position
            // reflects every placement and rotation.
            for (int i = 0; i < equipment.Count; i++)
            {
                var eq = equipment[i];
                try
                {
                    var instance = _doc.GetElement(eq.InstanceId) as FamilyInstance;
                    if (instance == null)
                    {
                        throw new InvalidOperationException(
                            "the placed instance could not be read back.");
                    }
                    // Only InvalidOperationException is turned into a stage failure; any other
                    // exception from these checks propagates unchanged.
                    MepPlacement.VerifyHeight(instance, level, eq.AtMm);
                    // Orientation is verified only for units with a declared mirror state, and the
                    // verification writes into _ledger.
                    if (eq.Mirrored.HasValue)
                    {
                        MepPlacement.VerifyOrientation(_ledger, instance,
                            eq.RotationDeg, eq.Mirrored,
                            $"network.equipment[{i}]");
                    }
                }
                catch (InvalidOperationException ex)
                {
                    throw new StageFailureException("equipment", i,
                        $"network.equipment[{i}] (id '{eq.Id}'): {ex.Message}");
                }
            }
            // Equipment without a declared rotation may be turned onto its
            // ducts before the connections are made.
            if (TurnEquipmentOntoDucts(equipment, level, warnings) > 0)
            {
                _doc.Regenerate(); // transforms take effect at Regenerate
            }
            // One claim set spans every unit and connection, so each equipment connector is used
            // by at most one declared connection.
            var claimed = new HashSet<string>();
            foreach (var eq in equipment)
            {
                // Every declared connection yields a result, connected or not, in equipment order
                // and then connection order.
                for (int k = 0; k < eq.Connections.Count; k++)
                    connections.Add(TryConnectEquipment(
                        eq, k, level, claimed, warnings));
            }
        }

        /// <summary>
        /// Turns each piece of equipment that has no declared rotation_deg,
        /// has connections and has no connected connector, when the join
        /// planned for its first connection needs a turn, about its
        /// placement point. A declared rotation is never touched. A turn
        /// that Revit refuses is reported as a warning. Returns the number
        /// of instances turned (so the caller regenerates before anything
        /// reads connector geometry).
        /// </summary>
        private int TurnEquipmentOntoDucts(List<EquipmentSpec> equipment,
            Level level, List<string> warnings)
        {
            int turned = 0;
            foreach (var eq in equipment)
            {
                // Units without connections are also skipped, since no join can drive a turn.
                if (eq.RotationDeg.HasValue
                    || eq.Connections == null || eq.Connections.Count == 0)
                    continue; // a declared rotation is never touched
                var instance = _doc.GetElement(eq.InstanceId) as FamilyInstance;
                var eqConns = ConnectorsOf(instance);
                // A unit with any connector already connected, or one whose state Revit refuses to
                // report, is left as placed.
                if (eqConns.Count == 0 || !NoneConnected(eqConns)) continue;
                // Planning uses an empty claim set and only the first connection, so that
                // connection alone decides the turn.
                var planned = PlanJoin(eq, eq.Connections[0], eqConns,
                    new HashSet<string>(), turnAllowed: true);
                // A zero turn, a plan with a problem, or a segment with no free end leaves the
                // unit untouched.
                if (planned.Chosen == null || planned.Plan.Problem != null
                    || planned.Plan.TurnDeg == 0.0)
                    continue;
                // The turn pivots about the IR placement point, so that point stays where it is.
                var whyTurn = MepPlacement.Turn(_doc, instance,
                    planned.Plan.TurnDeg, JZPoint.ToXYZ(eq.AtMm));
                if (whyTurn != null)
                {
                    AddWarning(warnings,
                        $"network.equipment[{eq.Index}] (id '{eq.Id}'): its connector " +
                        $"{planned.Plan.Chosen.Index} meets segment " +
                        $"'{eq.Connections[0].Segment.Id}' once the " +
                        "equipment is turned " + EquipmentJoinRules.Invariant(planned.Plan.TurnDeg) +
                        $" deg, but Revit refused the turn ({whyTurn}).");
                    continue;
                }
                // Only turns that Revit accepted are counted, so a count of zero means the caller
                // can skip regeneration.
                turned++;
                // Each accepted turn is recorded as an assumed value, rounded to three decimals in
                // degrees, with the connector chosen and the basis the plan gave for it.
                _assumed.Add(new
                {
                    kind = "equipment_turn",
                    revitElementId = eq.InstanceId.GetValue().ToString(),
                    equipmentId = eq.Id,
                    value = Math.Round(planned.Plan.TurnDeg, 3),
                    valueUnit = "deg",
                    chosenConnector = planned.Plan.Chosen.Index,
                    basis = planned.Plan.Basis,
                    reason = "the IR gives no rotation for this equipment and its " +
                        "connector (" + planned.Plan.Basis + ") meets the segment's " +
                        "end only when the equipment is turned about the vertical " +
                        "through its placement point; the turn keeps the placement " +
                        "point and the height",
                });
            }
            return turned;
        }

        /// <summary>
        /// Plans the join of one equipment connection against every free
        /// end connector of its segment, nearest to the placement point
        /// first. The first plan with no problem and no turn wins, else the
        /// first with no problem, else the nearest one.
        /// </summary>
        private (Connector Chosen, EquipmentJoinPlan Plan) PlanJoin(
            EquipmentSpec eq, EquipmentConnectionSpec spec,
            List<Connector> eqConns, HashSet<string> claimed, bool turnAllowed)
        {
            // Only unconnected connectors of type End on the segment are candidates.
            var segConns = ResolveDuct(spec.Segment)?.ConnectorManager?.Connectors
                ?.Cast<Connector>()
                .Where(c => !c.IsConnected && c.ConnectorType == ConnectorType.End)
                .ToList() ?? new List<Connector>();
            // Callers read a null Chosen as the segment having no free end.
            if (segConns.Count == 0)
                return (null, null);
            // The pivot is the placement point converted to feet and then to mm, so it matches the
            // connector coordinates passed to the rules.
            var pivotPoint = JZPoint.ToXYZ(eq.AtMm);
            var pivotX = MmOf(pivotPoint.X);
            var pivotY = MmOf(pivotPoint.Y);
            // Equipment connectors already connected or claimed arrive marked as taken.
            var eqJoinConns = JoinConnectorsOf(eq, eqConns, claimed);
            // Segment ends are ordered by horizontal distance from the placement point, ignoring
            // Z. OrderBy is stable, so ties keep ConnectorManager order.
            var plans = segConns
                .OrderBy(c => PlanDistanceMm(c, pivotX, pivotY))
                .Select(c => (Chosen: c, Plan: EquipmentJoinRules.Plan(
                    _networkClassification, eqJoinConns, spec.ConnectorIndex,
                    pivotX, pivotY,
                    MmOf(c.Origin.X), MmOf(c.Origin.Y), MmOf(c.Origin.Z),
                    turnAllowed)))
                .ToList();
            // If a segment has ends A (nearest, needs a 90° turn) and B (no turn needed), B wins.
            // If both need a turn, A wins. If both have problems, A (plans[0]) is returned with
            // its problem.
            return plans.FirstOrDefault(o => o.Plan.Problem == null && o.Plan.TurnDeg == 0.0)
                .Chosen != null
                ? plans.First(o => o.Plan.Problem == null && o.Plan.TurnDeg == 0.0)
                : (plans.FirstOrDefault(o => o.Plan.Problem == null) is var fits
                    && fits.Chosen != null ? fits : plans[0]);
        }

        // The equipment's connectors as the join rules read them: position
        // in mm, whether already taken (connected or claimed by an earlier
        // connection), and for HVAC connectors the system type and flow
        // direction when Revit reports them.
        private List<JoinConnector> JoinConnectorsOf(EquipmentSpec eq,
            List<Connector> conns, HashSet<string> claimed)
        {
            var joinConns = new List<JoinConnector>();
            for (int i = 0; i < conns.Count; i++)
            {
                var c = conns[i];
                // Index is the connector's position in the list ConnectorsOf returned; join plans
                // report their chosen connector by this index.
                var jc = new JoinConnector { Index = i, Id = c.Id, Domain = c.Domain.ToString() };
                try
                {
                    var origin = c.Origin;
                    jc.X = MmOf(origin.X);
                    jc.Y = MmOf(origin.Y);
                    jc.Z = MmOf(origin.Z);
                    // A connector counts as taken if Revit shows it connected or an earlier
                    // connection in this stage claimed it.
                    jc.Taken = c.IsConnected || claimed.Contains(ClaimKey(eq, c.Id));
                }
                catch (Exception ex) when (IsRevitRefusal(ex))
                {
                    // A connector whose origin Revit refuses to report is marked taken so the
                    // rules will not choose it; its coordinates stay at their defaults.
                    jc.Taken = true;
                }
                // System type and flow direction are read only for HVAC connectors, and each stays
                // unset if Revit refuses it.
                if (c.Domain == Domain.DomainHvac)
                {
                    try
                    {
                        jc.Classification = c.DuctSystemType.ToString();
                    }
                    catch (Exception ex) when (IsRevitRefusal(ex))
                    {
                        // no system type reported; left unset
                    }
                    try
                    {
                        jc.Direction = c.AssignedFlowDirection.ToString();
                    }
                    catch (Exception ex) when (IsRevitRefusal(ex))
                    {
                        // no flow direction reported; left unset
                    }
                }
                joinConns.Add(jc);
            }
            return joinConns;
        }

        /// <summary>
        /// Returns false at the first connected connector, or at the first one whose state Revit
        /// refuses to report. An empty list returns true.
        /// </summary>
        private static bool NoneConnected(List<Connector> conns)
        {
            foreach (var c in conns)
            {
                try
                {
                    if (c.IsConnected) return false;
                }
                catch (Exception ex) when (IsRevitRefusal(ex))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Horizontal distance in mm from a connector to a plan point; height is ignored.
        /// </summary>
        private static double PlanDistanceMm(Connector c, double x, double y)
        {
            var dx = MmOf(c.Origin.X) - x;
            var dy = MmOf(c.Origin.Y) - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Joins connection <paramref name="k"/> of one piece of equipment
        /// to its segment's free end. The equipment is never moved: when
        /// the planned connectors are farther apart than the coincidence
        /// tolerance, or Revit refuses the join, the connection is reported
        /// unconnected with its reason.
        /// </summary>
        private EquipmentConnectionResult TryConnectEquipment(EquipmentSpec eq, int k,
            Level level, HashSet<string> claimed, List<string> warnings)
        {
            var spec = eq.Connections[k];
            var result = new EquipmentConnectionResult
            {
                EquipmentId = eq.Id,
                Segment = spec.Segment,
                SegmentId = spec.Segment.Id,
                ConnectorIndex = spec.ConnectorIndex,
                Reference = $"equipment[{eq.Index}].connections[{k}]",
            };
            var prefix = $"network.equipment[{eq.Index}].connections[{k}] (equipment '{eq.Id}', segment " +
                "'" + spec.Segment.Id + "'): ";
            var eqConns = ConnectorsOf(_doc.GetElement(eq.InstanceId) as FamilyInstance);
            if (eqConns.Count == 0)
            {
                return Unconnected(result, warnings, prefix,
                    "the placed equipment has no MEPModel/ConnectorManager connectors " +
                    "(not a connector-based MEP family); left unconnected.");
            }
            (Connector Chosen, EquipmentJoinPlan Plan) planned;
            try
            {
                // Turns are not allowed here because TurnEquipmentOntoDucts has already applied
                // them.
                planned = PlanJoin(eq, spec, eqConns, claimed, turnAllowed: false);
            }
            catch (Exception ex)
            {
                return Unconnected(result, warnings, prefix,
                    "reading the segment's connectors threw (" + ex.Message + "); left unconnected.");
            }
            if (planned.Chosen == null)
            {
                return Unconnected(result, warnings, prefix,
                    "the segment has no free (unconnected) end left - a fitting at that " +
                    "node may already have consumed it; left unconnected.");
            }
            var segEnd = planned.Chosen;
            var plan = planned.Plan;
            if (plan.Problem != null)
            {
                return Unconnected(result, warnings, prefix,
                    plan.Problem + " The segment's end is at " + DescribeMm(segEnd.Origin, level) +
                    "; left unconnected.");
            }
            // The plan names a JoinConnector; matching its Id finds the Revit connector it came
            // from.
            var eqConn = eqConns.First(c => c.Id == plan.Chosen.Id);
            // The claim is made before the gap check. A connector left unconnected by the gap or
            // by ConnectTo therefore stays claimed, and later connections will not use it.
            claimed.Add(ClaimKey(eq, eqConn.Id));
            result.ConnectorIndex = plan.Chosen.Index;
            result.ConnectorId = eqConn.Id;
            // The gap is measured in feet against CoincidenceToleranceFeet and reported in mm
            // rounded to three decimals.
            var gapFeet = eqConn.Origin.DistanceTo(segEnd.Origin);
            result.GapMm = Math.Round(MmOf(gapFeet), 3);
            if (gapFeet > CoincidenceToleranceFeet)
            {
                result.Reason = $"equipment connector {plan.Chosen.Index} at {DescribeMm(eqConn.Origin, level)} " +
                    $"and the segment's free end at {DescribeMm(segEnd.Origin, level)} are " +
                    $"{MmOf(gapFeet):F1}mm apart (tolerance {MmOf(CoincidenceToleranceFeet):F0}mm); " +
                    "left UNCONNECTED. The equipment is not moved: it is placed at the IR's point.";
                AddWarning(warnings, prefix + result.Reason);
                return result;
            }
            try
            {
                eqConn.ConnectTo(segEnd);
            }
            catch (Exception ex)
            {
                return Unconnected(result, warnings, prefix,
                    "the connectors coincide but ConnectTo threw (" + ex.Message + "); left unconnected.");
            }
            // The join is checked afterwards, because ConnectTo can return without throwing and
            // still leave the connector unconnected.
            if (!eqConn.IsConnected)
            {
                return Unconnected(result, warnings, prefix,
                    "ConnectTo completed without throwing but the equipment connector still " +
                    "reports IsConnected==false; left unconnected.");
            }
            // Connected is set before the direction check, so a warning from that check never
            // undoes the join.
            result.Connected = true;
            try
            {
                var eqDir = eqConn.CoordinateSystem?.BasisZ;
                var segDir = segEnd.CoordinateSystem?.BasisZ;
                if (eqDir != null && segDir != null)
                {
                    var angleDeg = eqDir.AngleTo(segDir) * 180.0 / Math.PI;
                    // Connectors that face each other are about 180° apart. A deviation of more
                    // than 10° warns: 165° triggers a warning, 172° does not.
                    if (Math.Abs(180.0 - angleDeg) > 10.0)
                    {
                        AddWarning(warnings, prefix +
                            $"connected, but the connector directions are ~{angleDeg:F1} degrees apart (face to face is " +
                            "~180): run the segment straight into the connector along its direction, " +
                            "or Revit may drop the connection when it re-solves the system.");
                    }
                }
            }
            catch (Exception)
            {
                // the direction check is advisory only
            }
            return result;
        }

        /// <summary>
        /// Marks the result unconnected, stores the reason and adds the same reason to the warnings
        /// under the connection's prefix.
        /// </summary>
        private static EquipmentConnectionResult Unconnected(EquipmentConnectionResult result,
            List<string> warnings, string prefix, string reason)
        {
            result.Connected = false;
            result.Reason = reason;
            AddWarning(warnings, prefix + reason);
            return result;
        }
    }
}
