/*
 * Collects the raw facts of a duct network reached from chosen element ids and returns them,
 * shaped, as JSON. Facts sorts the ids by domain, hands pipe and electrical ones to sibling
 * readers that write into the same RawFactsInput, and runs Read for the rest. Read seeds a
 * breadth-first queue with the chosen ducts, records chosen terminals and equipment as nodes, and
 * reads chosen fittings' joins, then dequeues ducts until the queue empties or the cap is hit.
 * Each duct read records its ends, follows duct-to-duct joins and two-port fittings, and stores
 * every join once in one dictionary. The reader's collections are filled by one Read and never
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

using Newtonsoft.Json.Linq;

using RevitMCPCommandSet.Utils;

using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Reads what the model <em>is</em> - ducts with their connectors and middle elevations,
    /// fittings, equipment - and the system assignments together with the labels some other tool wrote
    /// under the ValdelorMEP namespace; then hands the lot to <see cref="MepFacts"/>.
    ///
    /// Traversal is duct-to-duct: only ducts and flex ducts are ever enqueued.
    /// </summary>
    internal sealed class MepFactsReader
    {
        private readonly Document _doc;
        /// <summary>
        /// Count of ducts dequeued and read so far; compared against _max before each dequeue.
        /// </summary>
        private int _visited;
        /// <summary>
        /// Cap on ducts read, set by Read; a cap of 0 stops the traversal before the first duct
        /// whenever any duct was queued.
        /// </summary>
        private int _max;
        private bool _truncated;

        /// <summary>
        /// The single output every step writes into; Facts also passes it to the pipe and
        /// electrical readers, so all domains end up in one response.
        /// </summary>
        private readonly RawFactsInput _input = new RawFactsInput();
        /// <summary>
        /// Read ducts keyed by element id; each id is written once because _queued lets a duct into
        /// the queue only once.
        /// </summary>
        private readonly Dictionary<long, RawDuct> _ducts = new Dictionary<long, RawDuct>();

        /// <summary>
        /// Direct duct-to-duct joins and fitting or accessory joins, keyed by join key.
        /// </summary>
        private readonly Dictionary<string, RawJoin> _joins = new Dictionary<string, RawJoin>();
        /// <summary>
        /// Ids of ducts the caller chose directly, so ReadDuct can mark them as seeds rather than
        /// ducts reached by traversal.
        /// </summary>
        private readonly HashSet<long> _seedDucts = new HashSet<long>();
        /// <summary>
        /// Breadth-first work list; ducts are added only through Enqueue, which drops repeats.
        /// </summary>
        private readonly Queue<MEPCurve> _queue = new Queue<MEPCurve>();
        /// <summary>
        /// Every duct id ever enqueued, not just those still waiting, so a duct reached from both
        /// of its ends, or through several fittings, is read once.
        /// </summary>
        private readonly HashSet<long> _queued = new HashSet<long>();

        /// <summary>
        /// A null document fails here rather than on the first GetElement call.
        /// </summary>
        public MepFactsReader(Document doc) => _doc = doc ?? throw new ArgumentNullException(nameof(doc));

        /// <summary>
        /// Bundles the unit converters the shaper needs: length, airflow and velocity for ducts,
        /// plus slope, angle, voltage, apparent power and current for the pipe and electrical
        /// facts.
        /// </summary>
        public static MepFactsUnits Units()
        {
            return new MepFactsUnits(
                ParameterUnitHelper.FeetToMillimeters,
                ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond,
                ParameterUnitHelper.FeetPerSecondToMetersPerSecond)
                .WithPe(PeFactsRead.SlopeToMmPerM, PeFactsRead.RadiansToDegrees,
                    PeFactsRead.ToVolts, PeFactsRead.ToVoltAmperes, PeFactsRead.ToAmperes);
        }

        /// <summary>
        /// Reads the duct network the ducts belong to, and emits its facts.
        /// <paramref name="elementIds"/> are the elements the caller chose; the duct network they belong to is
        /// traversed automatically.
        ///
        /// The set splits by identity into its domains - ducts and their fittings, accessories and
        /// air terminals go to this reader's duct traversal; pipes go to <see cref="PipeFactsReader"/>;
        /// electrical elements go to <see cref="ElecFactsReader"/>. Every domain reads into the same input,
        /// so a mixed set is emitted as one response.
        /// </summary>
        public JObject Facts(IList<long> elementIds, int max)
        {
            // Ids are split three ways by what the element is; the duct list also takes every id
            // the document cannot resolve.
            var duct = new List<long>();
            var pipe = new List<long>();
            var elec = new List<long>();
            // Distinct makes a repeated id count once, so it is read and reported once.
            foreach (var id in elementIds.Distinct())
            {
                var element = _doc.GetElement(ElementIdCompat.New(id));
                // Pipe is checked before electrical, so an element both siblings would accept goes
                // to the pipe reader only.
                if (element != null && PipeFactsReader.Accepts(element)) pipe.Add(id);
                else if (element != null && ElecFactsReader.Accepts(element)) elec.Add(id);
                else duct.Add(id); // ducts, fittings, air terminals - and every unresolved id, so each lands in missing_ids once
            }

            // Runs even when no duct ids remain, so the shared-parameter binding is always read
            // and unresolved ids are always listed.
            var input = Read(duct, max);

            if (pipe.Count > 0 || elec.Count > 0)
            {
                // Set only when some pipe or electrical id was present, marking that those domains
                // were read for this response.
                input.PeRead = true;
                if (pipe.Count > 0) new PipeFactsReader(_doc, input).Read(pipe, max);
                if (elec.Count > 0) new ElecFactsReader(_doc, input).Read(elec, max);
            }

            // The raw input is turned into JSON only after all three readers have written into it.
            return MepFacts.Shape(input, Units());
        }

        public RawFactsInput Read(IList<long> elementIds, int max)
        {
            // The cap applies only to the duct traversal below; terminals, equipment and selected
            // fittings are read regardless of it.
            _max = max;
            ReadBinding();
            // Pass 1 seeds the duct queue and reads air terminals and equipment; selected fittings and
            // accessories are collected and their joins read afterwards, enqueueing the ducts they connect.
            var supply = new List<FamilyInstance>();
            foreach (var id in elementIds.Distinct())
            {
                var element = _doc.GetElement(ElementIdCompat.New(id));
                // The id is kept as invariant-culture text so missing and unsupported ids appear
                // the same on any machine locale.
                var key = id.ToString(CultureInfo.InvariantCulture);
                if (element == null) { _input.MissingIds.Add(key); continue; }

                var duct = AsDuctCurve(element);
                // A chosen duct or flex duct is marked as a seed and queued; its connectors are
                // read later, in the traversal.
                if (duct != null) { _seedDucts.Add(id); Enqueue(duct); continue; }

                var fi = element as FamilyInstance;
                // Category is compared by its numeric id, with 0 for an element without a
                // category, which matches none of the branches and falls to unsupported.
                var category = CategoryOf(element);
                if (fi != null && category == (long)BuiltInCategory.OST_DuctTerminal)
                    AddNode(fi, "air_terminal");
                else if (fi != null && category == (long)BuiltInCategory.OST_MechanicalEquipment)
                    AddNode(fi, "mech_equipment");
                else if (fi != null && (category == (long)BuiltInCategory.OST_DuctAccessory ||
                                        category == (long)BuiltInCategory.OST_DuctFitting))
                    supply.Add(fi);
                else
                    _input.UnsupportedIds.Add(new KeyValuePair<string, string>(key, element.Category?.Name ?? "(no category)"));
            }

            // Selected fittings and accessories are read with enqueueFarDucts true, so every duct
            // on any of their ports is queued, even at a tee with three or more ports.
            foreach (var acc in supply)
            {
                // JoinOf returns null only when the fitting has no connector manager; such a
                // fitting is reported as unsupported instead of silently dropped.
                if (JoinOf(acc, true) == null)
                    _input.UnsupportedIds.Add(new KeyValuePair<string, string>(ElementIdExtensions.GetValue(acc.Id).ToString(CultureInfo.InvariantCulture),
                        "fitting without a connector manager"));
            }

            // Breadth-first walk: ReadDuct may enqueue more ducts while this loop runs, and it
            // ends when nothing new is reachable or the cap is met.
            while (_queue.Count > 0)
            {
                // The cap is checked before each dequeue, so truncation is reported only while
                // work remains; for example, with max 2 and three ducts queued, two are read, the
                // third check finds 2 >= 2 and sets truncated, but with exactly two ducts the
                // queue empties first and nothing is truncated.
                if (_visited >= _max) { _truncated = true; break; }
                var duct = _queue.Dequeue();
                _visited++;
                ReadDuct(duct);
            }

            if (_truncated) { _input.Truncated = true; _input.TruncatedAt = _max; }

            if (_truncated)
                _input.Warnings.Add("The traversal stopped at " + _max + " elements; ducts beyond that are not in the facts. Raise max_elements.");

            // Ducts and joins are copied out only after the traversal, when both dictionaries are
            // complete.
            foreach (var d in _ducts.Values) _input.Ducts.Add(d);
            foreach (var j in _joins.Values) _input.Joins.Add(j);

            return _input;
        }

        // ---- the ValdelorMEP parameter binding ----

        /// <summary>
        /// One lookup per contract parameter: whether the document carries its shared parameter.
        /// </summary>
        private void ReadBinding()
        {
            // Records, per contract parameter name, whether its shared parameter element exists in
            // the document, independent of any element's values.
            foreach (var parameter in GardetecParameterGuids.All)
                _input.Bound[parameter.Name] = SharedParameterElement.Lookup(_doc, parameter.Guid) != null;
        }

        // Each native parameter is read by the BuiltInParameter its name gives; a name outside
        // MepFactParams or unknown to this Revit version throws, an absent parameter is null.
        internal static Parameter BuiltIn(Element el, string name)
        {
            // The name must first be in the emitter's parameter list, so a misspelt name fails
            // loudly instead of silently reading nothing.
            if (!MepFactParams.All.Contains(name))
                throw new ArgumentException("'" + name + "' is not one of the parameters the facts emitter reads (MepFactParams).");
            // Enum.TryParse here is case-sensitive and accepts only an exact BuiltInParameter
            // member name.
            if (!Enum.TryParse(name, out BuiltInParameter bip))
                throw new ArgumentException("'" + name + "' is not a BuiltInParameter member in this Revit version.");
            return el.get_Parameter(bip);
        }

        /// <summary>
        /// A double value, in Revit internal units, only when the parameter exists, has a value and
        /// stores a double; anything else is null.
        /// </summary>
        internal static double? Raw(Element el, string name)
        {
            var p = BuiltIn(el, name);
            return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() : (double?)null;
        }

        /// <summary>
        /// A string parameter with no value reads as empty text, while a missing or non-string
        /// parameter is null, keeping present-but-empty apart from absent.
        /// </summary>
        internal static string Text(Element el, string name)
        {
            var p = BuiltIn(el, name);
            return p != null && p.StorageType == StorageType.String ? p.AsString() ?? "" : null;
        }

        /// <summary>
        /// The name of the level a duct starts on, resolved from the level id rather than read as text.
        /// </summary>
        private string ReferenceLevelName(Element el)
        {
            // The level is stored as an element id, so its name comes from the level element; a
            // missing parameter, an invalid id or an unresolved level all give null.
            var p = BuiltIn(el, "RBS_START_LEVEL_PARAM");
            if (p == null || p.StorageType != StorageType.ElementId) return null;

            var levelId = p.AsElementId();
            if (levelId == null || levelId == ElementId.InvalidElementId) return null;

            return _doc.GetElement(levelId)?.Name;
        }

        /// <summary>An instance parameter by shared-parameter GUID, or null.</summary>
        internal static string Shared(Element el, Guid guid)
        {
            // Looked up by GUID rather than by name, so a parameter with the same name but another
            // GUID is not read.
            var p = el.get_Parameter(guid);
            return p != null && p.StorageType == StorageType.String ? p.AsString() ?? "" : null;
        }

        /// <summary>The provenance parameters, read per element and handed through verbatim.</summary>
        internal static RawProvenance ProvenanceOf(Element el) => new RawProvenance
        {
            Provenance = Shared(el, GardetecParameterGuids.ProvenanceGuid),
            SourceRef = Shared(el, GardetecParameterGuids.SourceRefGuid),
            RuleId = Shared(el, GardetecParameterGuids.RuleIdGuid),
            DeclarationId = Shared(el, GardetecParameterGuids.DeclarationIdGuid),
            BaselineRef = Shared(el, GardetecParameterGuids.BaselineRefGuid),
            AssumptionReason = Shared(el, GardetecParameterGuids.AssumptionReasonGuid),
        };

        internal static IDictionary<string, string> LabelsOf(Element el)
        {
            // present-but-empty and absent are different answers (RawProvenance).
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only labels present on the element get a key, so an absent label has no entry while
            // an empty one maps to empty text.
            foreach (var label in GardetecParameterGuids.Labels)
            {
                var value = Shared(el, label.Guid);
                if (value != null) labels[label.Name] = value;
            }
            return labels;
        }

        /// <summary>
        /// Category ids are built-in category values, so the result can be compared directly with a
        /// cast BuiltInCategory.
        /// </summary>
        internal static long CategoryOf(Element el) => el.Category == null ? 0L : ElementIdExtensions.GetValue(el.Category.Id);

        private void AddNode(FamilyInstance fi, string category)
        {
            // Nodes are recorded only for terminals and equipment the caller chose; those met at a
            // duct end during traversal are referenced by id and mark only.
            var node = new RawNode
            {
                Id = ElementIdExtensions.GetValue(fi.Id),
                Category = category,
                TypeName = fi.Symbol != null ? fi.Symbol.FamilyName + " : " + fi.Symbol.Name : null,
                LevelName = ReferenceLevelOf(fi),
                Mark = Text(fi, "ALL_MODEL_MARK"),
                FlowCfs = category == "air_terminal"
                    ? Raw(fi, "RBS_DUCT_FLOW_PARAM")
                    : (double?)null,   // an equipment's RBS_DUCT_FLOW_PARAM is not a declared airflow
                Provenance = ProvenanceOf(fi),
                Labels = LabelsOf(fi),
                Point = PointOf(fi),
                SuperComponentId = fi.SuperComponent is Element host ? ElementIdExtensions.GetValue(host.Id) : (long?)null,
                SubComponentIds = (fi.GetSubComponentIds() ?? new List<ElementId>())
                    .Select(x => ElementIdExtensions.GetValue(x)).ToList(),
                PlacementType = fi.Symbol?.Family?.FamilyPlacementType.ToString(),
                UpVector = UpOf(fi),
            };

            if (category == "air_terminal")
                ReadNeck(fi, node);

            _input.Nodes.Add(node);
        }

        /// <summary>
        /// The component's up direction, from its transform's Z basis.
        ///
        /// <see cref="Instance.GetTransform"/> throws where the transform is not retrievable; the
        /// direction is then null.
        /// </summary>
        internal static double[] UpOf(FamilyInstance fi)
        {
            try
            {
                // BasisZ is the instance's local Z axis expressed in model coordinates, given as
                // an x, y, z array.
                var up = fi.GetTransform().BasisZ;
                return new[] { up.X, up.Y, up.Z };
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The shape and size of an air terminal's own connection, from its one HVAC connector. An air
        /// terminal with none, or with more than one, is left without a neck reading.
        /// </summary>
        private static void ReadNeck(FamilyInstance fi, RawNode node)
        {
            // Only physical HVAC connectors count, so pipe or electrical connectors on the same
            // terminal do not make the count differ from one.
            var hvac = PhysicalConnectors(fi.MEPModel?.ConnectorManager).Where(IsHvac).ToList();
            if (hvac.Count != 1) return;
            var port = hvac[0];

            // `Radius` is half the diameter of a round connector.
            // Where a property is not available, the neck is reported unknown rather than the reading aborting.
            try
            {
                switch (port.Shape)
                {
                    case ConnectorProfileType.Round:
                        node.NeckShape = "round";
                        // A round neck of radius 0.25 ft is reported as a 0.5 ft diameter; sizes
                        // stay in feet for the unit converters.
                        node.NeckDiameterFt = port.Radius * 2.0;
                        break;
                    case ConnectorProfileType.Rectangular:
                        node.NeckShape = "rect";
                        node.NeckWidthFt = port.Width;
                        node.NeckHeightFt = port.Height;
                        break;
                    case ConnectorProfileType.Oval:
                        node.NeckShape = "oval";
                        // Oval necks record only their shape; no size is read for them.
                        break;
                }
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException)
            {
                // All neck fields are cleared together so a reading that failed partway never
                // leaves a shape with half its sizes.
                node.NeckShape = null;
                node.NeckDiameterFt = node.NeckWidthFt = node.NeckHeightFt = null;
            }
        }

        /// <summary>An HVAC-domain connector - duct air, not pipe and not electrical.</summary>
        private static bool IsHvac(Connector c)
        {
            // A connector whose domain cannot be read counts as not HVAC.
            try { return c.Domain == Domain.DomainHvac; }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException) { return false; }
        }

        /// <summary>
        /// The duct's system: its label, its system type and classification.
        /// </summary>
        private void ReadSystem(MEPCurve d, RawDuct rd)
        {
            MEPSystem system;
            // Reading the system can throw, which is treated the same as a duct with no system.
            try { system = d.MEPSystem; }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException) { system = null; }
            if (system == null) return;

            var label = Shared(system, SystemLabels.ParameterGuid);
            // A blank or whitespace-only label is reported as null, not as empty text.
            rd.SystemLabel = string.IsNullOrWhiteSpace(label) ? null : label;

            // The classification comes from the system type enum, and separately as the duct's own
            // classification text, so both forms are reported.
            if (_doc.GetElement(system.GetTypeId()) is MEPSystemType systemType)
            {
                rd.SystemTypeName = systemType.Name;
                rd.SystemClassification = systemType.SystemClassification.ToString();
            }

            rd.SystemClassificationText = Text(d, "RBS_SYSTEM_CLASSIFICATION_PARAM");
        }

        private static MEPCurve AsDuctCurve(Element el)
        {
            // Both rigid and flex ducts are MEPCurves; any other element, including pipes, is not
            // traversed.
            if (el is Duct duct) return duct;
            if (el is FlexDuct flex) return flex;
            return null;
        }

        internal static RawPoint Raw(XYZ p) => p != null ? new RawPoint(p.X, p.Y, p.Z) : null;

        internal static RawPoint PointOf(Element el) => Raw((el?.Location as LocationPoint)?.Point);

        /// <summary>
        /// The two end points of a duct curve, or of a flex duct's point list; nulls where neither is readable.
        /// </summary>
        private static (RawPoint, RawPoint) EndsOf(MEPCurve c)
        {
            try
            {
                // A bound location curve gives both ends; a flex duct without one falls back to
                // the first and last of its points.
                if (c.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
                    return (Raw(lc.Curve.GetEndPoint(0)), Raw(lc.Curve.GetEndPoint(1)));

                if (c is FlexDuct flex && flex.Points != null && flex.Points.Count >= 2)
                    return (Raw(flex.Points[0]), Raw(flex.Points[flex.Points.Count - 1]));
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException
                                      || e is Autodesk.Revit.Exceptions.ArgumentException || e is ArgumentException)
            {
            }
            // Reached when neither form is readable or reading threw; both ends are then null
            // together.
            return (null, null);
        }

        private string ReferenceLevelOf(FamilyInstance fi)
        {
            // Family instances resolve their level through MepPlacement rather than the
            // start-level parameter used for ducts.
            var levelId = MepPlacement.LevelOf(fi);
            if (levelId == null || levelId == ElementId.InvalidElementId) return null;
            return _doc.GetElement(levelId)?.Name;
        }

        private void Enqueue(MEPCurve d)
        {
            // HashSet.Add returns false for an id seen before, so the queue never holds a duct
            // twice.
            if (_queued.Add(ElementIdExtensions.GetValue(d.Id)))
                _queue.Enqueue(d);
        }

        /// <summary>
        /// A physical connector - End, Curve or Physical; system and insulation references are not.
        /// </summary>
        internal static bool IsPhysical(Connector c)
        {
            // System and insulation references are excluded, as is any connector whose type cannot
            // be read.
            try { var t = c.ConnectorType; return t == ConnectorType.End || t == ConnectorType.Curve || t == ConnectorType.Physical; }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException) { return false; }
        }

        internal static List<Connector> PhysicalConnectors(ConnectorManager cm)
        {
            var list = new List<Connector>();
            if (cm == null) return list;
            foreach (Connector c in cm.Connectors) if (IsPhysical(c)) list.Add(c);
            // Sorted by connector id so ends and ports come out in the same order on every run.
            return list.OrderBy(c => c.Id).ToList();
        }

        /// <summary>
        /// The connected side of a port: the physical connectors of other elements joined to it, never a
        /// system, an insulation or lining, or the element itself.
        /// </summary>
        internal static List<Connector> FarSide(Connector c, Element self)
        {
            var list = new List<Connector>();
            foreach (var r in System.Linq.Enumerable.OfType<Connector>(c.AllRefs))
            {
                var other = r.Owner;
                // System and insulation or lining owners are skipped, so only real neighbouring
                // elements remain.
                if (other == null || other is MEPSystem || other is InsulationLiningBase) continue;
                if (!IsPhysical(r)) continue;
                if (other.Id == self.Id) continue;
                list.Add(r);
            }
            // Sorted by owner id then connector id, so far[0] is always the lowest-id neighbour
            // when a port has several.
            return list.OrderBy(r => ElementIdExtensions.GetValue(r.Owner.Id)).ThenBy(r => r.Id).ToList();
        }

        internal static string DirectionOf(Connector c)
        {
            // In is where air enters, Out where it leaves; an unreadable direction is null.
            try
            {
                switch (c.Direction)
                {
                    case FlowDirectionType.In:  return "in";
                    case FlowDirectionType.Out: return "out";
                    case FlowDirectionType.Bidirectional: return "bidirectional";
                    default: return null;
                }
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is InvalidOperationException) { return null; }
        }

        private static string ShapeOf(MEPCurve d)
        {
            // The profile of the duct, from its connectors.
            foreach (var c in PhysicalConnectors(d.ConnectorManager))
            {
                // The first physical connector with a round, rectangular or oval profile decides;
                // a duct with none of these has a null shape.
                switch (c.Shape)
                {
                    case ConnectorProfileType.Round: return "round";
                    case ConnectorProfileType.Rectangular: return "rect";
                    case ConnectorProfileType.Oval: return "oval";
                }
            }
            return null;
        }

        private static string KindOfNeighbour(Element other)
        {
            // Anything not recognised, including elements of other domains, is reported as "other"
            // and not followed.
            if (other is Duct || other is FlexDuct) return "duct";
            if (other is FamilyInstance)
            {
                var cat = CategoryOf(other);
                if (cat == (long)BuiltInCategory.OST_DuctTerminal) return "terminal";
                if (cat == (long)BuiltInCategory.OST_MechanicalEquipment) return "equipment";
                if (cat == (long)BuiltInCategory.OST_DuctFitting
                    || cat == (long)BuiltInCategory.OST_DuctAccessory) return "fitting";
            }
            return "other";
        }

        private void ReadDuct(MEPCurve d)
        {
            var id = ElementIdExtensions.GetValue(d.Id);
            // Both ends are read once and split into Start and End below.
            var ends = EndsOf(d);
            var raw = new RawDuct
            {
                Id = id,
                Seed = _seedDucts.Contains(id),
                IsFlex = d is FlexDuct,
                Start = ends.Item1,
                End = ends.Item2,
                Shape = ShapeOf(d),
                TypeName = _doc.GetElement(d.GetTypeId())?.Name,
                LevelName = ReferenceLevelName(d),
                Mark = Text(d, "ALL_MODEL_MARK"),
                SystemName = Text(d, "RBS_SYSTEM_NAME_PARAM"),
                DiameterFt = Raw(d, "RBS_CURVE_DIAMETER_PARAM"),
                WidthFt = Raw(d, "RBS_CURVE_WIDTH_PARAM"),
                HeightFt = Raw(d, "RBS_CURVE_HEIGHT_PARAM"),
                // The centreline per end and in the middle, each from its own parameter.
                StartMiddleElevationFt = Raw(d, "RBS_START_OFFSET_PARAM"),
                EndMiddleElevationFt = Raw(d, "RBS_END_OFFSET_PARAM"),
                MiddleElevationFt = Raw(d, "RBS_OFFSET_PARAM"),
                FlowCfs = Raw(d, "RBS_DUCT_FLOW_PARAM"),
                VelocityFps = Raw(d, "RBS_VELOCITY"),
                Provenance = ProvenanceOf(d),
                Labels = LabelsOf(d),
            };

            // System facts are added after the main fields because reading the system can fail and
            // is handled on its own.
            ReadSystem(d, raw);

            _ducts[id] = raw;

            // Every physical connector becomes one end, open by default, so an unconnected
            // connector still appears with its position.
            foreach (var c in PhysicalConnectors(d.ConnectorManager))
            {
                var end = new RawEnd
                {
                    ConnectorId = c.Id,
                    NeighbourKind = "open",
                };

                var origin = OriginOf(c);
                // When the origin cannot be read, the end keeps its connector id but no
                // coordinates.
                if (origin != null) { end.XFt = origin.X; end.YFt = origin.Y; end.ZFt = origin.Z; }

                // An unconnected connector is not asked for its references and stays open.
                var far = c.IsConnected ? FarSide(c, d) : new List<Connector>();
                if (far.Count > 0)
                {
                    // Only the first far connector becomes the neighbour; with the sort in FarSide
                    // that is the lowest-id element.
                    var neighbour = far[0].Owner;
                    end.NeighbourId = ElementIdExtensions.GetValue(neighbour.Id);
                    end.NeighbourKind = KindOfNeighbour(neighbour);

                    switch (end.NeighbourKind)
                    {
                        case "duct":
                            // two ducts connected directly form a join of two, keyed by both ids
                            var aKey = Math.Min(id, end.NeighbourId.Value);
                            var bKey = Math.Max(id, end.NeighbourId.Value);
                            end.JoinKey = "direct:" + aKey.ToString(CultureInfo.InvariantCulture) + "-" + bKey.ToString(CultureInfo.InvariantCulture);
                            if (!_joins.ContainsKey(end.JoinKey))
                                _joins[end.JoinKey] = new RawJoin
                                {
                                    Key = end.JoinKey,
                                    Kind = "direct",
                                    Ports =
                                    {
                                        new RawPort { ConnectorId = c.Id, NeighbourKind = "duct", NeighbourId = id, Direction = DirectionOf(c) },
                                        new RawPort { ConnectorId = far[0].Id, NeighbourKind = "duct", NeighbourId = end.NeighbourId, Direction = DirectionOf(far[0]) },
                                    },
                                };
                            var next = AsDuctCurve(neighbour);
                            // The neighbouring duct is queued here; if it was queued before,
                            // Enqueue drops it.
                            if (next != null) Enqueue(next);
                            break;
                        case "fitting":
                            // Read without forced enqueueing, so traversal passes through two-port
                            // fittings such as elbows but stops at a fitting with three or more
                            // ports unless the caller chose it.
                            var join = neighbour is FamilyInstance fitting ? JoinOf(fitting, false) : null;
                            if (join != null) { end.JoinKey = join.Key; end.NeighbourMark = join.FittingMark; }
                            break;
                        case "terminal":
                        case "equipment":
                            // Terminals and equipment at an end get only their mark recorded; they
                            // are not added as nodes.
                            end.NeighbourMark = Text(neighbour, "ALL_MODEL_MARK");
                            break;
                    }
                }

                raw.Ends.Add(end);
            }
        }

        /// <summary>
        /// A connector's own point, or null where the origin is not determinable.
        /// <see cref="Connector.Origin"/> throws where it is not, so an unreadable one is not a
        /// failed reading of the run.
        /// </summary>
        internal static XYZ OriginOf(Connector c)
        {
            // Origin can throw; a null here lets the end be recorded without a position.
            try { return c.Origin; }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.InvalidOperationException || e is Autodesk.Revit.Exceptions.ArgumentException
                                      || e is InvalidOperationException || e is ArgumentException) { return null; }
        }

        /// <summary>
        /// A fitting's or accessory's join - every physical connector of it and what each connects to - read
        /// once and cached by the fitting's id. Its far ducts are enqueued when asked for, and always for a
        /// two-port join. Null where the fitting carries no connector manager.
        /// </summary>
        private RawJoin JoinOf(FamilyInstance fi, bool enqueueFarDucts)
        {
            // Fitting joins share the dictionary with direct joins; the "fitting:" prefix keeps
            // the two key forms from colliding.
            var key = "fitting:" + ElementIdExtensions.GetValue(fi.Id).ToString(CultureInfo.InvariantCulture);
            if (_joins.TryGetValue(key, out var cached))
            {
                // A cached join is still asked to enqueue, so a fitting first reached during
                // traversal and later chosen, or vice versa, has its ducts queued; duplicates are
                // dropped by Enqueue.
                if (enqueueFarDucts || cached.Ports.Count == 2) EnqueueFar(cached);
                return cached;
            }

            var cm = fi.MEPModel?.ConnectorManager;
            if (cm == null) return null;

            // Accessories are always "accessory"; other fittings take their kind from the part
            // type, with null passed when the model is not a mechanical fitting.
            var kind = CategoryOf(fi) != (long)BuiltInCategory.OST_DuctAccessory
                ? MepFacts.FittingKindOf((fi.MEPModel as MechanicalFitting)?.PartType.ToString())
                : "accessory";
            var join = new RawJoin
            {
                Key = key,
                Kind = kind,
                FittingId = ElementIdExtensions.GetValue(fi.Id),
                FittingFamilyType = fi.Symbol != null ? fi.Symbol.FamilyName + " : " + fi.Symbol.Name : null,
                FittingMark = Text(fi, "ALL_MODEL_MARK"),
                FittingProvenance = ProvenanceOf(fi),
                Point = PointOf(fi),
            };

            foreach (var c in PhysicalConnectors(cm))
            {
                var port = new RawPort { ConnectorId = c.Id, NeighbourKind = "open", Direction = DirectionOf(c) };
                // As with duct ends, only the lowest-id far element is recorded for each port.
                var far = c.IsConnected ? FarSide(c, fi) : new List<Connector>();
                if (far.Count > 0)
                {
                    port.NeighbourId = ElementIdExtensions.GetValue(far[0].Owner.Id);
                    port.NeighbourKind = KindOfNeighbour(far[0].Owner);
                }
                join.Ports.Add(port);
            }

            // Cached before enqueueing, so the join is read at most once however many ducts reach
            // it.
            _joins[key] = join;
            if (enqueueFarDucts || join.Ports.Count == 2) EnqueueFar(join);
            return join;
        }

        /// <summary>
        /// Every duct a join's ports connect to, enqueued for the ordinary traversal.
        /// </summary>
        private void EnqueueFar(RawJoin join)
        {
            foreach (var port in join.Ports)
            {
                // Only duct neighbours are followed; fittings, terminals and equipment on a port
                // are recorded but never queued here.
                if (port.NeighbourKind != "duct") continue;
                MEPCurve far = null;
                // The neighbour is resolved from the document again, and queued only if it is
                // still a duct or flex duct.
                if (port.NeighbourId.HasValue) far = AsDuctCurve(_doc.GetElement(ElementIdCompat.New(port.NeighbourId.Value)));
                if (far != null) Enqueue(far);
            }
        }
    }
}
