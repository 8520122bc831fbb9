/*
 * Holds the raw values read from the model for MEP elements, as plain settable objects before any
 * unit conversion. RawFactsInput is the container: duct runs go in Ducts, other runs in Curves,
 * and their connections in Joins or CurveJoins. Other elements go in Nodes, beside lists of ids
 * that could not be read and warnings. Lengths stay in feet, flow in cubic feet per second and
 * velocity in feet per second, as the Ft, Cfs and Fps suffixes mark, which are the units
 * MepFactsUnits converts from. Warnings is typed as IList<string>, so a ScrubbedWarnings can
 * replace the default list.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>Provenance fields attached to a read element; empty when none is set.</summary>
    public sealed class RawProvenance
    {
        public string Provenance { get; set; }
        public string SourceRef { get; set; }
        public string RuleId { get; set; }
        public string DeclarationId { get; set; }
        public string BaselineRef { get; set; }
        public string AssumptionReason { get; set; }

        /// <summary>
        /// Counts as empty only when all six fields are null; an empty string in any field makes it
        /// non-empty.
        /// </summary>
        public bool IsEmpty =>
            Provenance == null && SourceRef == null && RuleId == null && DeclarationId == null &&
            BaselineRef == null && AssumptionReason == null;
    }

    /// <summary>
    /// An end links to its join through JoinKey, which pairs with a RawJoin.Key; the neighbour id
    /// and the point coordinates are nullable, so an end can be recorded without them.
    /// </summary>
    public sealed class RawEnd
    {
        public int ConnectorId { get; set; }
        public string JoinKey { get; set; }
        public string NeighbourKind { get; set; }
        public long? NeighbourId { get; set; }
        public string NeighbourMark { get; set; }
        /// <summary>Optional connector point coordinates, in feet.</summary>
        public double? XFt { get; set; }
        public double? YFt { get; set; }
        public double? ZFt { get; set; }
    }

    /// <summary>
    /// The one raw type fixed at construction; the other raw types are fully settable.
    /// </summary>
    public sealed class RawPoint
    {
        public RawPoint(double xFt, double yFt, double zFt) { XFt = xFt; YFt = yFt; ZFt = zFt; }
        public double XFt { get; }
        public double YFt { get; }
        public double ZFt { get; }
    }

    /// <summary>
    /// Not sealed: RawDuct derives from it with no members of its own, so duct and other runs share
    /// one shape and are told apart by the list that holds them.
    /// </summary>
    public class RawCurve
    {
        // --- base identity ---------------------------------------------------------------
        public long Id { get; set; }
        /// <summary>Domain of the run; defaults to "duct".</summary>
        public string Domain { get; set; } = "duct";
        public string CategoryName { get; set; }
        /// <summary>
        /// Classifications and Ends start as empty lists, while Labels and Provenance start null,
        /// so readers must null-check those two.
        /// </summary>
        public IList<string> Classifications { get; set; } = new List<string>();
        public bool Seed { get; set; }
        public bool IsFlex { get; set; }

        // --- geometry --------------------------------------------------------------------
        public RawPoint Start { get; set; }
        public RawPoint End { get; set; }
        public string Shape { get; set; }

        // --- attributes and parameters as held -------------------------------------------
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public string Mark { get; set; }
        public string SystemName { get; set; }
        public string SystemLabel { get; set; }
        public string SystemTypeName { get; set; }
        public string SystemClassification { get; set; }
        public string SystemClassificationText { get; set; }
        /// <summary>
        /// Every measured value is nullable, so a value that is absent stays distinct from a zero.
        /// </summary>
        public double? DiameterFt { get; set; }
        public double? WidthFt { get; set; }
        public double? HeightFt { get; set; }
        public double? StartMiddleElevationFt { get; set; }
        public double? EndMiddleElevationFt { get; set; }
        public double? MiddleElevationFt { get; set; }
        public double? FlowCfs { get; set; }
        public double? VelocityFps { get; set; }
        public double? SlopeRatio { get; set; }

        // --- provenance, labels, connector ends -----------------------------------------
        public RawProvenance Provenance { get; set; }
        public IDictionary<string, string> Labels { get; set; }
        public IList<RawEnd> Ends { get; set; } = new List<RawEnd>();
    }

    public sealed class RawDuct : RawCurve { }

    public sealed class RawPort
    {
        public int ConnectorId { get; set; }
        public string NeighbourKind { get; set; }
        public long? NeighbourId { get; set; }
        public string Direction { get; set; }
    }

    /// <summary>
    /// Key is the value RawEnd.JoinKey points back to; the fitting fields are nullable and stay
    /// null when the join record has no fitting.
    /// </summary>
    public sealed class RawJoin
    {
        public string Key { get; set; }
        public string Kind { get; set; }
        public long? FittingId { get; set; }
        public string FittingFamilyType { get; set; }
        public string FittingMark { get; set; }
        public RawProvenance FittingProvenance { get; set; }
        public RawPoint Point { get; set; }
        public IList<RawPort> Ports { get; set; } = new List<RawPort>();
    }

    public sealed class RawNode
    {
        public long Id { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public string Mark { get; set; }
        public double? FlowCfs { get; set; }
        public RawProvenance Provenance { get; set; }
        public IDictionary<string, string> Labels { get; set; }
        public RawPoint Point { get; set; }

        // ---- component facts ----
        public long? SuperComponentId { get; set; }
        /// <summary>
        /// Starts empty, while SuperComponentId starts null.
        /// </summary>
        public IList<long> SubComponentIds { get; set; } = new List<long>();
        public string NeckShape { get; set; }
        public string PlacementType { get; set; }
        /// <summary>
        /// A bare array; nothing here fixes its length.
        /// </summary>
        public double[] UpVector { get; set; }
        public double? NeckWidthFt { get; set; }
        public double? NeckHeightFt { get; set; }
        public double? NeckDiameterFt { get; set; }
    }

    public sealed class RawFactsInput
    {
        /// <summary>
        /// Every collection is created up front, so a reader can add to it without null checks.
        /// </summary>
        public IList<RawDuct> Ducts { get; set; } = new List<RawDuct>();
        public IList<RawJoin> Joins { get; set; } = new List<RawJoin>();
        public IList<RawNode> Nodes { get; set; } = new List<RawNode>();
        /// <summary>Curves of the non-duct domains.</summary>
        public IList<RawCurve> Curves { get; set; } = new List<RawCurve>();
        public IList<RawJoin> CurveJoins { get; set; } = new List<RawJoin>();
        public IList<RawDevice> Devices { get; set; } = new List<RawDevice>();
        public IList<RawCircuit> Circuits { get; set; } = new List<RawCircuit>();
        public IList<RawWire> Wires { get; set; } = new List<RawWire>();
        public IList<RawSystem> Systems { get; set; } = new List<RawSystem>();

        /// <summary>Ids named but not found.</summary>
        public IList<string> MissingIds { get; set; } = new List<string>();
        /// <summary>Id + category for ids present but outside the supported categories.</summary>
        public IList<KeyValuePair<string, string>> UnsupportedIds { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// PeRead, Truncated and TruncatedAt are independent properties; nothing here keeps them
        /// consistent with each other or with the lists.
        /// </summary>
        public bool PeRead { get; set; }
        public bool Truncated { get; set; }
        public int? TruncatedAt { get; set; }

        /// <summary>Element id → whether the element is currently bound.</summary>
        public IDictionary<string, bool> Bound { get; set; } = new Dictionary<string, bool>();

        /// <summary>Warnings raised while reading.</summary>
        public IList<string> Warnings { get; set; } = new List<string>();
    }
}
