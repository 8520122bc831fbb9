/*
 * Reads back from the committed Revit model whether the duct connections a call asked for really
 * hold, records every check as a ledger row, and raises a READBACK_MISMATCH refusal for each one
 * that does not. VerifyConnections returns the set of connections that held.
 * RecheckConnectionsAfterBase takes that set and re-reads it after the system-base transaction, so
 * it can only run after both VerifyConnections and EnsureSystemBase. EnsureSystemBase groups the
 * connected equipment by the mechanical system of the duct it joins, picks a base for each system,
 * and assigns any that are missing inside one transaction, with each strategy in its own
 * sub-transaction. It then reads the base, the flows and the terminal membership back. Revit
 * refusals during reads are caught through IsRevitRefusal and treated as a missing value rather
 * than thrown, and all methods share _doc and _ledger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// 构建完整的空调风管系统外部事件处理程序
    /// </summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Tests the join from both sides, so a join visible from either end counts. It first looks
        /// through the instance's connectors for one whose refs include the duct, then through the
        /// duct's connectors for a ref owned by the instance.
        /// </summary>
        private static bool IsJoinedToDuct(FamilyInstance instance, Duct duct)
        {
            foreach (Connector c in ConnectorsOf(instance))
            {
                // Only connected HVAC-domain connectors are considered, so a piping or electrical
                // connector that touches the duct does not count as a join.
                if (c.Domain == Domain.DomainHvac && c.IsConnected && JoinedConnectorOf(c, duct.Id) != null)
                    return true;
            }
            // A duct with no connector manager has nothing to join, so the answer is false.
            var ductConnectors = duct.ConnectorManager?.Connectors;
            if (ductConnectors == null) return false;
            foreach (Connector ductConnector in ductConnectors.Cast<Connector>())
            {
                if (!ductConnector.IsConnected) continue;
                foreach (Connector other in ductConnector.AllRefs.Cast<Connector>())
                {
                    if (other.Owner == null) continue;
                    // Ids are compared as numeric values rather than as ElementId objects, so two
                    // separate ElementId instances for the same element still match.
                    if (other.Owner.Id.GetValue() == instance.Id.GetValue()) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads every connector assignment back from the committed model. A
        /// connector that asks to be connected but the commit left disconnected is
        /// a named refusal: the call said a connection held and the model disagrees.
        /// Connections the model really holds are returned so the caller can insist
        /// the base assignment leaves them held.
        /// </summary>
        private ConnectionsHeld VerifyConnections(
            List<TerminalSpec> terminals,
            List<EquipmentSpec> equipment,
            List<EquipmentConnectionResult> equipmentConnections)
        {
            // Collects only the connections that pass every check here, so the later recheck
            // re-reads just those.
            var held = new ConnectionsHeld();
            foreach (var spec in terminals)
            {
                // A terminal with no segment was never asked to connect, so it gets neither a row
                // nor a refusal.
                if (spec.ConnectSegment == null) continue;
                string reference = $"terminals[{spec.Index}]";
                // When the terminal instance was never created the row is still written, with a
                // null element id.
                string elementId = spec.InstanceId == null ? null : spec.InstanceId.GetValue().ToString();
                bool connected = TerminalIsConnected(spec);
                // Records the check with an expected value of true, the value read back, and
                // whether the two match.
                _ledger.AddRow(elementId, "connector.isConnected", true, connected, null, null, connected);
                if (!connected)
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{reference}: connect_to_segment_id '{spec.ConnectSegment.Id}' was asked for but the committed terminal has no connected duct connector, so it is an orphan and the network does not carry its flow." +
                        (string.IsNullOrEmpty(spec.JoinReason) ? "" : " The stage reported: " + spec.JoinReason),
                        elementId, reference, "connector.isConnected", true, false, null, null, null);
                    // A disconnected terminal skips the join check, so it gets one mismatch rather
                    // than two.
                    continue;
                }
                // TerminalJoinProblem returns null when the terminal is joined to its requested
                // segment. Otherwise it returns a reason, which is placed into the refusal text.
                string joinProblem = TerminalJoinProblem(spec);
                bool joined = joinProblem == null;
                _ledger.AddRow(elementId, "connector.joinedToSegment", true, joined, null, null, joined);
                if (!joined)
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{reference}: connect_to_segment_id '{spec.ConnectSegment.Id}' was asked for and the terminal is connected, but {joinProblem}, so the network does not carry its flow.",
                        elementId, reference, "connector.joinedToSegment", true, false, null, null, null);
                else
                    held.TerminalIndexes.Add(spec.Index);
            }
            // Equipment results are judged by the Connected flag on each result and are not
            // re-read from the model here.
            foreach (var er in equipmentConnections)
            {
                string elementId = null;
                // The loop does not stop at the first match. If two specs share an id, the last
                // one that has an instance supplies the element id, and with no match the id stays
                // null.
                foreach (var e in equipment)
                    if (string.Equals(e.Id, er.EquipmentId, StringComparison.Ordinal) && e.InstanceId != null)
                        elementId = e.InstanceId.GetValue().ToString();
                _ledger.AddRow(elementId, "connector.isConnected", true, er.Connected, null, null, er.Connected);
                // Only results that report Connected go into held. The recheck later holds the
                // same result objects, so it can withdraw them.
                if (!er.Connected)
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{er.Reference} (equipment '{er.EquipmentId}', segment '{er.SegmentId}'): the connection was asked for but the committed equipment connector is not connected, so the network does not reach the equipment." +
                        (string.IsNullOrEmpty(er.Reason) ? "" : " The stage reported: " + er.Reason),
                        elementId, er.Reference, "connector.isConnected", true, false, null, null, null);
                }
                else held.Equipment.Add(er);
            }
            return held;
        }

        /// <summary>
        /// Re-reads the connections VerifyConnections confirmed, after the base
        /// transaction committed. A connection that comes back undone is a
        /// READBACK_MISMATCH on connector.isConnected.afterBase, and an equipment
        /// result that reported it as connected is withdrawn. A read Revit refuses
        /// to answer is counted as not held.
        /// </summary>
        private void RecheckConnectionsAfterBase(
            List<TerminalSpec> terminals,
            List<EquipmentSpec> equipment,
            List<EquipmentConnectionResult> equipmentConnections,
            ConnectionsHeld held)
        {
            // Re-reads after the base transaction because assigning a base can regenerate the
            // model and undo joins that read as held before.
            foreach (var spec in terminals)
            {
                if (spec.ConnectSegment == null) continue;
                // Only terminals that passed both first checks are re-read, so a terminal that was
                // already reported is not reported a second time.
                if (!held.TerminalIndexes.Contains(spec.Index)) continue;
                string reference = $"terminals[{spec.Index}]";
                string elementId = spec.InstanceId == null ? null : spec.InstanceId.GetValue().ToString();
                bool connected = TerminalIsConnected(spec);
                // The .afterBase suffix on the field keeps these rows apart from the first
                // read-back rows for the same element.
                _ledger.AddRow(elementId, "connector.isConnected.afterBase", true, connected, null, null, connected);
                if (!connected)
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{reference}: connected when the call was first read back, but after the system-base transaction the terminal has no connected duct connector: Revit dropped the connection when it regenerated, so the network does not carry its flow.",
                        elementId, reference, "connector.isConnected.afterBase", true, false, null, null, null);
                    continue;
                }
                string joinProblem = TerminalJoinProblem(spec);
                bool joined = joinProblem == null;
                _ledger.AddRow(elementId, "connector.joinedToSegment.afterBase", true, joined, null, null, joined);
                if (!joined)
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{reference}: joined to segment '{spec.ConnectSegment.Id}' when the call was first read back, but after the system-base transaction {joinProblem}: Revit dropped the join when it regenerated, so the network does not carry its flow.",
                        elementId, reference, "connector.joinedToSegment.afterBase", true, false, null, null, null);
            }
            // Only the equipment results that held at first read are rechecked.
            foreach (var er in held.Equipment)
            {
                // The first spec with a matching id is used. A missing spec gives a null element
                // id and counts as not held.
                var spec = equipment.FirstOrDefault(e => string.Equals(e.Id, er.EquipmentId, StringComparison.Ordinal));
                string elementId = spec?.InstanceId == null ? null : spec.InstanceId.GetValue().ToString();
                bool connected = false;
                try
                {
                    // The connector is null when there is no instance or no connector id, and that
                    // counts as not held rather than as an error.
                    var connector = spec?.InstanceId == null || er.ConnectorId == null
                        ? null
                        : EquipmentConnector(spec.InstanceId, er.ConnectorId.Value);
                    var segment = er.Segment == null ? null : ResolveDuct(er.Segment);
                    // Being connected is not enough. The connector must still be joined to that
                    // result's own segment duct, so equipment that was reattached to another duct
                    // fails.
                    connected = connector != null && connector.IsConnected
                        && segment != null && JoinedConnectorOf(connector, segment.Id) != null;
                }
                catch (Exception ex) when (IsRevitRefusal(ex)) { connected = false; }
                _ledger.AddRow(elementId, "connector.isConnected.afterBase", true, connected, null, null, connected);
                // er is the same object that sits in the caller's equipmentConnections list, so
                // clearing Connected here also changes what the caller sees.
                if (!connected)
                {
                    // The result that reported this connection is withdrawn.
                    er.Connected = false;
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{er.Reference} (equipment '{er.EquipmentId}', segment '{er.SegmentId}'): connected when the call was first read back, but after the system-base transaction the equipment connector (id {(er.ConnectorId.HasValue ? er.ConnectorId.Value.ToString() : "unknown")}) is no longer joined to that segment's duct: Revit dropped the connection when it regenerated, so the equipment is detached from the network and cannot be its base.",
                        elementId, er.Reference, "connector.isConnected.afterBase", true, false, null, null, null);
                }
            }
        }

        /// <summary>An exception raised when Revit refuses a request, as opposed to a bug.</summary>
        private static bool IsRevitRefusal(Exception ex)
        {
            // Both the Revit and the .NET forms of ArgumentException and InvalidOperationException
            // count as refusals. Any other exception type is not caught by the filters that use
            // this.
            return ex is Autodesk.Revit.Exceptions.ArgumentException
                || ex is Autodesk.Revit.Exceptions.InvalidOperationException
                || ex is ArgumentException
                || ex is InvalidOperationException;
        }

        /// <summary>
        /// Returns null when the trunk element is gone, is not an MEPCurve, is in no mechanical
        /// system, or Revit refuses the read.
        /// </summary>
        private MechanicalSystem SystemOf(ElementId trunkId)
        {
            try
            {
                var duct = _doc.GetElement(trunkId) as MEPCurve;
                return duct?.MEPSystem as MechanicalSystem;
            }
            catch (Exception ex) when (IsRevitRefusal(ex)) { return null; }
        }

        /// <summary>
        /// Returns the base equipment's id as a decimal string. It is null when there is no system,
        /// no base, or the read is refused.
        /// </summary>
        private static string BaseEquipmentIdOf(MechanicalSystem mech)
        {
            try { return mech?.BaseEquipment?.Id.GetValue().ToString(); }
            catch (Exception ex) when (IsRevitRefusal(ex)) { return null; }
        }

        /// <summary>
        /// Compares the ids as decimal strings. A null equipment id or an unreadable base gives
        /// false, because string.Equals with null on one side is false.
        /// </summary>
        private bool BaseIs(MechanicalSystem mech, ElementId equipmentId)
        {
            return equipmentId != null
                && string.Equals(BaseEquipmentIdOf(mech), equipmentId.GetValue().ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks up the connector by its id through the family instance's MEP model. Any missing
        /// link in that chain, or a refusal, gives null.
        /// </summary>
        private Connector EquipmentConnector(ElementId equipmentId, int connectorId)
        {
            try
            {
                var fi = _doc.GetElement(equipmentId) as FamilyInstance;
                return fi?.MEPModel?.ConnectorManager?.Lookup(connectorId);
            }
            catch (Exception ex) when (IsRevitRefusal(ex)) { return null; }
        }

        /// <summary>
        /// Ensures every mechanical system the network's equipment connects to is
        /// given a base equipment. Systems whose base is not yet the chosen equipment
        /// are assigned in one transaction, which is committed or rolled back through
        /// the ledger. Each system's base, flows and trunk flow are then read back and
        /// checked, terminal membership is checked, and the ids of the systems the
        /// segments carry are collected.
        /// </summary>
        private List<object> EnsureSystemBase(
            List<SegmentSpec> segments, List<EquipmentSpec> equipment,
            List<TerminalSpec> terminals, List<EquipmentConnectionResult> connections,
            List<string> systemIds, List<string> warnings)
        {
            var results = new List<object>();
            // Once the ledger holds a refusal, no base is assigned and an empty list is returned.
            if (_ledger.HasRefusal) return results;

            // There is one target per mechanical system, in the order the systems first appear
            // among the connections.
            var targets = CollectBaseTargets(equipment, connections);
            if (targets.Count == 0) return results;

            var live = new List<BaseTarget>();
            foreach (var t in targets)
            {
                // Choose picks one candidate for the system type. A target with no chosen
                // candidate is kept in targets so the read-back loop below reports it.
                t.Choice = SystemBaseRules.Choose(t.SystemType, t.Candidates);
                if (t.Choice.Chosen == null) continue;
                // Instances is keyed by the equipment element id string, which is the same key
                // Choose returns in EquipmentElementId.
                t.BaseInstanceId = t.Instances[t.Choice.Chosen.EquipmentElementId];
                if (BaseIs(SystemOf(t.TrunkId), t.BaseInstanceId))
                {
                    // The model already holds this base, so nothing is assigned.
                    t.AssignedBy = 0;
                    continue;
                }
                live.Add(t);
            }
            // The transaction is opened only when some system still needs a base, so a model that
            // already holds every base is left unmodified.
            if (live.Count > 0)
            {
                // The flag is set before Start, so a transaction that later fails still shows as
                // having run.
                _baseTransactionRan = true;
                using (var baseTransaction = new Transaction(_doc, BaseTransactionName))
                {
                    // The failure collector is tied to this transaction before it starts, so
                    // failures raised during the assignments are gathered by it.
                    _baseCollector = FidelityFailureCollector.Install(baseTransaction);
                    baseTransaction.Start();
                    try
                    {
                        // Each AssignBase opens its own sub-transactions inside this transaction.
                        // A null result, meaning every strategy was refused, does not stop the
                        // other systems.
                        foreach (var t in live) t.AssignedBy = AssignBase(t);
                        // If the commit fails, results is still empty at this point, so the caller
                        // gets no results and systemIds is left untouched.
                        if (!StrictParameterWrite.CommitOrRollBack(baseTransaction, _ledger)) return results;
                    }
                    catch
                    {
                        // An unexpected exception rolls the transaction back if it is still open
                        // and is then rethrown, so the assignments never stay half-applied.
                        if (baseTransaction.GetStatus() == TransactionStatus.Started)
                            baseTransaction.RollBack();
                        throw;
                    }
                }
            }

            // data maps a terminal index to the ids of the systems it reads as belonging to, and
            // carryingIds comes back through the out parameter.
            var data = CollectTerminalMembership(targets, terminals, out var carryingIds);
            // Counts terminals asked to connect, e.g. four terminals with two holding a segment
            // gives 2.
            int networkCarryingTerminals = terminals.Count(x => x.ConnectSegment != null);
            foreach (var t in targets)
            {
                var mech = SystemOf(t.TrunkId);
                // If the system can no longer be read, the id that was recorded when the targets
                // were collected is used.
                string sysId = mech == null ? t.SystemId : mech.Id.GetValue().ToString();
                string baseId = BaseEquipmentIdOf(mech);
                // Lists every distinct equipment reference on the system, e.g.
                // "network.equipment[0], network.equipment[2]". With no references it falls back
                // to "network.equipment".
                string scope = t.References.Count == 0 ? "network.equipment" : string.Join(", ", t.References.Values.Distinct());
                // No candidate could be chosen. The refusal carries Choose's Problem text, and the
                // result entry has empty flows and zero terminals.
                if (t.Choice.Chosen == null)
                {
                    _ledger.AddRow(sysId, "system.base_equipment", null, baseId, null, null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        scope + ": the equipment is connected to system " + sysId + " but " + "cannot be made its base equipment: " + t.Choice.Problem,
                        sysId, scope, "system.base_equipment", null, baseId, null, null, null);
                    results.Add(new {
                        systemId = sysId,
                        baseEquipmentId = baseId,
                        baseConnectorId = default(int?),
                        flowLps = default(double?),
                        terminalFlowSumLps = default(double?),
                        terminalCount = 0
                    });
                    continue;
                }
                // Holds everything the rules check needs: the expected and actual base, the
                // attempt messages, and the count of terminals connected to the network.
                var facts = new SystemBaseFacts
                {
                    SystemId = sysId,
                    Reference = t.References[t.Choice.Chosen.EquipmentElementId],
                    ExpectedBaseEquipmentId = t.BaseInstanceId.GetValue().ToString(),
                    ActualBaseEquipmentId = baseId,
                    Attempts = t.Attempts,
                    NetworkConnectedTerminals = networkCarryingTerminals
                };
                // ReadSystemFlow and ReadTrunkFlow fill the flow fields of facts, and Check then
                // raises any mismatch those facts show into the ledger.
                ReadSystemFlow(mech, facts, terminals, data);
                ReadTrunkFlow(t, facts);
                SystemBaseRules.Check(_ledger, facts);
                // The attempt messages become a warning even when a later strategy succeeded, e.g.
                // step 1 was refused and step 2 assigned the base.
                if (t.Attempts != null)
                    AddWarning(warnings, "system base (" + facts.Reference + "): " + t.Attempts);
                // A trunk flow that could not be read is only a warning here and does not raise a
                // refusal.
                if (facts.TrunkFlowProblem != null)
                    AddWarning(warnings, "system base (" + facts.Reference + "): trunk flow not read (verify-only): " + facts.TrunkFlowProblem);

                // When the flow could not be read, both flow values are null rather than zero.
                results.Add(new {
                    systemId = sysId,
                    baseEquipmentId = baseId,
                    baseConnectorId = (int?)t.Choice.Chosen.ConnectorId,
                    assignedBy = t.AssignedBy,
                    flowLps = facts.FlowReadable ? (double?)facts.SystemFlowLps : null,
                    terminalFlowSumLps = facts.FlowReadable ? (double?)facts.TerminalFlowSumLps : null,
                    terminalCount = facts.TerminalCount,
                    networkConnectedTerminals = facts.NetworkConnectedTerminals,
                    listedTerminalCount = facts.ListedTerminalCount,
                    trunkDuctId = (string)facts.TrunkDuctId,
                    trunkFlowLps = (double?)facts.TrunkFlowLps,
                    trunkEndConnectorFlowLps = (double?)facts.TrunkEndConnectorFlowLps,
                    baseReadBack = true
                });
            }

            // Builds one membership entry for each terminal asked to connect, so it can be checked
            // against the systems that carry the network.
            var membership = new List<TerminalMembership>();
            foreach (var spec in terminals)
            {
                if (spec.ConnectSegment == null) continue;
                var m = new TerminalMembership
                {
                    TerminalElementId = spec.InstanceId == null ? null : spec.InstanceId.GetValue().ToString(),
                    Reference = $"terminals[{spec.Index}]",
                    ConnectSegmentId = spec.ConnectSegment.Id,
                    RequestedLps = spec.RequestedLps
                };
                // A terminal with no entry in data keeps an empty BaseSystemIds list.
                if (data.TryGetValue(spec.Index, out var bases))
                    m.BaseSystemIds.AddRange(bases);
                membership.Add(m);
            }
            SystemBaseRules.CheckTerminalMembership(_ledger, membership, carryingIds);

            // The system ids the network actually carried, in segment order.
            // Collected here so a refusal anywhere above leaves the caller's list
            // empty rather than holding a partial set.
            systemIds.Clear();
            // Removes duplicates by numeric id, e.g. segments A and B in system 7 and segment C in
            // system 9 give ["7", "9"].
            var seenSystems = new HashSet<long>();
            foreach (var spec in segments)
            {
                // Segments whose duct cannot be resolved, or that belong to no system, add
                // nothing.
                var dSystem = ResolveDuct(spec)?.MEPSystem;
                if (dSystem == null) continue;
                if (seenSystems.Add(dSystem.Id.GetValue()))
                    systemIds.Add(dSystem.Id.GetValue().ToString());
            }
            return results;
        }

        /// <summary>
        /// Groups the equipment connections by the mechanical system of the duct they join, turning
        /// each piece of equipment into a base candidate for that system.
        /// </summary>
        private List<BaseTarget> CollectBaseTargets(List<EquipmentSpec> equipment, List<EquipmentConnectionResult> connections)
        {
            var bySystem = new Dictionary<long, BaseTarget>();
            var ordered = new List<BaseTarget>();
            foreach (var c in connections)
            {
                // Results that are not connected or lack a connector or segment are skipped
                // silently, because VerifyConnections has already reported them.
                if (!c.Connected || c.ConnectorId == null || c.Segment == null) continue;
                var spec = equipment.FirstOrDefault(e => string.Equals(e.Id, c.EquipmentId, StringComparison.Ordinal));
                // A result with no matching spec, or whose spec has no instance, cannot be a base
                // and is skipped.
                if (spec == null || spec.InstanceId == null) continue;
                string eqId = spec.InstanceId.GetValue().ToString();
                string reference = $"network.equipment[{spec.Index}]";
                var curve = ResolveDuct(c.Segment);
                var connector = EquipmentConnector(spec.InstanceId, c.ConnectorId.Value);
                MechanicalSystem mech = null;
                try { mech = curve?.MEPSystem as MechanicalSystem; }
                catch (Exception ex) when (IsRevitRefusal(ex)) { mech = null; }
                // When the duct is unresolved, mech is null as well, so the message then gives the
                // no-mechanical-system reason.
                if (curve == null || connector == null || mech == null)
                {
                    _ledger.AddRow(eqId, "system.base_equipment", eqId, null, null, null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        reference + " (equipment '" + spec.Id + "', segment '" + c.SegmentId + "'): the equipment is connected but " +
                        (mech == null ? "the duct is in no mechanical system (give system_type_name), so the equipment cannot be its base." : "its connector or the duct could not be read back from the committed model, so the system's base cannot be set."),
                        eqId, reference, "system.base_equipment", eqId, null, null, null, null);
                    continue;
                }
                long sysKey = mech.Id.GetValue();
                // The first equipment found on a system creates the target and makes its own duct
                // the trunk. Later equipment on the same system reuses that trunk.
                if (!bySystem.TryGetValue(sysKey, out var target))
                {
                    target = new BaseTarget
                    {
                        TrunkId = curve.Id,
                        SystemId = sysKey.ToString(),
                        SystemType = SystemTypeNameOf(mech)
                    };
                    bySystem[sysKey] = target;
                    ordered.Add(target);
                }
                // The direction stays null when Revit refuses the read, and the candidate is still
                // added.
                string direction = null;
                try { direction = connector.AssignedFlowDirection.ToString(); }
                catch (Exception ex) when (IsRevitRefusal(ex)) { direction = null; }
                target.Candidates.Add(new BaseCandidate
                {
                    EquipmentElementId = eqId,
                    ConnectorId = c.ConnectorId.Value,
                    AssignedDirection = direction
                });
                // Keyed by equipment id, so the same equipment listed twice on one system
                // overwrites these maps but adds two candidates.
                target.Instances[eqId] = spec.InstanceId;
                target.References[eqId] = reference;
            }
            return ordered;
        }

        /// <summary>
        /// Gives the system type enum's name, or null when Revit refuses the read.
        /// </summary>
        private static string SystemTypeNameOf(MechanicalSystem mech)
        {
            try { return mech.SystemType.ToString(); }
            catch (Exception ex) when (IsRevitRefusal(ex)) { return null; }
        }

        /// <summary>
        /// Assigns a system its chosen equipment as base, reporting the strategy
        /// that produced it; null when every strategy is refused. A system whose
        /// base already reads back as the equipment is 0. Otherwise (1) set
        /// BaseEquipmentConnector; failing that, (2) disconnect the equipment from
        /// the trunk, set the connector, and reconnect. A step passes only when
        /// BaseEquipment reads back as the equipment; the messages of refused steps
        /// are kept as the target's attempts.
        /// </summary>
        private int? AssignBase(BaseTarget t)
        {
            var attempts = new List<string>();
            var eqId = t.BaseInstanceId;
            int connectorId = t.Choice.Chosen.ConnectorId;
            int? assignedBy = null;

            // The base is read again here, and if the model already holds it the result is 0 and
            // no sub-transaction is opened.
            if (BaseIs(SystemOf(t.TrunkId), eqId))
                assignedBy = 0;
            else if (TryBaseStep("step 1 (BaseEquipmentConnector)", attempts, () =>
            {
                    // Each strategy returns null on success or a reason for failure. TryBaseStep
                    // turns that into a commit or a rollback.
                    var mech = SystemOf(t.TrunkId);
                    var connector = EquipmentConnector(eqId, connectorId);
                    if (mech == null) return "the trunk is in no mechanical system.";
                    if (connector == null) return $"equipment connector id {connectorId} was not found.";
                    // Setting the connector is not trusted on its own. The base is read back from
                    // a freshly fetched system before step 1 passes.
                    mech.BaseEquipmentConnector = connector;
                    if (!BaseIs(SystemOf(t.TrunkId), eqId))
                        return "BaseEquipmentConnector was set but BaseEquipment is " + (BaseEquipmentIdOf(SystemOf(t.TrunkId)) ?? "still empty") + ".";
                    return null;
                }))
                    assignedBy = 1;
            else if (TryBaseStep("step 2 (disconnect, set, reconnect)", attempts, () =>
            {
                    // Step 2 runs only when step 1 was rolled back, so it starts from the model as
                    // it was before step 1.
                    var connector = EquipmentConnector(eqId, connectorId);
                    if (connector == null) return $"equipment connector id {connectorId} was not found.";
                    // The trunk-side connector's id is kept so it can be found again after the
                    // disconnect.
                    var trunkConnector = JoinedConnectorOf(connector, t.TrunkId);
                    if (trunkConnector == null) return "the equipment connector is not joined to the trunk any more.";
                    int trunkConnectorId = trunkConnector.Id;
                    connector.DisconnectFrom(trunkConnector);
                    // The system is read through the trunk again after the disconnect, and the
                    // step fails if the trunk has dropped out of every mechanical system.
                    var mech = SystemOf(t.TrunkId);
                    if (mech == null) return "the trunk is in no mechanical system once the equipment is disconnected.";
                    mech.BaseEquipmentConnector = connector;
                    // Both connectors are fetched again by id after the base is set, and the step
                    // fails if either cannot be found.
                    connector = EquipmentConnector(eqId, connectorId);
                    trunkConnector = (_doc.GetElement(t.TrunkId) as MEPCurve)?.ConnectorManager?.Lookup(trunkConnectorId);
                    if (connector == null || trunkConnector == null)
                        return "a connector could not be found again after the base was set.";
                    connector.ConnectTo(trunkConnector);
                    // Regenerates before reading back, so IsConnected and BaseEquipment reflect
                    // the reconnection.
                    _doc.Regenerate();
                    if (!connector.IsConnected)
                        return "the equipment connector is not connected to the trunk after reconnecting.";
                    if (!BaseIs(SystemOf(t.TrunkId), eqId))
                        return "BaseEquipment is " + (BaseEquipmentIdOf(SystemOf(t.TrunkId)) ?? "empty") + " after reconnecting.";
                    return null;
                }))
                    assignedBy = 2;

            // Joins refused steps, e.g. "step 1 (...): reason | step 2 (...): reason"; null when
            // no step was refused.
            t.Attempts = attempts.Count == 0 ? null : string.Join(" | ", attempts);
            // This is null only when both strategies were refused, and the caller stores it as
            // AssignedBy.
            return assignedBy;
        }

        /// <summary>
        /// Runs one strategy in a sub-transaction and commits it only when the
        /// strategy reports no problem. A problem or a refusal rolls the
        /// sub-transaction back and records the reason.
        /// </summary>
        private bool TryBaseStep(string label, List<string> attempts, Func<string> body)
        {
            // The sub-transaction nests inside the base transaction, so one refused strategy is
            // undone without losing other systems' assignments.
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    string problem = body();
                    // A commit that reports any status other than Committed counts as a failed
                    // step, just as a returned problem does.
                    if (problem == null && sub.Commit() == TransactionStatus.Committed)
                        return true;
                    attempts.Add(label + ": " + (problem ?? "the sub-transaction did not commit."));
                }
                catch (Exception ex) when (IsRevitRefusal(ex))
                {
                    // Only Revit refusals are recorded here. Any other exception leaves this
                    // method and reaches the base transaction's handler, which rolls everything
                    // back.
                    attempts.Add(label + ": " + ex.GetType().Name + ": " + ex.Message);
                }
                // The sub-transaction is rolled back both after a reported problem and after a
                // refusal, but only while it is still open.
                if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                return false;
            }
        }

        /// <summary>The connector on the duct that a piece of equipment's connector is joined to.</summary>
        private static Connector JoinedConnectorOf(Connector equipmentConnector, ElementId trunkId)
        {
            // Returns the first connector in the refs that the duct owns, which is the duct-side
            // end of the join, or null when none is found.
            foreach (Connector remote in equipmentConnector.AllRefs.Cast<Connector>())
            {
                if (remote.Owner == null) continue;
                if (remote.Owner.Id.GetValue() != trunkId.GetValue()) continue;
                return remote;
            }
            return null;
        }
    }
}
