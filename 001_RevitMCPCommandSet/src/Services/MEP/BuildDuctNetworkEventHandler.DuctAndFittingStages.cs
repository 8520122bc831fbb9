/*
 * Builds a duct network in two stages that share handler state. RunDuctStage first resolves any
 * per-segment DuctType overrides. It then draws every segment with Duct.Create and sizes each duct
 * from its read-back connector shape. RunFittingStage then walks the declared fittings, picks one
 * free connector per segment at each node and calls the matching Revit fitting method; when that
 * fails it reports FITTING_NOT_INSERTED or, in FixMode, runs TryFallbackChain. Results land in the
 * shared _ledger, _fittings, _fallbackJoins and _fittedSegments, and the fitting stage reads the
 * seg.Duct and seg.DuctId set by the duct stage, so the duct stage must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Base;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>ExternalEvent handler that creates a duct network. Ducts are
    /// created and sized per segment, then the declared fittings are inserted
    /// at their nodes; a fitting that cannot be made goes through a fallback
    /// chain or is flagged FITTING_NOT_INSERTED while its ducts remain.</summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Refuses the whole stage with a StageFailureException carrying the segment index on the
        /// first unresolved override, failed Duct.Create or unreadable duct, so no later segment is
        /// drawn once one fails. On success each SegmentSpec carries its Duct and DuctId, and
        /// ductIds gains the new ids in segment order.
        /// </summary>
        private void RunDuctStage(List<SegmentSpec> segments,
            ElementId systemTypeId, ElementId ductTypeId, ElementId levelId,
            List<string> ductIds, List<string> warnings)
        {
            // Resolve per-segment DuctTypes once up front, keyed by the raw (id,
            // name) pair, before any Duct.Create - an override that cannot
            // resolve refuses the stage.
            var overrideCache = new Dictionary<string, ElementId>();
            foreach (var seg in segments)
            {
                bool hasOverride = !string.IsNullOrWhiteSpace(seg.DuctTypeId) || !string.IsNullOrWhiteSpace(seg.DuctTypeName);
                if (!hasOverride) continue;
                // The NUL separator keeps the pair unambiguous: id "a" with name "bc" and id "ab"
                // with name "c" give different keys. Segments naming the same type the same way
                // resolve only once.
                string key = seg.DuctTypeId + "\0" + seg.DuctTypeName;
                if (overrideCache.ContainsKey(key)) { continue; }
                var resolved = ResolveByIdOrName<DuctType>(seg.DuctTypeId, seg.DuctTypeName, "DuctType");
                // Failing here, before the first Duct.Create, means an unresolvable override
                // refuses the stage with nothing yet drawn; the message appends the DuctType
                // candidates.
                if (resolved == null)
                    throw new StageFailureException("ducts", segments.IndexOf(seg),
                        $"network.segments[{segments.IndexOf(seg)}] (id '{seg.Id}') names a DuctType that does not " +
                        $"resolve (ductTypeId '{seg.DuctTypeId}', ductTypeName '{seg.DuctTypeName}'). " + CandidateList<DuctType>());
                overrideCache[key] = resolved;
            }
            try
            {
                for (int i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    // Per-segment override wins; otherwise the top-level ductTypeId.
                    var segDuctTypeId = ductTypeId;
                    if (!string.IsNullOrWhiteSpace(seg.DuctTypeId) || !string.IsNullOrWhiteSpace(seg.DuctTypeName))
                    {
                        // This lookup cannot miss: the same whitespace test built the same key in
                        // the pre-pass, and any pair that failed to resolve has already thrown.
                        segDuctTypeId = overrideCache[seg.DuctTypeId + "\0" + seg.DuctTypeName];
                    }

                    Duct duct;
                    try
                    {
                        // Any exception from Revit is rewrapped with the segment index and id, so
                        // the caller can point at the offending input.
                        duct = Duct.Create(_doc, systemTypeId, segDuctTypeId, levelId,
                            seg.StartXYZ, seg.EndXYZ);
                    }
                    catch (Exception ex)
                    {
                        throw new StageFailureException("ducts", i,
                            $"Duct.Create failed for network.segments[{i}] (id '{seg.Id}'): {ex.Message}");
                    }
                    if (duct == null)
                        throw new StageFailureException("ducts", i,
                            $"Duct.Create returned null for network.segments[{i}] (id '{seg.Id}').");
                    // Both are assigned before ApplySizing, which looks the duct up again from the
                    // segment through ResolveDuct.
                    seg.Duct = duct;
                    seg.DuctId = duct.Id;
                    ductIds.Add(duct.Id.GetValue().ToString());
                    ApplySizing(seg, i, warnings);
                }

                // Turn the rectangular risers once every duct exists.
                TurnRectRisers(segments, warnings);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sizes one duct. The new duct's connector shape is read back and wins
        /// over the declared shape (a mismatch is recorded and flagged); the size
        /// parameters for that shape are then written through the unit's
        /// StrictWriteSet. When no shape can be determined, the size is reported
        /// missing.
        /// </summary>
        private void ApplySizing(SegmentSpec seg, int index, List<string> warnings)
        {
            string label = $"segment '{seg.Id}': ";
            string indexedRef = $"segments[{index}]";
            // A duct that cannot be read back refuses the stage just as a failed create does.
            Duct duct = ResolveDuct(seg);
            if (duct == null)
                throw new StageFailureException("ducts", index,
                    $"network.segments[{index}] (id '{seg.Id}'): the new duct cannot be read back.");
            string ductId = StrictParameterWrite.IdOf(duct);

            string effectiveShape = null; // read from the new duct's first connector
            try
            {
                var cCon = ((MEPCurve)duct).ConnectorManager;
                // Only the first connector decides. An empty or null connector set, or a profile
                // other than round or rectangular such as oval, leaves effectiveShape null so the
                // declared shape is used.
                var c1 = cCon?.Connectors is null ? null
                    : cCon.Connectors.Cast<Connector>().FirstOrDefault();
                if (c1 != null)
                {
                    switch (c1.Shape)
                    {
                        case ConnectorProfileType.Round: effectiveShape = "round"; break;
                        case ConnectorProfileType.Rectangular: effectiveShape = "rect"; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read is only a warning; sizing continues with the declared shape.
                AddWarning(warnings, label + "could not read the new duct's connector shape; falling back to the declared shape. (" + ex.Message + ")");
            }
            // Example: a segment declared "round" whose DuctType yields rectangular connectors
            // records shape round→rect and raises READBACK_MISMATCH. The rect branch below then
            // runs with whatever WidthMm and HeightMm the segment carries.
            if (effectiveShape != null && effectiveShape != seg.Shape)
            {
                // The duct's actual connector shape wins over the declaration.
                _ledger.AddRow(ductId, "shape", seg.Shape, effectiveShape);
                _ledger.Raise("READBACK_MISMATCH",
                    $"{label}declared shape '{seg.Shape}' does not match the resolved DuctType's actual connector shape " +
                    $"'{effectiveShape}'; the declared size cannot be written to this duct.",
                    ductId, $"{indexedRef}.shape", "shape", seg.Shape, effectiveShape);
            }
            // The read-back shape wins when known; otherwise the declared shape is used, and
            // anything but "round" or "rect" reaches the missing-size branch.
            string applyShape = effectiveShape ?? seg.Shape;
            if (applyShape == "round")
            {
                StrictParameterWrite.ApplyLength(_writes, _ledger, duct, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
                    $"{indexedRef}.diameterMm", seg.DiameterMm);
            }
            else if (applyShape == "rect")
            {
                StrictParameterWrite.ApplyLength(_writes, _ledger, duct, BuiltInParameter.RBS_CURVE_WIDTH_PARAM,
                    $"{indexedRef}.widthMm", seg.WidthMm);
                StrictParameterWrite.ApplyLength(_writes, _ledger, duct, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
                    $"{indexedRef}.heightMm", seg.HeightMm);
            }
            else
            {
                // The missing size is always recorded. ASSUMED_TYPE_DEFAULT is added only in
                // non-strict mode, where the duct keeps its type's default size.
                _ledger.Missing("shape", $"{indexedRef}.shape",
                    $"{label}the duct's shape could not be determined, so no size can be written.");
                if (!_ledger.Strict)
                {
                    _ledger.Raise("ASSUMED_TYPE_DEFAULT",
                        $"{label}the duct's shape could not be determined; its size was left at the type default.",
                        ductId, $"{indexedRef}.shape", "shape");
                }
            }
        }

        /// <summary>
        /// Converts the declared size to feet, Revit's internal length unit, only when the declared
        /// shape has all its dimensions; for example, a 300 mm diameter gives about 0.984 ft. A
        /// round segment without a diameter, a rect one missing either side, or any other shape
        /// gives an empty object. Unlike ApplySizing, it goes by the declared shape, not the
        /// read-back one.
        /// </summary>
        private static object BuildSizeParamsFeet(SegmentSpec seg)
        {
            if (seg.Shape == "round" && seg.DiameterMm.HasValue)
            {
                return new { Diameter = ParameterUnitHelper.MillimetersToFeet(seg.DiameterMm.Value) };
            }
            if (seg.Shape == "rect" && seg.WidthMm.HasValue && seg.HeightMm.HasValue)
            {
                return new
                {
                    Width = ParameterUnitHelper.MillimetersToFeet(seg.WidthMm.Value),
                    Height = ParameterUnitHelper.MillimetersToFeet(seg.HeightMm.Value),
                };
            }
            return new { };
        }

        /// <summary>
        /// Fittings are tried in declaration order, and one failure never stops the rest. Each
        /// failure becomes one FITTING_NOT_INSERTED flag with no element id, since no fitting was
        /// made.
        /// </summary>
        private void RunFittingStage(List<FittingSpec> fittings,
            List<string> fittingIds, List<string> warnings)
        {
            if (fittings.Count == 0) { return; }

            for (int i = 0; i < fittings.Count; i++)
            {
                var fit = fittings[i];
                var failure = TryCreateFitting(fit, i, fittingIds, warnings);
                if (failure == null)
                {
                    // A null result also covers a join made by the fallback chain, so those
                    // segments count as fitted too.
                    foreach (var seg in fit.Segments) { _fittedSegments.Add(seg.Id); }
                }
                if (failure != null)
                {
                    _ledger.Raise("FITTING_NOT_INSERTED",
                        $"network.fittings[{i}] (kind '{fit.Kind}'): {failure}",
                        null, $"fittings[{i}]", "fitting", fit.Kind);
                }
            }
        }

        /// <summary>
        /// When false, a failed fitting is reported at once; when true, TryCreateFitting hands it
        /// to TryFallbackChain.
        /// </summary>
        private bool FixMode { get; set; }

        /// <summary>Returns null on success; otherwise the reason the
        /// fitting could not be inserted at its declared node.</summary>
        private string TryCreateFitting(FittingSpec fit, int index,
            List<string> fittingIds, List<string> warnings)
        {
            string label = $"network.fittings[{index}] (kind '{fit.Kind}'): ";

            // Choose one connector per contributing segment at the declared node.
            var chosen = new List<Connector>();
            // A takeoff contributes only its first segment's branch end. Its second segment is the
            // trunk, tapped as a whole duct below rather than through a connector.
            IEnumerable<SegmentSpec> contributing = fit.Kind == "takeoff"
                ? fit.Segments.Take(1)
                : (IEnumerable<SegmentSpec>)fit.Segments;
            foreach (var seg in contributing)
            {
                // The first segment with no free connector at the node ends the attempt before
                // anything is created, and this return skips the fallback chain even in FixMode.
                var conn = PickFreeConnectorAtNode(seg, fit.NodeXYZ, out var why);
                if (conn == null)
                {
                    return $"could not find a free connector at the declared node on segment '{seg.Id}' ({why}); " +
                        $"the fitting was NOT inserted, the ducts remain and are editable.";
                }
                chosen.Add(conn);
            }

            // Coincidence check: warn when any two chosen connector origins lie
            // farther apart than this tool's tolerance.
            double maxSep = 0;
            // Takes the largest pairwise distance among the chosen origins. With a single
            // connector, as for a takeoff, the loop does nothing and maxSep stays 0.
            for (int a = 0; a < chosen.Count; a++)
            {
                for (int b = a + 1; b < chosen.Count; b++)
                {
                    double d = chosen[a].Origin.DistanceTo(chosen[b].Origin);
                    if (d > maxSep) { maxSep = d; }
                }
            }
            if (maxSep > CoincidenceToleranceFeet)
            {
                AddWarning(warnings, label + $"the chosen connectors are up to {MmOf(maxSep):F3}mm apart (this tool's " +
                    $"coincidence tolerance is {MmOf(CoincidenceToleranceFeet):F6}mm); attempting the " +
                    $"fitting anyway - Revit may reject it as non-coincident.");
            }

            string createError = null;

            // A fitting that touches a guarded segment or a rectangular riser runs
            // in its own SubTransaction, so it can be rolled back alone when the
            // read-back finds a reversed or moved duct end.
            SubTransaction guard = fit.Kind != "takeoff" && (fit.Segments.Any(NeedsTrimGuard) || TouchesRectRiser(fit))
                ? new SubTransaction(_doc)
                : null;
            // Curve ends are captured before the SubTransaction starts, so EndMovesAt can compare
            // against the ducts as drawn.
            var endsBefore = guard != null ? CurveEndsBefore(fit.Segments) : null;
            guard?.Start();

            {
                FamilyInstance f;
                try
                {
                    switch (fit.Kind)
                    {
                        // chosen holds one connector per segment in declaration order, so these
                        // calls take two, three or four of them. An index beyond the list throws
                        // and is caught below as a create error.
                        case "elbow": f = _doc.Create.NewElbowFitting(chosen[0], chosen[1]); break;
                        case "transition": f = _doc.Create.NewTransitionFitting(chosen[0], chosen[1]); break;
                        case "union": f = _doc.Create.NewUnionFitting(chosen[0], chosen[1]); break;
                        case "tee": f = _doc.Create.NewTeeFitting(chosen[0], chosen[1], chosen[2]); break;
                        case "cross": f = _doc.Create.NewCrossFitting(chosen[0], chosen[1], chosen[2], chosen[3]); break;
                        case "takeoff":
                            // The trunk is the second segment. A missing trunk duct returns at
                            // once with its own reason and skips the fallback chain.
                            var trunk = ResolveDuct(fit.Segments[1]);
                            if (trunk == null) { return $"the trunk segment '{fit.Segments[1].Id}' has no duct to tap; the fitting was NOT inserted."; }
                            f = _doc.Create.NewTakeoffFitting(chosen[0], trunk);
                            break;
                        // An unsupported kind is caught below like a Revit refusal, so in FixMode
                        // it still reaches the fallback chain.
                        default: throw new ArgumentException($"Unsupported fitting kind '{fit.Kind}'.");
                    }
                }
                catch (Exception ex)
                {
                    // The Revit message is wrapped by RoutingPreferenceMessage into the step (1)
                    // reason used later.
                    createError = RoutingPreferenceMessage(fit.Kind, ex.Message);
                    f = null;
                }

                if (guard != null)
                {
                    string reversed = null;
                    string readError = null;
                    string moved = null;
                    try
                    {
                        // The end-move check runs only when the fitting exists and no end was
                        // reversed, so at most one of the two reasons is set.
                        reversed = f != null ? ReversedByTrim(fit) : null;
                        if (f != null && reversed == null)
                        {
                            moved = EndMovesAt(fit, endsBefore);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                    {
                        readError = ex.Message;
                    }
                    catch (InvalidOperationException ex)
                    {
                        readError = ex.Message;
                    }
                    // The SubTransaction commits only when the fitting exists and every read-back
                    // check passed; otherwise it rolls back if it is still open.
                    if (f != null && reversed == null && moved == null && readError == null)
                    {
                        guard.Commit();
                    }
                    else if (guard.GetStatus() == TransactionStatus.Started)
                    {
                        guard.RollBack();
                    }
                    guard.Dispose();
                    // These three returns report a fitting that was made and then rolled back, so
                    // the fallback chain is skipped. When creation itself failed, all three stay
                    // null and control falls through to the fallback path.
                    if (readError != null)
                    {
                        return $"R131: the read-back after the guarded fitting threw ({readError}); the fitting was rolled back alone (its SubTransaction), the ducts stay as drawn and this join is left open.";
                    }
                    if (reversed != null)
                    {
                        return $"R131: {reversed}; the fitting was rolled back alone (its SubTransaction), the ducts stay as drawn and this join is left open.";
                    }
                    if (moved != null)
                    {
                        return $"R194: {moved}; the fitting was rolled back alone (its SubTransaction), the ducts stay as drawn and this join is left open.";
                    }
                }

                // The recorded TypeName comes from the trunk duct for a takeoff, otherwise from
                // the first segment whose duct resolves.
                if (f != null)
                {
                    fittingIds.Add(f.Id.GetValue().ToString());
                    _fittings.Add(new FittingRecord
                    {
                        Id = f.Id,
                        Kind = fit.Kind,
                        Reference = $"fittings[{index}]",
                        Index = index,
                        Provenance = fit.Provenance,
                        RuleId = fit.RuleId,
                        InputSegmentIds = fit.Segments.Select(sg => sg.Id).ToList(),
                        TypeName = DuctTypeNameOf(fit.Kind == "takeoff"
                            ? ResolveDuct(fit.Segments[1])
                            : fit.Segments.Select(ResolveDuct).FirstOrDefault(d => d != null)),
                        TrunkSegment = fit.Kind == "takeoff" ? fit.Segments[1] : null,
                    });
                    return null;
                }
            }

            // createError is null only when Revit returned no fitting without throwing;
            // RoutingPreferenceMessage with a null message then supplies the reason.
            createError = createError ?? RoutingPreferenceMessage(fit.Kind, null);
            if (!FixMode) { return createError; }
            return TryFallbackChain(fit, index, chosen, fittingIds, warnings, createError);
        }

        /// <summary>Fallback chain for a fitting that could not be made:
        /// (2) Revit's own fitting method for the kind the connector geometry
        /// calls for, when that differs from the declared call; (3)
        /// Connector.ConnectTo with no fitting, for two in-line ends within
        /// 1 mm and 2 degrees; otherwise the join is left open. Returns null on
        /// a join; otherwise the reason the fitting was not inserted.</summary>
        private string TryFallbackChain(FittingSpec fit, int index, List<Connector> chosen,
            List<string> fittingIds, List<string> warnings, string step1Failure)
        {
            string label = $"network.fittings[{index}] (kind '{fit.Kind}'): ";

            // chain gathers one reason per step in order; it is joined into the returned message
            // only when every step fails.
            var chain = new List<string> { $"(1) the routing-preference part: {step1Failure}" };

            // NaN marks an angle or distance that could not be measured, and these values go to
            // FixListRules as they are.
            double angle = double.NaN, dist = double.NaN;
            bool sameProfile = false;
            try
            {
                // Only two-connector fittings are measured. Tees, crosses and takeoffs keep NaN
                // and sameProfile false.
                if (chosen.Count == 2)
                {
                    var za = chosen[0].CoordinateSystem?.BasisZ;
                    // AngleTo gives radians from 0 to π. Two ends facing opposite ways (π) give a
                    // 0 degree bend, and ends at right angles (π/2) give 90 degrees.
                    var zb = chosen[1].CoordinateSystem?.BasisZ;
                    // Bend angle: two ends facing opposite ways (an in-line run) give 0 degrees.
                    if (za != null && zb != null) { angle = 180.0 - (za.AngleTo(zb) * 180.0 / Math.PI); }
                    // The separation is converted to millimetres so it can be compared against the
                    // 1 mm join limit.
                    dist = MmOf(chosen[0].Origin.DistanceTo(chosen[1].Origin));
                    sameProfile = SameProfileAndSize(chosen[0], chosen[1]);
                }
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                chain.Add($"the connectors' geometry could not be read ({ex.Message})");
            }

            // The fallback kind, predicate and chain order live in FixListRules.
            string transitionKind = RevitMCPCommandSet.Utils.FixListRules.FallbackKind(chosen.Count, angle, sameProfile);

            // --- 2. Revit's REAL fitting method -----------------------
            if (RevitMCPCommandSet.Utils.FixListRules.TriesRevitFitting(fit.Kind, transitionKind))
            {
                FamilyInstance created = null;
                try
                {
                    // A transitionKind outside these five cases leaves created null, which is
                    // reported as "returned no fitting".
                    switch (transitionKind)
                    {
                        case "elbow": created = _doc.Create.NewElbowFitting(chosen[0], chosen[1]); break;
                        case "union": created = _doc.Create.NewUnionFitting(chosen[0], chosen[1]); break;
                        case "transition": created = _doc.Create.NewTransitionFitting(chosen[0], chosen[1]); break;
                        case "tee": created = _doc.Create.NewTeeFitting(chosen[0], chosen[1], chosen[2]); break;
                        case "cross": created = _doc.Create.NewCrossFitting(chosen[0], chosen[1], chosen[2], chosen[3]); break;
                    }
                    if (created == null) { chain.Add($"(2) Revit's {FittingMethodName(transitionKind)} returned no fitting"); }
                }
                catch (Exception ex)
                {
                    created = null;
                    chain.Add($"(2) Revit's {FittingMethodName(transitionKind)} threw: {ex.Message}");
                }
                if (created != null)
                {
                    // The fallback fitting is recorded under the geometry's kind and its
                    // FixListRules rule id, not the declared kind.
                    RecordFallbackFitting(created, transitionKind,
                        RevitMCPCommandSet.Utils.FixListRules.FallbackFittingRule(transitionKind),
                        fit, index, fittingIds);
                    AddWarning(warnings, label + $"R98: the routing-preference part was not made ({step1Failure}); " +
                        $"Revit's own {FittingMethodName(transitionKind)} joined the ends instead (fitting " +
                        $"{created.Id.GetValue()}, type '{created.Symbol?.FamilyName}: {created.Symbol?.Name}' as " +
                        $"Revit chose it), DERIVED with rule {RevitMCPCommandSet.Utils.FixListRules.FallbackFittingRule(transitionKind)}.");
                    return null;
                }
            }
            else
            {
                // A null transitionKind means the geometry calls for no kind; otherwise the
                // declined call would repeat step (1).
                chain.Add($"(2) not tried: " + (transitionKind == null
                    ? "the connectors' geometry calls for no fitting kind Revit makes"
                    : $"it is the same call as (1) ({FittingMethodName(transitionKind)})"));
            }

            // --- 3. Connector.ConnectTo with no fitting ---------------
            if (RevitMCPCommandSet.Utils.FixListRules.TriesConnectTo(fit.Kind, chosen.Count, dist, angle))
            {
                try
                {
                    // ConnectTo may join the ends directly or make Revit place a fitting, so the
                    // result is read back through the refs below.
                    chosen[0].ConnectTo(chosen[1]);
                    FamilyInstance createdByJoin = null;
                    bool joined = false;
                    // A ref owned by the second duct proves a direct join, and a mechanical
                    // fitting among the refs means Revit placed a part. A direct join takes
                    // precedence even when a fitting was also seen.
                    foreach (Connector r in chosen[0].AllRefs)
                    {
                        if (r.Owner == null) { continue; }
                        if (r.Owner.Id == chosen[1].Owner.Id) { joined = true; continue; }
                        if (r.Owner is FamilyInstance fiC && fiC.MEPModel is MechanicalFitting) { createdByJoin = fiC; }
                    }
                    if (joined)
                    {
                        // Direct joins are saved so VerifyFallbackJoins can recheck them after
                        // Regenerate.
                        _fallbackJoins.Add(new FallbackJoin
                        {
                            Reference = $"fittings[{index}]", Index = index,
                            OwnerA = chosen[0].Owner.Id, OwnerB = chosen[1].Owner.Id,
                            ConnectorA = chosen[0].Id, ConnectorB = chosen[1].Id,
                        });
                        Derive(StrictParameterWrite.IdOf(chosen[0].Owner), "join",
                            $"connector {chosen[0].Id} to element {chosen[1].Owner.Id.GetValue()} connector {chosen[1].Id}",
                            null, "fallback:connect-to",
                            "R98 step 3: the two coincident duct ends were joined by Connector.ConnectTo with no fitting; inputs: segments " +
                            string.Join(", ", fit.Segments.Select(sg => sg.Id)));
                        AddWarning(warnings, label + $"R98: the routing-preference part was not made ({step1Failure}); " +
                            "the two coincident ends were joined by Connector.ConnectTo with no fitting (rule fallback:connect-to), read back after Regenerate.");
                        return null;
                    }
                    if (createdByJoin != null)
                    {
                        // Revit inserted a fitting for the join: record it with the
                        // kind its part type maps to, DERIVED.
                        var kind = RevitMCPCommandSet.Utils.MepFacts.FittingKindOf(createdByJoin.MEPModel is MechanicalFitting mf ? mf.PartType.ToString() : null)
                            ?? fit.Kind;
                        RecordFallbackFitting(createdByJoin, kind, "fallback:connect-to", fit, index, fittingIds);
                        AddWarning(warnings, label + $"R98: the routing-preference part was not made ({step1Failure}); Connector.ConnectTo " +
                            $"joined the coincident ends and Revit inserted fitting {createdByJoin.Id.GetValue()} ('{createdByJoin.Symbol?.FamilyName}: {createdByJoin.Symbol?.Name}'), DERIVED with rule fallback:connect-to.");
                        return null;
                    }
                    // ConnectTo did not throw, yet neither a direct join nor a fitting shows up;
                    // the reason is added and the join is left open.
                    chain.Add($"(3) Connector.ConnectTo completed but the two ends do not read joined");
                }
                catch (Exception ex)
                {
                    chain.Add($"(3) Connector.ConnectTo threw: {ex.Message}");
                }
            }
            else
            {
                // The reason follows the same order as the conditions: exactly two non-takeoff
                // ends first, then a distance within 1 mm, then the bend. For example, ends 3 mm
                // apart get the distance reason at any angle, and ends 0.4 mm apart at 35 degrees
                // get the bend reason.
                chain.Add($"(3) not tried: " + (chosen.Count != 2 || fit.Kind == "takeoff"
                    ? "ConnectTo joins exactly two duct ends"
                    : double.IsNaN(dist) || dist > 1
                        ? $"the ends are " + (double.IsNaN(dist) ? "of unknown distance" : $"{WriteFidelity.Invariant(dist)} mm") + " apart (R43: within 1 mm)"
                        : $"the ends meet at a bend of " + (double.IsNaN(angle) ? "unknown angle" : $"{WriteFidelity.Invariant(angle)} deg")
                            + $" (a corner needs its fitting; ConnectTo joins ends in line only, within {WriteFidelity.Invariant(2d)} deg)"));
            }

            // No step joined the ends: the join is left open and named.
            return $"R98 fallback chain: no step joined the ends, so the join is left open. {string.Join("; ", chain)}.";
        }

        /// <summary>Records a fitting made by the fallback chain; when take-off
        /// provenance is required it also gets a DERIVED provenance record.</summary>
        private void RecordFallbackFitting(FamilyInstance fitting, string kind, string ruleId,
            FittingSpec fit, int index, List<string> fittingIds)
        {
            // Unlike TryCreateFitting, TypeName always comes from the first resolvable segment
            // duct, even for a takeoff.
            fittingIds.Add(fitting.Id.GetValue().ToString());
            var rec = new FittingRecord
            {
                Id = fitting.Id, Kind = kind, Reference = $"fittings[{index}]",
                Index = index,
                RuleId = ruleId, InputSegmentIds = fit.Segments.Select(sg => sg.Id).ToList(),
                TypeName = DuctTypeNameOf(fit.Segments.Select(ResolveDuct).FirstOrDefault(d => d != null)),
            };
            // Without RequireTakeoffProvenance the record has no provenance at all.
            if (RequireTakeoffProvenance)
            {
                rec.Provenance = _provenance.Prepare(
                    new ProvenanceInfo { Provenance = "DERIVED", RuleId = ruleId },
                    rec.Reference + ".provenance");
            }
            _fittings.Add(rec);
        }

        /// <summary>Whether two duct ends carry the same connector profile AND
        /// the same size (rectangular sizes compared regardless of orientation).</summary>
        internal static bool SameProfileAndSize(Connector a, Connector b)
        {
            // Different profiles never match. Round ends compare diameters in millimetres under
            // WriteFidelity's length tolerance.
            if (a.Shape != b.Shape) { return false; }
            if (a.Shape == ConnectorProfileType.Round)
            {
                return WriteFidelity.Compare(FidelityQuantity.Length,
                    MmOf(a.Radius * 2), MmOf(b.Radius * 2))
                    == CompareOutcome.Match;
            }
            // Each rectangle's sides are ordered long then short, so 400×200 matches 200×400.
            double aw = Math.Max(a.Width, a.Height), ah = Math.Min(a.Width, a.Height);
            double bw = Math.Max(b.Width, b.Height), bh = Math.Min(b.Width, b.Height);
            return WriteFidelity.Compare(FidelityQuantity.Length, MmOf(aw), MmOf(bw)) == 0
                && WriteFidelity.Compare(FidelityQuantity.Length, MmOf(ah), MmOf(bh)) == CompareOutcome.Match;
        }

        /// <summary>Reads back each ConnectTo join after Regenerate, records it in
        /// the ledger and flags any join that no longer holds.</summary>
        private void VerifyFallbackJoins()
        {
            // A join holds only if the first element is still an MEPCurve, its recorded connector
            // is found and connected, and one of its refs is owned by the second element. Any
            // missing piece, or a Revit refusal, reads as not joined.
            foreach (var fj in _fallbackJoins)
            {
                string fromId = fj.OwnerA.GetValue().ToString();
                bool joined = false;
                try
                {
                    if (_doc.GetElement(fj.OwnerA) is MEPCurve curve
                        && curve.ConnectorManager?.Lookup(fj.ConnectorA) is Connector cA && cA.IsConnected)
                    {
                        foreach (Connector r in cA.AllRefs)
                        {
                            if (r.Owner != null && r.Owner.Id == fj.OwnerB) { joined = true; break; }
                        }
                    }
                }
                catch (Exception ex) when (IsRevitRefusal(ex))
                {
                    joined = false;
                }
                // The row requests the second element's id and records that id as actual only when
                // the join holds, null otherwise, with the match flag last.
                _ledger.AddRow(fromId, "connector.joinedToSegment",
                    fj.OwnerB.GetValue().ToString(), joined ? fj.OwnerB.GetValue().ToString() : null,
                    null, null, joined);
                if (!joined)
                {
                    _ledger.Raise("READBACK_MISMATCH",
                        $"{fj.Reference}: R98 joined the two ends by Connector.ConnectTo, but after Regenerate duct {fromId} connector {fj.ConnectorA} is no longer joined to element {fj.OwnerB.GetValue()}.",
                        fromId, fj.Reference, "connector.joinedToSegment", fj.OwnerB.GetValue().ToString());
                }
            }
        }

        /// <summary>Runs the checks against a scratch ledger. Predicted
        /// FITTING_NOT_INSERTED flags become warnings; every other flag is
        /// raised on the real ledger.</summary>
        private void PredictedFittingsOnly(Action checks, List<string> warnings)
        {
            // Swapping _ledger makes every check that writes to it write to the scratch ledger
            // instead. The finally block restores the real ledger even if the checks throw, in
            // which case no flags are replayed.
            var gate = _ledger;
            // The scratch ledger copies the real ledger's strictness, so strict-only flags behave
            // the same in prediction.
            var scratch = new FidelityLedger(gate.Strict);
            _ledger = scratch;
            try { checks(); }
            finally { _ledger = gate; }
            // Only flags are replayed; any rows the checks add to the scratch ledger are dropped
            // with it.
            foreach (var f in scratch.Flags)
            {
                if (f.Code == "FITTING_NOT_INSERTED")
                {
                    // A predicted missing fitting is only a warning, since the fitting stage may
                    // still join those ends through the fallback chain.
                    AddWarning(warnings, $"R98 predicted ({f.Code}): {f.Message} The fitting stage tries the fallback chain here before leaving the join open.");
                }
                else
                {
                    // Every other flag is forwarded with all its fields, so it reads as though
                    // raised directly on the real ledger.
                    gate.Raise(f.Code, f.Message, f.ElementId, f.Ref, f.Field, f.Requested, f.Actual, f.Unit, f.Tolerance, f.RuleId);
                }
            }
        }
    }
}
