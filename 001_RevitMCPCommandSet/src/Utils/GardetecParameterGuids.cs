/*
 * Holds the fixed names, guids and descriptions of the Gardetec shared parameters as static
 * constants. Each GardetecParameter bundles one name with its guid and description. All and Labels
 * list them for callers that create or look up the whole group, and ByName finds one of the full
 * set by exact name. The guids are fixed literals, so every project resolves the same parameter to
 * the same identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>One Gardetec shared parameter: its enduring name, its stable guid, its description.</summary>
    public sealed class GardetecParameter
    {
        /// <summary>
        /// Stores the three values as given, without checking them; the instances in this group are
        /// built only from the constants below.
        /// </summary>
        public GardetecParameter(string name, Guid guid, string description)
        {
            Name = name;
            Guid = guid;
            Description = description;
        }

        /// <summary>The name carries the Gardetec_ prefix.</summary>
        public string Name { get; }
        public Guid Guid { get; }
        public string Description { get; }
    }

    /// <summary>
    /// The enduring guid set of the Gardetec shared parameter group. The guids are never
    /// regenerated: an element that carries a guid must resolve to the same parameter in
    /// any project. The provenance set is Gardetec_Provenance, Gardetec_SourceRef, Gardetec_RuleId
    /// and Gardetec_DeclarationId; the geometry set is Gardetec_BaselineRef; the plain-text set is
    /// Gardetec_AssumptionReason and the five label parameters.
    /// </summary>
    public static class GardetecParameterGuids
    {
        /// <summary>
        /// The group under which the shared parameters are gathered; the parameter names below all
        /// start with it followed by an underscore.
        /// </summary>
        public const string GroupName = "Gardetec";
        public const string ProvenanceName = "Gardetec_Provenance";
        public const string SourceRefName = "Gardetec_SourceRef";
        public const string RuleIdName = "Gardetec_RuleId";
        public const string DeclarationIdName = "Gardetec_DeclarationId";
        public const string BaselineRefName = "Gardetec_BaselineRef";
        public const string AssumptionReasonName = "Gardetec_AssumptionReason";
        public const string SizeLabelName = "Gardetec_SizeLabel";
        public const string FlowLabelName = "Gardetec_FlowLabel";
        public const string LevelLabelName = "Gardetec_LevelLabel";
        public const string MaterialLabelName = "Gardetec_MaterialLabel";
        public const string CapacityLabelName = "Gardetec_CapacityLabel";

        /// <summary>
        /// Fixed guid literals. Each one is the lasting identity of its parameter, so replacing a
        /// value would make elements already carrying the old guid resolve to a different
        /// parameter.
        /// </summary>
        public static readonly Guid ProvenanceGuid = new Guid("09845e6a-a990-4b82-a695-48969738a57b");
        public static readonly Guid SourceRefGuid = new Guid("87ef7a1b-7a0c-4f90-9f88-0a1f5996dbf3");
        public static readonly Guid RuleIdGuid = new Guid("572594cf-ab13-44bd-a7d1-2291fba7d928");
        public static readonly Guid DeclarationIdGuid = new Guid("1c9f74f1-45d5-4a48-ab87-69eed4acb403");
        public static readonly Guid BaselineRefGuid = new Guid("b4767ca7-7df2-49e9-a303-bc13d22ca83f");
        public static readonly Guid AssumptionReasonGuid = new Guid("569a4662-3913-4744-a5cc-7e00690cb22b");
        public static readonly Guid SizeLabelGuid = new Guid("70c18a9c-f0bf-4c4e-9adb-123af48879f2");
        public static readonly Guid FlowLabelGuid = new Guid("767f1b8c-594a-40db-9021-c1e8fb5e0a7a");
        public static readonly Guid LevelLabelGuid = new Guid("9793c8d0-555f-4dc8-a865-8ab7641fcba3");
        public static readonly Guid MaterialLabelGuid = new Guid("353915c7-8338-498d-b6e8-633b85376658");
        public static readonly Guid CapacityLabelGuid = new Guid("0afbea79-ad0c-4dd3-9179-e69339dd69ab");

        /// <summary>
        /// The description texts are stored verbatim with each parameter; nothing here reads or
        /// checks them.
        /// </summary>
        public static readonly GardetecParameter Provenance = new GardetecParameter(
            ProvenanceName, ProvenanceGuid,
            "PRESERVED, DERIVED or ASSUMED: where the engineered values on this element came from (docs/48).");
        public static readonly GardetecParameter SourceRef = new GardetecParameter(
            SourceRefName, SourceRefGuid,
            "PRESERVED: JSON source_ref of the value as read from the source (CONTRACT C3).");
        public static readonly GardetecParameter RuleId = new GardetecParameter(
            RuleIdName, RuleIdGuid,
            "DERIVED: the rule that produced the value, with its tier (physics: / template: / code:).");
        public static readonly GardetecParameter DeclarationId = new GardetecParameter(
            DeclarationIdName, DeclarationIdGuid,
            "Id of the Project Rule Declaration in force when the element was written.");
        public static readonly GardetecParameter BaselineRef = new GardetecParameter(
            BaselineRefName, BaselineRefGuid,
            "Designation of the reference baseline the schematic names for this element (label only).");
        public static readonly GardetecParameter AssumptionReason = new GardetecParameter(
            AssumptionReasonName, AssumptionReasonGuid,
            "ASSUMED: why this value was chosen, as plain text (CONTRACT section 2).");

        /// <summary>
        /// The label parameters hold text as printed on the source; their descriptions name the
        /// engineered parameters that hold the real values.
        /// </summary>
        public static readonly GardetecParameter SizeLabel = new GardetecParameter(
            SizeLabelName, SizeLabelGuid,
            "The size as printed on the source (label only: the engineered size lives in the size parameters; docs/49 section 3.5).");
        public static readonly GardetecParameter FlowLabel = new GardetecParameter(
            FlowLabelName, FlowLabelGuid,
            "The airflow as printed on the source (label only: the engineered flow lives in the flow parameter).");
        public static readonly GardetecParameter LevelLabel = new GardetecParameter(
            LevelLabelName, LevelLabelGuid,
            "The elevation or level as printed on the source, with its reference such as BOD, CL or TOD (label only).");
        public static readonly GardetecParameter MaterialLabel = new GardetecParameter(
            MaterialLabelName, MaterialLabelGuid,
            "The material or service as printed on the source (label only).");
        public static readonly GardetecParameter CapacityLabel = new GardetecParameter(
            CapacityLabelName, CapacityLabelGuid,
            "The equipment capacity as printed on the source (label only: no canonical is written for it).");

        /// <summary>The full Gardetec set: four provenance parameters, one baseline handle and the plain-text reason and the five label parameters.</summary>
        public static readonly IReadOnlyList<GardetecParameter> All = new[]
        {
            Provenance, SourceRef, RuleId, DeclarationId, BaselineRef, AssumptionReason,
            SizeLabel, FlowLabel, LevelLabel, MaterialLabel, CapacityLabel
        };

        /// <summary>The five label parameters.</summary>
        public static readonly IReadOnlyList<GardetecParameter> Labels = new[]
        {
            SizeLabel, FlowLabel, LevelLabel, MaterialLabel, CapacityLabel
        };

        /// <summary>The parameter of the full set with the given name, or null.</summary>
        public static GardetecParameter ByName(string name)
        {
            // The match is ordinal and case-sensitive over the full set, labels included. An
            // unknown or null name returns null, since every name in the set is a non-null
            // constant.
            return All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
        }
    }
}
