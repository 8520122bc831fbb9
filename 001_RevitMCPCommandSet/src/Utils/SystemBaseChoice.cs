using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One eligible base candidate. It holds the element, which of its connectors could serve, and that
    /// connector's assigned air direction (null when unassigned).
    /// </summary>
    public sealed class BaseCandidate
    {
        /// <summary>The candidate's Revit element id, as a string.</summary>
        public string EquipmentElementId { get; set; }

        /// <summary>The Revit connector identifier (<c>Connector.Id</c>) on that element.</summary>
        public int ConnectorId { get; set; }

        /// <summary>The direction assigned on this connector, or null.</summary>
        public string AssignedDirection { get; set; }
    }

    /// <summary>
    /// The outcome of choosing a base: the chosen candidate, or the problem that prevented a choice.
    /// </summary>
    public sealed class BaseChoice
    {
        /// <summary>The chosen candidate, or null.</summary>
        public BaseCandidate Chosen { get; set; }

        /// <summary>Why no candidate was chosen, or null.</summary>
        public string Problem { get; set; }
    }

    /// <summary>
    /// What was read about an air system's base and flows.
    /// </summary>
    public sealed class SystemBaseFacts
    {
        /// <summary>The air system's Revit element id the facts were read from.</summary>
        public string SystemId { get; set; }

        /// <summary>The request reference.</summary>
        public string Reference { get; set; }

        /// <summary>The expected base element, as a string Revit element id, or null.</summary>
        public string ExpectedBaseEquipmentId { get; set; }

        /// <summary>The base element actually found, as a string Revit element id, or null.</summary>
        public string ActualBaseEquipmentId { get; set; }

        /// <summary>Whether the system's flow could be read.</summary>
        public bool FlowReadable { get; set; }

        /// <summary>The system's flow in l/s.</summary>
        public double SystemFlowLps { get; set; }

        /// <summary>The raw internal flow value Revit returned, or null.</summary>
        public double? SystemFlowRawInternal { get; set; }

        /// <summary>The sum of the member terminals' flows (l/s).</summary>
        public double TerminalFlowSumLps { get; set; }

        /// <summary>The number of member terminals.</summary>
        public int TerminalCount { get; set; }

        /// <summary>Network-connected terminals found by traversal.</summary>
        public int NetworkConnectedTerminals { get; set; }

        /// <summary>Network-connected terminals with no usable flow.</summary>
        public int TerminalsWithoutFlow { get; set; }

        /// <summary>The listed terminal count for cross-checking, or null.</summary>
        public int? ListedTerminalCount { get; set; }

        /// <summary>The trunk duct's Revit element id, or null.</summary>
        public string TrunkDuctId { get; set; }

        /// <summary>The flow read through the trunk, in l/s, or null.</summary>
        public double? TrunkFlowLps { get; set; }

        /// <summary>The flow read at the trunk's end connector, in l/s, or null.</summary>
        public double? TrunkEndConnectorFlowLps { get; set; }

        /// <summary>Why the trunk's flow could not be read, or null.</summary>
        public string TrunkFlowProblem { get; set; }

        /// <summary>Why the system's flow could not be read, or null.</summary>
        public string FlowProblem { get; set; }

        /// <summary>The network routes that were attempted and their outcomes.</summary>
        public string Attempts { get; set; }
    }

    /// <summary>
    /// One member terminal of an air system, with its connect segment and flow.
    /// </summary>
    public sealed class TerminalMembership
    {
        /// <summary>The terminal the traversal found.</summary>
        public string TerminalElementId { get; set; }

        /// <summary>The request reference.</summary>
        public string Reference { get; set; }

        /// <summary>The terminal's connect segment, or null.</summary>
        public string ConnectSegmentId { get; set; }

        /// <summary>The terminal's flow in l/s, or null when unknown.</summary>
        public double? RequestedLps { get; set; }

        /// <summary>The ids of the systems this terminal is a base of.</summary>
        public List<string> BaseSystemIds { get; } = new List<string>();
    }
}
