/*
 * Runs inside Revit as an external event handler: a caller stores a request with SetParameters,
 * raises the event, and blocks in WaitForCompletion until Execute signals the shared reset event.
 * Execute picks a starting element, either the base equipment (or first member with connectors) of
 * a system found by name, or an element given by id, then walks breadth-first through physical
 * connectors to the elements they join. When a system is named, the walk stays inside that
 * system's members and network, and each connection leading out is recorded as a boundary
 * crossing. Each reached element becomes a node with its depth, connector counts and optional
 * parameter readouts, and unconnected connectors are collected as open ends. The outcome is stored
 * in Result as an anonymous object; for a named system it also lists members the walk never
 * reached, and if any step throws it becomes an error object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Walks what is really CONNECTED, along the element's own connectors, and reports what that
    /// graph is made of, how big it is, and which connectors are still OPEN.
    ///
    /// Connectivity is read from ConnectorManager / Connector.AllRefs on the elements actually
    /// reached, so the cost is bounded by the number of physical connectors visited.
    /// </summary>
    public class InspectMepSystemEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled. Execute sets it in its finally block, so a waiting caller is released
        /// on success and on failure alike. SetParameters and ResetCompletion clear it before the
        /// next run.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;

        /// <summary>
        /// Revit stores lengths internally in feet; multiplying by this gives millimetres, e.g. 2.5
        /// ft becomes 762 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        private const int DefaultMax = 500;
        private const int MaxMax = 2000;

        /// <summary>
        /// Both properties read through _uiApp, which only Execute assigns. ResolveSystem and
        /// RootOfSystem use _doc, so they may only run during Execute.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public InspectSystemRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Storing the request also clears the completion signal, so a following WaitForCompletion
        /// blocks until this request's Execute finishes rather than returning on the previous run's
        /// signal.
        /// </summary>
        public void SetParameters(InspectSystemRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                // A missing request is replaced by a default object, so the property reads below
                // never dereference null.
                var data = RequestData ?? new InspectSystemRequestInfo();

                // Bounded because the walk touches parameters and geometry on every element it
                // reaches. The cap is stated in a warning when it bites.
                int cap = data.MaxElements.GetValueOrDefault(DefaultMax);
                // A missing, zero or negative maxElements all fall back to 500. A request for 5000
                // is lowered to 2000 and reported in the warnings; 1500 passes unchanged.
                if (cap <= 0) cap = DefaultMax;
                if (cap > MaxMax)
                {
                    warnings.Add($"maxElements capped at {MaxMax}.");
                    cap = MaxMax;
                }
                // Readouts are on unless the request explicitly turns them off.
                bool includeReadouts = data.IncludeReadouts.GetValueOrDefault(true);

                // Resolve the starting element and, where there is one, the system whose membership
                // bounds the walk.
                Element root;
                MEPSystem system = null;
                HashSet<long> memberIds = null;   // the system's LOGICAL membership, for the diff
                HashSet<long> scopeIds = null;    // element ids bounding the WALK, network list included
                if (!string.IsNullOrWhiteSpace(data.SystemName))
                {
                    // ResolveSystem throws when no system matches. The other three calls can each
                    // return null or add warnings: a null membership disables the diff, and a null
                    // scope leaves the walk unbounded even though a system was named.
                    system = ResolveSystem(data.SystemName.Trim());
                    memberIds = MembershipOf(system, warnings);
                    scopeIds = ScopeOf(system, memberIds, warnings);
                    root = RootOfSystem(system, memberIds, warnings);
                }
                else if (!string.IsNullOrWhiteSpace(data.RootElementId))
                {
                    if (!long.TryParse(data.RootElementId.Trim(), out long raw))
                        throw new ArgumentException($"rootElementId '{data.RootElementId}' is not a number.");
                    // ElementIdCompat.New builds the id from the parsed number. GetElement yields
                    // null for an id not in the document, which is turned into an argument error
                    // just below.
                    root = _doc.GetElement(ElementIdCompat.New(raw));
                    if (root == null)
                        throw new ArgumentException($"No element with id {raw}.");
                    // Rooted at an element the walk is unbounded; the element's system is only named.
                    system = SystemOf(root);
                    if (system != null)
                        warnings.Add($"Rooted at an element, so the walk is not bounded by a system: " +
                                     $"it follows every physical connector, including ones that leave " +
                                     $"'{SafeName(system)}'. Pass systemName to walk one system only.");
                }
                else
                {
                    throw new ArgumentException(
                        "One of rootElementId / systemName is required. Use get_selected_elements or " +
                        "ai_element_filter to find a starting element, or name a system.");
                }

                // A starting element without a connector manager, such as a wall or an MEP family
                // instance without an MEPModel, cannot be walked, so the whole request fails here
                // instead of returning a one-node graph.
                if (GetConnectorManager(root) == null)
                    throw new ArgumentException(
                        $"Element {root.Id.GetValue()} ({CategoryNameOf(root)}) has no connector manager - " +
                        "it is not an MEP element and cannot anchor a connectivity walk.");

                // Ids are added to visited when an element is queued, not when it is processed.
                // Each element therefore enters the queue at most once, even when several
                // connectors lead to it.
                var visited = new HashSet<long>();
                var nodes = new List<object>();
                var edges = new List<object>();
                var open = new List<object>();
                var queue = new Queue<Tuple<Element, int>>();
                bool truncated = false;
                int openCount = 0;

                // A walked connection that leaves scopeIds crosses into another system: it is
                // counted and listed rather than walked into.
                int crossingCount = 0;
                var crossings = new List<object>();

                // Breadth-first order makes each node's depth its fewest connection hops from the
                // root: the root is 0, its direct neighbours 1, and so on.
                queue.Enqueue(Tuple.Create(root, 0));
                visited.Add(root.Id.GetValue());

                while (queue.Count > 0)
                {
                    // The cap is checked before each dequeue, counting finished nodes. With cap
                    // 500, a graph of exactly 500 elements empties the queue and ends untruncated,
                    // while a graph of 501 leaves one element queued and sets truncated.
                    if (nodes.Count >= cap) { truncated = true; break; }

                    var (el, depth) = queue.Dequeue();
                    var cm = GetConnectorManager(el);

                    int physicalConns = 0;
                    int openConns = 0;
                    if (cm != null)
                    {
                        foreach (Connector conn in cm.Connectors)
                        {
                            if (!IsPhysical(conn)) continue;
                            physicalConns++;

                            // An unconnected physical connector is an open end. It is counted in
                            // full, but only the first 200 are described in the output list, so
                            // openConnectorCount can exceed the list's length.
                            if (!conn.IsConnected)
                            {
                                openConns++;
                                openCount++;
                                if (open.Count < 200)
                                    open.Add(new Dictionary<string, object>
                                    {
                                        ["elementId"] = el.Id.GetValue(),
                                        ["category"] = CategoryNameOf(el),
                                        ["atMm"] = PointMmObj(conn.Origin),
                                        ["domain"] = conn.Domain.ToString()
                                    });
                                // An open connector has no partners, so its refs are not examined.
                                continue;
                            }

                            // Refs owned by a system, by insulation/lining or by the element itself
                            // are skipped, as are non-physical connectors.
                            foreach (Connector other in conn.AllRefs.OfType<Connector>())
                            {
                                var o = other.Owner;
                                // A system's own connectors appear among the refs of a connected
                                // connector; skipping them and ownerless refs keeps the walk on
                                // physical elements only.
                                if (o == null || o is MEPSystem) continue;
                                if (!IsPhysical(other)) continue;
                                if (o.Id == el.Id) continue; // self-ref on a two-connector element
                                if (o is InsulationLiningBase) continue;

                                long otherId = o.Id.GetValue();
                                // Outside the system's scope: a boundary, counted and listed, NOT walked.
                                if (scopeIds != null && !scopeIds.Contains(otherId))
                                {
                                    crossingCount++;
                                    if (crossings.Count < 50)
                                        crossings.Add(new Dictionary<string, object>
                                        {
                                            ["fromId"] = el.Id.GetValue(),
                                            ["toId"] = otherId,
                                            ["category"] = CategoryNameOf(o),
                                            ["atMm"] = PointMmObj(conn.Origin)
                                        });
                                    continue;
                                }

                                // An edge is recorded only for the connection that first reaches
                                // an element, so the edges form a tree. A connection that closes a
                                // loop back to an element already seen adds no edge, and edgeCount
                                // equals visited minus one when the walk is not truncated.
                                if (visited.Add(otherId))
                                {
                                    queue.Enqueue(Tuple.Create(o, depth + 1));
                                    edges.Add(new Dictionary<string, object>
                                    {
                                        ["fromId"] = el.Id.GetValue(),
                                        ["toId"] = otherId,
                                        ["atMm"] = PointMmObj(conn.Origin)
                                    });
                                }
                            }
                        }
                    }

                    // Readouts per node, a small fixed list plus the ends of a curve. An unset
                    // parameter reads as null rather than as 0.
                    var node = new Dictionary<string, object>
                    {
                        ["id"] = el.Id.GetValue(),
                        ["category"] = CategoryNameOf(el),
                        ["name"] = SafeName(el),
                        ["depth"] = depth,
                        ["physicalConnectors"] = physicalConns,
                        ["openConnectors"] = openConns
                    };
                    // Each readout is null when the element lacks that parameter or it has no
                    // value. For diameter, velocity and friction, the first parameter is tried and
                    // the second is used only when the first yields null.
                    if (includeReadouts)
                    {
                        node["size"] = ReadoutOf(el, BuiltInParameter.RBS_CALCULATED_SIZE);
                        node["flow"] = FlowReadout(el);
                        node["diameter"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                                           ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                        node["width"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                        node["height"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                        node["length"] = ReadoutOf(el, BuiltInParameter.CURVE_ELEM_LENGTH);
                        node["velocity"] = ReadoutOf(el, BuiltInParameter.RBS_VELOCITY)
                                           ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_VELOCITY_PARAM);
                        node["friction"] = ReadoutOf(el, BuiltInParameter.RBS_FRICTION)
                                           ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_FRICTION_PARAM);
                        node["pressureDrop"] = ReadoutOf(el, BuiltInParameter.RBS_PRESSURE_DROP);

                        // The physical connectors of a curve: End connectors are listed as ends,
                        // all others as taps.
                        try
                        {
                            // Only curves such as ducts and pipes get ends and taps; family
                            // instances skip this block. Any exception here leaves the node
                            // without those two keys, but the node is still added.
                            var mepCurve = el as MEPCurve;
                            ConnectorManager cm2 = mepCurve?.ConnectorManager;
                            if (cm2 != null)
                            {
                                var heads = new List<object>();
                                var tails = new List<object>();
                                foreach (Connector end in cm2.Connectors)
                                {
                                    if (!IsPhysical(end)) continue;
                                    var d = new Dictionary<string, object>
                                    {
                                        ["atMm"] = PointMmObj(end.Origin),
                                        ["isConnected"] = end.IsConnected
                                    };
                                    // End connectors go to the ends list. Curve and Physical
                                    // connectors, the other types IsPhysical admits, go to taps.
                                    if (end.ConnectorType == ConnectorType.End) heads.Add(d);
                                    else tails.Add(d);
                                }
                                node["ends"] = heads;
                                node["taps"] = tails;
                            }
                        }
                        catch (Exception) { }
                    }

                    nodes.Add(node);
                }

                // When the walk is truncated, the no-open-connectors claim below is withheld and
                // the membership diff is skipped, because queued elements were never examined.
                if (truncated)
                    warnings.Add(
                        $"Walk truncated at {cap} elements. This proves what was REACHED and nothing " +
                        $"about what was not - raise maxElements for the full graph.");
                if (openCount > 0)
                    warnings.Add(
                        $"{openCount} OPEN physical connector(s) found. Every one is a place air or " +
                        $"fluid escapes the calculation - an open end on a terminal means that " +
                        $"terminal is NOT actually served, whatever the layout looks like.");
                else if (!truncated)
                    warnings.Add("No open physical connectors in the walked graph - every reached " +
                                 "element's physical connectors are connected.");

                // ---- The diff: what is assigned to the system vs what is CONNECTED to it -------
                List<long> unreachable = null;
                // The diff needs both a readable membership and a complete walk. It is sorted by
                // id so repeated runs list the same ids in the same order.
                if (memberIds != null && !truncated)
                {
                    unreachable = memberIds.Where(m => !visited.Contains(m)).OrderBy(m => m).ToList();
                    if (unreachable.Count > 0)
                        warnings.Add(
                            $"LOGICAL-vs-PHYSICAL MISMATCH: the system lists {memberIds.Count} member " +
                            $"element(s) but only {memberIds.Count(visited.Contains)} are physically " +
                            $"reachable from the root. {unreachable.Count} member(s) are ASSIGNED to the system " +
                            $"without being CONNECTED to it - the copied-network signature (a " +
                            $"CopyElements clone keeps system assignment and loses all topology). " +
                            $"Their ids are in unreachableMemberIds.");
                }
                if (crossingCount > 0)
                    warnings.Add(
                        $"{crossingCount} connection(s) leave this system and were NOT walked (the " +
                        $"walk is bounded by the named system's own members). Each one is a place " +
                        $"this system touches another - plant with both air and water connectors is " +
                        $"the usual reason - and they are listed in boundaryCrossings. Root at an " +
                        $"element id to follow them.");

                sw.Stop();
                // Optional parts are null when absent: system when none was named or found, the
                // member and scope counts when those sets could not be built, and
                // unreachableMemberIds when no diff ran.
                Result = new
                {
                    ok = true,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                    root = new { id = root.Id.GetValue(), category = CategoryNameOf(root) },
                    system = system != null ? new { id = system.Id.GetValue(), name = SafeName(system) } : null,
                    scoped = scopeIds != null,
                    visited = nodes.Count,
                    edgeCount = edges.Count,
                    openConnectorCount = openCount,
                    truncated,
                    systemMemberCount = memberIds?.Count,
                    systemScopeCount = scopeIds?.Count,
                    boundaryCrossingCount = crossingCount,
                    boundaryCrossings = crossings,
                    unreachableMemberIds = unreachable,
                    nodes,
                    edges,
                    openConnectors = open
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure result keeps the warnings gathered before the exception, so a caller
                // can see how far the run got.
                Result = new { ok = false, error = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------------
        // Small local helpers
        // ---------------------------------------------------------------------

        /// <summary>
        /// True for End, Curve and Physical connectors; false for any other type or when the type
        /// cannot be read.
        /// </summary>
        private static bool IsPhysical(Connector c)
        {
            // Reading ConnectorType can throw on some connectors; treating that as non-physical
            // lets the walk skip the connector instead of failing.
            try
            {
                var t = c.ConnectorType;
                return t == ConnectorType.End || t == ConnectorType.Curve ||
                       t == ConnectorType.Physical;
            }
            catch { return false; }
        }

        /// <summary>
        /// Ducts, pipes and other MEP curves expose the manager directly; family instances only
        /// through MEPModel. Anything else, or any exception, yields null, which callers treat as
        /// not walkable.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element el)
        {
            try
            {
                if (el is MEPCurve mc) return mc.ConnectorManager;
                if (el is FamilyInstance fi && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
            }
            catch { }
            return null;
        }

        private MEPSystem ResolveSystem(string name)
        {
            var systems = new FilteredElementCollector(_doc)
                .OfClass(typeof(MEPSystem))
                .Cast<MEPSystem>()
                .ToList();
            // An exact, case-sensitive match is preferred; a case-insensitive match is tried only
            // when none exists. Among several systems with the same name, the first one the
            // collector returned wins.
            var match = systems.FirstOrDefault(s => string.Equals(SafeName(s), name, StringComparison.Ordinal))
                ?? systems.FirstOrDefault(s => string.Equals(SafeName(s), name, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                // The error shows at most 30 names, sorted, so a large model does not produce an
                // unbounded message.
                var names = systems.Count == 0
                    ? "(this document has no MEP systems at all)"
                    : string.Join(", ", systems.OrderBy(SafeName).Take(30).Select(s => $"'{SafeName(s)}'"));
                throw new ArgumentException($"No MEP system named '{name}'. Available: {names}.");
            }
            return match;
        }

        /// <summary>
        /// The system's LOGICAL membership - the ids of the elements MEPSystem.Elements lists.
        /// Null when it cannot be read or is empty.
        /// </summary>
        private HashSet<long> MembershipOf(MEPSystem system, List<string> warnings)
        {
            var members = new HashSet<long>();
            try
            {
                foreach (var e in system.Elements.OfType<Element>())
                    members.Add(e.Id.GetValue());
            }
            catch (Exception ex)
            {
                warnings.Add($"System membership could not be read ({ex.Message}) - the " +
                             $"logical-vs-physical diff is unavailable for this run.");
                return null;
            }
            // An empty membership is treated like an unreadable one: returning null switches off
            // the diff instead of reporting every reached element as extra.
            if (members.Count == 0)
            {
                warnings.Add("The system reports zero member elements - the diff would be vacuous, so it is skipped.");
                return null;
            }
            return members;
        }

        /// <summary>
        /// The set of element ids BOUNDING the walk: the system's membership united with its duct
        /// or piping network. Null when the network cannot be read or the set is empty.
        /// </summary>
        private HashSet<long> ScopeOf(MEPSystem system, HashSet<long> membership, List<string> warnings)
        {
            var set = new HashSet<long>();
            // Starting from the membership means the scope always contains every member, so a
            // member is never reported as a crossing.
            if (membership != null) foreach (var m in membership) set.Add(m);
            ElementSet network = null;
            try
            {
                // Only mechanical and piping systems contribute a network; for any other system
                // type, network stays null and the scope is the membership alone.
                if (system is MechanicalSystem ms) network = ms.DuctNetwork;
                if (system is PipingSystem ps) network = ps.PipingNetwork;
            }
            catch (Exception ex)
            {
                warnings.Add($"The system's network list could not be read ({ex.Message}) - " +
                             $"the walk is not bounded by the system for this run.");
                return null;
            }
            if (network != null)
                foreach (var e in network.OfType<Element>())
                    set.Add(e.Id.GetValue());

            // Returning null rather than an empty set matters: an empty scope would turn every
            // connection into a crossing, while null makes Execute walk without bounds.
            if (set.Count == 0)
            {
                warnings.Add("The system reports neither members nor a network - the walk cannot be " +
                             "bounded by it and runs unbounded instead.");
                return null;
            }
            return set;
        }

        /// <summary>
        /// The system an element carries: a curve's own system, otherwise the system of its first
        /// physical connector that has one.
        /// </summary>
        private MEPSystem SystemOf(Element el)
        {
            try
            {
                // A curve's own system is checked first; the connector loop below is the fallback
                // for family instances and for curves without a system.
                if (el is MEPCurve mc && mc.MEPSystem != null) return mc.MEPSystem;
            }
            catch { }

            try
            {
                var cm = GetConnectorManager(el);
                if (cm != null)
                    foreach (Connector c in cm.Connectors)
                    {
                        if (!IsPhysical(c)) continue;
                        try
                        {
                            // Each connector is read in its own try, so one that throws is skipped
                            // and the loop moves on to the next.
                            if (c.MEPSystem != null) return c.MEPSystem;
                        }
                        catch { }
                    }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Root for a named system: its base equipment when it has one, otherwise the first member
        /// with a connector manager.
        /// </summary>
        private Element RootOfSystem(MEPSystem system, HashSet<long> membership, List<string> warnings)
        {
            try
            {
                var bp = system.BaseEquipment;
                // Base equipment is returned without checking for a connector manager; Execute
                // checks that separately and fails if it is missing.
                if (bp != null) return bp;
            }
            catch { }

            warnings.Add($"System '{SafeName(system)}' has no base equipment - rooting the walk at " +
                         $"its first member instead. A system with no plant is itself a finding on " +
                         $"a mechanical model.");

            // The fallback takes the first member the set yields that has a connector manager.
            // With no membership, or no such member, the request fails with the error below.
            if (membership != null)
                foreach (long raw in membership)
                {
                    var m = _doc.GetElement(ElementIdCompat.New(raw));
                    if (m != null && GetConnectorManager(m) != null) return m;
                }

            throw new ArgumentException(
                $"System '{SafeName(system)}' has no member with a connector manager - there is " +
                $"nothing to walk from.");
        }

        /// <summary>
        /// One parameter as { display, rawInternal }, or null when the parameter is absent or holds
        /// nothing.
        /// </summary>
        private static object ReadoutOf(Element el, BuiltInParameter bip)
        {
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null || !p.HasValue) return null;
                // display takes the formatted value with its units, falling back to the plain
                // string. rawInternal is added only for double parameters and stays in Revit's
                // internal units, e.g. feet for a length.
                var d = new Dictionary<string, object> { ["display"] = p.AsValueString() ?? p.AsString() };
                if (p.StorageType == StorageType.Double) d["rawInternal"] = p.AsDouble();
                return d;
            }
            catch { return null; }
        }

        /// <summary>
        /// Flow reads the duct flow parameter first and falls through to the pipe flow parameter.
        /// </summary>
        private static object FlowReadout(Element el)
        {
            return ReadoutOf(el, BuiltInParameter.RBS_DUCT_FLOW_PARAM)
                   ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_FLOW_PARAM);
        }

        /// <summary>
        /// Each coordinate is converted to millimetres and rounded to one decimal place, e.g. X =
        /// 1.0 ft becomes 304.8 and 0.12345 ft becomes 37.6.
        /// </summary>
        private static object PointMmObj(XYZ p)
        {
            return new
            {
                x = Math.Round(p.X * FeetToMm, 1),
                y = Math.Round(p.Y * FeetToMm, 1),
                z = Math.Round(p.Z * FeetToMm, 1)
            };
        }

        private string CategoryNameOf(Element el)
        {
            try { return el.Category != null ? el.Category.Name : "(no category)"; }
            catch { return "(no category)"; }
        }

        private static string SafeName(Element el)
        {
            // A null name stands in for any element whose Name getter throws, so logging or
            // matching never aborts the walk.
            try { return el.Name; } catch { return null; }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the timeout passes first. The default waits 10 seconds.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Inspect MEP System";
        }
    }
}
