/*
 * Validates equipment, terminal flows, segment sizes and marks for a duct network, then writes
 * marks, provenance and labels onto the built elements and reads the built ducts back against the
 * drawn layout. ValidateEquipment turns raw equipment input into EquipmentSpec records, using the
 * segment and terminal specs built before it to refuse two connections at one segment end.
 * ResolveFlow must run on each terminal before CheckEngineeredInputs or RaiseDryRunAssumptions,
 * because both read the FlowConflict, RequestedLps and FlowFromAlias it sets. ApplyMarks and
 * VerifySegmentEnds run after the build, resolving the created elements through ids stored on the
 * specs. All findings go to the shared _ledger, and derived fitting values go to _derived.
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
    /// Builds a duct network: its round or rectangular segments, the fittings the duct
    /// type's routing preferences chose, the terminals and the equipment, and verifies
    /// the built segment ends against the drawn ones.
    /// </summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Checks every equipment entry and turns it into an EquipmentSpec, throwing
        /// ArgumentException at the first bad input. Segment-end claims from terminals are recorded
        /// first, so a unit that asks for an end a terminal already holds is refused and its
        /// message names that terminal.
        /// </summary>
        private List<EquipmentSpec> ValidateEquipment(
            DuctNetworkCreationInfo info, List<SegmentSpec> segments, List<TerminalSpec> terminals)
        {
            var specs = new List<EquipmentSpec>();
            var equipment = info.Network.Equipment;
            // An absent or empty equipment list returns an empty spec list, and no segment-end
            // claims are checked at all.
            if (equipment == null || equipment.Count == 0) return specs;
            // ToDictionary throws if two segments share an id, so the segment specs must already
            // carry unique ids when this runs.
            var byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            var seenId = new HashSet<string>(StringComparer.Ordinal);
            // Which connection already claimed each segment end:
            // a segment end joins ONE terminal or one unit, never both.
            var claimed = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only terminals joined to a segment and given no z offset claim an end here; a
            // terminal with ZOffsetMm set claims nothing.
            foreach (var t in terminals)
                if (t.ConnectSegment != null && !t.ZOffsetMm.HasValue)
                {
                    // The terminal's own point decides which end it claims, so a terminal at (980,
                    // 0) on a segment drawn (0,0)→(1000,0) claims the "to" end.
                    var key = SegmentEndKey(t.ConnectSegment, t.AtX, t.AtY);
                    var at = $"network.terminals[{t.Index}]";
                    // The first claimant keeps the end; a second one throws, and the message names
                    // both claimants.
                    if (claimed.TryGetValue(key, out var prior))
                        throw new ArgumentException(
                            $"{at} and {prior} both claim the {EndName(key)} end of " +
                            $"segment '{t.ConnectSegment.Id}'; a segment end can take one connection.");
                    // Stores the claimant's path, which later error messages quote back as the
                    // earlier claim.
                    claimed[key] = at;
                }
            for (var i = 0; i < equipment.Count; i++)
            {
                var e = equipment[i];
                var at = $"network.equipment[{i}]";
                if (e == null) throw new ArgumentException($"{at} is null.");
                if (string.IsNullOrWhiteSpace(e.Id))
                    throw new ArgumentException($"{at}.id is required and must be non-empty - results refer to equipment by it.");
                // HashSet.Add returns false for an id already seen; the comparison is ordinal, so
                // "AHU-1" and "ahu-1" count as different ids.
                if (!seenId.Add(e.Id))
                    throw new ArgumentException($"{at}.id '{e.Id}' is a DUPLICATE - equipment ids must be unique.");
                // ReadXy throws unless the location is exactly two finite numbers; this one point
                // is then used to pick the end of every segment this unit connects to.
                var xy = ReadXy(e.AtXyMm, $"{at}.at_xy_mm (wire: atXyMm)");
                var atX = xy.x; var atY = xy.y;
                if (string.IsNullOrWhiteSpace(e.FamilyTypeId) && string.IsNullOrWhiteSpace(e.FamilyTypeName))
                    throw new ArgumentException($"{at} requires family_type_id or family_type_name (wire: familyTypeId/familyTypeName) - there is no default equipment family type.");
                if (e.RotationDeg.HasValue && (double.IsNaN(e.RotationDeg.Value) || double.IsInfinity(e.RotationDeg.Value)))
                    throw new ArgumentException($"{at}.rotation_deg is not a finite number.");
                if (e.ZOffsetMm.HasValue && (double.IsNaN(e.ZOffsetMm.Value) || double.IsInfinity(e.ZOffsetMm.Value)))
                    throw new ArgumentException($"{at}.z_offset_mm is not a finite number.");
                var connections = new List<EquipmentConnectionSpec>();
                // A null connection list is treated as empty, so a unit with no connections is
                // accepted.
                var asked = e.Connections ?? new List<DuctNetworkEquipmentConnectionInfo>();
                for (var c = 0; c < asked.Count; c++)
                {
                    var conn = asked[c];
                    var cat = $"{at}.connections[{c}]";
                    if (conn == null) throw new ArgumentException($"{cat} is null.");
                    // The blank check comes before TryGetValue because Dictionary lookup throws on
                    // a null key; the error lists at most MaxCandidates known ids.
                    if (string.IsNullOrWhiteSpace(conn.SegmentId) || !byId.TryGetValue(conn.SegmentId, out var seg))
                        throw new ArgumentException($"{cat}.segment_id (wire: segmentId) references unknown segment id '{conn.SegmentId}'. Known " +
                            $"segment ids (first {Math.Min(MaxCandidates, segments.Count)}): " + string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                    // A missing connector index is allowed and passes through as null; only a
                    // negative one is refused.
                    if (conn.ConnectorIndex.HasValue && conn.ConnectorIndex.Value < 0)
                        throw new ArgumentException($"{cat}.connector_index must be 0 or more (got {conn.ConnectorIndex.Value}).");
                    // The end is chosen by the equipment location, not by anything in the
                    // connection: a unit at (0, 50) joined to a segment drawn (0,0)→(0,3000)
                    // claims that segment's "from" end.
                    var key = SegmentEndKey(seg, atX, atY);
                    if (claimed.TryGetValue(key, out var prior))
                        throw new ArgumentException(
                            $"{cat} and {prior} both claim the {EndName(key)} end of " +
                            $"segment '{seg.Id}'; a segment end can take one connection.");
                    // Equipment claims go into the same map as terminal claims, so two units, or a
                    // unit and a terminal, cannot share one end.
                    claimed[key] = cat;
                    connections.Add(new EquipmentConnectionSpec { Segment = seg, ConnectorIndex = conn.ConnectorIndex });
                }
                // A null mark passes and leaves Mark unset; an empty or whitespace mark throws.
                RequireNonBlankMark(e.Mark, $"{at}.mark");
                // Provenance and labels are prepared with their input path, so any error they
                // raise points at this entry.
                specs.Add(new EquipmentSpec
                {
                    Index = i, Mark = e.Mark, Provenance = _provenance.Prepare(e.Provenance, $"{at}.provenance"), Labels = _labels.Prepare(e.Labels, $"{at}.labels"),
                    Id = e.Id, AtX = atX, AtY = atY, ZOffsetMm = e.ZOffsetMm,
                    FamilyTypeId = e.FamilyTypeId, FamilyTypeName = e.FamilyTypeName,
                    RotationDeg = e.RotationDeg, Mirrored = e.Mirrored, Connections = connections
                });
            }
            return specs;
        }

        /// <summary>Identifies which END of a segment a join point is at - the closer drawn end -
        /// so two connections at one end are caught however the segment points.</summary>
        private static string SegmentEndKey(SegmentSpec seg, double x, double y)
        {
            // Squared distances are compared directly, because the square root would not change
            // which end is nearer.
            var dFrom = (Math.Pow(seg.FromX - x, 2) + Math.Pow(seg.FromY - y, 2));
            var dTo = (Math.Pow(seg.ToX - x, 2) + Math.Pow(seg.ToY - y, 2));
            // A tie goes to "from". For a segment from (0,0) to (1000,0), a point at (400,0) gives
            // dFrom 160000 and dTo 360000, so the key is the id followed by a NUL and "from". The
            // NUL separator keeps the suffix apart from the id as long as ids contain no NUL.
            return seg.Id + "\0" + (dFrom <= dTo ? "from" : "to");
        }

        /// <summary>The asked name (from_xy_mm / to_xy_mm) of the end a segment-end key names.</summary>
        private static string EndName(string key) => key.EndsWith("\0from", StringComparison.Ordinal) ? "from_xy_mm" : "to_xy_mm";

        /// <summary>Reads a two-number location and refuses anything else.
        /// Missing (null) is distinguished from a wrong count because they need
        /// different fixes, and a wrong count is explained as a shape mismatch.</summary>
        private static (double x, double y) ReadXy(List<double> value, string at)
        {
            // Null is reported on its own, before the count check, so a missing value gets the
            // "missing" message rather than a count of zero.
            if (value == null)
                throw new ArgumentException($"{at} is required and must be a 2-number array [x, y] in millimetres. " +
                    "It was missing or null - if your source data uses a different shape (an {x, y} object, or an [x, y, z] triple), that is a SCHEMA MISMATCH to reconcile, not something this tool will coerce.");
            // Any count but two is refused; a three-number array gets the same message as a
            // one-number array.
            if (value.Count != 2)
                throw new ArgumentException($"{at} must be exactly 2 numbers [x, y] in millimetres (the z comes from z_offset_mm); " +
                    $"got {value.Count}. This tool is 2D-in / 3D-out by design (docs/03 §3) - a 3-number " +
                    "array means the input shape and this tool's contract disagree.");
            // NaN and either infinity are refused, so the returned pair is always finite.
            foreach (var n in value)
                if (double.IsNaN(n) || double.IsInfinity(n))
                    throw new ArgumentException($"{at} contains a non-finite number ({n}).");
            return (value[0], value[1]);
        }

        /// <summary>Like ReadXy, but for a three-number point [x, y, z].</summary>
        private static double[] ReadXyz(List<double> value, string at)
        {
            // Null and a wrong count share one message, which reports "nothing" for null and the
            // actual count otherwise.
            if (value == null || value.Count != 3)
                throw new ArgumentException(at + " must be exactly 3 numbers [x, y, z]; got " +
                    (value == null ? "nothing" : value.Count + " numbers") + ".");
            foreach (var n in value)
                if (double.IsNaN(n) || double.IsInfinity(n))
                    throw new ArgumentException($"{at} contains a non-finite number ({n}).");
            return new[] { value[0], value[1], value[2] };
        }

        /// <summary>Requires a given value to be a finite number greater than zero;
        /// an absent value passes.</summary>
        private static void RequireFinitePositive(double? value, string at)
        {
            if (!value.HasValue) return;
            // Zero and negative values are refused along with NaN and infinities: 0.5 passes, 0
            // and -10 throw.
            if (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0)
                throw new ArgumentException($"{at} must be a finite number greater than zero (got {value.Value}).");
        }

        /// <summary>Requires a Mark, when given, to have something in it.</summary>
        private static void RequireNonBlankMark(string mark, string at)
        {
            // Null means "leave Mark unset" and passes; only a non-null value that is empty or all
            // whitespace throws.
            if (mark != null && string.IsNullOrWhiteSpace(mark))
                throw new ArgumentException(at + " is blank. Give a non-empty Mark, or omit mark to leave it unset.");
        }

        /// <summary>Resolves a terminal's requested flow into internal units: more than one
        /// flow sent is a conflict; otherwise flow_value_as_printed, then flow_lps, then
        /// flow_cfm, a deprecated alias of flow_lps.</summary>
        private static void ResolveFlow(TerminalSpec t)
        {
            // Counts how many of the three flow inputs were sent. If a terminal sends flow_lps 50
            // and flow_cfm 106, the count is 2, so it is a conflict, and InternalFlow and
            // RequestedLps stay unset.
            t.FlowConflict = (t.FlowLps.HasValue ? 1 : 0) + (t.FlowCfm.HasValue ? 1 : 0)
                + (t.FlowPrinted.HasValue ? 1 : 0) > 1;
            if (t.FlowConflict) return;
            if (t.FlowPrinted.HasValue)
            {
                // The printed value is converted in the unit FlowUnit names, and then read back as
                // L/s so RequestedLps is always in one unit whatever was sent.
                t.InternalFlow = UnitUtils.ConvertToInternalUnits(t.FlowPrinted.Value, AirTerminalFlow.UnitFor(t.FlowUnit));
                t.RequestedLps = UnitUtils.ConvertFromInternalUnits(t.InternalFlow.Value, UnitTypeId.LitersPerSecond);
            }
            else if (t.FlowLps.HasValue)
            {
                // flow_lps is already in L/s, so it is kept as RequestedLps unchanged and only
                // converted for the internal value.
                t.InternalFlow = UnitUtils.ConvertToInternalUnits(t.FlowLps.Value, UnitTypeId.LitersPerSecond);
                t.RequestedLps = t.FlowLps.Value;
            }
            else if (t.FlowCfm.HasValue)
            {
                // Marks the terminal so CheckEngineeredInputs can count and warn about uses of the
                // deprecated alias.
                t.FlowFromAlias = true;
                t.InternalFlow = UnitUtils.ConvertToInternalUnits(t.FlowCfm.Value, UnitTypeId.CubicFeetPerMinute);
                // The internal flow value is in cubic feet per second, so the helper converts it
                // on to L/s: 100 CFM becomes about 1.667 ft³/s, which is about 47.19 L/s.
                t.RequestedLps = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(t.InternalFlow.Value);
            }
        }

        /// <summary>Checks the engineered inputs in strict mode: a segment's size, a terminal's
        /// flow, and marks given twice within the call. A missing input is recorded as missing
        /// and a flow sent in more than one unit is refused as FLOW_UNIT_CONFLICT - never
        /// filled in with the type's default.</summary>
        private void CheckEngineeredInputs(
            List<SegmentSpec> segments, List<TerminalSpec> terminals,
            List<EquipmentSpec> equipment, List<string> warnings)
        {
            // Strict mode records each missing size through _ledger.Missing instead of throwing,
            // so every gap in the call is reported in one pass.
            foreach (var seg in segments)
            {
                var path = $"segments[{seg.Index}]";
                var at = $"network.segments[{seg.Index}] (id '{seg.Id}')";
                // Any shape other than exactly "round" is checked here as rectangular, needing
                // both width and height.
                if (seg.Shape == "round")
                {
                    if (!seg.DiameterMm.HasValue)
                        _ledger.Missing(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM.ToString(),
                            path + ".diameterMm", at + ": diameter_mm (wire: diameterMm) is required when shape is \"round\": " +
                            "with strict:true a size is never defaulted (docs/48 section 1.2).");
                }
                else
                {
                    if (!seg.WidthMm.HasValue)
                        _ledger.Missing(BuiltInParameter.RBS_CURVE_WIDTH_PARAM.ToString(),
                            path + ".widthMm", at + ": width_mm (wire: widthMm) is required when shape is \"rect\": " +
                            "with strict:true a size is never defaulted (docs/48 section 1.2).");
                    if (!seg.HeightMm.HasValue)
                        _ledger.Missing(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM.ToString(),
                            path + ".heightMm", at + ": height_mm (wire: heightMm) is required when shape is \"rect\": " +
                            "with strict:true a size is never defaulted (docs/48 section 1.2).");
                }
            }
            // Counts terminals whose flow came from flow_cfm. A conflicting terminal never counts,
            // because ResolveFlow returns before setting FlowFromAlias.
            var defaultedFlows = 0;
            foreach (var t in terminals)
            {
                var path = $"terminals[{t.Index}]";
                var at = $"network.terminals[{t.Index}]";
                // A conflicting terminal is refused with severity "refuse". Only its flow_lps is
                // reported as the requested value, and nothing is reported as applied.
                if (t.FlowConflict)
                    // one flow in one unit: a terminal that sends more than one is refused
                    _ledger.Raise("FLOW_UNIT_CONFLICT",
                        at + " sends more than one of flow_lps, flow_cfm and flow_value_as_printed. One flow in one unit only: " +
                        "send flow_lps, or flow_value_as_printed with its flow_unit (flow_cfm is a deprecated alias). Nothing was built.",
                        target: path,
                        parameter: BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString(),
                        requested: t.FlowLps, applied: null, unit: "L/s").Severity = "refuse";
                else if (!t.RequestedLps.HasValue)
                    _ledger.Missing(BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString(),
                        path + ".flowLps", at + ": flow_lps is required: with strict:true a terminal's flow is never left at " +
                        "its family type's default (docs/48 section 1.2).");
                if (t.FlowFromAlias) defaultedFlows++;
            }
            if (defaultedFlows > 0)
                AddWarning(warnings,
                    $"flow_cfm (deprecated alias of flow_lps) was used on {defaultedFlows} terminal(s); " +
                    "it was converted to L/s with UnitUtils (UnitTypeId.CubicFeetPerMinute) in the plugin. Send flow_lps.");
            // Maps each mark to the first element that used it. The comparison is ordinal, so
            // marks that differ only in case are not duplicates.
            var seen = new Dictionary<string, string>(StringComparer.Ordinal);
            void Track(string mark, string at)
            {
                // An element with no mark takes no part in the duplicate check.
                if (mark == null) return;
                // Every later repeat is reported against the first holder, so a mark used three
                // times raises two DUPLICATE_MARK entries.
                if (seen.TryGetValue(mark, out var first))
                    _ledger.Raise("DUPLICATE_MARK",
                        $"Mark '{mark}' is given to both " + first + " and " + at + " in this call.",
                        target: at + ".mark", parameter: "ALL_MODEL_MARK", requested: mark);
                else seen[mark] = at;
            }
            // Segments are tracked before terminals and equipment, so when a mark is shared across
            // kinds the segment is always named as the first holder.
            foreach (var s in segments) Track(s.Mark, $"segments[{s.Index}]");
            foreach (var t in terminals) Track(t.Mark, $"terminals[{t.Index}]");
            foreach (var e in equipment) Track(e.Mark, $"equipment[{e.Index}]");
        }

        /// <summary>Raises what a dry-run assumed in place of inputs the call omitted: a size
        /// left out becomes the duct type's default, and a terminal's missing flow is left at
        /// its family type's default.</summary>
        private void RaiseDryRunAssumptions(
            List<SegmentSpec> segments, List<TerminalSpec> terminals)
        {
            // Every assumption uses the same rule id, so all dry-run gaps can be found together in
            // the ledger.
            var rule = "ASSUMED_TYPE_DEFAULT";
            foreach (var seg in segments)
            {
                var at = $"segments[{seg.Index}]";
                // Here the shape must be exactly "round" or "rect". A segment with any other shape
                // raises no size assumption.
                if (seg.Shape == "round" && !seg.DiameterMm.HasValue)
                    _ledger.Raise(rule, at + ".diameterMm was not given: the real call would use the duct type's default.",
                        target: at + ".diameterMm", parameter: BuiltInParameter.RBS_CURVE_DIAMETER_PARAM.ToString());
                if (seg.Shape == "rect" && !seg.WidthMm.HasValue)
                    _ledger.Raise(rule, at + ".widthMm was not given: the real call would use the duct type's default.",
                        target: at + ".widthMm", parameter: BuiltInParameter.RBS_CURVE_WIDTH_PARAM.ToString());
                if (seg.Shape == "rect" && !seg.HeightMm.HasValue)
                    _ledger.Raise(rule, at + ".heightMm was not given: the real call would use the duct type's default.",
                        target: at + ".heightMm", parameter: BuiltInParameter.RBS_CURVE_HEIGHT_PARAM.ToString());
            }
            // A conflicting terminal is excluded, because it is refused elsewhere, not defaulted.
            foreach (var t in terminals)
                if (!t.FlowConflict && !t.RequestedLps.HasValue)
                    _ledger.Raise(rule,
                        $"terminals[{t.Index}].flowLps was not given: the real call would leave the family type's default flow.",
                        target: $"terminals[{t.Index}].flowLps", parameter: BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString());
        }

        /// <summary>Writes the caller's Mark, provenance and labels on every segment, terminal
        /// and equipment that has any, and the provenance on every fitting, recording the
        /// fitting as derived from the duct type's routing preferences. An element that
        /// cannot be read fails its stage.</summary>
        private void ApplyMarks(
            List<SegmentSpec> segments, List<TerminalSpec> terminals, List<EquipmentSpec> equipment)
        {
            // Elements with no mark, provenance or labels are skipped and are never looked up.
            foreach (var s in segments)
                if (s.Mark != null || s.Provenance.Count > 0 || s.Labels.Count > 0)
                {
                    // A segment that has something to write but whose duct cannot be resolved
                    // fails the "ducts" stage at its index, before anything is written to it.
                    var duct = ResolveDuct(s) ?? throw new StageFailureException("ducts", s.Index,
                        $"network.segments[{s.Index}] (id '{s.Id}'): the duct cannot be read to write its Mark or provenance.");
                    // Mark is written before provenance and labels, so a failing Mark write is
                    // recorded first.
                    StrictParameterWrite.SetMark(_writes, _ledger, duct, s.Mark);
                    s.Provenance.Apply(_writes, duct);
                    s.Labels.Apply(_writes, duct);
                }
            foreach (var t in terminals)
                if (t.Mark != null || t.Provenance.Count > 0 || t.Labels.Count > 0)
                {
                    // A terminal without a stored InstanceId is treated the same as one whose
                    // element cannot be found: both fail the "terminals" stage.
                    var element = (t.InstanceId == null ? null : _doc.GetElement(t.InstanceId))
                        ?? throw new StageFailureException("terminals", t.Index,
                            $"network.terminals[{t.Index}]: the terminal cannot be read to write its Mark or provenance.");
                    StrictParameterWrite.SetMark(_writes, _ledger, element, t.Mark);
                    t.Provenance.Apply(_writes, element);
                    t.Labels.Apply(_writes, element);
                }
            foreach (var e in equipment)
                if (e.Mark != null || e.Provenance.Count > 0 || e.Labels.Count > 0)
                {
                    var element = (e.InstanceId == null ? null : _doc.GetElement(e.InstanceId))
                        ?? throw new StageFailureException("equipment", e.Index,
                            $"network.equipment[{e.Index}] (id '{e.Id}'): the equipment cannot be read to write its Mark or provenance.");
                    StrictParameterWrite.SetMark(_writes, _ledger, element, e.Mark);
                    e.Provenance.Apply(_writes, element);
                    e.Labels.Apply(_writes, element);
                }
            // Only fittings that carry provenance are written, and only those get a derived
            // record.
            foreach (var f in _fittings)
                if (f.Provenance.Count > 0)
                {
                    var element = _doc.GetElement(f.Id) ?? throw new StageFailureException("fittings", f.Index,
                        $"network.{f.Reference}: the fitting cannot be read to write its provenance.");
                    f.Provenance.Apply(_writes, element);
                    // The fitting's kind is recorded as the derived value, with no unit. The
                    // source text lists the segment ids the fitting was chosen from.
                    Derive(StrictParameterWrite.IdOf(element), "fitting", f.Kind, null,
                        f.RuleId, "the duct type's routing preferences chose this fitting; inputs: segments "
                        + string.Join(", ", f.InputSegmentIds));
                }
        }

        /// <summary>Records a derived value with its unit, rule and source; a derived value
        /// that carries no rule id is raised instead.</summary>
        private void Derive(string elementId, string field, object value, string unit, string ruleId, string source)
        {
            // A blank or whitespace rule id is raised as DERIVED_WITHOUT_RULE, and the method
            // returns, so no derived record is added for it.
            if (string.IsNullOrWhiteSpace(ruleId))
            {
                _ledger.Raise("DERIVED_WITHOUT_RULE",
                    field + " on element " + elementId + " is derived but carries no rule id, so it cannot be told from an engineered value.",
                    elementId, parameter: field);
                return;
            }
            // The anonymous object's snake_case member names become the field names of each
            // derived record.
            _derived.Add(new { element_id = elementId, field, value, unit, rule_id = ruleId, source });
        }

        /// <summary>Verifies every built segment's ends against its drawn ends.
        ///
        /// A duct without a straight location curve is recorded and raised. Otherwise each end
        /// is verified, and fittings that trimmed more than the drawn length in total are
        /// raised. Finally the rows every built end must carry are required from the ledger.</summary>
        private void VerifySegmentEnds(List<SegmentSpec> segments, double zOffsetMm, Level level)
        {
            // Revit stores ProjectElevation in feet; converting it once gives the millimetre base
            // for every drawn z.
            var levelMm = ParameterUnitHelper.FeetToMillimeters(level.ProjectElevation);
            // The drawn z of each end: the level's elevation plus the SegmentZRules policy.
            foreach (var seg in segments)
            {
                // The drawn z values must be stored on the specs before any ReadBuiltEnds call,
                // because ReadBuiltEnds copies them into the drawn end points.
                seg.DrawnStartZMm = levelMm + SegmentZRules.StartZ(seg.ZStartMm, zOffsetMm);
                seg.DrawnEndZMm = levelMm + SegmentZRules.EndZ(seg.ZEndMm, zOffsetMm);
            }
            foreach (var seg in segments)
            {
                var at = $"segments[{seg.Index}]";
                // Returns the duct and its ends named to match the drawn ends. HasLine is false
                // when the duct cannot be resolved or its location is not a straight line.
                var built = ReadBuiltEnds(seg);
                var id = built.Id;
                if (!built.HasLine)
                {
                    // No straight location curve to read the ends from: the location row is
                    // recorded as not met and raised.
                    _ledger.AddRow(id, "location", "straight curve", null, null, null, false);
                    _ledger.Raise("READBACK_MISMATCH",
                        $"network.segments[{seg.Index}] (id '{seg.Id}'): the built duct has no straight location curve to read its ends from.",
                        id, target: at, parameter: "location");
                    // A duct with no line gets no end checks and no trim-total check.
                    continue;
                }
                // Each call checks one end and returns how many millimetres the fitting at that
                // end trimmed off the drawn length.
                var fromMm = VerifyEndNamingJoin(built.Duct, id, at, "start", built.DrawnStartMm, built.DrawnEndMm,
                    built.StartFt, built.StartMm, isStart: true);
                var toMm = VerifyEndNamingJoin(built.Duct, id, at, "end", built.DrawnStartMm, built.DrawnEndMm,
                    built.EndFt, built.EndMm, isStart: false);
                // Trims totalling more than the drawn length mean the duct no longer spans it.
                var drawn = Distance(built.DrawnStartMm, built.DrawnEndMm);
                // A 0.01 mm tolerance absorbs rounding. For a 1000 mm drawn segment, trims of 600
                // and 405 mm total 1005 mm, which is more than 1000.01, so a mismatch is raised.
                if (fromMm + toMm > drawn + 0.01)
                {
                    // The row compares the drawn length with the total trim, in millimetres and in
                    // feet, and is marked not met.
                    _ledger.AddRow(id, "trim.total", drawn, fromMm + toMm, "mm",
                        ParameterUnitHelper.MillimetersToFeet(fromMm + toMm), false);
                    _ledger.Raise("READBACK_MISMATCH",
                        $"network.segments[{seg.Index}] (id '{seg.Id}'): the fittings at its ends trimmed " +
                        $"{WriteFidelity.Invariant(fromMm + toMm)} mm " + "off a " + WriteFidelity.Invariant(drawn) + " mm segment, so the duct no longer spans its drawn length.",
                        id, target: at, parameter: "trim.total",
                        requested: drawn, applied: fromMm + toMm, unit: "mm");
                }
            }
            // The rows each built end must carry, taken from the readback.
            var expectedRows = new List<(string id, string field)>();
            // A second pass reads each duct back again so the expected rows reflect what is
            // actually joined at each end.
            foreach (var seg in segments)
            {
                var b = ReadBuiltEnds(seg);
                // A duct with no line is expected to carry only its location row.
                if (!b.HasLine) { expectedRows.Add((b.Id, "location")); continue; }
                AddExpectedEndRows(expectedRows, b.Duct, b.Id, "start", b.StartFt);
                AddExpectedEndRows(expectedRows, b.Duct, b.Id, "end", b.EndFt);
            }
            // The ledger is given the full list of rows that must exist, which includes ducts that
            // failed the line check above.
            _ledger.RequireRows(expectedRows);
        }

        /// <summary>The end keys a built end MUST carry, by whether a fitting is joined
        /// there: a fitting gives offAxis and trim; an open end is covered by x, y and z
        /// alone.</summary>
        private static void AddExpectedEndRows(
            List<(string id, string field)> expected, Duct duct, string id, string which, XYZ actualFt)
        {
            // The fitting is looked up at the actual built end point, which may differ from the
            // drawn point after a fitting trims the duct.
            if (FittingAtEnd(duct, actualFt) != null)
            {
                expected.Add((id, which + ".offAxis"));
                expected.Add((id, which + ".trim"));
                return;
            }
            expected.Add((id, which + ".x"));
            expected.Add((id, which + ".y"));
            expected.Add((id, which + ".z"));
        }

        /// <summary>
        /// Resolves a segment's built duct and reads its two line end points in millimetres and in
        /// feet. The built ends are paired with the drawn ends so "start" always means the end
        /// nearest the drawn from point. The id falls back to the stored duct id, and then to the
        /// input id, when the duct cannot be resolved.
        /// </summary>
        private BuiltEnds ReadBuiltEnds(SegmentSpec seg)
        {
            var duct = ResolveDuct(seg);
            var b = new BuiltEnds
            {
                Duct = duct,
                Id = duct != null ? StrictParameterWrite.IdOf(duct) : (seg.DuctId?.GetValue().ToString() ?? seg.Id),
                DrawnStartMm = new[] { seg.FromX, seg.FromY, seg.DrawnStartZMm },
                DrawnEndMm = new[] { seg.ToX, seg.ToY, seg.DrawnEndZMm }
            };
            var lc = ((duct as Element)?.Location as LocationCurve) ?? duct?.Location as LocationCurve;
            // If the location is not a straight line, the result keeps HasLine false and its built
            // end fields stay unset.
            if (!(lc?.Curve is Line line)) return b;
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            var startMm = new[] { MmOf(start.X), MmOf(start.Y), MmOf(start.Z) };
            var endMm = new[] { MmOf(end.X), MmOf(end.Y), MmOf(end.Z) };
            // The built ends are named by whichever pairing with the drawn ends lies closer.
            var drawnAreReversed = Distance(startMm, b.DrawnEndMm) + Distance(endMm, b.DrawnStartMm)
                < Distance(startMm, b.DrawnStartMm) + Distance(endMm, b.DrawnEndMm);
            b.HasLine = true;
            b.StartFt = drawnAreReversed ? end : start;
            b.EndFt = drawnAreReversed ? start : end;
            b.StartMm = drawnAreReversed ? endMm : startMm;
            b.EndMm = drawnAreReversed ? startMm : endMm;
            return b;
        }

        private static double Distance(double[] p, double[] q)
        {
            var dx = q[0] - p[0];
            var dy = q[1] - p[1];
            var dz = q[2] - p[2];
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        private double VerifyEndNamingJoin(Duct duct, string id, string at, string which,
            double[] drawnStartMm, double[] drawnEndMm, XYZ actualFt, double[] actualMm, bool isStart)
        {
            // The flag count before the end is checked marks where this end's new flags begin,
            // because VerifyEnd appends to the same list.
            var raisedBefore = _ledger.Flags.Count;
            var trim = VerifyEnd(duct, id, at, which, drawnStartMm, drawnEndMm, actualFt, actualMm, isStart);
            if (_ledger.Flags.Count > raisedBefore)
            {
                // Every flag this end raised is told what the end is joined to at readback.
                var joinedAt = DescribeEndJoin(duct, actualFt);
                // Only flags from index raisedBefore onward are changed, so flags raised by
                // earlier ends keep their messages unchanged.
                for (var k = raisedBefore; k < _ledger.Flags.Count; k++)
                {
                    var row = _ledger.Flags[k];
                    row.Message += " R194: at readback this " + which + " is joined to " + joinedAt + ".";
                }
            }
            return trim;
        }

    }
}
