/*
 * Runs inside Revit as an external event handler. A caller stores a request with SetParameters and
 * raises the event; Revit later invokes Execute, and the caller blocks on WaitForCompletion until
 * the shared ManualResetEvent is set. Execute collects every duct and pipe type, narrows them
 * through RoutingVerdict, and describes each with DescribeCurveType, which counts rules per group
 * and asks RoutingVerdict.Judge for a buildable verdict. When sizes are requested, BuildCatalogue
 * adds rule rows from RuleRows, duct size lists per shape, and the distinct pipe segments found
 * through SegmentsOf. Failures of individual Revit calls become entries in one shared warnings
 * list; only an exception outside those guards makes Result an ok=false object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Services.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Reads the duct and pipe types of the active document together with their routing preferences
    /// (RoutingPreferenceManager).
    ///
    /// This handler uses only the generic RoutingPreferenceManager accessors:
    ///   * GetNumberOfRules(group), GetRule(group, i) returning Description, MEPPartId,
    ///     NumberOfCriteria, GetCriterion(i) with IsEqual(PrimarySizeCriterion.All()) / .None()
    ///   * PreferredJunctionType
    /// The readable Shape property is recorded for duct types where it can be read.
    /// </summary>
    public class GetRoutingPreferencesEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Assigned at the start of every Execute. _uiDoc and _doc read through it, so they can
        /// only be used during or after a call to Execute.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// Groups summarised by DescribeCurveType. Unlike CatalogueGroups, it includes Segments, so
        /// segment rules count towards totalRules and the pipe warning. It leaves out the three
        /// shape-specific transition groups.
        /// </summary>
        private static readonly RoutingPreferenceRuleGroupType[] GroupsOfInterest = new[]
        {
            RoutingPreferenceRuleGroupType.Elbows,
            RoutingPreferenceRuleGroupType.Junctions,
            RoutingPreferenceRuleGroupType.Transitions,
            RoutingPreferenceRuleGroupType.Crosses,
            RoutingPreferenceRuleGroupType.Unions,
            RoutingPreferenceRuleGroupType.Segments,
            RoutingPreferenceRuleGroupType.MechanicalJoints,
            RoutingPreferenceRuleGroupType.Caps,
        };

        /// <summary>
        /// Re-evaluated on every access, so each use sees whichever document is active at that
        /// moment.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        public RoutingPreferencesRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Starts unsignalled and is set only in Execute's finally block. A waiter therefore wakes
        /// once per run, whether that run succeeded or failed.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Unsignals the event without touching RequestData, so the same request can be run again
        /// and waited on afresh.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }

        /// <summary>
        /// Groups read by RuleRows for the catalogue. Segments is absent here; pipe segments reach
        /// the catalogue through SegmentsOf instead.
        /// </summary>
        private static readonly RoutingPreferenceRuleGroupType[] CatalogueGroups = new[]
        {
            RoutingPreferenceRuleGroupType.Elbows,
            RoutingPreferenceRuleGroupType.Junctions,
            RoutingPreferenceRuleGroupType.Transitions,
            RoutingPreferenceRuleGroupType.TransitionsRectangularToRound,
            RoutingPreferenceRuleGroupType.TransitionsRectangularToOval,
            RoutingPreferenceRuleGroupType.TransitionsOvalToRound,
            RoutingPreferenceRuleGroupType.Unions,
            RoutingPreferenceRuleGroupType.Crosses,
            RoutingPreferenceRuleGroupType.MechanicalJoints,
            RoutingPreferenceRuleGroupType.Caps,
        };

        /// <summary>
        /// Must be called before the external event is raised. Resetting here makes a later
        /// WaitForCompletion wait for this request's run rather than return on the previous run's
        /// signal.
        /// </summary>
        public void SetParameters(RoutingPreferencesRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Fills Result on every path. Flags and filters are resolved first, then the
        /// document-level checks may throw, then each selected type is described, and the catalogue
        /// is added last if requested.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                // A null request is treated as an empty one: both include flags become false, and
                // the scope is decided from four null filters.
                var req = RequestData ?? new RoutingPreferencesRequestInfo();
                bool includeRules = req.IncludeRules ?? false;
                bool includeSizes = req.IncludeSizes ?? false;
                bool wantDuct, wantPipe;
                // RoutingVerdict.Scope decides from the id and name filters whether duct types,
                // pipe types or both are reported.
                RoutingVerdict.Scope(req.DuctTypeId, req.DuctTypeName, req.PipeTypeId, req.PipeTypeName, out wantDuct, out wantPipe);

                // Both lists are collected whatever the scope, because their counts are always
                // written into the result.
                var ductTypes = new FilteredElementCollector(_doc).OfClass(typeof(DuctType)).Cast<DuctType>().ToList();
                var pipeTypes = new FilteredElementCollector(_doc).OfClass(typeof(PipeType)).Cast<PipeType>().ToList();

                // Throws only when no requested family has any types. Example: both families
                // wanted, 0 duct types and 3 pipe types gives no exception, only the warning
                // below; with 0 of each, it throws with the extra pipe sentence.
                if (wantDuct && ductTypes.Count == 0)
                {
                    if (!wantPipe || pipeTypes.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "This document contains no DuctType elements at all. A duct type is loaded from the project " +
                            "template — without one, no duct network can be built by any tool." + (wantPipe ? " It has no PipeType either." : ""));
                    }
                }
                // A pipe-only request on a document without pipe types fails here. When both
                // families are wanted, this case is left to the warning below.
                if (wantPipe && !wantDuct && pipeTypes.Count == 0)
                {
                    throw new InvalidOperationException(
                        "This document contains no PipeType elements at all. A pipe type is loaded from the project " +
                        "template — without one, no pipe network can be built by any tool.");
                }
                // Reached only when at least one requested family has types, so at most one of
                // these warnings fires.
                if (wantDuct && wantPipe)
                {
                    if (ductTypes.Count == 0) warnings.Add("This document has no duct types; only pipe types are reported.");
                    if (pipeTypes.Count == 0) warnings.Add("This document has no pipe types; only duct types are reported.");
                }

                var ductDescriptions = new List<object>();
                var reportedDucts = new List<DuctType>();
                if (wantDuct)
                {
                    // RoutingVerdict.Select gets the id and name selectors plus the request
                    // filters. reportedDucts keeps exactly the elements described, so the
                    // catalogue covers the same duct types as ductTypes.
                    foreach (var t in RoutingVerdict.Select(ductTypes, x => x.Id.GetValue().ToString(), x => x.Name, req.DuctTypeId, req.DuctTypeName, "DuctType"))
                    {
                        reportedDucts.Add(t);
                        ductDescriptions.Add(DescribeCurveType(t, "duct", includeRules, warnings));
                    }
                }

                var pipeDescriptions = new List<object>();
                var reportedPipes = new List<PipeType>();
                if (wantPipe)
                {
                    // Same selection as for ducts, using the pipe filters. reportedPipes feeds the
                    // catalogue.
                    foreach (var t in RoutingVerdict.Select(pipeTypes, x => x.Id.GetValue().ToString(), x => x.Name, req.PipeTypeId, req.PipeTypeName, "PipeType"))
                    {
                        reportedPipes.Add(t);
                        pipeDescriptions.Add(DescribeCurveType(t, "pipe", includeRules, warnings));
                    }
                }

                // The stopwatch stops before BuildCatalogue runs, so "ms" does not include
                // catalogue time.
                sw.Stop();
                // ductTypeCount and pipeTypeCount are document totals, not the number of types
                // reported after filtering.
                var result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["ductTypeCount"] = ductTypes.Count,
                    ["ductTypes"] = ductDescriptions,
                    ["pipeTypeCount"] = pipeTypes.Count,
                    ["pipeTypes"] = pipeDescriptions,
                };
                // The warnings list is already referenced by the result, so warnings added while
                // building the catalogue still appear in the output.
                if (includeSizes)
                {
                    result["catalogue"] = BuildCatalogue(reportedDucts, reportedPipes, warnings);
                }
                Result = result;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure object still carries every warning gathered before the exception.
                Result = new { ok = false, msg = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Signalling in finally guarantees a waiter is released even when Execute throws.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds the sizing catalogue for the reported types:
        ///
        ///  1. Each duct type with its readable shape and its routing-preference rules, projected into
        ///     the runtime units (<see cref="RuleRows"/>).
        ///  2. The project's own duct size list for each shape - DuctSizeSettings.GetDuctSizeSettings(doc)[shape],
        ///     projected through MepCatalogue.ProjectDuctSize.
        ///  3. Each distinct pipe segment referenced by a pipe type's Segments rules, with its own size
        ///     list via Segment.GetSizes().
        ///  4. Each pipe type with its routing-preference rules and the keys of its segments.
        /// Failures are reported in warnings[] and never abort the catalogue.
        /// </summary>
        private JObject BuildCatalogue(List<DuctType> ducts, List<PipeType> pipes, List<string> warnings)
        {
            // Units are read once and shared by every projection of feet values in the catalogue.
            var units = MepFactsReader.Units();
            var ductTypes = new JArray();
            foreach (var dt in ducts)
            {
                string shape = null;
                // An unreadable shape leaves shape null, which becomes an empty "shapes" array,
                // and adds a warning.
                try { shape = MepCatalogue.ShapeName(dt.Shape.ToString()); }
                catch (Exception e) { warnings.Add("duct type '" + dt.Name + "': Shape unreadable for the catalogue: " + e.Message); }
                // TypeKey receives this type's name and family along with the names of all
                // reported duct types.
                ductTypes.Add(new JObject
                {
                    ["id"] = dt.Id.GetValue().ToString(),
                    ["name"] = dt.Name,
                    ["family"] = dt.FamilyName,
                    ["key"] = MepCatalogue.TypeKey(dt.Name, dt.FamilyName, ducts.Select(t => t.Name)),
                    ["shapes"] = shape == null ? new JArray() : new JArray(shape),
                    ["routingPreferences"] = RuleRows(dt, "duct", units, warnings),
                });
            }

            // If GetDuctSizeSettings itself throws, this object stays empty and one warning
            // records why.
            var ductSizeSettings = new JObject();
            try
            {
                var setting = DuctSizeSettings.GetDuctSizeSettings(_doc);
                foreach (var shape in new[] { DuctShape.Round, DuctShape.Rectangular, DuctShape.Oval })
                {
                    var arr = new JArray();
                    try
                    {
                        // Sizes from the indexer are in Revit's internal feet; entries that are
                        // not MEPSize are skipped. Each kept size is projected into the runtime
                        // units.
                        foreach (var size in setting[shape])
                        {
                            if (!(size is MEPSize m)) continue;
                            arr.Add(MepCatalogue.ProjectDuctSize(new RawSize
                            {
                                NominalFt = m.NominalDiameter,
                                InnerFt = m.InnerDiameter,
                                OuterFt = m.OuterDiameter,
                                UsedInSizeLists = m.UsedInSizeLists,
                                UsedInSizing = m.UsedInSizing,
                            }, units));
                        }
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is ArgumentException)
                    {
                        // The shape has no size list in this document; it is reported empty.
                    }
                    // Each of the three shapes always gets a key, with an empty array when its
                    // size list could not be read.
                    ductSizeSettings[MepCatalogue.ShapeName(shape.ToString())] = arr;
                }
            }
            catch (Exception ex)
            {
                warnings.Add("DuctSizeSettings could not be read for the catalogue: " + ex.Message);
            }

            // Segments are de-duplicated by element id across all pipe types, keeping the order in
            // which they are first found.
            var distinctSegments = new List<Segment>();
            foreach (var pt in pipes)
            {
                foreach (var seg in SegmentsOf(pt, warnings))
                {
                    if (!distinctSegments.Any(x => x.Id == seg.Id)) distinctSegments.Add(seg);
                }
            }
            // All segment names are passed to TypeKey so each key is computed against the full
            // set.
            var segmentNames = distinctSegments.Select(s => s.Name).ToList();
            var pipeSegments = new JArray();
            var segmentKeyById = new Dictionary<long, string>();
            foreach (var seg in distinctSegments)
            {
                string key = MepCatalogue.TypeKey(seg.Name, null, segmentNames);
                // A key already given to an earlier segment gets its element id appended. Example:
                // two segments both keyed "Copper" give "Copper" and then "Copper (12345)",
                // keeping keys unique.
                if (segmentKeyById.ContainsValue(key)) key = key + " (" + seg.Id.GetValue() + ")";
                // Records the key under the segment's id so the pipe-type pass below can refer to
                // segments by key.
                segmentKeyById[seg.Id.GetValue()] = key;
                var sizes = new JArray();
                try
                {
                    foreach (var size in seg.GetSizes())
                    {
                        sizes.Add(MepCatalogue.PipeSegmentSize(new RawSize
                        {
                            NominalFt = size.NominalDiameter,
                            InnerFt = size.InnerDiameter,
                            OuterFt = size.OuterDiameter,
                            UsedInSizeLists = size.UsedInSizeLists,
                            UsedInSizing = size.UsedInSizing,
                        }, units));
                    }
                }
                catch (Exception ex)
                {
                    // A failure part-way keeps the sizes already added and still emits the
                    // segment.
                    warnings.Add("pipe segment '" + seg.Name + "': Segment.GetSizes failed for the catalogue: " + ex.Message);
                }
                pipeSegments.Add(new JObject
                {
                    ["id"] = seg.Id.GetValue().ToString(),
                    ["name"] = seg.Name,
                    ["key"] = key,
                    ["sizes"] = sizes,
                });
            }

            var pipeTypes = new JArray();
            foreach (var pt in pipes)
            {
                var partKeys = new JArray();
                // SegmentsOf runs again for each pipe type. Every segment it returns was
                // registered above, so the lookup maps each one to its catalogue key.
                foreach (var seg in SegmentsOf(pt, warnings))
                {
                    if (segmentKeyById.TryGetValue(seg.Id.GetValue(), out var partKey)) partKeys.Add(partKey);
                }
                pipeTypes.Add(new JObject
                {
                    ["id"] = pt.Id.GetValue().ToString(),
                    ["name"] = pt.Name,
                    ["family"] = pt.FamilyName,
                    ["key"] = MepCatalogue.TypeKey(pt.Name, pt.FamilyName, pipes.Select(t => t.Name)),
                    ["routingPreferences"] = RuleRows(pt, "pipe", units, warnings),
                    ["segments"] = partKeys,
                });
            }

            return new JObject
            {
                ["ductTypes"] = ductTypes,
                ["ductSizeSettings"] = ductSizeSettings,
                ["pipeTypes"] = pipeTypes,
                ["pipeSegments"] = pipeSegments,
            };
        }

        /// <summary>
        /// A pipe type's own Segments rules (GetRule(Segments, i).MEPPartId resolving to this document's
        /// Segment elements). Rules whose part id does not resolve, or resolves to something that is not
        /// a Segment, are skipped silently.
        /// </summary>
        private List<Segment> SegmentsOf(PipeType pt, List<string> warnings)
        {
            // Always returns a list and never null. A failure at manager or count level returns it
            // empty after adding a warning.
            var segments = new List<Segment>();
            RoutingPreferenceManager rpm = null;
            try { rpm = pt.RoutingPreferenceManager; }
            catch (Exception ex) { warnings.Add("pipe type '" + pt.Name + "': RoutingPreferenceManager threw: " + ex.Message); }
            if (rpm == null) return segments;

            int n;
            try { n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments); }
            catch (Exception ex)
            {
                warnings.Add("pipe type '" + pt.Name + "': GetNumberOfRules(Segments) threw: " + ex.Message);
                return segments;
            }

            for (int i = 0; i < n; i++)
            {
                try
                {
                    var part = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId;
                    // Rules without a part are skipped.
                    if (part == null || part == ElementId.InvalidElementId) continue;
                    var resolved = _doc.GetElement(part);
                    // A segment named by several Segments rules of the same type is kept once.
                    if (resolved is Segment seg && !segments.Any(x => x.Id == seg.Id)) segments.Add(seg);
                }
                catch (Exception ex)
                {
                    warnings.Add($"pipe type '{pt.Name}': Segments rule {i} unreadable: {ex.Message}");
                }
            }

            return segments;
        }

        /// <summary>
        /// One curve type's rules across the catalogue rule groups (JObject rows per
        /// <see cref="MepCatalogue.Rule"/>). Used only by BuildCatalogue.
        /// </summary>
        private JArray RuleRows(MEPCurveType type, string family, MepFactsUnits units, List<string> warnings)
        {
            // Rows are produced per readable rule. A failing group or rule adds a warning and is
            // skipped, so one bad rule never drops the type.
            var rows = new JArray();
            RoutingPreferenceManager rpm = null;
            try { rpm = type.RoutingPreferenceManager; }
            catch (Exception ex) { warnings.Add(family + " type '" + type.Name + "': RoutingPreferenceManager threw: " + ex.Message); }
            if (rpm == null) return rows;

            foreach (var group in CatalogueGroups)
            {
                int n;
                try { n = rpm.GetNumberOfRules(group); }
                catch (Exception ex)
                {
                    warnings.Add($"{family} type '{type.Name}': GetNumberOfRules({group}) threw: {ex.Message}");
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        var rule = rpm.GetRule(group, i);
                        string fitting = null;
                        ElementId part = rule.MEPPartId;
                        if (part != null && part != ElementId.InvalidElementId)
                        {
                            var resolved = _doc.GetElement(part);
                            // The label is "Family : Type" for element types, the element's plain
                            // name for other elements, and null when the id does not resolve.
                            fitting = resolved is ElementType rt ? rt.FamilyName + " : " + rt.Name : resolved?.Name;
                        }
                        // AllSizes starts true, so a rule with no primary size criterion is
                        // reported as covering every size.
                        var raw = new RawRule
                        {
                            Group = group.ToString(),
                            FittingFamilyType = fitting,
                            AllSizes = true,
                        };
                        // Each PrimarySizeCriterion overwrites the size fields, so the last one
                        // wins. Example: a criterion from 0.5 ft to 2 ft sets both flags false,
                        // MinFt 0.5 and MaxFt 2; those feet values are projected by
                        // MepCatalogue.Rule.
                        for (int c = 0; c < rule.NumberOfCriteria; c++)
                        {
                            if (rule.GetCriterion(c) is PrimarySizeCriterion ps)
                            {
                                raw.AllSizes = ps.IsEqual(PrimarySizeCriterion.All());
                                raw.NoSizes = ps.IsEqual(PrimarySizeCriterion.None());
                                if (!raw.AllSizes && !raw.NoSizes)
                                {
                                    raw.MinFt = ps.MinimumSize;
                                    raw.MaxFt = ps.MaximumSize;
                                }
                            }
                            else
                            {
                                // Criteria of other kinds are only counted, not described.
                                raw.OtherCriteria++;
                            }
                        }
                        rows.Add(MepCatalogue.Rule(raw, units));
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"{family} type '{type.Name}': rule {group}[{i}] unreadable for the catalogue: {ex.Message}");
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns an anonymous object per type. Rule counts from GroupsOfInterest feed the
        /// buildable verdict from RoutingVerdict.Judge. Rule details are read only when
        /// includeRules is true.
        /// </summary>
        private object DescribeCurveType(MEPCurveType type, string family, bool includeRules, List<string> warnings)
        {
            var name = type.Name;
            var id = type.Id.GetValue().ToString();
            var groups = new List<object>();
            // Only the elbow, junction and segment counts are kept apart; the verdict and the pipe
            // warning need them.
            int totalRules = 0, elbowsRules = 0, junctionsRules = 0, segmentsRules = 0;

            RoutingPreferenceManager rpm = null;
            try { rpm = type.RoutingPreferenceManager; }
            catch (Exception ex) { warnings.Add($"{family} type '{name}': RoutingPreferenceManager threw: {ex.Message}"); }

            // Without a manager the type is never buildable, and the warning and reason come from
            // RoutingVerdict.NoManager.
            if (rpm == null)
            {
                var noManager = RoutingVerdict.NoManager(family, name);
                warnings.Add(noManager.Warning);
                return new
                {
                    id,
                    name,
                    hasRoutingPreferences = false,
                    buildable = false,
                    reason = noManager.Reason,
                    groups = groups,
                    totalRules = 0,
                };
            }

            foreach (var group in GroupsOfInterest)
            {
                int n;
                try { n = rpm.GetNumberOfRules(group); }
                catch (Exception ex)
                {
                    warnings.Add($"{family} type '{name}': GetNumberOfRules({group}) threw: {ex.Message}");
                    continue;
                }
                // A group whose count throws adds nothing to totalRules and is missing from
                // groups.
                totalRules += n;
                if (group == RoutingPreferenceRuleGroupType.Elbows) elbowsRules = n;
                if (group == RoutingPreferenceRuleGroupType.Junctions) junctionsRules = n;
                if (group == RoutingPreferenceRuleGroupType.Segments) segmentsRules = n;

                var rules = new List<object>();
                // Counts are always reported; individual rules are resolved only on request.
                if (includeRules && n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        try
                        {
                            var rule = rpm.GetRule(group, i);
                            var fitting = rule.MEPPartId;
                            string fittingName = null, fittingFamily = null, fittingCategory = null;
                            if (fitting != null && fitting != ElementId.InvalidElementId)
                            {
                                // An unresolved id leaves all three fitting fields null, and only
                                // element types supply a family name.
                                var el = _doc.GetElement(fitting);
                                fittingName = el?.Name;
                                fittingFamily = (el as ElementType)?.FamilyName;
                                fittingCategory = el?.Category?.Name;
                            }
                            rules.Add(RoutingVerdict.RuleRow(i, rule.Description, fitting != null ? fitting.GetValue().ToString() : null, fittingFamily, fittingName, fittingCategory, rule.NumberOfCriteria));
                        }
                        catch (Exception ex)
                        {
                            warnings.Add($"{family} type '{name}': rule {group}[{i}] unreadable: {ex.Message}");
                        }
                    }
                }
                // rules is null when not requested, which tells "not asked" apart from a group
                // with no rules.
                groups.Add(new { group = group.ToString(), count = n, rules = includeRules ? rules : null });
            }

            // PreferredJunctionType
            string preferred = null;
            // Stored under the "manager" key in the result.
            try { preferred = rpm.PreferredJunctionType.ToString(); }
            catch (Exception ex) { warnings.Add($"{family} type '{name}': PreferredJunctionType unreadable: {ex.Message}"); }

            // Duct shape (readable cases only).
            string shape = null;
            if (type is DuctType dt)
            {
                // The cast reaches Shape through MEPCurveType. Unlike the catalogue path, a
                // failure here adds no warning.
                try { shape = ((MEPCurveType)dt).Shape.ToString(); } catch { /* Shape is left null when unreadable. */ }
            }

            // Judge sees only the elbow and junction counts, so a pipe type without Segments rules
            // is warned about below but its verdict is unaffected.
            var verdict = RoutingVerdict.Judge(family, name, elbowsRules, junctionsRules);
            if (verdict.Warning != null) warnings.Add(verdict.Warning);
            if (family == "pipe" && segmentsRules == 0)
            {
                warnings.Add($"pipe type '{name}' has no Segments routing rule: Revit takes a pipe's material and size list from that group, so pipe sizes may not resolve for this type.");
            }

            return new
            {
                id,
                name,
                shape,
                hasRoutingPreferences = true,
                manager = preferred,
                buildable = verdict.Buildable,
                reason = verdict.Reason,
                totalRules,
                groups = groups,
            };
        }

        /// <summary>
        /// Returns false on timeout. Result is then whatever an earlier run left, because nothing
        /// clears it.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// The fixed command name this handler is registered under.
        /// </summary>
        public string GetName()
        {
            return "get_routing_preferences";
        }
    }
}
