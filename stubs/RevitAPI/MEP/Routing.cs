// Stand-in for Revit's API: routing preferences, pipe segments and sizes (RoutingPreferenceManager, RoutingPreferenceRule, PrimarySizeCriterion, Segment, MEPSize), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Which fitting a branch joins with.</summary>
    public enum PreferredJunctionType
    {
        Tee = 0,
        Tap = 1
    }

    /// <summary>
    /// The fittings and segments an MEP curve type routes with, rule by rule per group: every
    /// loaded fitting of the group's part type and the type's domain.
    /// </summary>
    public partial class RoutingPreferenceManager
    {
        private readonly MEPCurveType _owner;

        internal RoutingPreferenceManager(MEPCurveType owner) { _owner = owner; }

        public PreferredJunctionType PreferredJunctionType { get; set; } = PreferredJunctionType.Tee;

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Rules(groupType).Count;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var rules = Rules(groupType);
            if (index < 0 || index >= rules.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
            return rules[index];
        }

        private List<RoutingPreferenceRule> Rules(RoutingPreferenceRuleGroupType group)
        {
            var doc = _owner?.Document;
            if (doc == null) return new List<RoutingPreferenceRule>();
            if (group == RoutingPreferenceRuleGroupType.Segments)
                return doc.AllElements.OfType<Segment>().Where(s => s.DomainInternal == Fittings.DomainOf(_owner))
                    .Select(s => new RoutingPreferenceRule(s.Id, s.Name)).ToList();
            return Fittings.Candidates(doc, _owner, group)
                .Select(s => new RoutingPreferenceRule(s.Id, s.FamilyName + ": " + s.Name)).ToList();
        }
    }

    /// <summary>One routing rule: the part it uses and the sizes it applies to.</summary>
    public partial class RoutingPreferenceRule
    {
        private readonly List<RoutingCriterionBase> _criteria = new List<RoutingCriterionBase> { PrimarySizeCriterion.All() };

        public RoutingPreferenceRule(ElementId mepPartId, string description)
        {
            MEPPartId = mepPartId;
            Description = description;
        }

        public ElementId MEPPartId { get; set; }
        public string Description { get; set; }
        public int NumberOfCriteria => _criteria.Count;
        public RoutingCriterionBase GetCriterion(int index) => _criteria[index];
    }

    /// <summary>A criterion of a routing rule.</summary>
    public partial class RoutingCriterionBase
    {
    }

    /// <summary>The size range a rule applies to (feet).</summary>
    public partial class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize)
        {
            MinimumSize = minimumSize;
            MaximumSize = maximumSize;
        }

        public double MinimumSize { get; set; }
        public double MaximumSize { get; set; }

        public static PrimarySizeCriterion All() => new PrimarySizeCriterion(0, double.MaxValue);
        public static PrimarySizeCriterion None() => new PrimarySizeCriterion(0, 0);

        public bool IsEqual(PrimarySizeCriterion other) =>
            other != null && MinimumSize == other.MinimumSize && MaximumSize == other.MaximumSize;
    }

    /// <summary>A pipe segment: material, schedule and its size list.</summary>
    public partial class Segment
    {
        internal Domain DomainInternal = Domain.DomainPiping;
        internal readonly List<MEPSize> Sizes = new List<MEPSize>();

        public ICollection<MEPSize> GetSizes() => Sizes.ToList();
        public ElementId MaterialId { get; internal set; } = ElementId.InvalidElementId;
    }

    /// <summary>One size of a segment (feet).</summary>
    public partial class MEPSize
    {
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
            InnerDiameter = innerDiameter;
            OuterDiameter = outerDiameter;
            UsedInSizeLists = usedInSizeLists;
            UsedInSizing = usedInSizing;
        }

        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public bool UsedInSizeLists { get; }
        public bool UsedInSizing { get; }
    }
}
