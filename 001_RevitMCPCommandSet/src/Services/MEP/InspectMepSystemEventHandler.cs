/*
 * Answers connectivity questions about a Revit MEP model on the Revit API thread and stores one
 * result object for a waiting caller. Execute chooses a path from the request. Scoped mode checks
 * the joints around given element ids, facts mode passes ids to a facts reader, and an electrical
 * circuit goes to a circuit reader. Every other request runs a breadth-first walk over physical
 * connectors, starting at a system's base equipment or at a given element. When a system is named,
 * that walk is confined to the system's members and network, and its output is either a full
 * node/edge listing or a fixed-size summary with a verdict. SetParameters stores the request and
 * clears the event, Execute writes Result and signals the event in its finally block, and
 * WaitForCompletion blocks until that signal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// One instance serves successive requests: RequestData and Result are overwritten on each run,
    /// and nothing else carries over between runs except the event.
    /// </summary>
    public class InspectMepSystemEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled. It is cleared by SetParameters and ResetCompletion, set only in
        /// Execute's finally block, and waited on by WaitForCompletion, so a waiter wakes once per
        /// finished Execute whether that run succeeded or threw.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _resetEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Assigned at the top of Execute. The two properties below read through it on every
        /// access, so they are usable only during or after an Execute; before the first one, _uiApp
        /// is null and dereferencing it throws.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Revit stores lengths in feet internally, and one foot is exactly 304.8 mm. For example,
        /// a connector origin at X = 2 ft is reported as 609.6 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Default element limit for the walk and facts paths. Scoped mode also uses it as the row
        /// count beyond which intact joints are no longer listed.
        /// </summary>
        private const int DefaultMax = 500;
        /// <summary>
        /// Upper bound on maxElements outside summary mode. A request for 5000 becomes 2000 with a
        /// warning, while 0 or a negative value falls back to DefaultMax (500) without one.
        /// </summary>
        private const int MaxMax = 2000;
        // Summary mode walks the WHOLE member graph. The ceiling is a guard against a
        // pathological topology; `truncated` tells the caller if it ever fires.
        private const int SummaryCap = 100000;
        // How many individual open-connector / unreachable ids a summary returns.
        // The counts are always exact; the lists are evidence, so they are capped.
        private const int ShownIds = 200;
        /// <summary>
        /// Maximum number of elements scoped mode collects, seeds included; reaching it sets
        /// truncated and stops the hop expansion.
        /// </summary>
        private const int ScopedCap = 2000;
        /// <summary>
        /// Hard limit on joint rows returned in scoped mode, shared by broken and intact joints.
        /// </summary>
        private const int ShownJoints = 1000;
        /// <summary>
        /// Gaps are rounded to 3 decimals before this comparison, so a 1.0004 mm gap rounds to 1.0
        /// and passes, while 1.0006 rounds to 1.001 and is flagged.
        /// </summary>
        private const double JointGapToleranceMm = 1d;

        // Mode `scoped`: every element a named element touches through its connectors,
        // out to `hops` hops (default 1). NOT the whole system - that is `summary` - just
        // what is AT the named elements. Checks each reached connector: connected, its
        // physical partner close enough and facing opposite.
        private void ReturnScoped(InspectSystemRequestInfo info, List<string> warnings, Stopwatch sw)
        {
            // Unlike facts mode, ids that do not resolve are collected in missingIds rather than
            // thrown; only a missing or empty list is an error.
            if (info.ElementIds == null || info.ElementIds.Count == 0)
                throw new ArgumentException("mode scoped needs elementIds: the elements whose joints to check.");
            // A hops value of 0 checks only the named elements' own connectors. A value of 1 also
            // collects their direct physical neighbours, whose connectors are checked in turn.
            int hops = info.Hops ?? 1;
            if (hops < 0 || hops > 5)
                throw new ArgumentException("hops must be 0-5, got " + hops + ".");

            // Holds the caller's raw strings, which may include null or unparsable text, so the
            // reply echoes exactly what failed.
            var missing = new List<string>();
            // dist serves both as the visited set and as each element's hop distance. order keeps
            // discovery order, which is the order in which joints are reported. queue drives the
            // breadth-first expansion.
            var dist = new Dictionary<long, int>();
            var order = new List<Element>();
            var queue = new Queue<Element>();
            bool capped = false;
            for (int i = 0; i < info.ElementIds.Count; i++)
            {
                long id;
                string given = info.ElementIds[i];
                // Parsed with the invariant culture, and a null entry is parsed as an empty
                // string, so it fails the parse and lands in missing instead of throwing.
                if (!long.TryParse((given ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out id))
                {
                    missing.Add(given);
                    continue;
                }
                Element el = _doc.GetElement(ElementIdCompat.New(id));
                // Elements without a connector manager cannot have joints, so they are reported as
                // missing rather than checked.
                if (el == null || GetConnectorManager(el) == null) { missing.Add(given); continue; }
                // A repeated id is seeded only once and keeps depth 0.
                if (!dist.ContainsKey(id)) { dist[id] = 0; order.Add(el); queue.Enqueue(el); }
            }

            while (queue.Count > 0)
            {
                Element cur = queue.Dequeue();
                int d = dist[cur.Id.GetValue()];
                // Elements at the outer depth are not expanded, but the second pass below still
                // checks all of their connectors. With hops = 1, seeds are at depth 0 and are
                // expanded, neighbours are at depth 1 and are checked but not expanded.
                if (d >= hops) continue;
                foreach (Connector c in PhysicalConnectors(cur))
                {
                    // PartnerOf returns only the first qualifying physical partner, so at most one
                    // neighbour is reached through each connector.
                    Connector o = PartnerOf(c, cur);
                    if (o == null) continue;
                    long oid = o.Owner.Id.GetValue();
                    if (dist.ContainsKey(oid)) continue;
                    // The check comes before the add, so order never grows past ScopedCap through
                    // expansion. The break leaves only this foreach; the test after it leaves the
                    // while loop.
                    if (order.Count >= ScopedCap) { capped = true; break; }
                    dist[oid] = d + 1;
                    order.Add(o.Owner);
                    queue.Enqueue(o.Owner);
                }
                if (capped) break;
            }

            var joints = new List<object>();
            int reached = 0;
            int brokenCount = 0;
            foreach (Element el in order)
            {
                // Every physical connector of every collected element is checked. A joint between
                // two collected elements is therefore reported once from each side and counted
                // twice in jointCount.
                foreach (Connector c in PhysicalConnectors(el))
                {
                    reached++;
                    // Judge the joint by its connectivity state first, then by the
                    // partner's gap and facing.
                    string problem = null;
                    long? pid = null;
                    double? gapMm = null;
                    bool? faces = null;
                    // An unconnected connector is judged open without looking for a partner, so
                    // pid, gapMm and faces stay null in its row.
                    if (!c.IsConnected)
                    {
                        problem = "open";
                    }
                    else
                    {
                        Connector partner = PartnerOf(c, el);
                        // The connector is connected, but its references hold only excluded owners
                        // (systems, insulation or lining) or non-physical connectors.
                        if (partner == null)
                            problem = "connected to no physical connector (a system's logical connector only)";
                        else
                        {
                            pid = partner.Owner.Id.GetValue();
                            // The distance between the two origins, converted from feet and
                            // rounded to 0.001 mm. Origins 0.01 ft apart give 3.048 mm, which
                            // exceeds the tolerance and is reported as broken.
                            gapMm = System.Math.Round(c.Origin.DistanceTo(partner.Origin) * FeetToMm, 3);
                            faces = FacesOpposite(c, partner);
                            // The gap is judged before facing. When FacesOpposite returns null
                            // because a coordinate system is missing, the joint is not flagged;
                            // only an explicit false is.
                            if (gapMm > JointGapToleranceMm)
                                problem = "partner " + gapMm + " mm away";
                            else if (faces == false)
                                problem = "partner does not face opposite";
                        }
                    }
                    bool ok = problem == null;
                    // brokenCount counts every broken joint, including those whose rows are
                    // dropped by the caps below.
                    if (!ok) brokenCount++;
                    // Intact joints carry no finding: keep them only while the list is
                    // small; broken ones are kept up to the larger cap.
                    if (joints.Count >= ShownJoints) continue;
                    // Once 500 rows exist, intact joints are skipped and broken ones are still
                    // added until 1000. For example, 600 intact joints followed by 50 broken ones
                    // return 500 intact rows and 50 broken rows.
                    if (ok && joints.Count >= DefaultMax) continue;
                    joints.Add(new Dictionary<string, object>
                    {
                        ["elementId"] = el.Id.GetValue(),
                        ["category"] = CategoryNameOf(el),
                        ["depth"] = dist[el.Id.GetValue()],
                        ["connector"] = c.Id,
                        ["atMm"] = PointMmObj(c.Origin),
                        ["isConnected"] = c.IsConnected,
                        ["partnerId"] = pid,
                        ["gapMm"] = gapMm,
                        ["facingOpposite"] = faces,
                        ["ok"] = ok,
                        ["problem"] = problem,
                    });
                }
            }
            // reached counts connectors, not rows, so this warning fires whenever either cap
            // dropped at least one row.
            if (reached > joints.Count)
                warnings.Add(reached + " connectors checked; " + joints.Count +
                    " rows returned (broken joints up to " + ShownJoints + ", intact ones up to " + DefaultMax + ").");
            if (capped) warnings.Add("Scope truncated at " + ScopedCap + " elements; lower hops.");

            // The claim holds only when this list stays empty. Zero checked connectors, any broken
            // joint, any unresolved id and truncation each defeat it.
            var notHeld = new List<string>();
            if (reached == 0) notHeld.Add("no physical connector was checked");
            if (brokenCount > 0) notHeld.Add(brokenCount + " of " + reached + " joint(s) are not intact");
            if (missing.Count > 0) notHeld.Add(missing.Count + " element id(s) did not resolve to an element with connectors");
            if (capped) notHeld.Add("the scope was truncated");

            sw.Stop();
            // ok is true whenever the request was processed. Whether the joints are intact is
            // reported separately in claim.holds.
            Result = new Dictionary<string, object>
            {
                ["ok"] = true, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                ["mode"] = "scoped", ["hops"] = hops,
                ["checkedElementCount"] = order.Count, ["truncated"] = capped,
                ["jointCount"] = reached, ["brokenJointCount"] = brokenCount,
                ["joints"] = joints, ["missingIds"] = missing,
                ["claim"] = new Dictionary<string, object>
                {
                    ["statement"] = "The given elements' joints are intact (connected, partner within "
                                    + JointGapToleranceMm + " mm, facing opposite)",
                    ["holds"] = notHeld.Count == 0,
                    ["reasons"] = notHeld,
                },
            };
        }

        // The element's physical connectors, and the physical connector a joined one
        // meets on another element (not a system's logical one, not insulation or lining).
        private static IEnumerable<Connector> PhysicalConnectors(Element el)
        {
            // A lazy iterator: it yields nothing for an element with no connector manager, and
            // connectors are filtered only as the caller enumerates.
            var cm = GetConnectorManager(el);
            if (cm == null) yield break;
            foreach (Connector c in cm.Connectors)
                if (IsPhysical(c)) yield return c;
        }
        /// <summary>
        /// Returns null for an unconnected connector. Otherwise it returns the first reference
        /// owned by another element that is neither a system nor insulation or lining, and whose
        /// connector is physical.
        /// </summary>
        private static Connector PartnerOf(Connector c, Element owner)
        {
            if (!c.IsConnected) return null;
            foreach (Connector o in c.AllRefs.OfType<Connector>())
            {
                Element oe = o.Owner;
                if (oe == null || oe is MEPSystem || oe is InsulationLiningBase) continue;
                if (!IsPhysical(o)) continue;
                // References back to the owning element are skipped, so a connector is never
                // paired with a connector on its own element.
                if (oe.Id == owner.Id) continue;
                return o;
            }
            return null;
        }
        // Whether two joined connectors face each other: their Z axes point opposite.
        // Null when either connector has no coordinate system.
        private static bool? FacesOpposite(Connector a, Connector b)
        {
            try
            {
                var za = a.CoordinateSystem?.BasisZ;
                var zb = b.CoordinateSystem?.BasisZ;
                if (za == null || zb == null) return null;
                // Both Z axes are normalized, so their dot product is the cosine of the angle
                // between them. The limit -0.999 accepts axes within about 2.56 degrees of exactly
                // opposite: opposite axes give -1 and pass, perpendicular axes give 0 and fail.
                return za.Normalize().DotProduct(zb.Normalize()) <= -0.999;
            }
            catch { return null; }
        }

        // `facts`: what Revit recorded ON each named element, read by the facts reader.
        // No walk. It lets a client confirm an intended property landed.
        private void ReturnFacts(InspectSystemRequestInfo info, int max, List<string> warnings, Stopwatch sw)
        {
            // Facts mode does no walk and does not use systemName or rootElementId; it reads only
            // the ids given here.
            if (info.ElementIds == null || info.ElementIds.Count == 0)
                throw new ArgumentException("facts:true needs elementIds: the ids the build returned (every write tool reports them in elementIds).");
            var ids = new List<long>();
            // Reject, don't skip: a misspelled id would otherwise be dropped
            // and the request would complete against whatever else was passed.
            foreach (string s in info.ElementIds)
            {
                long id;
                // Every entry must parse before any is read, so one bad entry fails the whole
                // request with that entry in the message.
                if (!long.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out id))
                    throw new ArgumentException("elementIds entry '" + s + "' is not an element id (a number).");
                ids.Add(id);
            }
            var reader = new MepFactsReader(_doc);
            // max here is the walk limit as already adjusted in Execute, that is 500 by default
            // and at most 2000.
            var result = reader.Facts(ids, max);
            sw.Stop();
            Result = new Dictionary<string, object>
            {
                ["ok"] = true, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                ["facts"] = result,
            };
        }

        // An electrical circuit: its readout from the circuit reader, rooted at the circuit.
        // Entered by naming the circuit or passing its id as the root.
        private void ReturnCircuit(ElectricalSystem circuit, List<string> warnings, Stopwatch sw)
        {
            // The shared warnings list is handed to the circuit reader and then returned with the
            // result.
            var el = ElectricalCircuitReader.Read(circuit, warnings);
            sw.Stop();
            // root and system both carry the circuit's id, because the circuit is both the entry
            // point and the system.
            Result = new Dictionary<string, object>
            {
                ["ok"] = true, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                ["root"] = new { id = circuit.Id.GetValue(), category = CategoryNameOf(circuit) },
                ["system"] = new { id = circuit.Id.GetValue(), name = SafeName(circuit) },
                ["electrical"] = el,
            };
        }

        // A connector counts as physical when it is an end, a curve or a physical
        // connector; any other kind does not take part in the walked network.
        private static bool IsPhysical(Connector c)
        {
            // Any exception raised while reading the type makes the connector non-physical, which
            // keeps it out of every walk and joint check.
            try
            {
                var t = c.ConnectorType;
                return t == ConnectorType.End || t == ConnectorType.Physical
                    || t == ConnectorType.Curve;
            }
            catch { return false; }
        }

        // The MEP connector-bearing facet of an element: a curve (pipe/duct/conduit/
        // cable tray) or a family instance with an MEP model (terminal, fixture,
        // equipment, fitting).
        private static ConnectorManager GetConnectorManager(Element el)
        {
            // Pipes, ducts, conduits and cable trays are MEPCurve; fittings, terminals and
            // equipment are family instances with an MEP model. Anything else, or any exception
            // while reading, gives null, and callers take null to mean the element is not part of
            // a connector network.
            try
            {
                if (el is MEPCurve mc) return mc.ConnectorManager;
                if (el is FamilyInstance fi && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
            }
            catch { /* not a connector-bearing element */ }
            return null;
        }

        // The system called `name` (exact match first, then case-insensitive),
        // raising only when NO system has that name at all.
        private MEPSystem ResolveSystem(string name)
        {
            // Every MEPSystem in the document is collected. If several names differ only in letter
            // case and none matches exactly, the first in collector order wins.
            var all = new FilteredElementCollector(_doc).OfClass(typeof(MEPSystem)).Cast<MEPSystem>().ToList();
            var system = all.FirstOrDefault(s => string.Equals(SafeName(s), name, StringComparison.Ordinal))
                      ?? all.FirstOrDefault(s => string.Equals(SafeName(s), name, StringComparison.OrdinalIgnoreCase));
            if (system == null)
            {
                // The error lists at most 30 system names, sorted, so the caller can choose a
                // valid name from the message.
                string have = all.Count == 0 ? "(this document has no MEP systems at all)"
                    : string.Join(", ", all.OrderBy(SafeName).Take(30).Select(s => "'" + SafeName(s) + "'"));
                throw new ArgumentException("No MEP system named '" + name + "'. Available: " + have + ".");
            }
            return system;
        }

        // MEMBERSHIP (nodes): the elements the system asserts it contains. Read from
        // MEPSystem.Elements, NOT from the physical walk - the two disagreeing is the
        // copied-network finding.
        private HashSet<long> MembershipOf(MEPSystem system, List<string> warnings)
        {
            // Returns null for both an unreadable list and an empty one. Null turns off the
            // unreachable-member check in Execute, as opposed to running it against an empty set.
            var member = new HashSet<long>();
            try
            {
                // Elements is read once; any exception while enumerating it discards the partial
                // set and returns null.
                foreach (Element e in system.Elements.OfType<Element>()) member.Add(e.Id.GetValue());
            }
            catch (Exception ex)
            {
                warnings.Add("System membership could not be read (" + ex.Message
                    + ") - the logical-vs-physical diff is unavailable for this run.");
                return null;
            }
            if (member.Count == 0)
            {
                warnings.Add("The system reports zero member elements - the diff would be vacuous, so it is skipped.");
                return null;
            }
            return member;
        }

        // SCOPE: the system's members together with the network it names for itself -
        // the duct network of a mechanical system, the piping network of a piping
        // system. This is what confines a walk of one named system: a connection to an
        // element outside the scope is a boundary crossing, not part of the system.
        private HashSet<long> ScopeOf(MEPSystem system, HashSet<long> membership, List<string> warnings)
        {
            var scope = new HashSet<long>();
            // The scope starts from the members and is widened by the system's network, so a
            // network element absent from the member list is still walked rather than counted as a
            // crossing.
            if (membership != null) foreach (long m in membership) scope.Add(m);
            ElementSet network = null;
            try
            {
                if (system is MechanicalSystem ms) network = ms.DuctNetwork;
                // Only mechanical and piping systems expose a network here; for any other system
                // type the scope is the membership alone.
                if (system is PipingSystem ps) network = ps.PipingNetwork;
            }
            catch (Exception ex)
            {
                warnings.Add("The system's network list could not be read (" + ex.Message
                    + ") - the walk is not bounded by the system for this run.");
                return null;
            }
            if (network != null)
                foreach (Element e in network.OfType<Element>()) scope.Add(e.Id.GetValue());
            if (scope.Count == 0)
            {
                warnings.Add("The system reports neither members nor a network - the walk cannot be "
                    + "bounded by it and runs unbounded instead.");
                // Null scope makes the walk unbounded, so every physical connection is followed
                // and none is counted as a boundary crossing.
                return null;
            }
            return scope;
        }

        /// <summary>
        /// Used only to name the system in a warning when the walk is rooted at an element; it
        /// never bounds that walk.
        /// </summary>
        private MEPSystem SystemOf(Element el)
        {
            // A duct/pipe/routing element names its system on itself; equipment does not,
            // and its system is the one its connectors belong to.
            try { if (el is MEPCurve mc && mc.MEPSystem != null) return mc.MEPSystem; } catch { }
            try
            {
                var cm = GetConnectorManager(el);
                if (cm == null) return null;
                // The first physical connector that reports a system decides the result. An
                // element whose connectors belong to several systems is attributed to whichever
                // comes first.
                foreach (Connector c in cm.Connectors)
                {
                    if (!IsPhysical(c)) continue;
                    MEPSystem s = null;
                    try { s = c.MEPSystem; } catch { }
                    if (s != null) return s;
                }
            }
            catch { }
            return null;
        }

        // The element a system's own walk is anchored to. A system has no geometry of
        // its own, so the walk is anchored to the equipment the system names
        // (`MEPSystem.BaseEquipment`) - the AHU / chiller the ductwork or piping hangs
        // off. Without it, the first member with connectors is used.
        private Element RootOfSystem(MEPSystem system, HashSet<long> membership, List<string> warnings)
        {
            try
            {
                // A returned base equipment element is not checked for connectors here. Execute
                // checks the root afterwards and throws if it has no connector manager.
                var bare = system.BaseEquipment;
                if (bare != null) return bare;
            }
            catch { /* not every domain exposes base equipment */ }

            warnings.Add("System '" + SafeName(system) + "' has no base equipment - rooting the walk "
                + "at its first member instead. A system with no plant is itself a finding on a mechanical model.");
            // The first member is the first in HashSet enumeration order, not the lowest id. Null
            // membership skips straight to the exception.
            if (membership != null)
                foreach (long m in membership)
                {
                    var me = _doc.GetElement(ElementIdCompat.New(m));
                    if (me != null && GetConnectorManager(me) != null) return me;
                }
            throw new ArgumentException("System '" + SafeName(system)
                + "' has no member with a connector manager - there is nothing to walk from.");
        }

        // A Revit ValueString, the engine's internal value, or null when the element
        // genuinely does not record it.
        private static object ReadoutOf(Element el, BuiltInParameter bip)
        {
            // The result is null when the parameter is absent or has no value. Otherwise it holds
            // the display text, either the unit-formatted value string or the plain string, plus,
            // for double parameters, the raw value in Revit's internal units.
            try
            {
                var p = el.get_Parameter(bip);
                if (p == null || !p.HasValue) return null;
                var o = new Dictionary<string, object> { ["display"] = p.AsValueString() ?? p.AsString() };
                if (p.StorageType == StorageType.Double) o["rawInternal"] = p.AsDouble();
                return o;
            }
            catch { return null; }
        }

        /// <summary>
        /// Duct flow is tried first; pipe flow is used only when that readout is null.
        /// </summary>
        private static object FlowReadout(Element el)
        {
            return ReadoutOf(el, BuiltInParameter.RBS_DUCT_FLOW_PARAM)
                ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_FLOW_PARAM);
        }

        private static object PointMmObj(XYZ p)
        {
            // Each coordinate is converted from feet to millimetres and rounded to 0.1 mm, so X =
            // 1.00001 ft becomes 304.8.
            return new { x = Math.Round(p.X * FeetToMm, 1), y = Math.Round(p.Y * FeetToMm, 1), z = Math.Round(p.Z * FeetToMm, 1) };
        }

        private string CategoryNameOf(Element el)
        {
            try { return el.Category != null ? el.Category.Name : "(no category)"; }
            catch { return "(no category)"; }
        }

        private static string SafeName(Element el)
        {
            try { return el.Name; } catch { return null; }
        }

        /// <summary>
        /// Returns false when the timeout, 10 seconds by default, passes before Execute has set the
        /// event; Result may then still hold an earlier run's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() { return "Inspect MEP System"; }
        public InspectSystemRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }
        /// <summary>
        /// Clearing the event here means a caller waiting after this call blocks until the next
        /// Execute finishes, not the previous one.
        /// </summary>
        public void SetParameters(InspectSystemRequestInfo data) { RequestData = data; _resetEvent.Reset(); }
        public void ResetCompletion() { _resetEvent.Reset(); }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                // A missing request is treated as an empty one. It then defaults to walk mode and
                // fails below with the message that a root or system is required.
                InspectSystemRequestInfo info = RequestData ?? new InspectSystemRequestInfo();
                // Mode is trimmed and lower-cased, so " Summary " is accepted; a blank mode means
                // walk.
                string mode = string.IsNullOrWhiteSpace(info.Mode) ? "walk" : info.Mode.Trim().ToLowerInvariant();
                if (mode != "walk" && mode != "summary" && mode != "scoped")
                    throw new ArgumentException("mode '" + info.Mode + "' is not walk, summary or scoped.");
                bool summary = mode == "summary";

                // For example, maxElements 3000 becomes 2000 with a warning, a null or
                // non-positive value becomes 500, and summary mode always uses 100000.
                int max = info.MaxElements ?? DefaultMax;
                if (max <= 0) max = DefaultMax;
                if (summary)
                {
                    if (info.MaxElements.HasValue)
                        warnings.Add("maxElements is ignored in mode summary: the walk covers the whole network up to the " + SummaryCap + "-element safety cap.");
                    max = SummaryCap;
                }
                else if (max > MaxMax) { warnings.Add("maxElements capped at " + MaxMax + "."); max = MaxMax; }
                // A summary never returns per-element readouts - the question it answers
                // ("any broken joints?") does not need them.
                bool includeReadouts = !summary && (info.IncludeReadouts ?? true);

                // `scoped`: anchored in ELEMENTS themselves - every element a named element
                // touches through its connectors, out to `hops`. NOT system membership: a
                // system's Elements list and its physical reach can diverge.
                if (mode == "scoped")
                {
                    // Scoped mode is chosen before facts, so a request with both mode scoped and
                    // facts true runs scoped.
                    ReturnScoped(info, warnings, sw);
                    return;
                }

                // `facts`: what Revit literally recorded ON each named element, so a
                // model verifier can confirm an intended property actually landed.
                if (info.Facts == true)
                {
                    ReturnFacts(info, max, warnings, sw);
                    return;
                }

                Element root;
                MEPSystem namedSystem = null;
                HashSet<long> membership = null;
                HashSet<long> scope = null;
                // systemName takes precedence over rootElementId when both are given; the element
                // id is then ignored.
                if (!string.IsNullOrWhiteSpace(info.SystemName))
                {
                    namedSystem = ResolveSystem(info.SystemName.Trim());

                    // An electrical circuit is read as a circuit, not walked as a
                    // connector network.
                    if (namedSystem is ElectricalSystem circuit)
                    {
                        ReturnCircuit(circuit, warnings, sw);
                        return;
                    }

                    membership = MembershipOf(namedSystem, warnings);
                    scope = ScopeOf(namedSystem, membership, warnings);
                    root = RootOfSystem(namedSystem, membership, warnings);
                }
                else if (!string.IsNullOrWhiteSpace(info.RootElementId))
                {
                    long rootId;
                    // The root id is parsed with the default parse overload, not the
                    // invariant-culture form used for elementIds.
                    if (!long.TryParse(info.RootElementId.Trim(), out rootId))
                        throw new ArgumentException("rootElementId '" + info.RootElementId + "' is not a number.");
                    root = _doc.GetElement(ElementIdCompat.New(rootId));
                    if (root == null) throw new ArgumentException("No element with id " + rootId + ".");
                    // An element id that names a circuit gets the same circuit readout as a
                    // circuit named by systemName.
                    var rootCircuit = root as ElectricalSystem;
                    if (rootCircuit != null)
                    {
                        ReturnCircuit(rootCircuit, warnings, sw);
                        return;
                    }
                    // The scope stays null on this path, so the walk follows every physical
                    // connection. The system is looked up only to name it in this warning.
                    namedSystem = SystemOf(root);
                    if (namedSystem != null)
                        warnings.Add("Rooted at an element, so the walk is not bounded by a system: it follows "
                            + "every physical connector, including ones that leave '" + SafeName(namedSystem)
                            + "'. Pass systemName to walk one system only.");
                }
                else
                    throw new ArgumentException("One of rootElementId / systemName is required. "
                        + "Use get_selected_elements or ai_element_filter to find a starting element, or name a system.");

                // This also catches base equipment or a fallback root that has no connectors,
                // before any walking starts.
                if (GetConnectorManager(root) == null)
                    throw new ArgumentException("Element " + root.Id.GetValue() + " (" + CategoryNameOf(root)
                        + ") has no connector manager - it is not an MEP element and cannot anchor a connectivity walk.");

                // BFS the physical connector graph.
                var visited = new HashSet<long>(); // element ids
                var nodes = new List<object>();
                var edges = new List<object>();
                var openList = new List<object>();
                var queue = new Queue<Tuple<Element, int>>();
                bool truncated = false;
                int walked = 0;   // every element expanded - NOT the same as nodes
                int openTotal = 0;
                int boundaryTotal = 0;
                var boundary = new List<object>(); // connections that leave the system - surfaced, NEVER walked

                // The root is marked visited up front, so no edge ever points back to it.
                queue.Enqueue(Tuple.Create(root, 0));
                visited.Add(root.Id.GetValue());

                while (queue.Count > 0)
                {
                    // The limit is tested before each dequeue. Exactly max elements are expanded,
                    // and truncated is set only if work is still queued, so a network of exactly
                    // 500 elements with max 500 is not truncated.
                    if (walked >= max) { truncated = true; break; }
                    var cur = queue.Dequeue();
                    walked++;
                    int d = cur.Item2;
                    Element el = cur.Item1;

                    ConnectorManager cm = GetConnectorManager(el);
                    int physical = 0, open = 0;
                    if (cm != null)
                    {
                        foreach (Connector c in cm.Connectors)
                        {
                            if (!IsPhysical(c)) continue;
                            physical++;
                            // The open count is exact, while the list stops at 200 entries; an
                            // open connector has no references to follow, so the loop moves on.
                            if (!c.IsConnected) { open++; openTotal++; if (openList.Count < ShownIds) openList.Add(new { elementId = el.Id.GetValue(), category = CategoryNameOf(el), atMm = PointMmObj(c.Origin), domain = c.Domain.ToString() }); continue; }

                            // All references are followed here, not just the first as in
                            // PartnerOf, so a connector with several physical partners enqueues
                            // each of them.
                            foreach (Connector other in c.AllRefs.OfType<Connector>())
                            {
                                Element oe = other.Owner;
                                if (oe == null || oe is MEPSystem || oe is InsulationLiningBase) continue;
                                if (!IsPhysical(other)) continue;
                                if (oe.Id == el.Id) continue;

                                long oid = oe.Id.GetValue();

                                // SCOPE: a connection into an element outside the named
                                // system is surfaced and NOT walked - it is the system
                                // joining another one.
                                if (scope != null && !scope.Contains(oid))
                                {
                                    boundaryTotal++;
                                    // Only the first 50 crossings are listed, while boundaryTotal
                                    // stays exact.
                                    if (boundary.Count < 50)
                                        boundary.Add(new { fromId = el.Id.GetValue(), toId = oid,
                                            category = CategoryNameOf(oe), atMm = PointMmObj(c.Origin) });
                                    continue;
                                }

                                // An edge is recorded only when it first discovers an element. A
                                // connection between two elements that were already visited, such
                                // as one closing a loop, adds no edge.
                                if (visited.Add(oid))
                                {
                                    queue.Enqueue(Tuple.Create(oe, d + 1));
                                    if (!summary) edges.Add(new { fromId = el.Id.GetValue(), toId = oid, atMm = PointMmObj(c.Origin) });
                                }
                            }
                        }
                    }

                    var node = new Dictionary<string, object>
                    {
                        ["id"] = el.Id.GetValue(),
                        ["category"] = CategoryNameOf(el),
                        ["name"] = SafeName(el),
                        ["depth"] = d,
                        ["physicalConnectors"] = physical,
                        ["openConnectors"] = open,
                    };
                    if (includeReadouts)
                    {
                        // Each readout is null when the element does not record that parameter, so
                        // the null entries in a node reflect what the element itself stores.
                        node["size"] = ReadoutOf(el, BuiltInParameter.RBS_CALCULATED_SIZE);
                        node["flow"] = FlowReadout(el);
                        // Duct or conduit diameter is tried first, pipe diameter second; velocity
                        // and friction below follow the same duct-then-pipe order.
                        node["diameter"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)
                                        ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                        node["width"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                        node["height"] = ReadoutOf(el, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                        node["length"] = ReadoutOf(el, BuiltInParameter.CURVE_ELEM_LENGTH);
                        node["velocity"] = ReadoutOf(el, BuiltInParameter.RBS_VELOCITY) ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_VELOCITY_PARAM);
                        node["friction"] = ReadoutOf(el, BuiltInParameter.RBS_FRICTION) ?? ReadoutOf(el, BuiltInParameter.RBS_PIPE_FRICTION_PARAM);
                        node["pressureDrop"] = ReadoutOf(el, BuiltInParameter.RBS_PRESSURE_DROP);
                        // Any failure while listing ends and taps leaves those keys absent from
                        // the node and keeps the walk going.
                        try
                        {
                            var curve = el as MEPCurve;
                            if (curve != null)
                            {
                                var curveCm = curve.ConnectorManager;
                                var ends = new List<object>();
                                var taps = new List<object>();
                                foreach (Connector cc in curveCm.Connectors)
                                {
                                    // Only physical connectors describe the curve's own ends and taps.
                                    if (!IsPhysical(cc)) continue;
                                    var o = new { atMm = PointMmObj(cc.Origin), isConnected = cc.IsConnected };
                                    // An End connector is a terminal of this piece; every other
                                    // physical connector is listed as a tap.
                                    if (cc.ConnectorType == ConnectorType.End) ends.Add(o); else taps.Add(o);
                                }
                                node["ends"] = ends;
                                node["taps"] = taps;
                            }
                        }
                        catch { }
                    }
                    // Summary mode still expands each element for counting but does not keep its
                    // node.
                    if (!summary) nodes.Add(node);
                }

                // The no-open-connectors message is given only when the walk finished, because a
                // truncated walk says nothing about what it did not reach.
                if (truncated) warnings.Add("Walk truncated at " + max + " elements. This proves what was REACHED and nothing about what was not - raise maxElements for the full graph.");
                if (openTotal > 0) warnings.Add(openTotal + " OPEN physical connector(s) found. Every one is a place air or fluid escapes the calculation - an open end on a terminal means that terminal is NOT actually served, whatever the layout looks like.");
                else if (!truncated) warnings.Add("No open physical connectors in the walked graph - every reached element's physical connectors are connected.");

                // The logical-vs-physical diff: a system's own member list against what the
                // physical walk actually reached. A copied network keeps its system
                // assignment and loses its topology, so it disagrees here.
                List<long> unreachable = null;
                if (membership != null && !truncated)
                {
                    // Members not visited, sorted by id. For example, a system listing 10 members
                    // of which the walk reached 7 gives 3 ids here, and the warning reports 10
                    // listed and 7 reachable.
                    unreachable = membership.Where(m => !visited.Contains(m)).OrderBy(m => m).ToList();
                    if (unreachable.Count > 0)
                        warnings.Add("LOGICAL-vs-PHYSICAL MISMATCH: the system lists " + membership.Count
                            + " member element(s) but only " + membership.Count(visited.Contains) + " are physically reachable from the root. "
                            + unreachable.Count + " member(s) are ASSIGNED to the system without being CONNECTED to it - "
                            + "the copied-network signature (a CopyElements clone keeps system assignment and loses all topology). "
                            + "Their ids are in unreachableMemberIds.");
                }

                // The summary branch returns before the walk-mode crossing warning, because
                // ReturnSummary adds its own wording for crossings.
                if (summary)
                {
                    ReturnSummary(root, namedSystem, scope, membership, visited, walked, truncated,
                        openTotal, openList, unreachable, boundaryTotal, boundary, warnings, sw);
                    return;
                }
                if (boundaryTotal > 0)
                    warnings.Add(boundaryTotal + " connection(s) leave this system and were NOT walked (the "
                        + "walk is bounded by the named system's own members). Each one is a place this system "
                        + "touches another - plant with both air and water connectors is the usual reason - and "
                        + "they are listed in boundaryCrossings. Root at an element id to follow them.");
                sw.Stop();
                // In this walk-mode result, visited is the number of kept nodes, while the summary
                // reports the number of expanded elements.
                Result = new {
                    ok = true, ms = sw.ElapsedMilliseconds, warnings,
                    root = new { id = root.Id.GetValue(), category = CategoryNameOf(root) },
                    system = namedSystem != null ? new { id = namedSystem.Id.GetValue(), name = SafeName(namedSystem) } : null,
                    scoped = scope != null,
                    visited = nodes.Count, edgeCount = edges.Count,
                    openConnectorCount = openTotal,
                    truncated,
                    systemMemberCount = membership != null ? membership.Count : (int?)null,
                    systemScopeCount = scope != null ? scope.Count : (int?)null,
                    boundaryCrossingCount = boundaryTotal,
                    boundaryCrossings = boundary,
                    unreachableMemberIds = unreachable,
                    nodes, edges, openConnectors = openList
                };
            }
            catch (Exception ex)
            {
                // Input errors thrown as ArgumentException, and any other failure, come back as ok
                // = false with the message and whatever warnings were gathered before the throw.
                sw.Stop();
                Result = new { ok = false, message = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally { _resetEvent.Set(); }
        }

        // Mode `summary`: the whole answer at a fixed size. Walks every reachable
        // element (to the safety cap) and returns COUNTS, the whole-system verdict, the
        // boundary crossings it refused to enter, and the open / unreachable IDs -
        // never a per-element list, never readouts.
        private void ReturnSummary(Element root, MEPSystem system, HashSet<long> scope,
            HashSet<long> membership, HashSet<long> visited, int walked, bool truncated,
            int totalOpen, List<object> openConnectors, List<long> unreachable,
            int boundaryCount, List<object> boundary, List<string> warnings, Stopwatch sw)
        {
            // The summary uses max = SummaryCap, so complete is false only when that ceiling
            // stopped the walk.
            bool complete = !truncated;
            // "This system was not reached in full" needs the scope - which only a NAMED
            // system has. Unscoped, every reachable element is visited by definition, so
            // there is nothing to be missing.
            var missing = scope == null
                ? new List<long>()
                : scope.Where(id => !visited.Contains(id)).OrderBy(id => id).ToList();
            var whyNotComplete = new List<string>();
            // Each cause adds one reason and the claim holds only if none applies. Boundary
            // crossings are deliberately not among the causes.
            if (!complete) whyNotComplete.Add("the walk stopped at the " + SummaryCap + "-element safety cap, so it proves nothing about what it did not reach");
            if (totalOpen > 0) whyNotComplete.Add(totalOpen + " open physical connector(s)");
            if (missing.Count > 0) whyNotComplete.Add(missing.Count + " element(s) of the system's own network were not reached from the root");
            if (unreachable != null && unreachable.Count > 0) whyNotComplete.Add(unreachable.Count + " system member(s) are assigned but not physically connected");

            // The claim names the system only when the walk was bounded by it; an element-rooted
            // or unbounded walk is described as the network connected to the root.
            string what = scope != null && system != null
                ? "system '" + SafeName(system) + "'"
                : "the network physically connected to the root";
            if (boundaryCount > 0)
                warnings.Add(boundaryCount + " connection(s) leave this system and were not walked; "
                    + "they are listed in boundaryCrossings and do not count against the claim.");
            sw.Stop();
            Result = new Dictionary<string, object>
            {
                ["ok"] = true, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                ["mode"] = "summary",
                ["root"] = new { id = root.Id.GetValue(), category = CategoryNameOf(root) },
                ["system"] = system != null ? new { id = system.Id.GetValue(), name = SafeName(system) } : null,
                ["scoped"] = scope != null,
                ["visited"] = walked,
                ["truncated"] = truncated,
                ["complete"] = complete,
                ["safetyCap"] = SummaryCap,
                ["openConnectorCount"] = totalOpen,
                ["openConnectors"] = openConnectors,
                ["systemMemberCount"] = membership != null ? membership.Count : (int?)null,
                ["systemScopeCount"] = scope != null ? scope.Count : (int?)null,
                ["scopeUnreachedCount"] = missing.Count,
                ["scopeUnreachedIds"] = missing.Take(ShownIds).ToList(),
                ["unreachableMemberIds"] = unreachable,
                ["boundaryCrossingCount"] = boundaryCount,
                ["boundaryCrossings"] = boundary,
                // The verdict a caller would otherwise compute from the counts, stated
                // once so it cannot be computed two different ways.
                ["claim"] = new Dictionary<string, object>
                {
                    ["statement"] = "No broken joints in " + what,
                    ["holds"] = whyNotComplete.Count == 0,
                    ["complete"] = complete,
                    ["reasons"] = whyNotComplete,
                },
            };
        }
    }
}
