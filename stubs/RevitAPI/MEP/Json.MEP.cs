// Stand-in for Revit's API: the MEP elements' own state in a saved document's "extra" record (joins, side connectors, system members, types), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        /// <summary>Joins read from a saved document, made when the document has read every element.</summary>
        private List<(int mine, long otherId, int other)> _pendingLinks;
        /// <summary>Side connectors (taps', on-duct terminals') read from a saved document.</summary>
        private JArray _pendingSides;

        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            var links = new JArray();
            foreach (var c in ConnectorManager.List)
                foreach (Connector o in c.AllRefs)
                    links.Add(new JArray(c.Id, o.Owner.Id.Value, o.Id));
            if (links.Count > 0) extra["mepLinks"] = links;
            var sides = new JArray();
            foreach (var c in ConnectorManager.List.Where(c => c.ConnectorType == ConnectorType.Curve))
            {
                bool round = c.Shape == ConnectorProfileType.Round;
                sides.Add(new JArray(c.Id, c.Domain.ToString(), c.Shape.ToString(), c.SystemClassificationInternal.ToString(),
                    c.Origin.X, c.Origin.Y, c.Origin.Z, c.Facing.X, c.Facing.Y, c.Facing.Z,
                    round ? c.Radius : 0, round ? 0 : c.Width, round ? 0 : c.Height));
            }
            if (sides.Count > 0) extra["mepSides"] = sides;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["mepLinks"] is JArray links)
                _pendingLinks = links.OfType<JArray>().Select(l => ((int)l[0], (long)l[1], (int)l[2])).ToList();
            _pendingSides = extra["mepSides"] as JArray;
        }

        /// <summary>
        /// Makes the saved joins. A fitting's connectors are not in its family's data: each is
        /// rebuilt facing the curve connector it was joined to, with its size.
        /// </summary>
        private void ResolvePendingLinks()
        {
            foreach (var l in (_pendingSides ?? new JArray()).OfType<JArray>())
            {
                var side = new Connector(this, (int)l[0], Enum.Parse<Domain>((string)l[1]), Enum.Parse<ConnectorProfileType>((string)l[2]), ConnectorType.Curve)
                {
                    SystemClassificationInternal = Enum.Parse<MEPSystemClassification>((string)l[3]),
                    Origin = new XYZ((double)l[4], (double)l[5], (double)l[6]), Facing = new XYZ((double)l[7], (double)l[8], (double)l[9])
                };
                side.InitSize((double)l[10], (double)l[11], (double)l[12]);
                _manager.List.Add(side);
            }
            _pendingSides = null;
            if (_pendingLinks == null || Document == null) return;
            var pending = _pendingLinks;
            _pendingLinks = null;
            foreach (var (mine, otherId, other) in pending)
            {
                var a = _manager.Lookup(mine);
                var owner = Document.GetElement(new ElementId(otherId));
                var b = (owner as MEPCurve)?.ConnectorManager.Lookup(other)
                    ?? (owner as FamilyInstance)?.MEPModel?.ConnectorManager.Lookup(other);
                if (a != null && b == null && owner is FamilyInstance fi && fi.MEPModel is MechanicalFitting fitting)
                {
                    b = new Connector(fi, other, a.Domain, a.Shape)
                    {
                        Origin = a.Origin, Facing = a.Facing.Negate(), SystemClassificationInternal = a.SystemClassificationInternal
                    };
                    b.InitSize(a.Shape == ConnectorProfileType.Round ? a.Radius : 0, a.Shape != ConnectorProfileType.Round ? a.Width : 0,
                        a.Shape != ConnectorProfileType.Round ? a.Height : 0);
                    var list = fitting.ConnectorManager.List;
                    list.Insert(list.Count(c => c.Id < other), b);
                }
                if (a != null && b != null && !a.IsConnectedTo(b)) Connector.Link(a, b);
            }
        }
    }

    public partial class MEPSystem
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["mepDomain"] = DomainInternal.ToString();
            extra["mepMembers"] = new JArray(MemberIds.Select(i => i.Value));
            if (BaseEquipmentIdInternal != ElementId.InvalidElementId) extra["mepBase"] = BaseEquipmentIdInternal.Value;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse((string)extra["mepDomain"] ?? "", out Domain d)) DomainInternal = d;
            MemberIds.Clear();
            if (extra["mepMembers"] is JArray m) MemberIds.AddRange(m.Select(x => new ElementId((long)x)));
            BaseEquipmentIdInternal = extra["mepBase"] == null ? ElementId.InvalidElementId : new ElementId((long)extra["mepBase"]);
        }
    }

    public partial class MEPSystemType
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["classification"] = SystemClassification.ToString();
            if (Abbreviation != null) extra["abbreviation"] = Abbreviation;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse((string)extra["classification"] ?? "", out MEPSystemClassification c)) SystemClassification = c;
            Abbreviation = (string)extra["abbreviation"];
        }
    }

    public partial class InsulationLiningBase
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["hostId"] = HostElementId.Value;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["hostId"] != null) HostElementId = new ElementId((long)extra["hostId"]);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Zone
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["spaceIds"] = new JArray(SpaceIds.Select(i => i.Value));
            extra["phaseId"] = PhaseIdInternal.Value;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            SpaceIds.Clear();
            if (extra["spaceIds"] is JArray a) SpaceIds.AddRange(a.Select(x => new ElementId((long)x)));
            if (extra["phaseId"] != null) PhaseIdInternal = new ElementId((long)extra["phaseId"]);
        }
    }
}
