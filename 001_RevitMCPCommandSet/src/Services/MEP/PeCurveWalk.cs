/*
 * Walks connected pipe, conduit or cable-tray segments breadth-first, recording each segment once
 * as a curve record and each joint or fitting once as a join record. Callers add seeds first
 * through SeedCurve and SeedFitting. Run then reads the fitting seeds, drains the queue up to a
 * limit, and only afterwards copies the gathered curves and joins into the shared input. The queue
 * grows during the walk: ReadCurve queues the far segment of every same-domain joint, and JoinOf
 * queues the segments beyond a fitting. Every system met on a segment is passed to the caller's
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// The bounded breadth-first walk over a pipe, conduit or cable-tray network's
    /// connector graph, shared by the readers that seed it.
    ///
    ///   * a <b>Curve</b> carries its domain, its category, its ends (start and end
    ///     point, or null where they cannot be read), its shape, its sizes and its
    ///     system;
    ///   * a <b>Connector End</b> carries its connector's origin and what it is
    ///     joined to;
    ///   * a <b>Join</b> is either a direct joint between two curves of the same
    ///     domain or a fitting with its ports.
    /// </summary>
    internal sealed class PeCurveWalk
    {
        private readonly Document _doc;
        private readonly RawFactsInput _input;
        /// <summary>
        /// Invoked once for each segment whose system can be read, so it sees the same system
        /// repeatedly. When it is null, systems are not reported.
        /// </summary>
        private readonly Action<MEPSystem>? _noteSystem;

        /// <summary>
        /// Curve records keyed by element id. Because _queued admits each id once, each segment is
        /// read at most once.
        /// </summary>
        private readonly Dictionary<long, RawCurve> _curves = new Dictionary<long, RawCurve>();
        /// <summary>
        /// Keyed "direct:a-b" for segment-to-segment joints and "fitting:id" for fittings, so a
        /// joint reached from either side is recorded only once.
        /// </summary>
        private readonly Dictionary<string, RawJoin> _joins = new Dictionary<string, RawJoin>();
        /// <summary>
        /// Ids of requested segments; only these records get Seed set to true.
        /// </summary>
        private readonly HashSet<long> _seeds = new HashSet<long>();
        private readonly Queue<MEPCurve> _queue = new Queue<MEPCurve>();
        /// <summary>
        /// Ids are never removed from this set, so a segment that has already been read is not
        /// queued again when another neighbour reaches it.
        /// </summary>
        private readonly HashSet<long> _queued = new HashSet<long>();
        /// <summary>
        /// These fittings are only held here; Run reads them before draining the queue.
        /// </summary>
        private readonly List<FamilyInstance> _fittingSeeds = new List<FamilyInstance>();

        public PeCurveWalk(Document doc, RawFactsInput input,
            Action<MEPSystem>? noteSystem)
        {
            _doc = doc;
            _input = input;
            _noteSystem = noteSystem;
        }

        /// <summary>
        /// Marks the segment as requested and queues it. A segment that is already queued is not
        /// added a second time.
        /// </summary>
        public void SeedCurve(MEPCurve c)
        {
            _seeds.Add(c.Id.GetValue());
            Enqueue(c);
        }

        /// <summary>
        /// Because Run reads fitting seeds first, their far segments join the queue behind the
        /// segments seeded so far.
        /// </summary>
        public void SeedFitting(FamilyInstance fi)
        {
            _fittingSeeds.Add(fi);
        }

        private void Enqueue(MEPCurve c)
        {
            // HashSet.Add returns false for an id seen before, which keeps duplicates out of the
            // queue.
            if (_queued.Add(c.Id.GetValue())) _queue.Enqueue(c);
        }

        public void Run(int max)
        {
            foreach (var fi in _fittingSeeds)
            {
                // Passing true queues every segment beyond the fitting, whatever its port count. A
                // null result means the fitting has no connector manager.
                if (JoinOf(fi, true) == null)
                    _input.UnsupportedIds.Add(new KeyValuePair<string, string>(
                        fi.Id.GetValue().ToString(CultureInfo.InvariantCulture),
                        "fitting without a connector manager"));
            }

            var walked = 0;
            var truncated = false;
            while (_queue.Count > 0)
            {
                // The limit is checked before each dequeue, so truncation is flagged only when
                // segments remain after max reads. For example, with max 3, exactly three queued
                // segments finish untruncated, while a fourth sets the flag. With max 0, any
                // queued segment causes truncation.
                if (walked >= max) { truncated = true; break; }
                var c = _queue.Dequeue();
                walked++;
                ReadCurve(c);
            }
            if (truncated)
            {
                _input.Truncated = true;
                _input.TruncatedAt = max;
                _input.Warnings.Add(string.Concat(
                    "The pipe/conduit/cable-tray traversal stopped at ",
                    max.ToString(),
                    " curves; curves beyond that are not in the facts. Raise max_elements."));
            }

            // Records reach the input only after the walk, one per segment id and one per join
            // key.
            foreach (var rc in _curves.Values) _input.Curves.Add(rc);
            foreach (var j in _joins.Values) _input.CurveJoins.Add(j);
        }

        private static (RawPoint? Start, RawPoint? End) EndsOf(MEPCurve c)
        {
            try
            {
                // A bound location curve gives its ends at parameters 0 and 1. A flex pipe without
                // such a curve falls back to the first and last of its points, and needs at least
                // two of them.
                if (c.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
                    return (MepFactsReader.Raw(lc.Curve.GetEndPoint(0)),
                        MepFactsReader.Raw(lc.Curve.GetEndPoint(1)));
                if (c is FlexPipe fp && fp.Points != null && fp.Points.Count >= 2)
                    return (MepFactsReader.Raw(fp.Points[0]),
                        MepFactsReader.Raw(fp.Points[fp.Points.Count - 1]));
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException
                                       || e is InvalidOperationException
                                       || e is Autodesk.Revit.Exceptions.ArgumentException
                                       || e is ArgumentException)
            {
                // A flex pipe with no fitted shape throws where asked for its points;
                // the ends are then "not provided".
            }
            // Returned when the curve is missing or unbound, when there are too few points, or
            // after a caught exception.
            return (null, null);
        }

        private static string? ShapeOf(MEPCurve c)
        {
            // The first physical connector with a known profile decides. Null
            // means the shape was not provided.
            foreach (var conn in MepFactsReader.PhysicalConnectors(c.ConnectorManager))
            {
                try
                {
                    // A connector with any other profile, or whose Shape throws, is skipped and
                    // the next connector is tried.
                    switch (conn.Shape)
                    {
                        case ConnectorProfileType.Round: return "round";
                        case ConnectorProfileType.Rectangular: return "rect";
                        case ConnectorProfileType.Oval: return "oval";
                    }
                }
                catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException
                                           || e is InvalidOperationException) { }
            }
            return null;
        }

        private void ReadCurve(MEPCurve c)
        {
            var id = c.Id.GetValue();
            // The domain picks the size parameters below and is compared with each neighbour's
            // kind to find direct joints.
            var domain = PeFactsRead.CurveDomainOf(c)!;
            var (start, endPoint) = EndsOf(c);
            var rc = new RawCurve
            {
                Domain = domain,
                CategoryName = PeFactsRead.CategoryName(c),
                Id = id,
                Seed = _seeds.Contains(id),
                IsFlex = c is FlexPipe,
                Start = start,
                End = endPoint,
                Shape = ShapeOf(c),
                TypeName = _doc.GetElement(c.GetTypeId())?.Name,
                LevelName = PeFactsRead.ReferenceLevelName(_doc, c),
                Mark = MepFactsReader.Text(c, "ALL_MODEL_MARK"),
                StartMiddleElevationFt = MepFactsReader.Raw(c, "RBS_START_OFFSET_PARAM"),
                EndMiddleElevationFt = MepFactsReader.Raw(c, "RBS_END_OFFSET_PARAM"),
                MiddleElevationFt = MepFactsReader.Raw(c, "RBS_OFFSET_PARAM"),
                Provenance = MepFactsReader.ProvenanceOf(c),
                Labels = MepFactsReader.LabelsOf(c)
            };

            // Only pipes record flow, velocity, slope and system name. Domains other than these
            // three keep no size fields.
            switch (domain)
            {
                case "pipe":
                    rc.DiameterFt = MepFactsReader.Raw(c, "RBS_PIPE_DIAMETER_PARAM");
                    rc.FlowCfs = MepFactsReader.Raw(c, "RBS_PIPE_FLOW_PARAM");
                    rc.VelocityFps = MepFactsReader.Raw(c, "RBS_PIPE_VELOCITY_PARAM");
                    rc.SlopeRatio = MepFactsReader.Raw(c, "RBS_PIPE_SLOPE");
                    rc.SystemName = MepFactsReader.Text(c, "RBS_SYSTEM_NAME_PARAM");
                    break;
                case "conduit":
                    rc.DiameterFt = MepFactsReader.Raw(c, "RBS_CONDUIT_DIAMETER_PARAM");
                    break;
                case "cable_tray":
                    rc.WidthFt = MepFactsReader.Raw(c, "RBS_CABLETRAY_WIDTH_PARAM");
                    rc.HeightFt = MepFactsReader.Raw(c, "RBS_CABLETRAY_HEIGHT_PARAM");
                    break;
            }

            ReadSystem(c, rc);
            _curves[id] = rc;

            foreach (var conn in MepFactsReader.PhysicalConnectors(c.ConnectorManager))
            {
                // Each physical connector becomes one end, which stays "open" with no neighbour
                // unless the connector is connected.
                var end = new RawEnd { ConnectorId = conn.Id, NeighbourKind = "open" };
                var origin = MepFactsReader.OriginOf(conn);
                if (origin != null) { end.XFt = origin.X; end.YFt = origin.Y; end.ZFt = origin.Z; }

                // Only the first far-side connector is used to identify the neighbour.
                var far = conn.IsConnected ? MepFactsReader.FarSide(conn, c) : new List<Connector>();
                if (far.Count > 0)
                {
                    var other = far[0].Owner;
                    end.NeighbourId = other.Id.GetValue();
                    end.NeighbourKind = PeFactsRead.KindOfNeighbour(other);

                    if (end.NeighbourKind == domain)
                    {
                        // Pipe-to-pipe / conduit-to-conduit / cable-tray-to-cable-tray
                        // is a DIRECT joint: the joint is made once, here, and the far
                        // curve is queued to become its other side.
                        var a = Math.Min(id, end.NeighbourId.Value);
                        var b = Math.Max(id, end.NeighbourId.Value);
                        var key = "direct:" + a.ToString(CultureInfo.InvariantCulture)
                                    + "-" + b.ToString(CultureInfo.InvariantCulture);
                        end.JoinKey = key;
                        // When the second side arrives it only records the join key. Port 0 stays
                        // the connector of whichever segment was read first.
                        if (!_joins.ContainsKey(key))
                        {
                            var j = new RawJoin { Key = key, Kind = "direct" };
                            j.Ports.Add(new RawPort
                            {
                                ConnectorId = conn.Id, NeighbourKind = domain, NeighbourId = id,
                                Direction = MepFactsReader.DirectionOf(conn)
                            });
                            j.Ports.Add(new RawPort
                            {
                                ConnectorId = far[0].Id, NeighbourKind = domain, NeighbourId = end.NeighbourId,
                                Direction = MepFactsReader.DirectionOf(far[0])
                            });
                            _joins[key] = j;
                        }
                        // Enqueue ignores a neighbour that has already been queued, so the joint
                        // does not bounce the walk back and forth.
                        if (other is MEPCurve across) Enqueue(across);
                    }
                    else if (end.NeighbourKind == "fitting" && other is FamilyInstance fi)
                    {
                        // With false, segments beyond are queued only for a two-port fitting. A
                        // fitting with more ports reached mid-walk therefore does not spread the
                        // walk into its branches.
                        var jr = JoinOf(fi, false);
                        // A null result means the fitting has no connector manager; the end then
                        // keeps the neighbour id and kind but no join key.
                        if (jr != null)
                        {
                            end.JoinKey = jr.Key;
                            end.NeighbourMark = jr.FittingMark;
                        }
                    }
                    else if (end.NeighbourKind == "terminal" || end.NeighbourKind == "equipment")
                    {
                        // Terminals and equipment are never walked through; only their mark is
                        // kept.
                        end.NeighbourMark = MepFactsReader.Text(other, "ALL_MODEL_MARK");
                    }
                }
                rc.Ends.Add(end);
            }
        }

        /// <summary>
        /// Reads the system a segment belongs to: its label, its type and
        /// classification, and hands the system to the system callback.
        /// </summary>
        private void ReadSystem(MEPCurve c, RawCurve rc)
        {
            MEPSystem? sys;
            // If reading the system throws, the segment is treated as having no system.
            try { sys = c.MEPSystem; }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException
                                       || e is InvalidOperationException) { sys = null; }
            // Without a system, every system field stays unset and the callback is not invoked.
            if (sys == null) return;

            // A blank label is recorded as no label.
            var label = MepFactsReader.Shared(sys, SystemLabels.ParameterGuid);
            rc.SystemLabel = string.IsNullOrWhiteSpace(label) ? null : label;

            // The type name and classification are set only when the system's type is an
            // MEPSystemType. The text classification below is read either way.
            if (_doc.GetElement(sys.GetTypeId()) is MEPSystemType mst)
            {
                rc.SystemTypeName = mst.Name;
                rc.SystemClassification = mst.SystemClassification.ToString();
                rc.Classifications.Add(rc.SystemClassification);
            }
            rc.SystemClassificationText = MepFactsReader.Text(c, "RBS_SYSTEM_CLASSIFICATION_PARAM");
            _noteSystem?.Invoke(sys);
        }

        /// <summary>
        /// Reads a fitting once, under its key. The curves beyond it are queued
        /// when asked for, or when the fitting has exactly two ports.
        /// </summary>
        private RawJoin? JoinOf(FamilyInstance fi, bool enqueueFarCurves)
        {
            var key = "fitting:" + fi.Id.GetValue().ToString(CultureInfo.InvariantCulture);
            // A fitting met again, such as from its second segment, is not re-read. The enqueue
            // rule is applied again, and Enqueue drops segments that are already queued.
            if (_joins.TryGetValue(key, out var existing))
            {
                if (enqueueFarCurves || existing.Ports.Count == 2) EnqueueFar(existing);
                return existing;
            }
            var cm = fi.MEPModel?.ConnectorManager;
            // Without a connector manager, no record is stored and nothing is queued.
            if (cm == null) return null;

            string kind;
            // Pipe accessories are classed by category. Every other fitting is classed by part
            // type, which is passed as null when the fitting is not a mechanical fitting.
            if (PeFactsRead.CategoryName(fi) == "OST_PipeAccessory")
            {
                kind = "accessory";
            }
            else
            {
                // A fitting that is not a mechanical fitting has no part type.
                var mf = fi.MEPModel as MechanicalFitting;
                kind = MepFacts.FittingKindOf(mf?.PartType.ToString());
            }
            var jr = new RawJoin
            {
                Key = key, Kind = kind,
                FittingId = fi.Id.GetValue(),
                // "Family : Type", or null where the instance has no type.
                FittingFamilyType = fi.Symbol != null
                    ? string.Concat(fi.Symbol.FamilyName, " : ", fi.Symbol.Name)
                    : null,
                FittingMark = MepFactsReader.Text(fi, "ALL_MODEL_MARK"),
                FittingProvenance = MepFactsReader.ProvenanceOf(fi),
                Point = MepFactsReader.PointOf(fi)
            };
            // One port per physical connector. A port is "open" unless connected, and only the
            // first far-side connector names its neighbour.
            foreach (var conn in MepFactsReader.PhysicalConnectors(cm))
            {
                var port = new RawPort
                {
                    ConnectorId = conn.Id, NeighbourKind = "open",
                    Direction = MepFactsReader.DirectionOf(conn)
                };
                var far = conn.IsConnected ? MepFactsReader.FarSide(conn, fi) : new List<Connector>();
                if (far.Count > 0)
                {
                    port.NeighbourId = far[0].Owner.Id.GetValue();
                    port.NeighbourKind = PeFactsRead.KindOfNeighbour(far[0].Owner);
                }
                jr.Ports.Add(port);
            }
            _joins[key] = jr;
            // A two-port fitting, such as an elbow, passes the walk through. A fitting with more
            // ports does so only when it was seeded.
            if (enqueueFarCurves || jr.Ports.Count == 2) EnqueueFar(jr);
            return jr;
        }

        private void EnqueueFar(RawJoin join)
        {
            foreach (var p in join.Ports)
            {
                // Skips open ports and neighbours that are not of a curve kind.
                if (!MepFacts.IsCurveKind(p.NeighbourKind) || p.NeighbourId == null) continue;
                // The neighbour is queued when it is an MEPCurve with any curve domain, not only
                // the domain the walk started in.
                if (_doc.GetElement(ElementIdCompat.New(p.NeighbourId.Value)) is MEPCurve far
                    && PeFactsRead.CurveDomainOf(far) != null) Enqueue(far);
            }
        }
    }
}
