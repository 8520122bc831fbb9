/*
 * Reports how each duct type in the active document is configured for routing preferences, and
 * whether build_duct_network could insert fittings with it. The request is stored with
 * SetParameters, Execute runs on Revit's API thread, and WaitForCompletion blocks until the
 * finally block signals. Execute selects the duct types by id, by name or all of them, and passes
 * each one to DescribeDuctType. DescribeDuctType counts the rules in each group of
 * GroupsOfInterest, optionally lists each rule, and decides buildability from the elbow and
 * junction counts. Problems reading a single type or rule become shared warnings. Only an empty
 * document or an unmatched selector ends in an ok=false result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Reports the routing-preference configuration of the document's duct
    /// types: the number of rules per rule group (optionally with the rules
    /// themselves), the preferred junction type, the section shape, and
    /// whether the type has both the elbow and the junction rules that
    /// <c>build_duct_network</c> needs to insert fittings.
    ///
    /// Routing preferences live on the loaded duct type in the project
    /// template, so a type without elbow or junction rules cannot be used
    /// to build a network that turns or branches. Duct types are read
    /// directly via <c>FilteredElementCollector(doc).OfClass(typeof(DuctType))</c>.
    /// </summary>
    public class GetRoutingPreferencesEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Signalled at the end of every Execute and cleared by SetParameters or ResetCompletion;
        /// WaitForCompletion blocks on it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// May be null; Execute then uses a default request.
        /// </summary>
        public RoutingPreferencesRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Clears the wait handle so the next wait is for the upcoming Execute rather than a
        /// finished one.
        /// </summary>
        public void SetParameters(RoutingPreferencesRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Set at the start of Execute; _doc re-reads the active document on each access.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Groups are queried and written out in this order, and totalRuleCount sums only these
        /// groups.
        /// </summary>
        private static readonly RoutingPreferenceRuleGroupType[] GroupsOfInterest =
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

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                var request = RequestData ?? new RoutingPreferencesRequestInfo();
                // A null IncludeRules counts as false, so each group then reports only its count,
                // with rules set to null.
                bool includeRules = request.IncludeRules ?? false;

                var ductTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(DuctType))
                    .Cast<DuctType>()
                    .ToList();

                // With no duct types the exception is caught below and returned as ok=false.
                if (ductTypes.Count == 0)
                {
                    throw new InvalidOperationException(
                        "This document contains no DuctType elements at all. A duct type is " +
                        "loaded from the project template — without one, no duct network " +
                        "can be built by any tool.");
                }

                List<DuctType> selected;
                // An id takes precedence; when both an id and a name are given, the name is
                // ignored. The trimmed id must equal the decimal id string exactly, e.g. " 12345 "
                // matches id 12345 but "012345" does not.
                if (!string.IsNullOrWhiteSpace(request.DuctTypeId))
                {
                    selected = ductTypes
                        .Where(t => t.Id.GetValue().ToString() == request.DuctTypeId.Trim())
                        .ToList();
                    if (selected.Count == 0)
                    {
                        // The message lists every duct type as "id = name" so the caller can retry
                        // with a valid id.
                        throw new ArgumentException(
                            $"No DuctType with id '{request.DuctTypeId}'. " +
                            $"Available: " + string.Join("; ", ductTypes.Select(
                                t => $"{t.Id.GetValue()} = {t.Name}")));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(request.DuctTypeName))
                {
                    // The name comparison ignores case, and every type sharing that name is
                    // selected.
                    var name = request.DuctTypeName.Trim();
                    selected = ductTypes
                        .Where(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (selected.Count == 0)
                    {
                        throw new ArgumentException(
                            $"No DuctType named '{name}'. " +
                            $"Available duct type names: " + string.Join("; ",
                                ductTypes.Select(t => t.Name)));
                    }
                }
                else
                {
                    selected = ductTypes;
                }

                var results = new List<object>();
                foreach (var dt in selected)
                {
                    results.Add(DescribeDuctType(dt, includeRules, warnings));
                }

                sw.Stop();
                // ductTypeCount is the number of duct types in the whole document, not the number
                // that were selected and described.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["ductTypeCount"] = ductTypes.Count,
                    ["ductTypes"] = results
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new { ok = false, error = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Reads the rule counts for one duct type and returns an anonymous summary object.
        /// Failures are appended to the shared warnings instead of being thrown, so one faulty type
        /// does not abort the others.
        /// </summary>
        private object DescribeDuctType(DuctType dt, bool includeRules, List<string> warnings)
        {
            var name = dt.Name;

            var rulesOut = new List<object>();
            int ruleCount = 0;
            int elbowCount = 0;
            int junctionCount = 0;

            RoutingPreferenceManager rpm = null;
            try
            {
                rpm = ((MEPCurveType)dt).RoutingPreferenceManager;
            }
            catch (Exception ex)
            {
                warnings.Add($"duct type '{name}': RoutingPreferenceManager threw: {ex.Message}");
            }

            // A missing or throwing manager returns early with buildable=false, empty groups, and
            // no shape or preferredJunctionType fields.
            if (rpm == null)
            {
                warnings.Add(
                    $"duct type '{name}' has NO RoutingPreferenceManager — build_duct_network " +
                    $"cannot insert fittings for this type and will fail past the fitting stage.");
                return new
                {
                    id = dt.Id.GetValue().ToString(),
                    name,
                    hasRoutingPreferenceManager = false,
                    buildable = false,
                    reason = "no RoutingPreferenceManager on this duct type",
                    groups = rulesOut,
                    totalRuleCount = 0
                };
            }

            foreach (var group in GroupsOfInterest)
            {
                int n;
                // If a count cannot be read, the group is left out of the groups list and adds
                // nothing to the total. A failed Elbows or Junctions read leaves that count at 0,
                // which makes the type unbuildable.
                try { n = rpm.GetNumberOfRules(group); }
                catch (Exception ex)
                {
                    warnings.Add($"duct type '{name}': GetNumberOfRules({group}) threw: {ex.Message}");
                    continue;
                }
                ruleCount += n;
                if (group == RoutingPreferenceRuleGroupType.Elbows) elbowCount = n;
                if (group == RoutingPreferenceRuleGroupType.Junctions) junctionCount = n;

                var groupRules = new List<object>();
                // Rules are fetched one index at a time only when requested and the group is not
                // empty.
                if (includeRules && n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        try
                        {
                            var rule = rpm.GetRule(group, i);
                            var id = rule.MEPPartId;
                            string partName = null;
                            // For a null or invalid part id no element is looked up, and
                            // mepPartName stays null.
                            if (id != null && id != ElementId.InvalidElementId)
                            {
                                partName = _doc.GetElement(id)?.Name;
                            }
                            groupRules.Add(new
                            {
                                index = i,
                                description = rule.Description,
                                mepPartId = id != null ? id.GetValue().ToString() : null,
                                mepPartName = partName,
                                numberOfCriteria = rule.NumberOfCriteria
                            });
                        }
                        catch (Exception ex)
                        {
                            // An unreadable rule is skipped, so the listed indices can have gaps.
                            warnings.Add($"duct type '{name}': rule {group}[{i}] unreadable: {ex.Message}");
                        }
                    }
                }

                // rules is null when rules were not requested, and an empty list when they were
                // requested but the group has none.
                rulesOut.Add(new
                {
                    group = group.ToString(),
                    count = n,
                    rules = includeRules ? groupRules : null
                });
            }

            string preferredJunctionType = null;
            // A read failure leaves preferredJunctionType null and adds a warning.
            try { preferredJunctionType = rpm.PreferredJunctionType.ToString(); }
            catch (Exception ex) { warnings.Add($"duct type '{name}': PreferredJunctionType unreadable: {ex.Message}"); }

            // Shape of the underlying section (round / rectangular / oval),
            // reported so the caller can see why a given fitting type would
            // be the wrong answer for a different shape — e.g. a round tee on
            // a rectangular network.
            string shape = null;
            // Unlike the other reads, a failure here leaves shape null without adding a warning.
            try { shape = ((MEPCurveType)dt).Shape.ToString(); }
            catch { /* read-only annotation, non-fatal */ }

            // Needs at least one elbow rule and one junction rule. Example: 2 elbow rules and 0
            // junction rules give false, with the "NO junction rules" reason.
            bool buildable = elbowCount > 0 && junctionCount > 0;
            string buildabilityReason;
            if (buildable)
            {
                buildabilityReason = $"{elbowCount} elbow rule(s) and {junctionCount} junction rule(s) configured";
            }
            else if (elbowCount == 0 && junctionCount == 0)
            {
                buildabilityReason = "NO elbow rules and NO junction rules — this type cannot turn or branch";
            }
            else if (elbowCount == 0)
            {
                buildabilityReason = "NO elbow rules — this type cannot turn a corner";
            }
            else
            {
                buildabilityReason = "NO junction rules — this type cannot branch (no tee/tap)";
            }

            // A non-buildable type is still described in full; the warning is added alongside the
            // result.
            if (!buildable)
            {
                warnings.Add(
                    $"duct type '{name}' is NOT buildable by build_duct_network: {buildabilityReason}. " +
                    $"Configure routing preferences on this type in the project template " +
                    $"(Manage > MEP Settings, or the type's Routing Preferences dialog).");
            }

            return new
            {
                id = dt.Id.GetValue().ToString(),
                name,
                shape,
                hasRoutingPreferenceManager = true,
                preferredJunctionType,
                buildable,
                buildabilityReason,
                totalRuleCount = ruleCount,
                groups = rulesOut
            };
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout (10 seconds by default).
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "get_routing_preferences";
    }
}
