/*
 * Predicts, without touching the model, whether a duct-system step and an accessory-placement step
 * would be accepted, returning a dry-run fidelity envelope for each. Predict resolves the wanted
 * classification and walks each listed device and the optional base equipment through
 * PredictDevice. It then compares merge networks and runs the same provenance and label checks the
 * real run makes. PredictDevice reads connectors from a live instance, or from the family a
 * planned step would place (through Resolve and the shared connector cache), and hands them to
 * SystemConnectorRules. PredictAccessory checks a placement on a planned host duct, and Live and
 * NetworkClassification supply connector and network facts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// R76 dry run for make_duct_system: would the named devices' mechanical connectors carry
    /// the named system classification, and would the writes (label, provenance) succeed?
    ///
    /// Where the run would still decide (a device whose family nests families, so its connector
    /// set was not fully read), the answer says the call is accepted and names that as a warning.
    /// </summary>
    internal static class MepIrSystemPredictor
    {
        public static object Predict(Document doc, MepIrStepInfo step,
            IReadOnlyDictionary<int, KeyValuePair<string, JObject>> plan,
            FamilyConnectorCache cache)
        {
            var p = step.Params;
            // The domain is trimmed and compared case-insensitively, and a missing domain counts
            // as empty, so any step not marked mechanical returns null rather than an envelope.
            if (!string.Equals(((string)p["domain"] ?? "").Trim(), "mechanical",
                    StringComparison.OrdinalIgnoreCase)) return null; // out of scope; leave it unpredicted

            // Every refusal in both predictions is raised on this one strict ledger, and the
            // envelope built from it at the end reports them.
            var ledger = new FidelityLedger(strict: true);
            var warnings = new List<string>();
            var devices = new List<object>();

            string wanted = SystemConnectorRules.ClassificationOf((string)p["systemType"]);
            string stepRef = "steps[" + step.Step + "]";
            // A null classification means systemType was not one of the three accepted kinds. The
            // refusal is raised here, and every later device and network check is skipped, but
            // provenance and label parsing still run below.
            if (wanted == null)
                ledger.Raise("READBACK_MISMATCH", stepRef + ": R76 dry run: system_type '" + (string)p["systemType"]
                             + "' is not supply_air, return_air or exhaust_air, so the run refuses it.",
                             null, "systemType", "connector.systemClassification", true, false);

            JArray rawNetworks = p["mergeNetworks"] as JArray;
            // An empty mergeNetworks array counts as not merging. The flag is passed to each
            // device's rule check and to the joined-by-step note.
            bool merging = rawNetworks != null && rawNetworks.Count > 0;

            // Number tokens become their text through ToString, so 12345 and "12345" resolve
            // alike. The reference index is read from devices.Count before each Add, so the first
            // entry is named elementIds[0].
            if (wanted != null)
                foreach (string token in (p["elementIds"] as JArray ?? new JArray()).Select(t =>
                         t.Type == JTokenType.String ? t.Value<string>() : t.ToString()).ToList())
                    devices.Add(PredictDevice(doc, token, "elementIds[" + devices.Count + "]", false, wanted,
                        merging, plan, cache, ledger, warnings));
            string baseEquipmentId = (string)p["baseEquipmentId"];
            // The base equipment is added after the members, so it is always the last entry in the
            // devices list.
            if (!string.IsNullOrWhiteSpace(baseEquipmentId) && wanted != null)
                devices.Add(PredictDevice(doc, baseEquipmentId, "baseEquipmentId", true, wanted, merging,
                    plan, cache, ledger, warnings));

            foreach (JToken nt in (p["mergeNetworks"] as JArray ?? new JArray()))
            {
                // Entries that are not strings, and every entry when the classification was
                // refused, are skipped silently.
                if (wanted == null || nt.Type != JTokenType.String) continue;
                var net = AtomicRunRules.NetworkOf(nt.Value<string>(), plan);
                // Only networks planned by build_duct_network are compared. A
                // NetworkClassification of null (type not found) raises no warning.
                if (net.Tool != "build_duct_network") continue;
                string networkClass = NetworkClassification(doc, net.NetworkSystemTypeId, net.NetworkSystemTypeName);
                // A class mismatch is only a warning: the step is still accepted, and the other
                // network stays a system of its own.
                if (networkClass != null && !string.Equals(networkClass, wanted, StringComparison.Ordinal))
                    warnings.Add(stepRef + ".mergeNetworks '" + nt + "': R76 dry run: that network is a " + networkClass
                                 + " system and this one " + wanted + ": the merge would leave it a Revit system "
                                 + "of its own (MergeSystems).");
            }

            // Parsing what the run parses too: a bad provenance refuses before anything is written,
            // and a wanted label that cannot be bound is reported as a missing parameter.
            string parseError = null;
            // Only ArgumentException is caught, and its message becomes the envelope's Error.
            // Anything already raised on the ledger before the throw stays in the answer.
            try
            {
                var creation = ((JToken)p).ToObject<MepSystemCreationInfo>();
                new ProvenanceWriter(doc, ledger).Prepare(creation.Provenance, "provenance");
                // The label binding is checked only when a label is actually wanted, so an unbound
                // parameter costs nothing for a step that sets no label.
                if (SystemLabels.Wanted(creation.SystemLabel))
                {
                    string labelProblem = BuildDuctNetworkEventHandler.LabelBindingProblem(doc);
                    if (labelProblem != null)
                        ledger.Raise("PARAM_MISSING", stepRef + ": R76 dry run: system_label was given but " + labelProblem
                                     + ", so the run cannot write it to the system. Run bind_shared_parameters first.",
                                     null, "systemLabel", SystemLabels.ParameterName, creation.SystemLabel);
                }
            }
            catch (ArgumentException ex) { parseError = ex.Message; }

            // Txn is null and DryRun true because no transaction was opened. Error carries only
            // the parse failure, while device refusals live on the ledger.
            var fidelity = new FidelityEnvelope(ledger)
            {
                DryRun = true,
                Txn = null,
                Error = parseError,
            };
            fidelity.AddWarnings(warnings);
            fidelity.Extras["predicted"] = true;
            // The plan extras carry the classification, which is null when refused, and one
            // anonymous status object per device in input order.
            fidelity.Extras["plan"] = new { systemClassification = wanted, devices };
            return fidelity.Complete();
        }

        /// <summary>
        /// One device's prediction: did its connector set carry the wanted classification, and a
        /// Base Equipment's straight connector (an adopted member may keep whatever it is).
        /// </summary>
        private static object PredictDevice(Document doc, string token, string reference, bool isBase,
            string classification, bool merging, IReadOnlyDictionary<int, KeyValuePair<string,
            JObject>> plan, FamilyConnectorCache cache, FidelityLedger ledger, List<string> warnings)
        {
            // DeviceOf resolves the token against the plan. A Problem means the token names
            // nothing usable, which the run would refuse, so it is raised as a refusal here.
            var d = AtomicRunRules.DeviceOf(token, plan);
            string label = reference + " '" + token + "'";
            if (d.Problem != null)
            {
                ledger.Raise("READBACK_MISMATCH", "R76 dry run: " + d.Problem,
                             null, reference, "connector.systemClassification", true, false);
                return new { element = token, status = "unresolved", reason = d.Problem };
            }

            List<SystemConnectorFact> connectors;
            string source;
            // An element kind names something already in the model. Its connectors are read live
            // rather than from a family.
            if (d.Kind == "element")
            {
                long id;
                // A token that does not parse as a number, or names a non-family instance, ends up
                // with a null connector manager below.
                var instance = long.TryParse(token, out id)
                    ? doc.GetElement(ElementIdCompat.New(id)) as FamilyInstance : null;
                var cm = instance?.MEPModel?.ConnectorManager;
                // A missing element is only a warning here, because the run itself refuses the
                // unknown id.
                if (cm == null)
                {
                    warnings.Add(label + ": R76 dry run: no connector-bearing family instance has that id, so "
                                 + "its membership is not predicted (the run refuses an unknown id).");
                    return new { element = token, status = "not_predicted", reason = "no such element" };
                }
                // Connectors are sorted by Id before numbering, so the index each fact gets is
                // stable between calls.
                connectors = ConnectorOrdering.ById(cm.Connectors.Cast<Connector>(), c => c.Id)
                    .Select((c, i) => Live(c, i)).ToList();
                source = "live element " + token;
            }
            else
            {
                FamilySymbol symbol;
                // Resolve signals every failure with ArgumentException. Each becomes a warning
                // here, because the placing step is the one that refuses it.
                try { symbol = Resolve(doc, d); }
                catch (ArgumentException ex)
                {
                    warnings.Add(label + ": R76 dry run: its family type does not resolve (" + ex.Message
                                 + "); the step that places it refuses it.");
                    return new { element = token, status = "not_predicted", reason = "family type unresolved" };
                }
                var read = FamilyConnectorReader.Read(doc, symbol, cache);
                if (read.Unreadable != null)
                {
                    warnings.Add(label + ": R76 dry run: '" + symbol.FamilyName + ": " + symbol.Name
                                 + "' connectors cannot be read (" + read.Unreadable + "), so its membership is not predicted.");
                    return new { element = token, status = "not_predicted", reason = read.Unreadable };
                }
                // Family readings carry no Connected value, unlike Live, since nothing is placed
                // yet.
                connectors = read.Connectors.Select(f => new SystemConnectorFact
                    { Index = f.Index, Domain = f.Domain, Classification = f.Classification, Direction = f.Direction }).ToList();
                source = "family '" + symbol.FamilyName + ": " + symbol.Name + "'" + (read.HasNested ? " (nests families)" : "");
                // The merging flag is passed as false here, and the method returns early, so no
                // joined-by-step note is produced for a nesting family.
                if (read.HasNested)
                {
                    // A nested family's own connectors are not read, so its outer reading is the
                    // wrong basis for a refusal: the answer warns rather than refusing an accepted call.
                    string wouldBe = isBase
                        ? SystemConnectorRules.Base(classification, connectors, false, label).Problem
                        : SystemConnectorRules.Member(classification, connectors, false, label).Problem;
                    if (wouldBe != null)
                        warnings.Add("R76 dry run: " + wouldBe + " The family also nests families whose connectors "
                                     + "are not read, so this is not refused here.");
                    // When the outer connectors alone would be refused, the status is
                    // not_predicted, otherwise ok, and no ledger entry is raised.
                    return new { element = token, status = wouldBe == null ? "ok" : "not_predicted", connectors = source };
                }
            }
            // Exactly one of proposed and harvested is set, chosen by isBase. The problem and the
            // count for the note are read from that one.
            SystemBasePlan proposed = isBase ? SystemConnectorRules.Base(classification, connectors, merging, label) : null;
            SystemMemberPlan harvested = isBase ? null : SystemConnectorRules.Member(classification, connectors, merging, label);
            string problem = isBase ? proposed.Problem : harvested.Problem;
            if (problem != null)
            {
                ledger.Raise("READBACK_MISMATCH", "R76 dry run: " + problem,
                             null, reference, "connector.systemClassification", true, false);
                return new { element = token, status = "refused", connectors = source };
            }
            // The candidate count (base) or harvest count (member) is passed with the joining
            // step, so the rules can say whether the planned step's joins suffice.
            string note = SystemConnectorRules.JoinedByStepNote(d.JoinedByStep, merging,
                isBase ? proposed.Candidates.Count : harvested.Harvest.Count, d.Step, label, classification);
            if (note != null) warnings.Add("R76 dry run: " + note);
            return new { element = token, status = "ok", connectors = source };
        }

        /// <summary>
        /// One planned accessory's prediction: is its placement on the planned host duct (named by
        /// the placing step's id) one the run could act on, does its family type resolve, and would
        /// its provenance and labels be written. What only the built host shows stays for the run.
        /// </summary>
        public static object PredictAccessory(Document doc, MepIrStepInfo step,
            IReadOnlyDictionary<int, KeyValuePair<string, JObject>> plan)
        {
            var p = step.Params;
            string hostRef = (string)p["hostDuctId"];
            // Only hosts named by a step reference are predicted here. A literal duct id returns
            // null.
            if (!AtomicRunRules.IsStepRef(hostRef)) return null; // literal host: the run's own dry run answers

            // This conversion sits outside the try, so a failure while binding the parameters is
            // not turned into a refusal.
            var info = ((JToken)p).ToObject<MepAccessoryInsertionInfo>();
            var ledger = new FidelityLedger(strict: true);
            var warnings = new List<string>();
            string refusal = null;
            try
            {
                // A missing domain compares as empty, so it is refused like any other non-duct
                // value.
                if ((info.Domain ?? "").Trim().ToLowerInvariant() != "duct")
                    throw new ArgumentException("domain must be \"duct\" (got '" + info.Domain
                                                + "'). Pipe accessories are not built by this tool.");
                string placement = AccessoryRules.Placement(info.Placement);
                // A null Mark is allowed and leaves Mark unset, but a present, blank one is
                // refused.
                if (info.Mark != null && string.IsNullOrWhiteSpace(info.Mark))
                    throw new ArgumentException("mark must not be blank; omit it to leave Mark unset.");

                var host = AtomicRunRules.PlannedSegmentOf(hostRef, plan);
                if (host.Problem != null) throw new ArgumentException(host.Problem);
                // The placement is checked against the planned segment's end points (FromMm to
                // ToMm) using the station or XY point the step gives.
                string whereNot = AccessoryRules.PlannedHostProblem(placement, info.StationMm, info.AtXyMm,
                    host.FromMm, host.ToMm, "'" + hostRef + "'");
                if (whereNot != null) throw new ArgumentException(whereNot);

                string otherRef = info.OtherDuctId;
                // A literal otherDuctId is not checked here. Only a planned one is looked up
                // against the plan.
                if (AtomicRunRules.IsStepRef(otherRef))
                {
                    var other = AtomicRunRules.PlannedSegmentOf(otherRef, plan);
                    if (other.Problem != null) throw new ArgumentException(other.Problem);
                    // Equal Step and Id means both references name the same planned segment, which
                    // would make the duct its own partner.
                    if (other.Step == host.Step && other.Id == host.Id)
                        throw new ArgumentException("otherDuctId names the host duct itself.");
                    // Slope of the other duct matters only for at_connector placements, so other
                    // placements skip it.
                    string otherSlope = placement == "at_connector"
                        ? AccessoryRules.SlopeProblem(other.FromMm, other.ToMm, "otherDuctId '" + otherRef + "'")
                        : null;
                    if (otherSlope != null) throw new ArgumentException(otherSlope);
                }

                string symbolProblem = MepPlacement.Refusal(
                    InsertMepAccessoryEventHandler.ResolveAccessorySymbol(doc, info.FamilyTypeId, info.FamilyTypeName));
                if (symbolProblem != null) throw new ArgumentException(symbolProblem);

                // The write support steps the run would refuse decide an accepted placement too,
                // so a wrong one is refused here rather than left as a predicted success.
                new ProvenanceWriter(doc, ledger).Prepare(info.Provenance, "provenance");
                new LabelWriter(doc, ledger).Prepare(info.Labels, "labels");

                // This warning is added on every accepted prediction, since the built host's ends
                // and sizes can only be checked by the run.
                warnings.Add("R76 dry run: insert_mep_accessory is checked against the planned host " + hostRef
                             + " (geometry, family type, provenance); what only the built host shows "
                             + "(an open end a fitting took, the connector sizes) is checked by the run.");
            }
            catch (ArgumentException ex) { refusal = ex.Message; }

            // Unlike Predict, no plan extras are attached. The envelope reports only the refusal,
            // the ledger and the warnings.
            var fidelity = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Error = refusal };
            fidelity.AddWarnings(warnings);
            fidelity.Extras["predicted"] = true;
            return fidelity.Complete();
        }

        /// <summary>One placed connector's telling facts.</summary>
        private static SystemConnectorFact Live(Connector c, int index)
        {
            // Only HVAC connectors get a classification, direction and connected state. Other
            // domains keep just their domain and index.
            var f = new SystemConnectorFact { Index = index, Domain = c.Domain.ToString() };
            if (c.Domain == Domain.DomainHvac)
            {
                // Each property is read in its own try, so one that throws leaves its field unset
                // without losing the others.
                try { f.Classification = c.DuctSystemType.ToString(); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                try { f.Direction = c.AssignedFlowDirection.ToString(); }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                            || ex is Autodesk.Revit.Exceptions.InvalidOperationException) { }
                try { f.Connected = c.IsConnected; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            return f;
        }

        /// <summary>The placed family type the planned device would be placed with, by the place tools' own rules.</summary>
        private static FamilySymbol Resolve(Document doc, AtomicRunRules.PlannedDevice d)
        {
            // Equipment follows the equipment resolver's rules. Everything else is looked up among
            // duct terminal types.
            if (d.Kind == "equipment")
                return EquipmentSymbolResolver.Resolve(doc, d.FamilyTypeId, d.FamilyTypeName, d.Category);

            var terminals = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_DuctTerminal).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();
            // A given type id takes precedence over any name. A non-numeric or unknown id is
            // refused, with no fallback to the name.
            if (!string.IsNullOrWhiteSpace(d.FamilyTypeId))
            {
                long id;
                var byId = long.TryParse(d.FamilyTypeId.Trim(), out id)
                    ? terminals.FirstOrDefault(s => s.Id.GetValue() == id) : null;
                if (byId == null) throw new ArgumentException("no air terminal type has id '" + d.FamilyTypeId + "'");
                return byId;
            }
            string wanted = (d.FamilyTypeName ?? "").Trim();
            if (wanted.Length == 0) throw new ArgumentException("the placing step names no family type");
            // Names are matched in three tiers, "Family: Type", then type name, then family name,
            // each used only when the previous found nothing. A family name shared by two types
            // gives "names 2 air terminal types".
            var match = terminals.Where(s => string.Equals(s.FamilyName + ": " + s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 0)
                match = terminals.Where(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 0)
                match = terminals.Where(s => string.Equals(s.FamilyName, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count != 1)
                throw new ArgumentException(match.Count == 0
                    ? "no air terminal type is '" + wanted + "'"
                    : "'" + wanted + "' names " + match.Count + " air terminal types");
            return match[0];
        }

        /// <summary>The classification a created or found network would have, or null when that is not yet known.</summary>
        private static string NetworkClassification(Document doc, string typeId, string typeName)
        {
            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();
            MechanicalSystemType t = null;
            long id;
            // A type id that is non-numeric, not just empty, also falls through to the name
            // lookup, which then uses typeName.
            if (!string.IsNullOrWhiteSpace(typeId) && long.TryParse(typeId.Trim(), out id))
                t = types.FirstOrDefault(x => x.Id.GetValue() == id);
            else
                t = types.FirstOrDefault(x => string.Equals(x.Name, (typeName ?? "").Trim(),
                    StringComparison.OrdinalIgnoreCase));
            // A type not found by either route gives null, so the caller treats its classification
            // as not yet known.
            return t == null ? null : EquipmentJoinRules.NetworkClassification(t.SystemClassification.ToString());
        }
    }
}
