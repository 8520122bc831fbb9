/*
 * Defines the JSON shapes for air terminals and fittings that travel inside a duct network
 * request. Each property maps to a camelCase key through JsonProperty. Optional numbers and flags
 * are nullable, so an absent key reads as null rather than 0 or false. A terminal is located by a
 * millimetre point list or by a segment id, and carries flow both as canonical LPS/CFM and as
 * printed on the drawing. It also nests TerminalSizeInfo for its schedule neck and face. A fitting
 * refers to segments only by string id, in a meaningful order.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Flow can arrive in three forms at once: FlowLps and FlowCfm as canonical values, and
    /// FlowValueAsPrinted with FlowUnit as drawn. Each is nullable, so a missing value stays
    /// distinct from a real zero flow. Neither AtXyMm nor ConnectToSegmentId is required by this
    /// model, and the length of AtXyMm is not checked here.
    /// </summary>
    public class DuctNetworkTerminalInfo
    {
        /// <summary>
        /// Air terminals to place on a duct network in the same request as segments/fittings.
        /// </summary>
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        /// <summary>Family type name preferred; null auto-selects an air terminal type.</summary>
        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        /// <summary>If set, place the terminal on this segment instead of by point.</summary>
        [JsonProperty("connectToSegmentId")]
        public string ConnectToSegmentId { get; set; }

        /// <summary>Preferred canonical LPS from the drawing.</summary>
        [JsonProperty("flowLps")]
        public double? FlowLps { get; set; }

        /// <summary>Preferred canonical CFM from the drawing.</summary>
        [JsonProperty("flowCfm")]
        public double? FlowCfm { get; set; }

        /// <summary>
        /// Exact as-printed numeric value from the drawing/IR.
        /// </summary>
        [JsonProperty("flowValueAsPrinted")]
        public double? FlowValueAsPrinted { get; set; }

        /// <summary>Unit of <see cref="FlowValueAsPrinted"/>; normally LPS or CFM.</summary>
        [JsonProperty("flowUnit")]
        public string FlowUnit { get; set; }

        /// <summary>
        /// Drawing tag for the terminal, kept as free text with no format enforced by this model.
        /// </summary>
        [JsonProperty("mark")]
        public string Mark { get; set; }

        /// <summary>
        /// Source reference in the shared ProvenanceInfo shape, which fittings, equipment,
        /// accessories and pipe segments use too.
        /// </summary>
        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        /// <summary>Generic human labels (e.g. system name / service), distinct from Revit parameters.</summary>
        [JsonProperty("labels")]
        public LabelsInfo Labels { get; set; }

        /// <summary>
        /// Drawing cote: the registers run IN the ceiling, so the face lands this many mm BELOW the
        /// ducts' level (added to the grid elevation then snapped to the topmost proven duct layer for the
        /// register zone). The graph exporter emits this as <c>zOffset</c>, unit mm.
        /// </summary>
        [JsonProperty("zOffsetMm")]
        public double? ZOffsetMm { get; set; }

        /// <summary>
        /// Schedule neck diameter (rect neck = the face as drawn). Ignored on the side-take-off
        /// path (the T-tap sizes the neck); compared against the tap's own Revit neck size after
        /// placement.
        /// </summary>
        [JsonProperty("neckSize")]
        public TerminalSizeInfo NeckSize { get; set; }

        /// <summary>
        /// Schedule face size: a rect register's opening by default; a round grille's
        /// visible diameter, fitted with the side-vane rect-to-round flange (transition ≥ 0.5 D).
        /// </summary>
        [JsonProperty("faceSize")]
        public TerminalSizeInfo FaceSize { get; set; }

        /// <summary>
        /// Type-mirrored instance (flip sides) — how a side-boot register flows Main→Box. Requires a
        /// typeFlipControl top-tee tap; the attach fails closed without it.
        /// </summary>
        [JsonProperty("mirrored")]
        public bool? Mirrored { get; set; }

        /// <summary>
        /// On-duct tap (4-way manufactured cross, "branch fitting of uncommon shape"): the boot's stub sets
        /// on a proven same-system main run through <see cref="OnDuctAtMm"/> rather than at the IR
        /// centerline. Requires a proven main at that station.
        /// </summary>
        [JsonProperty("onDuct")]
        public bool? OnDuct { get; set; }

        /// <summary>Proven main station of the on-duct host [x, y, z mm] — equals the host run's midpoint.</summary>
        [JsonProperty("onDuctAtMm")]
        public List<double> OnDuctAtMm { get; set; }

        /// <summary>
        /// Which proven main the Stream-5 grid snap picks at the inlet point (board UpMain vs DnMain);
        /// consumed by the post-transaction grid-snap pass, not by the family placement.
        /// </summary>
        [JsonProperty("onDuctUp")]
        public List<double> OnDuctUp { get; set; }
    }

    /// <summary>
    /// Holds either a diameter or a width and height, with Shape as a free string; nothing here
    /// ties which numbers are filled to the Shape value.
    /// </summary>
    public class TerminalSizeInfo
    {
        /// <summary>"Round" or "Rectangular" (or "Oval").</summary>
        [JsonProperty("shape")]
        public string Shape { get; set; }

        /// <summary>
        /// Width and height apply to rectangular or oval sizes, in millimetres, and stay null when
        /// their keys are absent.
        /// </summary>
        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        /// <summary>
        /// Diameter applies to round sizes, in millimetres.
        /// </summary>
        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }
    }

    /// <summary>
    /// Joint between network segments, placed at AtXyMm and typed by Kind.
    /// </summary>
    public class DuctNetworkFittingInfo
    {
        /// <summary>Fitting connecting the end of the first segment in <see cref="SegmentIds"/> to the start of the second: "90" -> elbow, "Y" -> tee.</summary>
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>
        /// Order is meaningful, since the first id is the run ending at the fitting; this model
        /// enforces no count or uniqueness.
        /// </summary>
        [JsonProperty("segmentIds")]
        public List<string> SegmentIds { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }
    }
}
