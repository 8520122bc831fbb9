/*
 * Checks a requested duct network before it is built, and examines the result afterwards.
 * ValidateSegments runs first and turns raw segments into SegmentSpecs with unique ids.
 * ValidateFittings and ValidateTerminals then resolve their segment references against those ids,
 * throwing ArgumentException at the first bad entry. CheckRoutingParts compares each fitting's
 * kind with the routing preference rules of the duct types it joins, raising refusals on _ledger
 * and adding warnings. RunSystemStage reads the MEPSystems that Revit formed over the created
 * ducts, warns when the network is split, and names the systems. The methods share _doc, _ledger,
 * _provenance, _labels and the cached _ductTypeNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Builds a native duct network from segments, fittings and terminals.
    /// </summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Checks each fitting's junction kind against the routing preferences of the duct types it joins.
        /// A refusal is raised on the ledger and stops the checks for that fitting.
        /// </summary>
        private void CheckRoutingParts(List<FittingSpec> fittings, ElementId networkDuctTypeId, List<string> warnings)
        {
            // Evidence is cached per duct type and rule group, so the routing rules are read once
            // per pair and reused by every later fitting segment that shares both. The NUL
            // character between the type id and the group name keeps the two parts of the key from
            // running together.
            var problems = new Dictionary<string, (int Rules, List<string> Parts, string Preferred, string TypeName)>(
                StringComparer.Ordinal);
            for (int i = 0; i < fittings.Count; i++)
            {
                var fitting = fittings[i];
                string group = JunctionRules.GroupFor(fitting.Kind);
                // A kind with no rule group, or a group name that does not parse as a
                // RoutingPreferenceRuleGroupType, is skipped without any check or warning.
                if (group == null ||
                    !Enum.TryParse(group, out RoutingPreferenceRuleGroupType groupType))
                {
                    continue;
                }
                // A takeoff's first segment is the branch; only the trunk segment is checked.
                var checkedSegments = fitting.Kind == "takeoff"
                    ? fitting.Segments.Skip(1)
                    : fitting.Segments;
                // Every checked segment is tested on its own, so a fitting that joins two duct
                // types is checked against the rules of both.
                foreach (var seg in checkedSegments)
                {
                    // A segment that names neither a type id nor a type name falls back to the
                    // network-wide duct type. Otherwise its own id or name is resolved.
                    ElementId typeId = string.IsNullOrWhiteSpace(seg.DuctTypeId) && string.IsNullOrWhiteSpace(seg.DuctTypeName)
                        ? networkDuctTypeId
                        : ResolveByIdOrName<DuctType>(seg.DuctTypeId, seg.DuctTypeName, "DuctType");
                    // A type id that does not lead to a DuctType in the document skips this
                    // segment instead of failing the fitting.
                    if (!(_doc.GetElement(typeId) is DuctType type))
                    {
                        continue;
                    }
                    string key = $"{type.Id.GetValue()}\0{group}";
                    if (!problems.TryGetValue(key, out var evidence))
                    {
                        var manager = type.RoutingPreferenceManager;
                        // A type with no routing preference manager counts as having zero rules.
                        // That zero then goes to RoutingProblem like any other count.
                        int ruleCount = manager?.GetNumberOfRules(groupType) ?? 0;
                        int rules = 0;
                        var parts = new List<string>();
                        for (int r = 0; r < ruleCount; r++)
                        {
                            var rule = manager.GetRule(groupType, r);
                            // Only rules that carry a valid part id count. So `rules` can be lower
                            // than `ruleCount`, and `parts` holds one entry per counted rule. An
                            // entry is null when PartTypeOf could not read the part type.
                            if (rule != null && rule.MEPPartId != null && rule.MEPPartId != ElementId.InvalidElementId)
                            {
                                rules++;
                                parts.Add(PartTypeOf(rule.MEPPartId));
                            }
                        }
                        // The preferred junction type applies only to the Junctions group. For
                        // every other group it stays null.
                        string preferred = manager != null && groupType == RoutingPreferenceRuleGroupType.Junctions
                            ? manager.PreferredJunctionType.ToString() : null;
                        evidence = (rules, parts, preferred, DuctTypeNameOfType(type));
                        problems[key] = evidence;
                    }
                    // The part-kind check runs only when the routing check finds nothing, because
                    // `??` stops at the first non-null refusal.
                    string refusal = JunctionRules.RoutingProblem(fitting.Kind, evidence.TypeName, evidence.Rules)
                                     ?? JunctionRules.PartKindProblem(fitting.Kind, evidence.TypeName, evidence.Parts);
                    if (refusal != null)
                    {
                        _ledger.Raise("FITTING_NOT_INSERTED",
                            $"network.fittings[{i}] (kind '{fitting.Kind}', segment '{seg.Id}'): {refusal}",
                            null, $"fittings[{i}]", "fitting", fitting.Kind);
                        // After a refusal, the remaining segments of this fitting are not checked.
                        // The loop moves on to the next fitting.
                        break;
                    }
                    // The note about an unread part type and the preferred-junction note are added
                    // per checked segment. They are not added per fitting.
                    string unread = JunctionRules.PartTypeUnreadNote(fitting.Kind, evidence.TypeName,
                        evidence.Parts);
                    if (unread != null)
                    {
                        AddWarning(warnings, $"network.fittings[{i}] (kind '{fitting.Kind}'): {unread}");
                    }
                    string mitre = JunctionRules.PreferredJunctionNote(fitting.Kind, evidence.Preferred);
                    if (mitre != null)
                    {
                        AddWarning(warnings, $"network.fittings[{i}] (kind '{fitting.Kind}', duct type '{evidence.TypeName}'): {mitre}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the PartType name stored in the part family's FAMILY_CONTENT_PART_TYPE
        /// parameter. It returns null when the id is not a FamilySymbol, when the parameter is
        /// missing or not an integer, or when Revit refuses the read. Any other exception
        /// propagates.
        /// </summary>
        private string PartTypeOf(ElementId partId)
        {
            try
            {
                // The family's PART_TYPE parameter.
                var partTypeParameter = _doc.GetElement(partId) is FamilySymbol partSymbol
                    ? partSymbol.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE)
                    : null;
                if (partTypeParameter == null || partTypeParameter.StorageType != StorageType.Integer)
                {
                    return null;
                }
                int value = partTypeParameter.AsInteger();
                // Enum.IsDefined screens out integers with no PartType member, so callers never
                // receive a bare number as the part name.
                return Enum.IsDefined(typeof(PartType), value) ? ((PartType)value).ToString() : null;
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// The type's key as the MEP catalogue spells it, from its name, its family name and the
        /// names of every duct type in the document.
        /// </summary>
        private string DuctTypeNameOfType(Autodesk.Revit.DB.Mechanical.DuctType type)
        {
            // The names of every duct type in the document are collected on the first call and
            // reused by later calls on this handler.
            if (_ductTypeNames == null)
            {
                _ductTypeNames = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType))
                    .Cast<Autodesk.Revit.DB.Mechanical.DuctType>()
                    .Select(t => t.Name).ToList();
            }
            return MepCatalogue.TypeKey(type.Name, type.FamilyName, _ductTypeNames);
        }

        /// <summary>
        /// A segment's cross-section half-extents in millimetres: half a round diameter, or half
        /// of each rectangle side.
        /// </summary>
        private static (double Half1, double Half2) HalfSection(SegmentSpec seg)
        {
            // A diameter takes precedence over width and height. For example, diameter 400 gives
            // (200, 200), while a 600 by 300 rectangle gives (300, 150). A missing side counts as
            // 0.
            if (seg.DiameterMm.HasValue)
            {
                double half = seg.DiameterMm.Value / 2.0;
                return (half, half);
            }
            return ((seg.WidthMm ?? 0.0) / 2.0, (seg.HeightMm ?? 0.0) / 2.0);
        }

        /// <summary>
        /// Converts a point from Revit internal units into an [x, y, z] array in millimetres, one
        /// axis at a time through MmOf.
        /// </summary>
        private static double[] Mm3(XYZ p) => new[] { MmOf(p.X), MmOf(p.Y), MmOf(p.Z) };

        /// <summary>
        /// The segment's vector pointing away from whichever of its ends is nearer the node.
        /// </summary>
        private static XYZ AwayFromNode(SegmentSpec seg, XYZ node)
        {
            // Picks the end nearer the node and returns the vector from that end towards the
            // other. For example, start (0,0,0), end (10,0,0) and node (9,0,0) give start distance
            // 9 and end distance 1, so the result is start minus end = (-10,0,0). A tie goes to
            // the start end.
            bool walkingTowardsEnd = seg.StartXYZ.DistanceTo(node) <= seg.EndXYZ.DistanceTo(node);
            return walkingTowardsEnd ? (seg.EndXYZ - seg.StartXYZ) : (seg.StartXYZ - seg.EndXYZ);
        }

        /// <summary>
        /// Collects the MEPSystems Revit formed over the created ducts, reports a network that
        /// spans several of them, and applies the requested system name; ducts spanning several
        /// MEPSystems are reported, never flattened into one name.
        ///
        /// Returns whether the network has a system type.
        /// </summary>
        private bool RunSystemStage(DuctNetworkCreationInfo info, List<SegmentSpec> segments,
            bool hasSystemType, List<string> systemIds, List<string> warnings)
        {
            // `seen` keeps each system once, by id. The list follows the order of first appearance
            // along the segments, so systems[0] belongs to the earliest created duct that has a
            // system.
            var systems = new List<MEPSystem>();
            var seen = new HashSet<long>();
            try
            {
                foreach (var seg in segments)
                {
                    // Skips segments whose duct was never created, and ducts that no longer exist
                    // or are no longer valid.
                    if (seg.DuctId == null || seg.DuctId == ElementId.InvalidElementId) continue;
                    if (!(_doc.GetElement(seg.DuctId) is MEPCurve curve) || !curve.IsValidObject) continue;
                    MEPSystem system = curve.MEPSystem;
                    if (system != null && seen.Add(system.Id.GetValue()))
                    {
                        systems.Add(system);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading systems becomes a StageFailureException for the
                // "system" stage. The index is -1, because no single segment is blamed.
                throw new StageFailureException("system", -1,
                    "Reading MEPCurve.MEPSystem on the created ducts threw: " + ex.Message);
            }

            MEPSystem applied = systems.Count > 0 ? systems[0] : null;
            foreach (var sys in systems)
            {
                // Every spanned system id is reported, even when the network is split across
                // several systems.
                systemIds.Add(sys.Id.GetValue().ToString());
            }
            if (systems.Count > 1)
            {
                AddWarning(warnings,
                    $"system stage: these ducts span {systems.Count} SEPARATE MEPSystems, not one. That " +
                    "normally means two segments share a point but no fitting joins them, so Revit treats " +
                    "them as unconnected networks. Check that network.fittings declares a fitting at every " +
                    "node where segments meet.");
            }

            // The network counts as having a system type if the caller supplied one or if Revit
            // formed at least one MEPSystem.
            bool systemTypeApplied = hasSystemType || applied != null;
            // When no name is requested, nothing is renamed. A warning is added only when the
            // network has no system at all.
            if (string.IsNullOrWhiteSpace(info.SystemName))
            {
                if (!systemTypeApplied)
                {
                    AddWarning(warnings,
                        "system stage: no MEP system is assigned to this network (no system_type_id/system_type_name " +
                        "was given and Revit did not auto-form an MEPSystem). The ducts are still native and editable; " +
                        "classify them with create_mep_system or re-run with a system type.");
                }
                return systemTypeApplied;
            }

            // A requested name with no system to carry it is reported as not applied, rather than
            // thrown.
            if (applied == null)
            {
                AddWarning(warnings,
                    $"system stage: system_name '{info.SystemName}' could not be applied - no MEPSystem is associated " +
                    "with the created ducts (Revit forms one only when the elements are connected and carry a system " +
                    "type). Nothing was renamed. Use create_mep_system (domain 'mechanical', an explicit system_type) " +
                    "to create and name a system over these elements.");
                return systemTypeApplied;
            }

            try
            {
                int renamed = 0;
                for (int i = 0; i < systems.Count; i++)
                {
                    // One name across every spanned system would read as one system that does not
                    // exist in the model: only the first takes the requested name.
                    string name = i == 0 ? info.SystemName : $"{info.SystemName} ({i + 1})";
                    // Each rename is caught on its own, so one refused name does not stop the
                    // others.
                    try
                    {
                        systems[i].Name = name;
                        renamed++;
                    }
                    catch (Exception nameEx)
                    {
                        AddWarning(warnings,
                            $"system stage: network built but failed to set an MEPSystem name to '{name}': {nameEx.Message}. " +
                            "That system keeps whatever name Revit assigned.");
                    }
                }
                // This summary appears only for a partial success. When every rename fails, only
                // the per-system warnings above are left.
                if (renamed > 0 && renamed < systems.Count)
                {
                    AddWarning(warnings,
                        $"system stage: system_name '{info.SystemName}' was applied to {renamed} of " +
                        $"{systems.Count} MEPSystems spanned by this network. The remaining " +
                        $"{systems.Count - renamed} keep the names Revit assigned - do not assume the " +
                        "whole network carries the requested name.");
                }
            }
            catch (Exception)
            {
                throw;
            }

            return systemTypeApplied;
        }

        /// <summary>
        /// Stops at the first invalid segment with an ArgumentException naming its index. Valid
        /// segments keep their input order and index, and later stages rely on their ids being
        /// unique.
        /// </summary>
        private List<SegmentSpec> ValidateSegments(DuctNetworkCreationInfo info)
        {
            if (info.Network == null)
            {
                throw new ArgumentException(
                    "build_duct_network requires a 'network' object (MCP: network; wire: network) " +
                    "containing 'segments' and optionally 'fittings'/'terminals'. See the tool " +
                    "description for the exact shape - note it is docs/03-derived and pending " +
                    "reconciliation against gardetec-v1's real fixture 04.");
            }
            if (info.Network.Segments == null || info.Network.Segments.Count == 0)
            {
                throw new ArgumentException(
                    "network.segments is required and must contain at least one segment - " +
                    "build_duct_network builds ductwork from segments; there is nothing to build without them.");
            }

            var result = new List<SegmentSpec>();
            // Ordinal comparison means ids that differ only in letter case are distinct segments.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < info.Network.Segments.Count; i++)
            {
                var item = info.Network.Segments[i];
                string at = $"network.segments[{i}]";
                if (item == null)
                {
                    throw new ArgumentException($"{at} is null.");
                }
                if (string.IsNullOrWhiteSpace(item.Id))
                {
                    throw new ArgumentException($"{at}.id is required and must be non-empty - fittings and terminals refer to segments by this id.");
                }
                if (!seenIds.Add(item.Id))
                {
                    throw new ArgumentException(
                        $"{at}.id '{item.Id}' is a DUPLICATE - segment ids must be unique across the network, " +
                        "otherwise every fitting/terminal reference to it is ambiguous (and silently picking " +
                        "the first is exactly the guess this tool refuses to make).");
                }

                var (fromX, fromY) = ReadXy(item.FromXyMm, $"{at}.from_xy_mm (wire: fromXyMm)");
                var (toX, toY) = ReadXy(item.ToXyMm, $"{at}.to_xy_mm (wire: toXyMm)");

                // Optional per-end heights, checked together with the segment's plan ends.
                string zProblem = SegmentZRules.Problem(
                    item.ZStartMm, item.ZEndMm, fromX, fromY, toX, toY, at);
                if (zProblem != null)
                {
                    throw new ArgumentException(zProblem);
                }

                // The shape is trimmed and lowercased, so " Round " is accepted as "round". A null
                // shape becomes empty and is rejected.
                string shape = (item.Shape ?? string.Empty).Trim().ToLowerInvariant();
                if (shape != "round" && shape != "rect")
                {
                    throw new ArgumentException(
                        $"{at}.shape must be \"round\" or \"rect\" (got '{item.Shape}'). Oval and other profiles are out of tier-1 scope (docs/03 §4).");
                }
                RequireFinitePositive(item.DiameterMm, $"{at}.diameter_mm (wire: diameterMm)");
                RequireFinitePositive(item.WidthMm, $"{at}.width_mm (wire: widthMm)");
                RequireFinitePositive(item.HeightMm, $"{at}.height_mm (wire: heightMm)");
                RequireNonBlankMark(item.Mark, $"{at}.mark");

                // Provenance and labels are prepared with this segment's path, so any problem they
                // report names this segment. Shape is stored normalized, while the type id and
                // type name are stored as given.
                result.Add(new SegmentSpec
                {
                    Index = i,
                    Mark = item.Mark,
                    Provenance = _provenance.Prepare(item.Provenance, $"{at}.provenance"),
                    Labels = _labels.Prepare(item.Labels, $"{at}.labels"),
                    ZStartMm = item.ZStartMm,
                    ZEndMm = item.ZEndMm,
                    Id = item.Id,
                    FromX = fromX,
                    FromY = fromY,
                    ToX = toX,
                    ToY = toY,
                    Shape = shape,
                    DiameterMm = item.DiameterMm,
                    WidthMm = item.WidthMm,
                    HeightMm = item.HeightMm,
                    DuctTypeId = item.DuctTypeId,
                    DuctTypeName = item.DuctTypeName,
                });
            }
            return result;
        }

        /// <summary>
        /// Needs ValidateSegments to have run already: it assumes info.Network is non-null and that
        /// segment ids are unique. A null or empty fittings list yields an empty result.
        /// </summary>
        private List<FittingSpec> ValidateFittings(DuctNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            var result = new List<FittingSpec>();
            var raw = info.Network.Fittings;
            if (raw == null || raw.Count == 0)
            {
                return result;
            }

            // ToDictionary cannot meet a duplicate key here, because ValidateSegments already
            // rejected duplicate ids.
            var byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            for (int i = 0; i < raw.Count; i++)
            {
                var item = raw[i];
                string at = $"network.fittings[{i}]";
                if (item == null)
                {
                    throw new ArgumentException($"{at} is null.");
                }

                // The kind is normalized before RequiredSegmentCounts is looked up, because the
                // table is keyed by the normalized spelling.
                string kind = NormalizeFittingKind(item.Kind, at);
                var (atX, atY) = ReadXy(item.AtXyMm, $"{at}.at_xy_mm (wire: atXyMm)");

                // The order of segment ids matters. A takeoff lists [branch, trunk], which is why
                // CheckRoutingParts skips its first segment.
                if (item.SegmentIds == null || item.SegmentIds.Count != RequiredSegmentCounts[kind])
                {
                    throw new ArgumentException(
                        $"{at}.segment_ids (wire: segmentIds) must name exactly " +
                        $"{RequiredSegmentCounts[kind]} segments for kind '{kind}'" +
                        (kind == "tee" ? " ([main, main, branch])"
                            : kind == "cross" ? " ([main, main, branch, branch])"
                            : kind == "takeoff" ? " ([branch, trunk])"
                            : string.Empty) +
                        $"; got {(item.SegmentIds == null ? 0 : item.SegmentIds.Count)}.");
                }

                var resolved = new List<SegmentSpec>();
                foreach (var segId in item.SegmentIds)
                {
                    // A blank or unknown id is rejected, and the message lists at most
                    // MaxCandidates known ids.
                    if (string.IsNullOrWhiteSpace(segId) || !byId.TryGetValue(segId, out var seg))
                    {
                        throw new ArgumentException(
                            $"{at}.segment_ids references unknown segment id '{segId}'. " +
                            $"Known segment ids (first {Math.Min(MaxCandidates, segments.Count)}): " +
                            string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                    }
                    resolved.Add(seg);
                }

                // The fitting's provenance is prepared only when the provenance rules accept it;
                // otherwise the fitting carries none.
                string provSubject = $"{at}.provenance";
                // Check receives the ledger and the RequireFittingProvenance flag. When it returns
                // false, the fitting gets ProvenancePlan.Empty instead of a prepared plan.
                var provenance = FittingProvenanceRules.Check(_ledger, item.Provenance, provSubject,
                    info.RequireFittingProvenance)
                    ? _provenance.Prepare(item.Provenance, provSubject)
                    : ProvenancePlan.Empty;

                // RuleId is copied from the raw provenance whether or not the provenance passed
                // Check.
                result.Add(new FittingSpec
                {
                    Kind = kind,
                    AtX = atX,
                    AtY = atY,
                    Segments = resolved,
                    Provenance = provenance,
                    RuleId = item.Provenance?.RuleId,
                });
            }
            return result;
        }

        /// <summary>
        /// Trims and lowercases the kind, so " Elbow " becomes "elbow". "tap" and "cap" get their
        /// own messages before the general lookup. A null kind falls through to the general error.
        /// </summary>
        private static string NormalizeFittingKind(string kind, string at)
        {
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == "tap")
            {
                throw new ArgumentException(
                    $"{at}.kind 'tap' is not a build_duct_network kind: a branch tapped into a trunk is " +
                    $"kind 'takeoff' with segment_ids [branch, trunk] and at_xy_mm at the branch's end on the " +
                    $"trunk (R75). Supported kinds: elbow, tee, cross, takeoff, transition, union.");
            }
            if (normalized == "cap")
            {
                throw new ArgumentException(
                    $"{at}.kind 'cap' does not exist in the Revit API - M2.1 REPORT (claim 3) verified there " +
                    $"is no doc.Create.NewCapFitting; capping an open duct end is routing-preference/UI " +
                    $"territory. Supported kinds: elbow, tee, cross, takeoff, transition, union.");
            }
            if (normalized == null || !RequiredSegmentCounts.ContainsKey(normalized))
            {
                throw new ArgumentException(
                    $"{at}.kind must be one of elbow|tee|cross|takeoff|transition|union (got '{kind}').");
            }
            return normalized;
        }

        /// <summary>
        /// Has the same precondition as ValidateFittings: segments are validated, with unique ids.
        /// A null or empty terminal list yields an empty result.
        /// </summary>
        private List<TerminalSpec> ValidateTerminals(DuctNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            var result = new List<TerminalSpec>();
            var raw = info.Network.Terminals;
            if (raw == null || raw.Count == 0)
            {
                return result;
            }

            var byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            for (int i = 0; i < raw.Count; i++)
            {
                var item = raw[i];
                string at = $"network.terminals[{i}]";
                if (item == null)
                {
                    throw new ArgumentException($"{at} is null.");
                }

                var (atX, atY) = ReadXy(item.AtXyMm, $"{at}.at_xy_mm (wire: atXyMm)");

                // connect_to_segment_id is optional. A blank value leaves connectSegment null, and
                // only a non-blank unknown id is an error.
                SegmentSpec connectSegment = null;
                if (!string.IsNullOrWhiteSpace(item.ConnectToSegmentId) &&
                    !byId.TryGetValue(item.ConnectToSegmentId, out connectSegment))
                {
                    throw new ArgumentException(
                        $"{at}.connect_to_segment_id (wire: connectToSegmentId) references unknown segment id " +
                        $"'{item.ConnectToSegmentId}'. Known segment ids (first " +
                        $"{Math.Min(MaxCandidates, segments.Count)}): " +
                        string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                }

                RequireNonBlankMark(item.Mark, $"{at}.mark");
                RequireFinitePositive(item.FlowLps, $"{at}.flow_lps (wire: flowLps)");
                RequireFinitePositive(item.FlowCfm, $"{at}.flow_cfm (wire: flowCfm)");
                // A printed flow value and its unit are checked as a pair.
                string flowPairProblem = FlowUnits.PairProblem(
                    item.FlowValueAsPrinted, item.FlowUnit, at);
                if (flowPairProblem != null)
                {
                    throw new ArgumentException(flowPairProblem);
                }
                // A neck size request that cannot be built is refused, never half-placed.
                string neckProblem = TerminalNeckRules.RequestProblem(item.NeckSize, item.FaceSize, at);
                if (neckProblem != null)
                {
                    throw new ArgumentException(neckProblem);
                }

                // on_duct / on_duct_at_mm / on_duct_up: a terminal joined onto a duct.
                double[] onDuctAt = null, onDuctUp = null;
                // An on-duct terminal must name its segment and give z_offset_mm. The up vector is
                // optional, but when given it must have a length that OnDuctRules.Unit can
                // normalize.
                if (item.OnDuct.GetValueOrDefault())
                {
                    if (connectSegment == null)
                    {
                        throw new ArgumentException($"{at}.on_duct (wire: onDuct) needs connect_to_segment_id: an on-duct join names the duct it is made on.");
                    }
                    if (item.ZOffsetMm == null)
                    {
                        throw new ArgumentException($"{at}.on_duct (wire: onDuct) needs z_offset_mm: the terminal is placed at its IR point, never seated at a segment end.");
                    }
                    onDuctAt = ReadXyz(item.OnDuctAtMm, $"{at}.on_duct_at_mm (wire: onDuctAtMm)");
                    if (item.OnDuctUp != null)
                    {
                        onDuctUp = ReadXyz(item.OnDuctUp, $"{at}.on_duct_up (wire: onDuctUp)");
                        if (OnDuctRules.Unit(onDuctUp) == null)
                        {
                            throw new ArgumentException($"{at}.on_duct_up (wire: onDuctUp) has no length; it is the original's up direction.");
                        }
                    }
                }
                else if (item.OnDuctAtMm != null || item.OnDuctUp != null)
                {
                    throw new ArgumentException($"{at}.on_duct_at_mm / on_duct_up (wire: onDuctAtMm / onDuctUp) are given only with on_duct: true.");
                }

                // The spec keeps both flow fields and the printed pair exactly as given. The neck
                // dimensions are null when no neck size was sent.
                var spec = new TerminalSpec
                {
                    Index = i,
                    AtX = atX,
                    AtY = atY,
                    FamilyTypeName = item.FamilyTypeName,
                    FlowLps = item.FlowLps,
                    FlowCfm = item.FlowCfm,
                    FlowPrinted = item.FlowValueAsPrinted,
                    FlowUnit = item.FlowUnit,
                    Mark = item.Mark,
                    Provenance = _provenance.Prepare(item.Provenance, $"{at}.provenance"),
                    Labels = _labels.Prepare(item.Labels, $"{at}.labels"),
                    ZOffsetMm = item.ZOffsetMm,
                    NeckWidthMm = item.NeckSize?.WidthMm,
                    NeckHeightMm = item.NeckSize?.HeightMm,
                    NeckDiameterMm = item.NeckSize?.DiameterMm,
                    Mirrored = item.Mirrored,
                    ConnectSegment = connectSegment,
                    OnDuct = item.OnDuct.GetValueOrDefault(),
                    OnDuctAtMm = onDuctAt,
                    OnDuctUp = onDuctUp,
                };
                // Flow is resolved on the finished spec, after every request check above has
                // passed.
                ResolveFlow(spec);
                result.Add(spec);
            }
            return result;
        }
    }
}
