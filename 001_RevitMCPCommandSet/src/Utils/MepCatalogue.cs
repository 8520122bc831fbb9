/*
 * Holds building-services facts read from the model as plain classes with lengths in feet, and
 * turns sizing rules and duct and pipe sizes into JSON. The JSON builders take a RawRule or
 * RawSize plus a MepFactsUnits and convert every length from feet to millimetres through its
 * FeetToMm, so the raw classes are filled in feet and never hold converted values. TypeKey counts
 * exact, case-sensitive matches of the name in the set: with {"A","A","B"} and family "F", "A"
 * becomes "F: A" while "B" stays "B", and a null set or empty family leaves the name unprefixed.
 * The remaining classes only carry values; their list-valued properties start empty, while single
 * objects and dictionaries start null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// A sizing rule: a fitting family type + when it applies (all sizes,
    /// none, or a size range held in feet).
    /// </summary>
    public sealed class RawRule
    {
        /// <summary>
        /// Written to JSON as ruleGroup unchanged.
        /// </summary>
        public string Group { get; set; }
        public string FittingFamilyType { get; set; }
        public bool AllSizes { get; set; }
        public bool NoSizes { get; set; }
        /// <summary>
        /// Read only when neither flag is set and both bounds are present; if either bound is
        /// missing the rule is written as applying to all sizes.
        /// </summary>
        public double? MinFt { get; set; }
        public double? MaxFt { get; set; }
        public int OtherCriteria { get; set; }
    }

    /// <summary>A nominal size with its inner/outer diameters, all in feet.</summary>
    public sealed class RawSize
    {
        /// <summary>
        /// All three diameters are in feet; the JSON builders convert them to millimetres through
        /// FeetToMm.
        /// </summary>
        public double NominalFt { get; set; }
        public double InnerFt { get; set; }
        public double OuterFt { get; set; }
        /// <summary>The "size list" flag.</summary>
        public bool UsedInSizeLists { get; set; }
        /// <summary>
        /// Only ProjectDuctSize writes this flag; PipeSegmentSize leaves it out.
        /// </summary>
        public bool UsedInSizing { get; set; }
    }

    /// <summary>
    /// Stateless converters; every call builds and returns a new JObject, so callers can change a
    /// result without touching any other.
    /// </summary>
    public static class MepCatalogue
    {
        // A null fitting family type is written as JSON null.
        public static JObject Rule(RawRule r, MepFactsUnits u)
        {
            // The criterion is chosen in order: NoSizes wins even when AllSizes is also true, then
            // AllSizes or a missing bound gives "all". Example: NoSizes false, AllSizes false,
            // MinFt 0.5 and MaxFt null gives "all"; only with both bounds set does it emit an
            // object with minMm and maxMm from FeetToMm.
            JToken crit;
            if (r.NoSizes) crit = "none";
            else if (r.AllSizes || !r.MinFt.HasValue || !r.MaxFt.HasValue) crit = "all";
            else crit = new JObject { ["minMm"] = u.FeetToMm(r.MinFt.Value), ["maxMm"] = u.FeetToMm(r.MaxFt.Value) };
            // otherCriteria is copied as the raw integer without interpretation.
            return new JObject
            {
                ["ruleGroup"] = r.Group,
                ["fittingFamilyType"] = r.FittingFamilyType == null ? JValue.CreateNull() : new JValue(r.FittingFamilyType),
                ["primarySizeCriterion"] = crit,
                ["otherCriteria"] = r.OtherCriteria,
            };
        }

        /// <summary>
        /// Only the nominal size and the two flags are written; InnerFt and OuterFt are not read
        /// for duct sizes.
        /// </summary>
        public static JObject ProjectDuctSize(RawSize s, MepFactsUnits u) => new JObject
        {
            ["nominalMm"] = u.FeetToMm(s.NominalFt), ["usedInSizeLists"] = s.UsedInSizeLists, ["usedInSizing"] = s.UsedInSizing,
        };
        /// <summary>
        /// label is always JSON null here, and UsedInSizing is not written for pipe segment sizes.
        /// </summary>
        public static JObject PipeSegmentSize(RawSize s, MepFactsUnits u) => new JObject
        {
            ["label"] = JValue.CreateNull(), ["nominalMm"] = u.FeetToMm(s.NominalFt),
            ["innerMm"] = u.FeetToMm(s.InnerFt), ["outerMm"] = u.FeetToMm(s.OuterFt), ["usedInSizeLists"] = s.UsedInSizeLists,
        };

        /// <summary>
        /// A type name, prefixed with its family name (FamilyName + ": " + TypeName) when
        /// the name occurs more than once in the set.
        /// </summary>
        public static string TypeKey(string name, string family, IEnumerable<string> namesInSet)
            => namesInSet?.Count(n => string.Equals(n, name, System.StringComparison.Ordinal)) > 1 && !string.IsNullOrEmpty(family)
                ? family + ": " + name : name;

        // Maps a Revit shape name to the short shape vocabulary; other shapes return null.
        public static string ShapeName(string revitName)
        {
            // Null becomes an empty string and surrounding spaces are trimmed before matching, so
            // " Round " gives "round"; the match is case-sensitive, so "round" or "RECTANGULAR"
            // return null, and both "Rectangular" and "Rectangle" give "rect".
            switch ((revitName ?? "").Trim())
            {
                case "Rectangular": case "Rectangle": return "rect";
                case "Round": return "round";
                case "Oval": return "oval";
                default: return null;
            }
        }
    }

    /// <summary>
    /// One parameter reading, in plain types. <c>OnType</c> marks a value supplied
    /// through the element's type rather than on the instance.
    /// </summary>
    public sealed class RawReading
    {
        /// <summary>
        /// The Storage strings line up with the Double, Integer, Text and ElementIdValue
        /// properties; nothing in this class keeps Storage and the filled property consistent.
        /// </summary>
        public string Storage { get; set; }     // "Double" | "Integer" | "String" | "ElementId"
        public double? Double { get; set; }
        public int? Integer { get; set; }
        public string Text { get; set; }
        public long? ElementIdValue { get; set; }
        public string ElementName { get; set; }
        public bool OnType { get; set; }
    }

    /// <summary>The host of a hosted instance, in plain types.</summary>
    public sealed class RawHost
    {
        public string HostClass { get; set; }
        public string HostCategory { get; set; }
        public long? ElementId { get; set; }
        public bool InLink { get; set; }
        public string FaceReference { get; set; }
    }

    /// <summary>One connector, in plain doubles/strings/ids.</summary>
    public sealed class RawConnector
    {
        public int ConnectorId { get; set; }
        public string Domain { get; set; }
        public RawPoint Origin { get; set; }
        public string Direction { get; set; }
        public string Shape { get; set; }       // "round" | "rect" | "oval"
        /// <summary>
        /// Held in feet, unconverted, like every other length in these raw classes.
        /// </summary>
        public double? RadiusFt { get; set; }
        public double? WidthFt { get; set; }
        public double? HeightFt { get; set; }
        /// <summary>A pipe connector's nominal diameter, in feet; null when not read.</summary>
        public double? NominalDiameterFt { get; set; }
        public long? SystemId { get; set; }
        public long? SystemTypeId { get; set; }
        public string SystemClassification { get; set; }
        public double? AssignedFixtureUnits { get; set; }
        public double? AssignedFlowCfs { get; set; }
        public long? ConnectedId { get; set; }
        public int? ConnectedConnectorId { get; set; }
    }

    /// <summary>
    /// A device, fixture, or equipment element, in plain types.
    /// </summary>
    public sealed class RawDevice
    {
        public long Id { get; set; }
        public string CategoryName { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public string Mark { get; set; }
        public double? OffsetFt { get; set; }
        public string OffsetParameter { get; set; }  // "INSTANCE_ELEVATION_PARAM" | "FAMILY_BASE_LEVEL_OFFSET_PARAM"
        public RawPoint Point { get; set; }
        public double? BasisXx { get; set; }              // instance X axis
        public double? BasisXy { get; set; }
        public bool? FacingFlipped { get; set; }
        public bool? HandFlipped { get; set; }
        public string PlacementType { get; set; }
        public double[] UpVector { get; set; }       // {x,y,z}
        public RawHost Host { get; set; }
        public long? SuperComponentId { get; set; }  // FamilyInstance.SuperComponent
        /// <summary>
        /// This and the other list-valued properties start as empty lists, so they can be appended
        /// to directly; Labels, Host, Provenance and each RawReading stay null until assigned.
        /// </summary>
        public IList<long> SubComponentIds { get; set; } = new List<long>();
        public RawProvenance Provenance { get; set; }
        // Parameter values as strings, keyed by parameter name.
        public IDictionary<string, string> Labels { get; set; }
        public IList<RawConnector> Connectors { get; set; } = new List<RawConnector>();
        public IList<string> Classifications { get; set; } = new List<string>();
        public IList<long> SupplyCircuitIds { get; set; } = new List<long>();
        public IList<long> FedCircuitIds { get; set; } = new List<long>();
        public RawReading PanelName { get; set; }
        public RawReading Mains { get; set; }
        public RawReading DistributionSystem { get; set; }
        public RawReading Voltage { get; set; }
        public RawReading ApparentLoad { get; set; }
        public RawReading Poles { get; set; }
        public RawReading LampWattage { get; set; }
        public RawReading KFactor { get; set; }
        public RawReading TemperatureRating { get; set; }
        public RawReading Response { get; set; }
    }

    /// <summary>One electrical circuit, in plain types. SlotIndex is the raw semicolon
    /// string ("8;10").</summary>
    public sealed class RawCircuit
    {
        public long Id { get; set; }
        public string Name { get; set; }              // Element.Name
        public string SystemType { get; set; }
        public long? PanelId { get; set; }
        public string PanelName { get; set; }         // Element.Name of the panel
        public string CircuitNumber { get; set; }     // RBS_ELEC_CIRCUIT_NUMBER
        public string LoadName { get; set; }          // RBS_ELEC_CIRCUIT_NAME
        public double? RatingA { get; set; }          // RBS_ELEC_CIRCUIT_RATING_PARAM, amps
        public double? VoltageV { get; set; }         // RBS_ELEC_VOLTAGE (volts)
        public double? ApparentLoadVA { get; set; }   // RBS_ELEC_APPARENT_LOAD (VA)
        public double? LengthMm { get; set; }         // RBS_ELEC_CIRCUIT_LENGTH_PARAM
        public int? Poles { get; set; }
        public int? StartSlot { get; set; }
        public string SlotIndex { get; set; }         // raw ';'-joined, null/empty when absent
        public int? Ways { get; set; }
        public string WireTypeName { get; set; }
        public string CableTypeName { get; set; }
        public string CableSizeName { get; set; }
        /// <summary>
        /// MemberIds and ReadWarnings start as empty lists rather than null.
        /// </summary>
        public IList<long> MemberIds { get; set; } = new List<long>();
        public IList<string> ReadWarnings { get; set; } = new List<string>();
    }

    /// <summary>One wire, in plain types.</summary>
    public sealed class RawWire
    {
        public long Id { get; set; }
        public string TypeName { get; set; }          // WireType.Name
        public string WiringType { get; set; }        // WireType.WiringType
        public long? OwnerViewId { get; set; }
        public string OwnerViewName { get; set; }
        public bool VertexCountUnread { get; set; }
        /// <summary>
        /// Vertices, UnreadVertexIndices, Ends and ReadWarnings all start as empty lists.
        /// </summary>
        public IList<RawPoint> Vertices { get; set; } = new List<RawPoint>();
        public IList<int> UnreadVertexIndices { get; set; } = new List<int>();
        public IList<RawConnector> Ends { get; set; } = new List<RawConnector>();
        public IList<string> ReadWarnings { get; set; } = new List<string>();
    }

    /// <summary>One MEP system, in plain types.</summary>
    public sealed class RawSystem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public long? TypeId { get; set; }
        public string Classification { get; set; }
        public long? BaseEquipmentId { get; set; }  // MEPSystem.BaseEquipment id
        /// <summary>
        /// Starts as an empty list; it is null only if reassigned.
        /// </summary>
        public IList<long> MemberIds { get; set; } = new List<long>();
    }
}
