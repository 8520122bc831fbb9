/*
 * Reads a built ventilation network back from the committed model and compares it with the
 * request, recording a row and any raised mismatch in the shared `_ledger` for each check. For
 * flows, `CollectTerminalMembership` first maps each terminal index to the ids of the base systems
 * its connectors reach. `ReadSystemFlow` then uses that map to sum member-terminal flows next to
 * the system's own flow. `ReadTrunkFlow` and `ReadBackFlows` check the trunk and terminal flows.
 * For systems, `ApplySystemLabel` checks the type and writes the label in its own transaction;
 * `RereadSystemLabelAfterBase` repeats the checks after later transactions, and
 * `VerifySystemNames` compares names. `ResolveTerminalSymbol` picks an air-terminal type only by
 * an unambiguous name, otherwise throwing with the available types listed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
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
        /// <summary>
        /// Reads the mechanical system's flow next to the flows of the terminals that are
        /// members of it: a given flow_lps counts as given, and a terminal without one
        /// counts with the flow its family type reports.
        /// </summary>
        private void ReadSystemFlow(MechanicalSystem mech, SystemBaseFacts facts,
            List<TerminalSpec> terminals, Dictionary<int, List<string>> members)
        {
            // `FlowReadable` is cleared first so that every early exit (no system, an unreadable
            // terminal, a Revit refusal) leaves the facts marked unreadable; only the final
            // assignment sets it true.
            facts.FlowReadable = false;
            if (mech == null)
            {
                facts.FlowProblem = "the trunk is in no mechanical system.";
                return;
            }
            try
            {
                // The id is turned into a decimal string because the membership lists built by
                // `CollectTerminalMembership` hold system ids in that form.
                long systemId = mech.Id.GetValue();
                int listed = 0;
                bool listingAvailable = true;
                try
                {
                    // Counts the duct terminals Revit itself lists as elements of the system,
                    // independently of the request, so this count can sit beside the
                    // membership-based count below.
                    foreach (object o in mech.Elements)
                    {
                        var fi = o as FamilyInstance;
                        if (fi?.Category != null
                            && fi.Category.Id.GetValue() == (long)BuiltInCategory.OST_DuctTerminal)
                        {
                            listed++;
                        }
                    }
                }
                catch (Exception ex) when (IsRevitRefusal(ex)) { listingAvailable = false; }
                // Null rather than zero when Revit refused the listing, so "could not list" is
                // never read as "no terminals listed".
                facts.ListedTerminalCount = listingAvailable ? (int?)listed : null;

                string wanted = systemId.ToString();
                double summed = 0.0;
                int counted = 0;
                int defaulted = 0;
                foreach (TerminalSpec term in terminals)
                {
                    // A terminal is skipped without a count when its instance id is null, it no
                    // longer resolves to a valid `FamilyInstance`, or the membership map does not
                    // place it in this system.
                    var fi = term.InstanceId == null ? null : _doc.GetElement(term.InstanceId) as FamilyInstance;
                    if (fi == null || !fi.IsValidObject
                        || !members.TryGetValue(term.Index, out List<string> systemsOfTerminal)
                        || !systemsOfTerminal.Contains(wanted))
                    {
                        continue;
                    }
                    counted++;
                    // A requested flow wins over the model's value. For example, two member
                    // terminals asking 50 and 75 L/s sum to 125 L/s, whatever their families
                    // report.
                    if (term.RequestedLps.HasValue)
                    {
                        summed += term.RequestedLps.Value;
                        continue;
                    }
                    Parameter p = fi.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                    // One member terminal with neither a requested flow nor a double flow
                    // parameter makes the whole sum unusable. The method returns with
                    // `FlowReadable` still false rather than report a partial sum.
                    if (p == null || p.StorageType != StorageType.Double)
                    {
                        facts.FlowProblem = "terminal " + fi.Id.GetValue()
                            + " gave no flow_lps and has no readable "
                            + BuiltInParameter.RBS_DUCT_FLOW_PARAM + ".";
                        return;
                    }
                    // `defaulted` counts the terminals whose flow came from the model rather than
                    // the request, so a matching sum can be told apart from one built on family
                    // defaults.
                    defaulted++;
                    // The parameter holds Revit's internal cubic feet per second; it is converted
                    // so the sum is in L/s like the requested values (1 ft³/s is about 28.32 L/s).
                    summed += ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(p.AsDouble());
                }

                // The system flow is read only after the loop, so an unreadable terminal returns
                // before any system-flow fact is written. The raw internal value is kept beside
                // the L/s value.
                double systemFlowFeet = mech.GetFlow();
                facts.SystemFlowRawInternal = systemFlowFeet;
                facts.SystemFlowLps = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(systemFlowFeet);
                facts.TerminalFlowSumLps = summed;
                facts.TerminalCount = counted;
                facts.TerminalsWithoutFlow = defaulted;
                facts.FlowReadable = true;
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                // A Revit refusal anywhere above ends here with its message as the problem. Facts
                // already assigned, such as `ListedTerminalCount`, stay as they were.
                facts.FlowProblem = ex.Message;
            }
        }

        /// <summary>
        /// Which terminals are in which of the base systems, read from the MODEL, so
        /// "which terminals does this base cover" is a fact and not the claim
        /// "because this network grew the trunk".
        /// </summary>
        private Dictionary<int, List<string>> CollectTerminalMembership(
            List<BaseTarget> targets, List<TerminalSpec> terminals, out List<string> baseSystemIds)
        {
            // The base system ids are returned in the order first met, each at most once.
            baseSystemIds = new List<string>();
            var membership = new Dictionary<int, List<string>>();
            // Every terminal index gets an entry up front, so a terminal in no base system maps to
            // an empty list rather than being absent. `ReadSystemFlow` then skips it through the
            // `Contains` test and not a failed lookup.
            foreach (TerminalSpec term in terminals)
            {
                membership[term.Index] = new List<string>();
            }
            foreach (BaseTarget target in targets)
            {
                // A target whose trunk is in no mechanical system adds nothing. Targets sharing
                // one system are handled once, so no system id is appended twice to a terminal's
                // list.
                MechanicalSystem mech = SystemOf(target.TrunkId);
                if (mech == null)
                {
                    continue;
                }
                long systemId = mech.Id.GetValue();
                string systemKey = systemId.ToString();
                if (baseSystemIds.Contains(systemKey))
                {
                    continue;
                }
                baseSystemIds.Add(systemKey);
                foreach (TerminalSpec term in terminals)
                {
                    var fi = term.InstanceId == null ? null : _doc.GetElement(term.InstanceId) as FamilyInstance;
                    // Membership is decided from the terminal's connectors in the model (see
                    // `TerminalIsInSystem`), not from which trunk the network grew.
                    if (fi != null && fi.IsValidObject && TerminalIsInSystem(fi, systemId))
                    {
                        membership[term.Index].Add(systemKey);
                    }
                }
            }
            return membership;
        }

        private static bool TerminalIsInSystem(FamilyInstance terminal, long systemId)
        {
            // Only HVAC-domain connectors count. A connector matches when its own `MEPSystem` has
            // the id, or else when a joined connector belongs to an `MEPCurve` in that system. A
            // Revit refusal on either read just leaves that check unmatched.
            foreach (Connector c in ConnectorsOf(terminal))
            {
                if (c.Domain != Domain.DomainHvac)
                {
                    continue;
                }
                try
                {
                    MEPSystem s = c.MEPSystem;
                    if (s != null && s.Id.GetValue() == systemId)
                    {
                        return true;
                    }
                }
                catch (Exception ex) when (IsRevitRefusal(ex)) { }
                // An unconnected connector has nothing to follow, so only its own system was
                // tested.
                if (!c.IsConnected)
                {
                    continue;
                }
                foreach (Connector other in c.AllRefs.Cast<Connector>())
                {
                    try
                    {
                        // Only owners that are `MEPCurve`s are checked. Any other owner yields
                        // null here and is passed over.
                        MEPSystem s = (other.Owner as MEPCurve)?.MEPSystem;
                        if (s != null && s.Id.GetValue() == systemId)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex) when (IsRevitRefusal(ex)) { }
                }
            }
            // Also reached when the terminal has no HVAC connector at all.
            return false;
        }

        /// <summary>The flow the equipment pushes into the trunk, read at the trunk end.</summary>
        private void ReadTrunkFlow(BaseTarget t, SystemBaseFacts facts)
        {
            // Two flows are recorded: the flow at the connector the equipment connector reaches on
            // the trunk, and the trunk duct's flow parameter. A missing equipment connector or
            // join stops before either is set; a missing parameter leaves only the connector flow.
            try
            {
                Connector eq = EquipmentConnector(t.BaseInstanceId, t.Choice.Chosen.ConnectorId);
                if (eq == null)
                {
                    facts.TrunkFlowProblem = "equipment connector id " + t.Choice.Chosen.ConnectorId + " was not found.";
                    return;
                }
                // `JoinedConnectorOf` looks for the connector on the trunk duct joined to `eq`;
                // null means the base and trunk are not connected.
                Connector reached = JoinedConnectorOf(eq, t.TrunkId);
                if (reached == null)
                {
                    facts.TrunkFlowProblem = "the base connector is not joined to the trunk duct.";
                    return;
                }
                // The trunk id is recorded only once the join is confirmed, so a failed join
                // reports no trunk.
                facts.TrunkDuctId = t.TrunkId.GetValue().ToString();
                // `Connector.Flow` is also in internal cubic feet per second, converted the same
                // way as the parameter below.
                facts.TrunkEndConnectorFlowLps = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(reached.Flow);

                var trunk = _doc.GetElement(t.TrunkId) as MEPCurve;
                Parameter p = trunk?.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                if (p == null || p.StorageType != StorageType.Double)
                {
                    facts.TrunkFlowProblem = "the trunk duct has no readable " + BuiltInParameter.RBS_DUCT_FLOW_PARAM + ".";
                    return;
                }
                facts.TrunkFlowLps = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(p.AsDouble());
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                facts.TrunkFlowProblem = ex.Message;
            }
        }

        /// <summary>
        /// Reads every flow the fabricator wrote back from the committed model.
        ///
        /// The flow is read back in the parameter's INTERNAL unit (cubic feet per second)
        /// and converted to L/s once for the comparison.
        /// </summary>
        private void ReadBackFlows()
        {
            // The parameter's enum name doubles as the ledger field for every row written here.
            string field = BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString();
            foreach (PendingFlow f in _flows)
            {
                string elementId = f.ElementId.GetValue().ToString();
                var fi = _doc.GetElement(f.ElementId) as FamilyInstance;
                // A deleted or invalid instance is treated like a missing or non-double parameter.
                // It gets a failed row with a null actual value and a READBACK_MISMATCH.
                Parameter p = fi?.IsValidObject == true ? fi.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM) : null;
                if (p == null || p.StorageType != StorageType.Double)
                {
                    _ledger.AddRow(elementId, field, f.RequestedLps, null, "L/s", null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        field + " cannot be read back from the committed terminal.",
                        elementId, f.Reference, field, f.RequestedLps, null, "L/s");
                    continue;
                }
                double feet = p.AsDouble();
                double lps = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(feet);
                // With a requested value, `CheckNumber` compares it in L/s with what was read,
                // also passing the raw internal value. Without one, the family default is recorded
                // as an assumed value instead of being compared.
                if (f.RequestedLps.HasValue)
                {
                    _ledger.CheckNumber(elementId, field, f.RequestedLps.Value, lps, feet, "L/s",
                        FidelityQuantity.Other, null, f.Reference);
                }
                else
                {
                    _ledger.AssumedDefault(elementId, field, lps, "L/s",
                        f.Reference + " was not given (strict:false): the family type's default flow "
                        + WriteFidelity.Invariant(lps) + " L/s was kept.", f.Reference);
                }
            }
            // Hands over the (element id, field) pair of every flow marked `Written`; the loop
            // above has added a row for each one it could resolve.
            _ledger.RequireRows(_flows.Where(f => f.Written)
                .Select(f => (f.ElementId.GetValue().ToString(), field)));
        }

        /// <summary>
        /// The name asked for on the network, stamped on every MEP system the built ducts
        /// belong to. Runs only when <see cref="_ledger"/> has no refusal, and reads every
        /// write BACK from the model.
        ///
        /// Nothing is written when nothing is wanted: a system that cannot take a label is
        /// reported, and never turns into a claim that the label attached to the network.
        /// </summary>
        /// <param name="info">The request, for the label wanted.</param>
        /// <param name="segments">The segments built, for the systems they ended up in.</param>
        /// <param name="requestedSystemTypeId">
        /// The MEPSystem type the network was built with, or null when none was given. When
        /// non-null, every distinct MEPSystem the ducts belong to must now read back with
        /// that type.
        /// </param>
        /// <returns>True when the system label was written and read back on every system.</returns>
        private bool ApplySystemLabel(
            Models.MEP.DuctNetworkCreationInfo info, List<SegmentSpec> segments,
            ElementId requestedSystemTypeId)
        {
            if (_ledger.HasRefusal)
            {
                // The network did not commit. Stamping a system that ISN'T the model's
                // would be a claim the network exists; the refusal already names the problem.
                return false;
            }

            // Collects each distinct system the built ducts now belong to, keeping segment order.
            // The id set stops a system shared by many segments from being listed twice, and
            // segments with no system add nothing.
            var systems = new List<MEPSystem>();
            var added = new HashSet<long>();
            foreach (SegmentSpec seg in segments)
            {
                MEPSystem system = ((MEPCurve)ResolveDuct(seg))?.MEPSystem;
                if (system != null && added.Add(system.Id.GetValue()))
                {
                    systems.Add(system);
                }
            }

            // The type check runs even when no label is wanted. A null or invalid id means no type
            // was requested, and then no type rows are added.
            if (requestedSystemTypeId != null && requestedSystemTypeId != ElementId.InvalidElementId)
            {
                string wantedTypeId = requestedSystemTypeId.GetValue().ToString();
                foreach (MEPSystem system in systems)
                {
                    string systemId = system.Id.GetValue().ToString();
                    ElementId typeId = system.GetTypeId();
                    bool hasType = typeId != null && typeId != ElementId.InvalidElementId;
                    string actualTypeId = hasType ? typeId.GetValue().ToString() : null;
                    // Ids are compared as ordinal decimal strings. A system with no type gives
                    // null, which never equals the wanted id, so it counts as a mismatch.
                    bool match = string.Equals(wantedTypeId, actualTypeId, StringComparison.Ordinal);
                    _ledger.AddRow(systemId, "systemTypeId", wantedTypeId, actualTypeId, null, null, match);
                    if (!match)
                    {
                        _ledger.Raise("READBACK_MISMATCH",
                            "system type: the network was built with MechanicalSystemType "
                                + wantedTypeId + ", and its MEPSystem " + systemId + " is of type "
                                + (actualTypeId ?? "(none)") + ".",
                            systemId, "systemTypeId", "systemTypeId", wantedTypeId, actualTypeId);
                    }
                }
            }

            // With no label wanted this returns false after the type checks, meaning "not
            // labelled" rather than a failure.
            if (!SystemLabels.Wanted(info.SystemLabel))
            {
                return false;
            }
            if (systems.Count == 0)
            {
                // Refused loudly rather than reporting "attached" for nothing.
                _ledger.AddRow(null, SystemLabels.ParameterName, info.SystemLabel, null, null, null, false);
                _ledger.Raise("READBACK_MISMATCH",
                    "system_label '" + info.SystemLabel + "' could not be written: no MEPSystem"
                    + " is associated with the created ducts (a network needs a system type to form one).",
                    null, "systemLabel", SystemLabels.ParameterName, info.SystemLabel);
                return false;
            }
            if (_ledger.HasRefusal)
            {
                // A READBACK_MISMATCH raised just above (a system type that did not stick):
                // return before touching the transaction.
                return false;
            }

            // The flag is set before the transaction starts, so it is true even when that
            // transaction later rolls back or throws.
            _baseTransactionRan = true;
            using (var tx = new Transaction(_doc, LabelTransactionName))
            {
                tx.Start();
                try
                {
                    // All systems are written first, then every write is verified against the
                    // model, and only then does `CommitOrRollBack` decide the transaction's fate
                    // and the return value.
                    var writes = new StrictWriteSet();
                    foreach (MEPSystem system in systems)
                    {
                        StrictParameterWrite.SetTextByGuid(writes, _ledger, system,
                            SystemLabels.ParameterGuid, SystemLabels.ParameterName, "systemLabel",
                            info.SystemLabel);
                    }
                    StrictParameterWrite.Verify(_doc, writes, _ledger);
                    return StrictParameterWrite.CommitOrRollBack(tx, _ledger);
                }
                catch (Exception)
                {
                    // Rolls back only if the transaction is still open, since `CommitOrRollBack`
                    // may already have ended it. The exception is rethrown so the caller still
                    // sees it.
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        tx.RollBack();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the system type and the system label back once more after the post-build
        /// transactions (label, system base): Revit may have re-formed or merged the
        /// network's systems in between.
        /// </summary>
        private void RereadSystemLabelAfterBase(
            Models.MEP.DuctNetworkCreationInfo info, List<SegmentSpec> segments,
            ElementId requestedSystemTypeId)
        {
            // After any refusal nothing is re-read, so a failed build gains no further rows here.
            if (_ledger.HasRefusal)
            {
                return;
            }
            bool labelWanted = SystemLabels.Wanted(info.SystemLabel);
            // Uses the same decimal-string form as `ApplySystemLabel`, so its rows compare the
            // same way.
            string wantedTypeId = requestedSystemTypeId != null && requestedSystemTypeId != ElementId.InvalidElementId
                ? requestedSystemTypeId.GetValue().ToString()
                : null;
            // With neither a type nor a label requested there is nothing to re-check and no row is
            // added.
            if (!labelWanted && wantedTypeId == null)
            {
                return;
            }

            // Systems are gathered again from the ducts as they are now, since they may differ
            // from those `ApplySystemLabel` saw.
            var systems = new List<MEPSystem>();
            var added = new HashSet<long>();
            foreach (SegmentSpec seg in segments)
            {
                MEPSystem system = ((MEPCurve)ResolveDuct(seg))?.MEPSystem;
                if (system != null && added.Add(system.Id.GetValue()))
                {
                    systems.Add(system);
                }
            }

            // The ".afterBase" suffix keeps these rows apart from the first read's fields in the
            // ledger.
            string labelField = SystemLabels.ParameterName + ".afterBase";
            string typeField = "systemTypeId.afterBase";
            // No system is a failure only when a label was wanted; a type-only request returns
            // without a row.
            if (systems.Count == 0)
            {
                if (!labelWanted)
                {
                    return;
                }
                _ledger.AddRow(null, labelField, info.SystemLabel, null, null, null, false);
                _ledger.Raise("READBACK_MISMATCH",
                    "system_label '" + info.SystemLabel + "': after the post-build transactions (label, system base)"
                    + " no MEPSystem is associated with the created ducts, so the label is not in the model.",
                    null, "systemLabel", labelField, info.SystemLabel);
                return;
            }

            foreach (MEPSystem system in systems)
            {
                string systemId = system.Id.GetValue().ToString();
                if (wantedTypeId != null)
                {
                    ElementId typeId = system.GetTypeId();
                    string actualTypeId = typeId == null || typeId == ElementId.InvalidElementId
                        ? null
                        : typeId.GetValue().ToString();
                    bool match = string.Equals(wantedTypeId, actualTypeId, StringComparison.Ordinal);
                    _ledger.AddRow(systemId, typeField, wantedTypeId, actualTypeId, null, null, match);
                    if (!match)
                    {
                        _ledger.Raise("READBACK_MISMATCH",
                            "system type after the post-build transactions (label, system base): the network was built"
                                + " with MechanicalSystemType " + wantedTypeId + ", and its MEPSystem " + systemId
                                + " is now of type " + (actualTypeId ?? "(none)") + ".",
                            systemId, "systemTypeId", typeField, wantedTypeId, actualTypeId);
                    }
                }
                if (labelWanted)
                {
                    // The label is read by the shared parameter's GUID. A missing or non-string
                    // parameter reads as null, so it cannot match a requested label.
                    Parameter p = system.get_Parameter(SystemLabels.ParameterGuid);
                    string actualLabel = p != null && p.StorageType == StorageType.String ? p.AsString() : null;
                    bool match = string.Equals(info.SystemLabel, actualLabel, StringComparison.Ordinal);
                    _ledger.AddRow(systemId, labelField, info.SystemLabel, actualLabel, null, null, match);
                    if (!match)
                    {
                        _ledger.Raise("READBACK_MISMATCH",
                            "system_label '" + info.SystemLabel + "': after the post-build transactions (label, system base)"
                                + " MEPSystem " + systemId + " carries "
                                + (actualLabel == null ? "no " + SystemLabels.ParameterName : "'" + actualLabel + "'")
                                + " (Revit re-formed or merged the system there).",
                            systemId, "systemLabel", labelField, info.SystemLabel, actualLabel);
                    }
                }
            }
        }

        /// <summary>
        /// What to say when the labelling post-transaction could not run for a reason the
        /// label BINDING (not its value) explains. The binding is looked up by the label's
        /// GUID, never by its reported name, and checked to be an instance binding on
        /// category OST_DuctSystem.
        /// </summary>
        private string LabelBindingProblem() => LabelBindingProblem(_doc);

        /// <summary>
        /// Gathers three facts from the document and leaves the wording to
        /// `SystemLabels.BindingProblem`: whether the shared parameter exists by GUID, whether its
        /// binding is an instance binding, and which categories it is bound to.
        /// </summary>
        internal static string LabelBindingProblem(Document doc)
        {
            SharedParameterElement binding =
                SharedParameterElement.Lookup(doc, SystemLabels.ParameterGuid);
            Definition definition = binding?.GetDefinition();
            Binding map = definition == null ? null : doc.ParameterBindings[definition];
            // The category list is empty, never null, when the parameter, its definition or its
            // binding is missing. It is also collected for a non-instance binding, whose kind is
            // passed separately.
            List<long> categoryIds = map is ElementBinding bound && bound.Categories != null
                ? bound.Categories.Cast<Category>().Select(c => c.Id.GetValue()).ToList()
                : new List<long>();
            return SystemLabels.BindingProblem(
                binding != null, map is InstanceBinding, categoryIds, (long)BuiltInCategory.OST_DuctSystem);
        }

        /// <summary>
        /// Reports when the MEPSystem Revit named the network is not system_name.
        ///
        /// Revit keeps system names unique: when that name is taken, the system that comes
        /// out carries a different one. Read it back from the model.
        /// </summary>
        private void VerifySystemNames(
            Models.MEP.DuctNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            if (string.IsNullOrWhiteSpace(info.SystemName))
            {
                return;   // Revit generated the name; there is nothing to compare
            }

            // Same distinct-system collection as the label methods: one entry per system id, in
            // segment order.
            var systems = new List<MEPSystem>();
            var added = new HashSet<long>();
            foreach (SegmentSpec seg in segments)
            {
                MEPSystem system = ((MEPCurve)ResolveDuct(seg))?.MEPSystem;
                if (system != null && added.Add(system.Id.GetValue()))
                {
                    systems.Add(system);
                }
            }
            // With no system the mismatch is raised without a row, since there is no system id to
            // put on one.
            if (systems.Count == 0)
            {
                _ledger.Raise("SYSTEM_NAME_MISMATCH",
                    "system_name '" + info.SystemName + "' could not be applied: no MEPSystem"
                    + " is associated with the created ducts.", null, "systemName", "MEPSystem.Name", info.SystemName);
                return;
            }

            foreach (MEPSystem system in systems)
            {
                string systemId = system.Id.GetValue().ToString();
                // Ordinal and case-sensitive, so "Supply 1" and "supply 1" differ. Every system is
                // compared, so a network spanning two systems always raises at least one mismatch,
                // as both cannot carry the same name.
                bool match = string.Equals(system.Name, info.SystemName, StringComparison.Ordinal);
                _ledger.AddRow(systemId, "MEPSystem.Name", info.SystemName, system.Name, null, null, match);
                if (!match)
                {
                    _ledger.Raise("SYSTEM_NAME_MISMATCH",
                        "system_name '" + info.SystemName + "' was requested, but this network's"
                        + " MEPSystem " + systemId + " is named '" + system.Name + "' "
                        + $"({systems.Count} system(s) span the network; Revit keeps system names unique).",
                        systemId, "systemName", "MEPSystem.Name", info.SystemName, system.Name);
                }
            }
        }

        /// <summary>
        /// Names listed in a no-match message: bounded, so one refusal cannot become a wall
        /// of text, but never the useless "you must pick one" without the choices.
        /// </summary>
        private static string CandidateSymbolNames(List<FamilySymbol> candidates)
        {
            // Unnamed types are dropped and each entry reads "Family: Type". `Distinct` removes
            // repeated strings before `Take` caps the list, so `names.Count` is the number shown,
            // not the number loaded.
            var names = candidates
                .Where(s => !string.IsNullOrEmpty(s.Name))
                .Select(s => s.FamilyName + ": " + s.Name)
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            // Reached when no terminal type is loaded or every one lacks a name.
            if (names.Count == 0)
            {
                return "No FamilySymbol elements exist under category OST_DuctTerminal in the document.";
            }
            // The count in the message is the count shown. For example, three distinct types give
            // "(first 3)".
            return "Available air terminal (OST_DuctTerminal) types as \"Family: Type\" (first "
                + names.Count + "), any of which is accepted verbatim: " + string.Join(" | ", names);
        }

        /// <summary>
        /// Resolves a terminal's family type from the model. Without a name, the document's
        /// only air terminal type is used (with a warning); with several loaded, one must be named.
        ///
        /// The name given is always tried verbatim first as a type name. Failing that, the
        /// recovery paths MUST be unique, and they are reported, never silent:
        /// <list type="bullet">
        /// <item><description>"Family: Type".</description></item>
        /// <item><description>A FAMILY name matching exactly one loaded type. A family's name repeats
        /// across its types, so a family name is never used when more than one type of that
        /// family is loaded: the tool will not choose between them.</description></item>
        /// </list>
        /// A name that matches several of those, or none, is refused with the list of what
        /// the document does have.
        /// </summary>
        private FamilySymbol ResolveTerminalSymbol(TerminalSpec term, List<string> warnings)
        {
            // Collected fresh on every call, so types loaded since the last call are seen.
            List<FamilySymbol> symbols =
                new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .ToList();

            if (!string.IsNullOrWhiteSpace(term.FamilyTypeName))
            {
                // The name is trimmed, and every comparison below ignores case.
                string wanted = term.FamilyTypeName.Trim();

                // 1. The name as given: a type name, or an exact "Family: Type".
                List<FamilySymbol> sameName = symbols.Where(
                    s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                // A type name carried by several loaded types is refused, listing them as
                // "Family: Type" so the caller can pick one.
                if (sameName.Count > 1)
                {
                    throw new ArgumentException(
                        $"network.terminals[{term.Index}].family_type_name '{wanted}' is a type name shared by "
                        + $"{sameName.Count} loaded types, so it is ambiguous and this tool will not pick one. "
                        + CandidateSymbolNames(sameName));
                }
                FamilySymbol symbol = sameName.FirstOrDefault();
                // An exact type-name match is returned without a warning when only one type
                // carries that name.
                if (symbol != null)
                {
                    return symbol;
                }
                // The separator must be exactly colon and space. For example, "Supply Diffuser:
                // 600x600" matches family "Supply Diffuser" with type "600x600".
                symbol = symbols.FirstOrDefault(
                    s => string.Equals(s.FamilyName + ": " + s.Name, wanted, StringComparison.OrdinalIgnoreCase));
                if (symbol != null)
                {
                    AddWarning(warnings,
                        $"network.terminals[{term.Index}].family_type_name '{wanted}' matched by "
                        + $"'Family: Type'; using family '{symbol.FamilyName}' type '{symbol.Name}'.");
                    return symbol;
                }

                // 2. A FAMILY name, taken only when it is unique: a family's name repeats
                //    across its loaded types, but its (family name, type name) pair does not.
                List<FamilySymbol> sameFamily = symbols.Where(
                    s => string.Equals(s.FamilyName, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                // A family with one loaded type is unambiguous, so it is used, but with a warning
                // naming the type chosen.
                if (sameFamily.Count == 1)
                {
                    AddWarning(warnings,
                        $"network.terminals[{term.Index}].family_type_name '{wanted}' is a FAMILY name, not a "
                        + $"type name; that family has exactly one loaded type, so '{sameFamily[0].Name}' was used. "
                        + "Pass \"Family: Type\" to be explicit.");
                    return sameFamily[0];
                }
                // Two or more types of the same family are refused, listing up to `MaxCandidates`
                // of their type names so the caller can pick one.
                if (sameFamily.Count > 1)
                {
                    throw new ArgumentException(
                        $"network.terminals[{term.Index}].family_type_name '{wanted}' is a FAMILY name with "
                        + $"{sameFamily.Count} loaded types, so it is ambiguous and this tool will not pick one. "
                        + "Pass one of these type names, or \"" + wanted + ": <type>\": "
                        + string.Join(", ", sameFamily.Select(s => s.Name).Take(MaxCandidates)));
                }

                // 3. Nothing matched. Every air terminal family type this document HAS is
                //    named, so the caller can act on the refusal.
                throw new ArgumentException(
                    $"network.terminals[{term.Index}].family_type_name '{wanted}': no air terminal FamilySymbol "
                    + "matches it by type name, by \"Family: Type\", or by family name (category OST_DuctTerminal). "
                    + CandidateSymbolNames(symbols));
            }

            // With no name given, a single loaded type is used with a warning. Zero or several
            // types throw, and for zero the candidate text states that none exist.
            if (symbols.Count == 1)
            {
                AddWarning(warnings,
                    $"network.terminals[{term.Index}]: no family_type_name given; used the document's ONLY "
                    + $"air terminal family type '{symbols[0].Name}'. Name it explicitly if that is not what you meant.");
                return symbols[0];
            }

            throw new ArgumentException(
                $"network.terminals[{term.Index}].family_type_name is required here: the document contains "
                + $"{symbols.Count} air terminal family types, so there is no unambiguous default and this "
                + "tool does not pick one for you. " + CandidateSymbolNames(symbols));
        }
    }
}
