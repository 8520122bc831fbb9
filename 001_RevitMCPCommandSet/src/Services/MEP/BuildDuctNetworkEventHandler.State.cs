/*
 * Turns vertical rectangular ducts so their section axes line up with the horizontal rectangular
 * runs that meet their ends, and checks that trimming at a fitting has not reversed a segment's
 * duct. It also mirrors the terminals that ask for it and writes each terminal's requested
 * airflow. Plan segments are matched to placed ducts through ResolveDuct, and geometry is compared
 * in feet using NodeMatchToleranceFeet. Each riser turn runs inside its own SubTransaction and is
 * rolled back when the readback disagrees with the target. Results build up in the handler's
 * lists: successful turns go to _assumed, handled flows to _flows, and failed flow writes go to
 * the ledger.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Places one ModelIntent.DuctNetwork: the typed ducts, fittings and terminals
    /// from the plan, joined by the Revit MEP API.
    /// </summary>
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled, so WaitForCompletion blocks until the event is set or its timeout
        /// runs out.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private readonly List<FittingRecord> _fittings = new List<FittingRecord>();
        private readonly List<string> _takeoffIds = new List<string>();
        /// <summary>
        /// Each successful riser turn adds an anonymous "riser_turn" record here, holding its
        /// angle, axis and basis.
        /// </summary>
        private readonly List<object> _derived = new List<object>();
        private readonly List<object> _assumed = new List<object>();
        /// <summary>
        /// Gets one PendingFlow per terminal flow that was written, or that was skipped because no
        /// flow was requested; writes that failed go only to the ledger.
        /// </summary>
        private readonly List<PendingFlow> _flows = new List<PendingFlow>();

        // R174/R175/R176: the fittings Revit created, recorded with the segment and
        // terminal they belong to.
        private readonly List<RevitComputedFitting> _revitComputed = new List<RevitComputedFitting>();
        private readonly List<object> _predictedRevitComputed = new List<object>();
        private readonly List<object> _predictedFallbacks = new List<object>();

        private readonly List<FallbackJoin> _fallbackJoins = new List<FallbackJoin>();

        private ElementId _ductTypeId = ElementId.InvalidElementId;
        private ElementId _systemTypeIdForBranches = ElementId.InvalidElementId;
        private ElementId _levelIdForBranches = ElementId.InvalidElementId;
        /// <summary>
        /// Ordinal set of segment ids; NeedsTrimGuard passes whether a segment's id is in it to
        /// JunctionRules.NeedsTrimGuard.
        /// </summary>
        private readonly HashSet<string> _fittedSegments = new HashSet<string>(StringComparer.Ordinal);

        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, int> RequiredSegmentCounts = JunctionRules.SegmentCounts;

        /// <summary>
        /// Drops every item from index count onward and does nothing when the list is already short
        /// enough: a list of 5 with count 3 loses indexes 3 and 4. A negative count makes
        /// RemoveRange throw ArgumentOutOfRangeException.
        /// </summary>
        internal static void TrimToCount<T>(List<T> list, int count)
        {
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
        }

        private sealed class FallbackJoin
        {
            public string Reference;
            public int Index;
            public ElementId OwnerA;
            public ElementId OwnerB;
            public int ConnectorA;
            public int ConnectorB;
        }

        private sealed class BuiltEnds
        {
            public Duct Duct;
            public string Id;
            public bool HasLine;
            public XYZ StartFt;
            public XYZ EndFt;
            public double[] StartMm;
            public double[] EndMm;

            // R163: the curve Revit drew; StartMm/EndMm tracks the plan.
            public double[] DrawnStartMm;
            public double[] DrawnEndMm;
        }

        private sealed class ConnectionsHeld
        {
            /// <summary>
            /// A set, so a terminal index counts once even if it is added again.
            /// </summary>
            public readonly HashSet<int> TerminalIndexes = new HashSet<int>();
            public readonly List<EquipmentConnectionResult> Equipment = new List<EquipmentConnectionResult>();
        }

        private sealed class RevitComputedFitting
        {
            public ElementId Id;
            public string Reference;
            public string Kind;
            public string TypeName;
            public string TerminalId;
            public string SegmentId;
            public string DuctId;
            public bool Stamped;
        }

        private sealed class BaseTarget
        {
            public ElementId TrunkId;
            public string SystemId;
            public string SystemType;
            public BaseChoice Choice;
            public ElementId BaseInstanceId;
            public int? AssignedBy;
            public string Attempts;
            public readonly List<BaseCandidate> Candidates = new List<BaseCandidate>();
            /// <summary>
            /// Both dictionaries use ordinal keys, so ids that differ only in case stay separate.
            /// </summary>
            public readonly Dictionary<string, ElementId> Instances = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            public readonly Dictionary<string, string> References = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// StartXYZ and EndXYZ are in Revit internal feet, because the geometry tests compare them
        /// against NodeMatchToleranceFeet; DuctId is tried before Duct when the placed duct is
        /// resolved.
        /// </summary>
        private class SegmentSpec
        {
            public int Index;
            public string Mark;
            public double? ZStartMm;
            public double? ZEndMm;
            public double DrawnStartZMm;
            public double DrawnEndZMm;
            public string Id;
            public double FromX;
            public double FromY;
            public double ToX;
            public double ToY;
            public string Shape;
            public double? DiameterMm;
            public double? WidthMm;
            public double? HeightMm;
            public string DuctTypeId;
            public string DuctTypeName;
            public XYZ StartXYZ;
            public XYZ EndXYZ;
            public Duct Duct;
            public ElementId DuctId;
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
            public LabelPlan Labels = LabelPlan.Empty;
        }

        private sealed class TakeoffMark
        {
            public int Lengths;
            public int Texts;
            public int Defaults;
            public int TakeoffIds;
            public int Assumed;
            public int Derived;
            public int Fittings;
        }

        private class FittingSpec
        {
            public string Kind;
            public double AtX;
            public double AtY;
            public List<SegmentSpec> Segments;
            public XYZ NodeXYZ;
            public double NodeZMm;
            public string RuleId;
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
        }

        /// <summary>
        /// RequestedLps is the L/s figure that gets reported and recorded; InternalFlow is the
        /// value actually handed to Parameter.Set, and is only read when RequestedLps has a value.
        /// </summary>
        private class TerminalSpec
        {
            public int Index;
            public string Mark;
            public ElementId InstanceId;
            public double? FlowPrinted;
            public string FlowUnit;
            public double? FlowLps;
            public double? RequestedLps;
            public double? InternalFlow;
            public bool FlowFromAlias;
            public bool FlowConflict;
            public double AtX;
            public double AtY;
            public string FamilyTypeName;
            public SegmentSpec ConnectSegment;
            public FamilySymbol Symbol;
            public XYZ AtXYZ;
            public double? ZOffsetMm;
            public JZPoint AtMm;
            public double? FlowCfm;
            public XYZ PlacedAt;
            public double PlacedRotation;
            public double? NeckWidthMm;
            public double? NeckHeightMm;
            public double? NeckDiameterMm;
            public bool? Mirrored;
            public bool NeckWritten;
            public string JoinReason;
            public bool HostsOnRunEnd;
            public XYZ RunEndOrigin;
            public XYZ RunEndFacing;
            public ElementId RunEndPlaneId;
            public bool RunEndPlaneMadeNow;
            public XYZ RunEndNormal;
            public bool OnDuct;
            public double[] OnDuctAtMm;
            public XYZ OnDuctAtXYZ;
            public double[] OnDuctUp;
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
            public LabelPlan Labels = LabelPlan.Empty;
        }

        private class EquipmentSpec
        {
            public int Index;
            public string Mark;
            public string Id;
            public double AtX;
            public double AtY;
            public double? ZOffsetMm;
            public string FamilyTypeId;
            public string FamilyTypeName;
            public double? RotationDeg;
            public bool? Mirrored;
            public List<EquipmentConnectionSpec> Connections;
            public FamilySymbol Symbol;
            public JZPoint AtMm;
            public ElementId InstanceId;
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
            public LabelPlan Labels = LabelPlan.Empty;
        }

        private class EquipmentConnectionSpec
        {
            public SegmentSpec Segment;
            public int? ConnectorIndex;
        }

        private class EquipmentConnectionResult
        {
            public string EquipmentId;
            public string SegmentId;
            public SegmentSpec Segment;
            public int? ConnectorIndex;
            public int? ConnectorId;
            public bool Connected;
            public double? GapMm;
            public string Reference;
            public string Reason;
        }

        /// <summary>
        /// A refusal of one stage at one list index; Execute reports both in the envelope
        /// (failedStage, failedIndex).
        /// </summary>
        private sealed class StageFailureException : Exception
        {
            public StageFailureException(string stage, int index, string message) : base(message)
            {
                Stage = stage;
                Index = index;
            }

            public string Stage { get; }
            public int Index { get; }
        }

        /// <summary>
        /// One terminal flow the build wrote (or skipped), read back after the commit: the
        /// terminal, its IR reference and the flow asked for in L/s.
        /// </summary>
        private sealed class PendingFlow
        {
            public ElementId ElementId;
            public string Reference;
            public double? RequestedLps;
            public bool Written;
        }

        /// <summary>The fitting's provenance plan and the segments it was built from.</summary>
        private partial class FittingRecord
        {
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
            public List<string> InputSegmentIds = new List<string>();
        }

        private partial class FittingRecord
        {
            public ElementId Id;
            public string Kind;
            public string Reference;
            public int Index;
            public string RuleId;
            public string TypeName;
            public SegmentSpec TrunkSegment { get; set; }
        }

        /// <summary>
        /// True only when both ends exist, the plan span is within tolerance and the rise is beyond
        /// it. For example, (0,0,0)–(0,0,10) ft has a 0 plan span and a 10 rise, so it counts as
        /// vertical; a sloped duct does not.
        /// </summary>
        private static bool IsVertical(SegmentSpec seg)
        {
            return seg?.StartXYZ != null && seg.EndXYZ != null
                && Math.Sqrt(Math.Pow(seg.EndXYZ.X - seg.StartXYZ.X, 2.0) + Math.Pow(seg.EndXYZ.Y - seg.StartXYZ.Y, 2.0)) <= NodeMatchToleranceFeet
                && Math.Abs(seg.EndXYZ.Z - seg.StartXYZ.Z) > NodeMatchToleranceFeet;
        }

        /// <summary>
        /// A riser is turned only when it is rectangular and declares both width and height, since
        /// the turn rule needs both.
        /// </summary>
        private static bool IsRectRiser(SegmentSpec seg)
        {
            return IsVertical(seg) && seg.Shape == "rect" && seg.WidthMm.HasValue && seg.HeightMm.HasValue;
        }

        /// <summary>
        /// Only elbows and transitions count; any other kind returns false even when it touches a
        /// rectangular riser.
        /// </summary>
        private static bool TouchesRectRiser(FittingSpec fit)
        {
            if (fit.Kind == "elbow" || fit.Kind == "transition")
                return fit.Segments.Any(IsRectRiser);
            return false;
        }

        /// <summary>
        /// Collects every non-vertical rectangular segment with an end within tolerance of either
        /// riser end. Its direction is taken from the touching end toward the far end, in mm. For
        /// example, riser (0,0,0)–(0,0,10) and run (0,0,10)–(5,0,10) give near = run start, DirX =
        /// MmOf(5), DirY = 0. If both riser ends match, the check against the riser's end point
        /// runs last and wins.
        /// </summary>
        private static List<RiserRun> RunsAtRiser(SegmentSpec riser, List<SegmentSpec> segments)
        {
            var runs = new List<RiserRun>();
            foreach (var seg in segments)
            {
                if (ReferenceEquals(seg, riser) || seg.StartXYZ == null || seg.EndXYZ == null || IsVertical(seg)) continue;
                if (seg.Shape != "rect" || !seg.WidthMm.HasValue || !seg.HeightMm.HasValue) continue;
                XYZ near = null;
                XYZ away = null;
                foreach (var end in new[] { riser.StartXYZ, riser.EndXYZ })
                {
                    if (seg.StartXYZ.DistanceTo(end) <= NodeMatchToleranceFeet) { near = seg.StartXYZ; away = seg.EndXYZ; }
                    else if (seg.EndXYZ.DistanceTo(end) <= NodeMatchToleranceFeet) { near = seg.EndXYZ; away = seg.StartXYZ; }
                }
                if (near == null) continue;
                runs.Add(new RiserRun
                {
                    Id = seg.Id,
                    DirX = MmOf(away.X - near.X),
                    DirY = MmOf(away.Y - near.Y),
                    WidthMm = seg.WidthMm.Value,
                    HeightMm = seg.HeightMm.Value,
                });
            }
            return runs;
        }

        /// <summary>
        /// Returns the BasisX of the first End connector that has a non-zero one; curve connectors
        /// are ignored, and null means no end axis could be read.
        /// </summary>
        private static XYZ RiserWidthAxis(Duct duct)
        {
            foreach (Connector c in duct.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End) continue;
                var axis = c.CoordinateSystem?.BasisX;
                if (axis != null && !axis.IsZeroLength()) return axis;
            }
            return null;
        }

        /// <summary>
        /// Works out the risers that have runs before touching the model, so a network with none
        /// never regenerates. For each riser it reads the section axis, asks RiserTurnRules for the
        /// turn, applies it about the riser's own axis, and reads back both the axis and the end
        /// points. A SubTransaction needs an enclosing open transaction; it lets one riser's failed
        /// turn be rolled back without undoing anything else.
        /// </summary>
        private void TurnRectRisers(List<SegmentSpec> segments, List<string> warnings)
        {
            var spans = segments.Where(IsRectRiser).Select(r => (r, runs: RunsAtRiser(r, segments))).Where(x => x.runs.Count > 0).ToList();
            if (spans.Count == 0) return;
            // Regenerates once so the connector coordinate systems reflect the ducts as placed
            // before their axes are read.
            _doc.Regenerate();
            foreach (var (riser, runs) in spans)
            {
                var reference = string.Format("network.segments[{0}] (id '{1}')", riser.Index, riser.Id);
                var duct = ResolveDuct(riser);
                if (duct == null) continue;
                var axis = RiserWidthAxis(duct);
                if (axis == null)
                {
                    AddWarning(warnings, reference + ": R194: the riser's section axis could not be read, so it is not turned to its runs.");
                    continue;
                }
                var turn = RiserTurnRules.Turn(riser.WidthMm.Value, riser.HeightMm.Value, axis.X, axis.Y, runs);
                if (turn.Problem != null) { AddWarning(warnings, reference + ": R194: " + turn.Problem + "."); continue; }
                // No target axis or a zero turn means nothing to do, and no SubTransaction is
                // opened.
                if (!turn.WidthAxisDeg.HasValue || turn.TurnDeg == 0.0) continue;
                var ends = CurveEndsMm(duct);
                // Pivots about the lower end, with the start end chosen when the two heights are
                // equal, so the turn happens about the riser's own vertical line.
                var pivot = riser.StartXYZ.Z <= riser.EndXYZ.Z ? riser.StartXYZ : riser.EndXYZ;
                var far = ReferenceEquals(pivot, riser.StartXYZ) ? riser.EndXYZ : riser.StartXYZ;
                var guard = new SubTransaction(_doc);
                string reason = null;
                try
                {
                    guard.Start();
                    MepPlacement.TurnAbout(_doc, duct.Id, pivot, far, turn.TurnDeg);
                    _doc.Regenerate();
                    var after = ResolveDuct(riser);
                    var readback = after == null ? null : RiserWidthAxis(after);
                    reason = readback == null
                        ? "the riser's section axis could not be read after the turn"
                        : RiserTurnRules.ReadbackProblem(readback.X, readback.Y, turn.WidthAxisDeg.Value);
                    // The end-drift check runs only after the axis readback passes; both ends are
                    // treated as free, so any movement of the curve ends beyond EndMoveRules'
                    // limits fails the turn.
                    if (reason == null)
                    {
                        var landed = CurveEndsMm(after);
                        var drift = EndMoveRules.Problem(ends.Item1, ends.Item2, landed.Item1, landed.Item2, EndJoinKind.Free, EndJoinKind.Free);
                        if (drift != null) reason = "the turn moved the riser: " + drift;
                    }
                }
                catch (Exception e) when (IsRevitRefusal(e) || e is Autodesk.Revit.Exceptions.ApplicationException)
                {
                    reason = "Revit refused the turn (" + e.Message + ")";
                }
                finally
                {
                    // Commits only when no reason was found, so a failed readback or a refusal
                    // restores the duct as Duct.Create drew it.
                    if (guard.GetStatus() == TransactionStatus.Started) { if (reason == null) guard.Commit(); else guard.RollBack(); }
                    guard.Dispose();
                }
                if (reason != null)
                {
                    AddWarning(warnings, reference + ": R194: the riser was not turned " + WriteFidelity.Invariant(turn.TurnDeg) + " deg to its runs (" + turn.Basis + "): " + reason + "; it stays as Duct.Create drew it and the elbow guard holds its runs' ends.");
                    continue;
                }
                _assumed.Add(new
                {
                    kind = "riser_turn",
                    elementId = StrictParameterWrite.IdOf(duct),
                    intentId = riser.Id,
                    turnDeg = Math.Round(turn.TurnDeg, 3),
                    widthAxisDeg = Math.Round(turn.WidthAxisDeg.Value, 3),
                    unit = "deg",
                    reason = "the IR gives no turn for a vertical rectangular duct; Revit draws its section on world axes, so it was turned about its own axis by the smallest angle that lays its section's axes along the runs at its elbows (" + turn.Basis + ")",
                });
            }
        }

        /// <summary>
        /// Runs the same turn rule but takes world X (1,0) as the current width axis and reads no
        /// duct, so it only warns about what TurnRectRisers would do and never changes the model.
        /// </summary>
        private void PredictRiserTurns(List<SegmentSpec> segments, List<string> warnings)
        {
            foreach (var riser in segments.Where(IsRectRiser))
            {
                var runs = RunsAtRiser(riser, segments);
                if (runs.Count == 0) continue;
                var turn = RiserTurnRules.Turn(riser.WidthMm.Value, riser.HeightMm.Value, 1, 0, runs);
                var reference = string.Format("network.segments[{0}] (id '{1}')", riser.Index, riser.Id);
                if (turn.Problem != null) AddWarning(warnings, reference + ": R194 predicted: " + turn.Problem + ".");
                else if (turn.TurnDeg != 0.0) AddWarning(warnings, reference + ": R194 predicted: the riser is turned about its own axis so its section's axes lie along its runs (" + WriteFidelity.Invariant(turn.TurnDeg) + " deg from world axes; " + turn.Basis + "); listed in assumed[].");
            }
        }

        private bool NeedsTrimGuard(SegmentSpec seg)
        {
            if (seg?.StartXYZ == null || seg.EndXYZ == null) return false;
            // Uses the diameter when it is present, otherwise the larger of width and height with
            // a missing one taken as 0; the length is the plan end-to-end distance in mm.
            double dim = seg.DiameterMm ?? Math.Max(seg.WidthMm.GetValueOrDefault(), seg.HeightMm.GetValueOrDefault());
            return JunctionRules.NeedsTrimGuard(MmOf(seg.StartXYZ.DistanceTo(seg.EndXYZ)), dim, _fittedSegments.Contains(seg.Id));
        }

        // R165: each of the fitting's segment ducts has its curve end points read back
        // and tested for a reversal against the points the plan declared. Returns null
        // when none is reversed; otherwise the reason.
        private string ReversedByTrim(FittingSpec fit)
        {
            // Regenerates first so the curves that are read back include the trims the fitting
            // made. Segments whose duct can't be resolved, or whose curve is not a Line, are
            // skipped, and the first reversal found is returned.
            _doc.Regenerate();
            foreach (var seg in fit.Segments)
            {
                var duct = ResolveDuct(seg);
                var loc = ((duct as MEPCurve)?.Location) as LocationCurve;
                if (loc?.Curve is Line line)
                {
                    var reason = JunctionRules.ReversedByTrimProblem(
                        MmPoint(seg.StartXYZ), MmPoint(seg.EndXYZ), MmPoint(line.GetEndPoint(0)), MmPoint(line.GetEndPoint(1)));
                    if (reason != null) return "segment '" + seg.Id + "' (duct " + duct.Id.GetValue() + "): " + reason;
                }
            }
            return null;
        }

        /// <summary>
        /// Only terminals with Mirrored == true are flipped, and those without a LocationPoint are
        /// left alone. Every terminal with a non-null Mirrored is verified afterwards, including
        /// false, which is checked as not mirrored. Item3 is the terminal index used in the
        /// reference.
        /// </summary>
        private void MirrorTerminals(List<Tuple<FamilyInstance, TerminalSpec, int>> placed)
        {
            // Flip everything first, regenerate once, then read back: a verdict on a
            // mid-flip pair would condemn one whose new axis had not been computed yet.
            var flipped = false;
            foreach (var p in placed)
            {
                if (p.Item2.Mirrored != true) continue;
                var lp = p.Item1.Location as LocationPoint;
                if (lp == null) continue;
                MepPlacement.Orient(_doc, p.Item1, null, true, lp.Point, _ledger);
                flipped = true;
            }
            if (flipped) _doc.Regenerate();
            foreach (var p in placed)
                if (p.Item2.Mirrored != null)
                    MepPlacement.VerifyOrientation(_ledger, p.Item1, null, p.Item2.Mirrored, string.Format("network.terminals[{0}]", p.Item3));
        }

        /// <summary>
        /// Converts a point in feet to an {x, y, z} array in mm.
        /// </summary>
        private static double[] MmPoint(XYZ p)
        {
            return new[] { MmOf(p.X), MmOf(p.Y), MmOf(p.Z) };
        }

        /// <summary>
        /// Half the placed trunk's largest Revit cross-section dimension, in millimetres:
        /// diameter / 2 for a round duct, the larger of width / height otherwise. This is
        /// read from the placed duct, never from the plan's declared diameterMm/widthMm/heightMm.
        /// </summary>
        private static double TrunkHalfWidthMm(Duct trunk)
        {
            // For example, a 600 x 400 rectangular trunk gives 300 and a 500 round trunk gives
            // 250. A Revit refusal while reading the type or dimensions gives 0.
            try
            {
                var type = trunk.DuctType;
                if (type != null && type.Shape == ConnectorProfileType.Round)
                    return MmOf(trunk.Diameter) / 2.0;
                return Math.Max(MmOf(trunk.Width), MmOf(trunk.Height)) / 2.0;
            }
            catch (Exception e) when (IsRevitRefusal(e)) { return 0.0; }
        }

        /// <summary>
        /// Prefers the element looked up by DuctId, so a deleted or replaced duct is not returned.
        /// Otherwise it falls back to the stored Duct object while that is still valid. Any
        /// exception thrown while checking validity yields null.
        /// </summary>
        private Duct ResolveDuct(SegmentSpec seg)
        {
            if (seg == null) return null;
            if (seg.DuctId != null && seg.DuctId != ElementId.InvalidElementId
                && _doc.GetElement(seg.DuctId) is Duct byId && byId.IsValidObject)
                return byId;
            try { return seg.Duct != null && seg.Duct.IsValidObject ? seg.Duct : null; }
            catch { return null; }
        }

        /// <summary>
        /// The flow is written only when a value was requested and the parameter exists, is
        /// writable and is a Double. A failure is classified as PARAM_MISSING, PARAM_READ_ONLY or
        /// SET_RETURNED_FALSE and recorded as an unwritten ledger row plus a raised issue. A
        /// success is queued in _flows with Written = true.
        /// </summary>
        private void ApplyTerminalFlow(FamilyInstance instance, TerminalSpec term, int index, List<string> warnings)
        {
            var id = StrictParameterWrite.IdOf(instance);
            var name = BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString();
            var reference = string.Format("terminals[{0}].flowLps", index);
            if (term.RequestedLps == null)
            {
                // R193: the plan declared no delivered flow, so nothing is written to
                // RBS_DUCT_FLOW_PARAM and the ledger records no row for this terminal.
                _flows.Add(new PendingFlow { ElementId = instance.Id, Reference = reference, RequestedLps = null, Written = false });
                return;
            }
            var requested = term.RequestedLps.Value;
            var p = instance.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
            string code = null, detail = null;
            // Checks run in order — missing, read-only, wrong storage type — so only the first
            // failing condition's code is reported.
            if (p == null) { code = "PARAM_MISSING"; detail = name + " does not exist on family type '" + term.Symbol?.Name + "', so the flow was not written."; }
            else if (p.IsReadOnly) { code = "PARAM_READ_ONLY"; detail = name + " is read-only on this terminal (Flow Configuration is probably Calculated, not Preset), so the flow was not written."; }
            else if (p.StorageType != StorageType.Double) { code = "PARAM_MISSING"; detail = string.Format("{0} is not a Double parameter ({1}), so the flow was not written.", name, p.StorageType); }
            if (code == null)
            {
                try
                {
                    // A false return is treated as a failure of its own, apart from the thrown
                    // refusals caught below.
                    if (!p.Set(term.InternalFlow.Value))
                    {
                        code = "SET_RETURNED_FALSE";
                        detail = "Parameter.Set returned false: " + name + " was not written (requested " + WriteFidelity.Invariant(requested) + " L/s).";
                    }
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is System.InvalidOperationException)
                { code = "PARAM_READ_ONLY"; detail = name + ": Parameter.Set refused (" + e.Message + ")."; }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException || e is System.ArgumentException)
                { code = "SET_RETURNED_FALSE"; detail = name + ": Parameter.Set threw (" + e.Message + ")."; }
            }
            if (code != null)
            {
                _ledger.AddRow(id, name, requested, null, "L/s", null, false);
                _ledger.Raise(code, string.Format("network.terminals[{0}]: {1}", index, detail), id, reference, name, requested, null, "L/s", null, null);
                return;
            }
            _flows.Add(new PendingFlow { ElementId = instance.Id, Reference = reference, RequestedLps = requested, Written = true });
        }

        /// <summary>
        /// Returns false if the event is not set within the timeout, which defaults to 10 seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // A fixed name that is returned for the external event.
            return "Build Duct Network";
        }
    }
}
