/*
 * The plain data EquipmentJoinRules works on: one connector of a piece of equipment as the rules
 * see it (index, id, domain, classification, direction, position in millimetres, whether it is
 * taken), and the plan the rules return for joining the equipment to a run end.
 */
using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>One equipment connector, without Revit types. X, Y and Z are millimetres.</summary>
    public sealed class JoinConnector
    {
        public int Index { get; set; }
        public int Id { get; set; }
        /// <summary>The connector's domain as its enum name, e.g. "DomainHvac".</summary>
        public string Domain { get; set; }
        public string Classification { get; set; }
        public string Direction { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public bool Taken { get; set; }
    }

    /// <summary>
    /// Which connector meets the run end and by which turn; Problem is set instead when no join
    /// can be planned.
    /// </summary>
    public sealed class EquipmentJoinPlan
    {
        public string Problem { get; set; }
        public bool Ambiguous { get; set; }
        public List<JoinConnector> Reaching { get; set; } = new List<JoinConnector>();
        public JoinConnector Chosen { get; set; }
        public double TurnDeg { get; set; }
        public double GapMm { get; set; }
        public string Basis { get; set; }
    }
}
