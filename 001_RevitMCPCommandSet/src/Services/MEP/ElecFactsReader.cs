/*
 * Sorts requested element ids by kind and collects electrical facts into the shared RawFactsInput.
 * Circuits and wires are read here directly. Conduit and cable-tray runs and electrical fittings
 * become seeds for a PeCurveWalk, which runs once after every id is sorted. Devices are read
 * through PeFactsRead.DeviceOf, which also fills a list of circuits. Circuits named directly and
 * circuits gathered from devices are merged, kept once per id and added in ascending id order.
 * Reads that throw Revit or .NET argument or invalid-operation exceptions become null fields or
 * warnings rather than stopping the whole read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    internal sealed class ElecFactsReader
    {
        private readonly Document _doc;
        /// <summary>
        /// Every result, missing id and unsupported id is appended to this object; the reader
        /// returns nothing itself.
        /// </summary>
        private readonly RawFactsInput _input;

        public ElecFactsReader(Document doc, RawFactsInput input) { _doc = doc; _input = input; }

        // One selection check shared with the reader, so an element the reader cannot consume is
        // named at selection time instead of coming back as "unsupportedCategory".
        public static bool Accepts(Element el)
        {
            if (el is Wire || el is ElectricalSystem || el is Conduit || el is CableTray) return true;
            if (!(el is FamilyInstance)) return false;
            // A null category name refuses the element, just as Read needs a non-null category
            // before it treats an element as a fitting or device.
            string category = PeFactsRead.CategoryName(el);
            return category != null && (PeFactsRead.ElecFittingCategories.Contains(category)
                || PeFactsRead.ElecDeviceCategories.Contains(category));
        }

        public void Read(IList<long> ids, int max)
        {
            PeCurveWalk walk = new PeCurveWalk(_doc, _input, null);
            Dictionary<long, ElectricalSystem> circuits = new Dictionary<long, ElectricalSystem>();
            List<ElectricalSystem> fromMembers = new List<ElectricalSystem>();

            // Distinct makes a repeated id handled once, so a wire or device asked for twice is
            // not added twice.
            foreach (long requested in ids.Distinct())
            {
                Element el = _doc.GetElement(ElementIdCompat.New(requested));
                // Invariant culture keeps the reported id string independent of the thread's
                // culture.
                string asked = requested.ToString(CultureInfo.InvariantCulture);
                if (el == null) { _input.MissingIds.Add(asked); continue; }

                // Check order matters: the Wire test comes before the MEPCurve test, since WireOf
                // treats a Wire as an MEPCurve and it would otherwise be sent to the curve walk.
                if (el is ElectricalSystem circuit) { circuits[circuit.Id.GetValue()] = circuit; continue; }
                if (el is Wire wire) { _input.Wires.Add(WireOf(wire)); continue; }
                // Curves whose CurveDomainOf is null fall through to the category checks and, if
                // none match, are reported as unsupported.
                if (el is MEPCurve route && PeFactsRead.CurveDomainOf(route) != null) { walk.SeedCurve(route); continue; }

                string category = PeFactsRead.CategoryName(el);
                if (el is FamilyInstance inst && category != null && PeFactsRead.ElecFittingCategories.Contains(category)) { walk.SeedFitting(inst); continue; }
                // Devices can bring circuits with them: DeviceOf is given fromMembers, and
                // whatever it adds there is merged into the circuit set after the walk.
                if (el is FamilyInstance device && category != null && PeFactsRead.ElecDeviceCategories.Contains(category))
                { _input.Devices.Add(PeFactsRead.DeviceOf(_doc, device, null, fromMembers)); continue; }

                // Elements with no category are still reported, under the literal "(no category)".
                _input.UnsupportedIds.Add(new KeyValuePair<string, string>(asked, el.Category != null ? el.Category.Name : "(no category)"));
            }

            // The walk runs once, after every seed is in; max is passed straight through and is
            // not used elsewhere in this method.
            walk.Run(max);
            foreach (ElectricalSystem es in fromMembers)
                if (!circuits.ContainsKey(es.Id.GetValue())) circuits[es.Id.GetValue()] = es;
            // Ascending id order makes the output independent of the order ids were requested in;
            // the Any check skips circuits already present in _input.Circuits.
            foreach (ElectricalSystem es in circuits.Values.OrderBy(c => c.Id.GetValue()))
                if (!_input.Circuits.Any(c => c.Id == es.Id.GetValue())) _input.Circuits.Add(CircuitOf(es));
        }

        /// <summary>
        /// Only Revit's and .NET's InvalidOperationException and ArgumentException count as
        /// unreadable values; any other exception propagates out of Read.
        /// </summary>
        private static bool Revit(Exception ex) =>
            ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is InvalidOperationException
            || ex is Autodesk.Revit.Exceptions.ArgumentException || ex is ArgumentException;

        /// <summary>
        /// Unlike the explicit try blocks in CircuitOf, a failure here yields null with no warning
        /// recorded.
        /// </summary>
        private static T? Field<T>(Func<T> read) where T : struct
        {
            try { return read(); } catch (Exception ex) when (Revit(ex)) { return null; }
        }

        /// <summary>
        /// Only a boxed double passes; a null entry or a value of another type becomes null rather
        /// than throwing.
        /// </summary>
        private static double? Dbl(object o) => o is double d ? d : (double?)null;
        /// <summary>
        /// Returns the "name" entry only when the value is a string-keyed dictionary; null or any
        /// other shape gives null.
        /// </summary>
        private static string NameIn(object o) =>
            (o is Dictionary<string, object> node && node.TryGetValue("name", out object n)) ? n as string : null;

        private RawCircuit CircuitOf(ElectricalSystem es)
        {
            List<string> warnings = new List<string>();
            // The payload always contains every key, so the indexers below do not throw; an
            // unreadable value is already null, with its reason in warnings.
            Dictionary<string, object> r = ElectricalCircuitReader.Read(es, warnings);
            RawCircuit t = new RawCircuit
            {
                Id = es.Id.GetValue(),
                Name = r["name"] as string,
                SystemType = r["systemType"] as string,
                PanelId = r["panelId"] is long p ? (long?)p : null,
                PanelName = r["panelName"] as string,
                CircuitNumber = r["circuitNumber"] as string,
                RatingA = Dbl(r["ratingA"]), VoltageV = Dbl(r["voltageV"]),
                ApparentLoadVA = Dbl(r["apparentLoadVA"]), LengthMm = Dbl(r["lengthMm"]),
                Poles = r["poles"] is int poles ? (int?)poles : null,
                CableTypeName = NameIn(r.TryGetValue("cableType", out object ct) ? ct : null),
                CableSizeName = NameIn(r.TryGetValue("cableSize", out object cs) ? cs : null),
            };
            try { t.LoadName = es.LoadName; } catch (Exception ex) when (Revit(ex)) { warnings.Add("loadName: null - " + ex.GetType().Name + ": " + ex.Message); }
            t.StartSlot = Field(() => es.StartSlot);
            try { t.SlotIndex = es.SlotIndex; } catch (Exception ex) when (Revit(ex)) { warnings.Add("slotIndex: null - " + ex.GetType().Name + ": " + ex.Message); }
            t.Ways = Field(() => es.Ways);
            // Null members are skipped, and a member list that fails part way keeps the ids read
            // before the failure.
            try { foreach (Element m in ((MEPSystem)es).Elements) if (m != null) t.MemberIds.Add(m.Id.GetValue()); }
            catch (Exception ex) when (Revit(ex)) { warnings.Add("members: unread - " + ex.GetType().Name + ": " + ex.Message); }
            t.WireTypeName = PeFactsRead.Reading(_doc, es, "RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM")?.ElementName;
            // Warnings are copied only at the end, so those from the payload and those from the
            // steps above all reach ReadWarnings.
            foreach (string w in warnings) t.ReadWarnings.Add(w);
            return t;
        }

        private RawWire WireOf(Wire w)
        {
            RawWire r = new RawWire { Id = w.Id.GetValue(), TypeName = _doc.GetElement(w.GetTypeId())?.Name };
            // A failed WiringType read leaves the field unset and adds no warning.
            try { r.WiringType = w.WiringType.ToString(); } catch (Exception ex) when (Revit(ex)) { }
            ElementId view = w.OwnerViewId;
            // Wires not owned by a view carry InvalidElementId and get no view fields.
            if (view != null && view != ElementId.InvalidElementId) { r.OwnerViewId = view.GetValue(); r.OwnerViewName = _doc.GetElement(view)?.Name; }
            int vertices = 0;
            // If the count cannot be read, vertices stays 0 so no vertex is attempted, and
            // VertexCountUnread marks the list as incomplete rather than empty.
            try { vertices = w.NumberOfVertices; }
            catch (Exception ex) when (Revit(ex)) { r.VertexCountUnread = true; r.ReadWarnings.Add("NumberOfVertices: " + ex.Message); }
            for (int i = 0; i < vertices; i++)
            {
                // Each vertex is read on its own. With 4 vertices and GetVertex(2) failing,
                // Vertices holds 3 points and UnreadVertexIndices holds 2, so the points can be
                // matched back to their indices.
                try { r.Vertices.Add(MepFactsReader.Raw(w.GetVertex(i))); }
                catch (Exception ex) when (Revit(ex)) { r.UnreadVertexIndices.Add(i); r.ReadWarnings.Add("GetVertex(" + i + "): " + ex.Message); }
            }
            // Only the connectors that MepFactsReader.PhysicalConnectors returns become ends.
            foreach (Connector c in MepFactsReader.PhysicalConnectors(((MEPCurve)w).ConnectorManager))
                r.Ends.Add(PeFactsRead.ConnectorOf(_doc, c, w, null));
            return r;
        }
    }
}
