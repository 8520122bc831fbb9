/*
 * Turns Revit elements into plain raw records for the query service: category names, curve
 * domains, neighbour kinds, single named parameters, connectors, placed devices, hosts and MEP
 * systems. DeviceOf is the main path. It fills a RawDevice, calls HostOf, and runs ConnectorOf on
 * each physical connector, which in turn uses DomainName, SystemOf and ClassificationOf. The
 * noteSystem callback and the circuits collection hand every system and circuit met along the way
 * back to the caller, so they can later be read with SystemRecord. Each fallible Revit call is
 * wrapped in a catch filtered by Revit(), so a failed read leaves its field null rather than
 * stopping the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPCommandSet.Utils;
using DB = Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// The physical-system fact reads — Revit types in, D1 records out (pe-reads.md §3, §4.3–§4.7).
    /// Every Revit call is wrapped as the pipeline does; a member that cannot be read comes back null and
    /// is left out of the record (pe-epic §4.6) — nothing is invented. Unit conversion happens here and
    /// never at the service edge (pe-epic §5).
    /// </summary>
    internal static class PeFactsRead
    {
        // ---------------------------------------------------------------
        // unit conversion — every value read out of the model leaves in
        // a declared unit (pe-epic §5)
        // ---------------------------------------------------------------

        /// <summary>A Curve.ComputeDerivatives rate, internal (ft/ft) → mm per metre (pe-reads.md §3.3).</summary>
        public static double SlopeToMmPerM(double ratio)
            => UnitUtils.ConvertFromInternalUnits(ratio, UnitTypeId.RiseDividedBy1000Millimeters);

        /// <summary>
        /// An angle, internal radians → degrees; for example π/2 comes out as 90.
        /// </summary>
        public static double RadiansToDegrees(double radians)
            => UnitUtils.ConvertFromInternalUnits(radians, UnitTypeId.Degrees);

        /// <summary>An electrical voltage, internal (ft·lbm/(s³·A)) → volts.</summary>
        public static double ToVolts(double v) => UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Volts);

        /// <summary>An electrical load, internal (ft·lbm/s³) → volt-amperes.</summary>
        public static double ToVoltAmperes(double v) => UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.VoltAmperes);

        /// <summary>A current, internal → amperes.</summary>
        public static double ToAmperes(double v) => UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Amperes);

        /// <summary>
        /// An element's built-in category as its OST_ name, or null when there is none to name — the
        /// model reading the category off the element rather than trusting context (pe-reads.md §0).
        /// </summary>
        public static string CategoryName(Element el)
        {
            // A raw category of zero is taken to mean the element has no category to name.
            var raw = MepFactsReader.CategoryOf(el);
            if (raw == 0) return null;
            // The raw value is cast into the enum, and it can still be a number that is not a
            // member of it.
            var bic = (BuiltInCategory)(int)raw;
            // IsDefined keeps undefined numbers from reaching the record as a bare digit string;
            // such a value reads as null.
            return Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic.ToString() : null;
        }

        /// <summary>
        /// The run's curve domain, its concrete class named rather than inferred from its category;
        /// a <see cref="FlexPipe"/> counts as a pipe.
        /// </summary>
        public static string CurveDomainOf(Element el)
        {
            // The test is on the concrete class, so any element other than these four run classes
            // gives null, whatever its category.
            if (el is Pipe || el is FlexPipe) return "pipe";
            if (el is Conduit) return "conduit";
            if (el is CableTray) return "cable_tray";
            return null;
        }

        /// <summary>
        /// What kind of element a Revit call handed back is (pe-reads.md §5.2). A neighbour that cannot
        /// be placed in any group resolves to <c>other</c> rather than to nothing.
        /// </summary>
        public static string KindOfNeighbour(Element other)
        {
            // Runs are named first, so a pipe never reaches the category checks below.
            if (CurveDomainOf(other) != null) return CurveDomainOf(other);
            // Only family instances are sorted by category; any other element, such as a wall,
            // comes back as "other".
            if (other is FamilyInstance fi)
            {
                var cat = CategoryName(other);
                if (cat == null) return "other";
                // The order of these tests matters: OST_PlumbingEquipment is in both
                // EquipmentCategories and PipeDeviceCategories, and OST_ElectricalEquipment is in
                // both EquipmentCategories and ElecDeviceCategories, so both become "equipment"
                // and never "terminal".
                if (PipeFittingCategories.Contains(cat) || ElecFittingCategories.Contains(cat)) return "fitting";
                if (EquipmentCategories.Contains(cat)) return "equipment";
                if (PipeDeviceCategories.Contains(cat) || ElecDeviceCategories.Contains(cat)) return "terminal";
                return "other";
            }
            return "other";
        }

        /// <summary>
        /// Read one named parameter as its storage type names it (pe-reads.md §0), from the element's
        /// instance first and its type otherwise. A name that is not found is the absence of the reading.
        /// A number travels unconverted.
        /// </summary>
        public static RawReading Reading(Document doc, Element el, string name)
        {
            // The instance is searched first; the type is tried only when the instance lacks the
            // name and the element is a family instance with a symbol.
            var p = MepFactsReader.BuiltIn(el, name);
            var onType = false;
            if (p == null && el is FamilyInstance fi && fi.Symbol != null)
            {
                p = MepFactsReader.BuiltIn(fi.Symbol, name);
                // OnType is true only when the value came from the symbol.
                onType = p != null;
            }
            // Found on neither the instance nor the type, so the reading is absent rather than
            // empty.
            if (p == null) return null;
            var r = new RawReading { OnType = onType, Storage = p.StorageType.ToString() };
            switch (p.StorageType)
            {
                case StorageType.Double:
                    // A double or integer parameter that has no value still returns a record with
                    // Storage set and the number unset. This keeps "present but unset" apart from
                    // "absent".
                    if (p.HasValue) r.Double = p.AsDouble();
                    break;
                case StorageType.Integer:
                    if (p.HasValue) r.Integer = p.AsInteger();
                    break;
                case StorageType.String:
                    // A present string parameter always carries Text; a null string becomes "".
                    r.Text = p.AsString() ?? "";
                    break;
                case StorageType.ElementId:
                    var id = p.AsElementId();
                    // An invalid id leaves both fields unset, and the name stays null when the id
                    // resolves to no element.
                    if (id != null && id != ElementId.InvalidElementId)
                    {
                        r.ElementIdValue = id.GetValue();
                        r.ElementName = doc.GetElement(id)?.Name;
                    }
                    break;
                default:
                    // Any other storage type, such as None, is treated like a missing parameter.
                    return null;
            }
            return r;
        }

        /// <summary>
        /// The name of the level an element's own <c>RBS_START_LEVEL_PARAM</c> names, or null when it
        /// names none.
        /// </summary>
        public static string ReferenceLevelName(Document doc, Element el)
        {
            // Only the element's own parameter is read here; unlike Reading, this never falls back
            // to the type.
            var p = MepFactsReader.BuiltIn(el, "RBS_START_LEVEL_PARAM");
            // A parameter under this name that does not store an element id is ignored.
            if (p == null || p.StorageType != StorageType.ElementId) return null;
            var id = p.AsElementId();
            return id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name;
        }

        // ---------------------------------------------------------------
        // connectors (pe-reads.md §4.4)
        // ---------------------------------------------------------------

        private static bool Revit(Exception ex)
            => ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is InvalidOperationException
               || ex is Autodesk.Revit.Exceptions.ArgumentException || ex is ArgumentException;

        /// <summary>A connector's service domain as the enum names it (pe-reads.md §3, §4.4 shape rule).</summary>
        public static string DomainName(Connector c)
        {
            try
            {
                // A readable domain outside these four gives "undefined", while a failed read
                // gives null, so the two cases stay distinct.
                switch (c.Domain)
                {
                    case Domain.DomainPiping: return "piping";
                    case Domain.DomainElectrical: return "electrical";
                    case Domain.DomainHvac: return "hvac";
                    case Domain.DomainCableTrayConduit: return "cable_tray_conduit";
                    default: return "undefined";
                }
            }
            catch (Exception ex) when (Revit(ex)) { return null; }
        }

        /// <summary>The system a connector reports, unwrapped — null when Revit gives none (pe-entry §8.4).</summary>
        public static MEPSystem SystemOf(Connector c)
        {
            // A connector whose system read throws is treated the same as one with no system.
            try { return c.MEPSystem; }
            catch (Exception ex) when (Revit(ex)) { return null; }
        }

        /// <summary>
        /// A system's classification — an electrical circuit's system type, otherwise the classification
        /// of the system's type — or null when neither reads.
        /// </summary>
        public static string ClassificationOf(Document doc, MEPSystem sys)
        {
            if (sys == null) return null;
            try
            {
                // A circuit reports its ElectricalSystemType name; any other system reports the
                // classification of its MEPSystemType, and gives null when the type id does not
                // resolve to one.
                if (sys is ElectricalSystem es) return es.SystemType.ToString();
                var type = doc.GetElement(sys.GetTypeId()) as MEPSystemType;
                return type?.SystemClassification.ToString();
            }
            catch (Exception ex) when (Revit(ex)) { return null; }
        }

        /// <summary>
        /// One connector as pe-reads.md §4.4 fills it — its profile's radius or width and height, the
        /// system, and the far side of it when it is joined. Nothing here is converted: the dimensions are
        /// feet, which the service's ft keys declare; the flows and the fixture units are the model's
        /// native values.
        /// </summary>
        public static RawConnector ConnectorOf(Document doc, Connector c, Element owner, Action<MEPSystem> noteSystem)
        {
            // Domain is set before anything else because the fixture-unit and flow reads below
            // depend on it.
            var row = new RawConnector { ConnectorId = c.Id, Domain = DomainName(c),
                Origin = MepFactsReader.Raw(MepFactsReader.OriginOf(c)), Direction = MepFactsReader.DirectionOf(c) };
            try
            {
                // Round profiles carry only a radius, rectangular ones width and height, and oval
                // ones only the shape name.
                switch (c.Shape)
                {
                    case ConnectorProfileType.Round:
                        row.Shape = "round";
                        row.RadiusFt = c.Radius;
                        break;
                    case ConnectorProfileType.Rectangular:
                        row.Shape = "rect";
                        row.WidthFt = c.Width;
                        row.HeightFt = c.Height;
                        break;
                    case ConnectorProfileType.Oval:
                        row.Shape = "oval";
                        break;
                    default: break;          // invalid or unrecognised — the shape stays unreported
                }
            }
            catch (Exception ex) when (Revit(ex)) { row.Shape = null; row.WidthFt = row.HeightFt = row.RadiusFt = null; }

            // Every connector that reports a system passes it to noteSystem, so one system can be
            // noted many times and the caller must allow for repeats.
            var sys = SystemOf(c);
            if (sys != null)
            {
                row.SystemId = sys.Id.GetValue();
                var st = sys.GetTypeId();
                if (st != null && st != ElementId.InvalidElementId) row.SystemTypeId = st.GetValue();
                row.SystemClassification = ClassificationOf(doc, sys);
                noteSystem?.Invoke(sys);
            }
            // Fixture units are read only for piping connectors on family instances, and flow for
            // piping or HVAC ones; a failed read leaves the value null.
            if (row.Domain == "piping" && owner is FamilyInstance)
                try { row.AssignedFixtureUnits = c.AssignedFixtureUnits; } catch (Exception ex) when (Revit(ex)) { }
            if ((row.Domain == "piping" || row.Domain == "hvac") && owner is FamilyInstance)
                try { row.AssignedFlowCfs = c.AssignedFlow; } catch (Exception ex) when (Revit(ex)) { }

            // the far-side resolution — the first connector on the other side names the neighbour
            bool connected;
            // A connector whose connection state cannot be read is treated as unjoined and gets no
            // far side.
            try { connected = c.IsConnected; }
            catch (Exception ex) when (Revit(ex)) { connected = false; }
            if (connected)
            {
                // Only the first far-side connector is kept. If the list is empty the connected
                // ids stay null, even though the connector reports a connection.
                var far = MepFactsReader.FarSide(c, owner);
                if (far.Count > 0) { row.ConnectedId = far[0].Owner.Id.GetValue(); row.ConnectedConnectorId = far[0].Id; }
            }
            return row;
        }

        /// <summary>One device instance as pe-reads.md §7.3 and §7.4 read it, and its connectors (pe-reads.md §4.4).</summary>
        public static RawDevice DeviceOf(Document doc, FamilyInstance fi, Action<MEPSystem> noteSystem, ICollection<ElectricalSystem> circuits)
        {
            // The category is read once here and decides every category-specific branch below.
            var category = CategoryName(fi);
            // TypeName joins family and type as "Family : Type", and is null when the instance has
            // no symbol.
            var dev = new RawDevice { Id = fi.Id.GetValue(), CategoryName = category,
                TypeName = fi.Symbol != null ? fi.Symbol.FamilyName + " : " + fi.Symbol.Name : null,
                Mark = MepFactsReader.Text(fi, "ALL_MODEL_MARK"), Point = MepFactsReader.PointOf(fi),
                Provenance = MepFactsReader.ProvenanceOf(fi), Labels = MepFactsReader.LabelsOf(fi) };
            dev.SuperComponentId = fi.SuperComponent?.Id.GetValue();
            // A null sub-component list gives an empty id list rather than null.
            dev.SubComponentIds = (fi.GetSubComponentIds() ?? new List<ElementId>()).Select(x => x.GetValue()).ToList();
            dev.PlacementType = fi.Symbol?.Family?.FamilyPlacementType.ToString();
            dev.UpVector = MepFactsReader.UpOf(fi);
            dev.Host = HostOf(doc, fi);
            var lvl = MepPlacement.LevelOf(fi);
            if (lvl != null && lvl != ElementId.InvalidElementId) dev.LevelName = doc.GetElement(lvl)?.Name;
            // The elevation — the instance elevation parameter, else the free-host offset — and the
            // parameter it was found under.
            dev.OffsetFt = MepFactsReader.Raw(fi, "INSTANCE_ELEVATION_PARAM");
            // The instance elevation is tried first and the free-host offset only after it;
            // OffsetParameter records which one supplied the value, and stays null when neither
            // did.
            if (dev.OffsetFt != null) dev.OffsetParameter = "INSTANCE_ELEVATION_PARAM";
            else { dev.OffsetFt = MepFactsReader.Raw(fi, "INSTANCE_FREE_HOST_OFFSET_PARAM"); if (dev.OffsetFt != null) dev.OffsetParameter = "INSTANCE_FREE_HOST_OFFSET_PARAM"; }
            // Only the X and Y of the transform's BasisX are kept, which is the instance's
            // horizontal facing.
            try { var t = fi.GetTransform().BasisX; dev.BasisXx = t.X; dev.BasisXy = t.Y; } catch (Exception ex) when (Revit(ex)) { }
            try { dev.FacingFlipped = fi.FacingFlipped; } catch (Exception ex) when (Revit(ex)) { }
            try { dev.HandFlipped = fi.HandFlipped; } catch (Exception ex) when (Revit(ex)) { }
            foreach (var c in MepFactsReader.PhysicalConnectors(fi.MEPModel?.ConnectorManager))
            {
                var rc = ConnectorOf(doc, c, fi, noteSystem);
                dev.Connectors.Add(rc);
                // Each connector's system classification is gathered here; duplicates are removed
                // after the loop.
                if (!string.IsNullOrEmpty(rc.SystemClassification)) dev.Classifications.Add(rc.SystemClassification);
            }
            var model = fi.MEPModel;
            if (model != null)
            {
                // Circuits are read only for electrical device categories. GetElectricalSystems
                // fills SupplyCircuitIds and GetAssignedElectricalSystems fills FedCircuitIds, and
                // every circuit found is also added to the caller's collection, which gets no
                // duplicate removal here.
                if (ElecDeviceCategories.Contains(category ?? ""))
                {
                    try { foreach (var s in model.GetElectricalSystems())
                          { dev.SupplyCircuitIds.Add(s.Id.GetValue()); dev.Classifications.Add(s.SystemType.ToString()); circuits?.Add(s); } }
                    catch (Exception ex) when (Revit(ex)) { }
                    try { foreach (var s in model.GetAssignedElectricalSystems())
                          { dev.FedCircuitIds.Add(s.Id.GetValue()); circuits?.Add(s); } }
                    catch (Exception ex) when (Revit(ex)) { }
                }
            }
            // Duplicates are removed and the rest sorted by ordinal comparison, so the output is
            // stable. For example, {"PowerCircuit", "DomesticColdWater", "PowerCircuit"} becomes
            // ["DomesticColdWater", "PowerCircuit"].
            dev.Classifications = dev.Classifications.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Distinct keeps the order in which circuits were first seen; these ids are not
            // sorted.
            dev.SupplyCircuitIds = dev.SupplyCircuitIds.Distinct().ToList();
            dev.FedCircuitIds = dev.FedCircuitIds.Distinct().ToList();
            // The electrical reads (pe-reads.md §7.4) — present only where the device carries the group,
            // and every value here is the model's native unit, unconverted.
            if (ElecDeviceCategories.Contains(category ?? ""))
            {
                // Reading falls back to the type, so these values can come from the family type
                // with OnType set.
                dev.Voltage = Reading(doc, fi, "RBS_ELEC_VOLTAGE");
                dev.ApparentLoad = Reading(doc, fi, "RBS_ELEC_APPARENT_LOAD");
                dev.Poles = Reading(doc, fi, "RBS_ELEC_NUMBER_OF_POLES");
            }
            // Electrical equipment is also in ElecDeviceCategories, so a panel gets both the
            // voltage group above and this panel group.
            if (category == "OST_ElectricalEquipment")
            {
                dev.PanelName = Reading(doc, fi, "RBS_ELEC_PANEL_NAME");
                dev.Mains = Reading(doc, fi, "RBS_ELEC_MAINS");
                dev.DistributionSystem = Reading(doc, fi, "RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM");
            }
            // Only these categories get the extra fixture or sprinkler readings; other devices
            // leave those fields null.
            if (category == "OST_LightingFixtures") dev.LampWattage = Reading(doc, fi, "LIGHTING_FIXTURE_WATTAGE");
            if (category == "OST_Sprinklers")
            {
                dev.KFactor = Reading(doc, fi, "RBS_FP_SPRINKLER_K_FACTOR_PARAM");
                dev.TemperatureRating = Reading(doc, fi, "RBS_FP_SPRINKLER_TEMPERATURE_RATING_PARAM");
                dev.Response = Reading(doc, fi, "RBS_FP_SPRINKLER_RESPONSE_PARAM");
            }
            return dev;
        }

        /// <summary>A placed device's host and host face (pe-reads.md §6).</summary>
        public static RawHost HostOf(Document doc, FamilyInstance fi)
        {
            // A RawHost is always returned; an unhosted instance gives one with every field left
            // empty.
            var row = new RawHost();
            Element h = null;
            try { h = fi.Host; } catch (Exception ex) when (Revit(ex)) { }
            if (h != null)
            {
                row.ElementId = h.Id.GetValue();
                row.HostClass = h.GetType().Name;
                row.HostCategory = CategoryName(h);
                // The flag is set only from the host's own class, when it is a RevitLinkInstance.
                row.InLink = h is RevitLinkInstance;       // inLink is read, never inferred (pe-reads.md §6)
            }
            try
            {
                var r = fi.HostFace;
                // The face reference is stored as its stable string form against this document, so
                // it can be kept as text.
                if (r != null) row.FaceReference = r.ConvertToStableRepresentation(doc);   // the host-face id (pe-reads.md §8)
            }
            catch (Exception ex) when (Revit(ex)) { }
            return row;
        }

        /// <summary>One MEPSystem record (pe-entry §4 — queried, never stored).</summary>
        public static RawSystem SystemRecord(Document doc, MEPSystem sys)
        {
            // sys must not be null here, since its Id and Name are read outside any catch.
            var row = new RawSystem { Id = sys.Id.GetValue(), Name = sys.Name,
                Classification = ClassificationOf(doc, sys) };
            var t = sys.GetTypeId();
            // TypeName is null when the type id does not resolve to an element.
            if (t != null && t != ElementId.InvalidElementId) { row.TypeId = t.GetValue(); row.TypeName = doc.GetElement(t)?.Name; }
            // BaseEquipment can throw for some system kinds; the id then stays null.
            try { row.BaseEquipmentId = sys.BaseEquipment?.Id.GetValue(); } catch (Exception ex) when (Revit(ex)) { }  // not every system kind has one
            // Null members are skipped, and a failure partway through keeps the ids already added.
            try { foreach (Element el in sys.Elements) if (el != null) row.MemberIds.Add(el.Id.GetValue()); }
            catch (Exception ex) when (Revit(ex)) { }
            return row;
        }

        /// <summary>Category-name sets the device and connector promotions switch on (pe-reads.md §7).</summary>
        public static readonly HashSet<string> PipeFittingCategories = new HashSet<string>(StringComparer.Ordinal)
            { "OST_PipeFitting", "OST_PipeAccessory" };
        /// <summary>
        /// All four sets compare by ordinal, so names match only in exact case as CategoryName
        /// produces them.
        /// </summary>
        public static readonly HashSet<string> ElecFittingCategories = new HashSet<string>(StringComparer.Ordinal)
            { "OST_ConduitFitting", "OST_CableTrayFitting" };
        public static readonly HashSet<string> PipeDeviceCategories = new HashSet<string>(StringComparer.Ordinal)
            { "OST_PlumbingFixtures", "OST_PlumbingEquipment", "OST_Sprinklers" };
        /// <summary>
        /// OST_ElectricalEquipment is also in EquipmentCategories, and membership here turns on the
        /// voltage, load, poles and circuit reads in DeviceOf.
        /// </summary>
        public static readonly HashSet<string> ElecDeviceCategories = new HashSet<string>(StringComparer.Ordinal)
            { "OST_ElectricalEquipment", "OST_ElectricalFixtures", "OST_LightingFixtures", "OST_LightingDevices", "OST_DataDevices",
              "OST_CommunicationDevices", "OST_FireAlarmDevices", "OST_SecurityDevices", "OST_NurseCallDevices", "OST_TelephoneDevices" };
        /// <summary>
        /// Used only by KindOfNeighbour, where it is checked after the fitting sets and before the
        /// device sets.
        /// </summary>
        private static readonly HashSet<string> EquipmentCategories = new HashSet<string>(StringComparer.Ordinal)
            { "OST_PlumbingEquipment", "OST_MechanicalEquipment", "OST_ElectricalEquipment" };
    }
}
