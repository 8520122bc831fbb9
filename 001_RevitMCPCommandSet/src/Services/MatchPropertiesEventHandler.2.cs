using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Revit external event handler that performs a MATCH PROPERTIES operation:
    /// read the parameter values off one element and write them onto N others, by
    /// parameter name, in a single transaction.
    ///
    ///  - CATEGORY-MATCHED. Targets of a different category from the source are
    ///    refused unless the caller passes allowCrossCategory.
    ///  - DEFAULT SWEEP. Without parameterNames, every writable parameter of the
    ///    source that has a value is copied - except Mark, which would give several
    ///    elements the same identifier. Naming Mark in parameterNames copies it.
    ///  - PER-TARGET SKIPS. A parameter that is absent on a target, read-only, of a
    ///    different storage type, or whose write is refused is skipped and counted;
    ///    targets that receive no value at all are listed in the warnings.
    ///  - ALL OR NOTHING. If not a single value can be written, the transaction is
    ///    rolled back and the call fails.
    /// </summary>
    public class MatchPropertiesEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        private readonly System.Threading.ManualResetEvent _resetEvent = new System.Threading.ManualResetEvent(false);

        public void ResetCompletion() => _resetEvent.Reset();

        public MatchPropertiesRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(MatchPropertiesRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        // Revit transaction name this handler opens, surfaced verbatim in the success
        // payload (`txn`) so the edit can be found by name.
        private const string TxnName = "MCP:match_element_properties";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            var committed = false;
            try
            {
                var info = RequestData ?? new MatchPropertiesRequestInfo();

                // The source - one element id, NOT a list.
                if (string.IsNullOrWhiteSpace(info.SourceId))
                    throw new ArgumentException("sourceId is required.");
                if (!long.TryParse(info.SourceId.Trim(), out long sourceIdNum))
                    throw new ArgumentException(
                        $"sourceId '{info.SourceId}' is not a number.");
                var source = _doc.GetElement(ElementIdCompat.New(sourceIdNum));
                if (source == null)
                    throw new ArgumentException($"No element with id {sourceIdNum} (source).");

                if (info.TargetIds == null || info.TargetIds.Count == 0)
                    throw new ArgumentException("targetIds is required and non-empty.");

                // Targets - resolved, with unresolved ids REPORTED.
                var targets = new List<Element>();
                var unresolved = new List<string>();
                int selfCopies = 0;
                foreach (var raw in info.TargetIds)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    if (!long.TryParse(raw.Trim(), out long tnum))
                    {
                        unresolved.Add($"{raw} (not a number)");
                        continue;
                    }
                    if (tnum == sourceIdNum) { selfCopies++; continue; }
                    Element el = null;
                    try { el = _doc.GetElement(ElementIdCompat.New(tnum)); }
                    catch { }
                    if (el == null) unresolved.Add(raw.Trim());
                    else targets.Add(el);
                }
                if (selfCopies > 0)
                    warnings.Add($"The source appeared in targetIds {selfCopies} time(s) and " +
                                 "was skipped - copying onto itself is a no-op.");
                if (unresolved.Count > 0)
                    warnings.Add($"{unresolved.Count} target id(s) did not resolve and " +
                                 $"were skipped: {string.Join(", ", unresolved.Take(15))}.");
                if (targets.Count == 0)
                    throw new ArgumentException(
                        "No target id resolved - nothing to write to.");

                // CATEGORY CHECK. Targets of a different category from the source are
                // refused unless the caller explicitly asks for a cross-category copy.
                long srcCat = source.Category != null ? source.Category.Id.GetValue() : -1;
                var crossCat = targets.Where(t => (t.Category != null ? t.Category.Id.GetValue() : -2) != srcCat).ToList();
                if (crossCat.Count > 0 && !info.AllowCrossCategory)
                    throw new ArgumentException(
                        $"{crossCat.Count} target(s) are a different category from the source " +
                        $"({CategoryNameOf(source)}). " +
                        "Cross-category copying mostly writes nothing and the rest is usually wrong - " +
                        "pass allowCrossCategory:true to do it anyway.");
                if (crossCat.Count > 0)
                    warnings.Add($"{crossCat.Count} cross-category target(s) accepted " +
                                 "(allowCrossCategory) - parameters that do not exist on them are skipped per-target.");

                // ENUMERATE the source's parameters ONCE. A caller that names a
                // parameter AND it is present copies; naming one the source lacks is
                // reported, not ignored. Walking the source's OWN parameters (rather
                // than asking each target) keeps `copied` honest on a mixed-family
                // target set: a name missing on a target is counted as skipped, never
                // as a success.
                bool explicitList = info.ParameterNames != null && info.ParameterNames.Count > 0;
                var sourceParams = CollectSourceParams(source, info, warnings, explicitList);
                if (sourceParams.Count == 0)
                    throw new ArgumentException(explicitList
                        ? "None of the named parameters exist on the source with a value."
                        : "The source has no writable, valued instance parameters to copy.");

                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["plan"] = new Dictionary<string, object>
                        {
                            ["sourceId"] = sourceIdNum,
                            ["targetCount"] = targets.Count,
                            ["parameters"] = sourceParams.Select(p => p.Definition.Name).ToList(),
                        },
                    };
                    return;
                }

                int copied = 0;              // individual parameter writes that landed
                int skippedWrites = 0;       // absent / read-only / unsupported per target
                var targetsUntouched = new List<string>(); // got nothing at all - say so

                using (var txn = new Transaction(_doc, TxnName))
                {
                    txn.Start();
                    try
                    {
                        foreach (var target in targets)
                        {
                            int thisTarget = 0;
                            foreach (var sp in sourceParams)
                            {
                                Parameter tp = null;
                                try { tp = target.LookupParameter(sp.Definition.Name); }
                                catch { }
                                if (tp == null || tp.IsReadOnly || tp.StorageType != sp.StorageType)
                                {
                                    skippedWrites++;
                                    continue;
                                }

                                try
                                {
                                    switch (sp.StorageType)
                                    {
                                        case StorageType.Double: if (!tp.Set(sp.AsDouble())) { skippedWrites++; continue; } break;
                                        case StorageType.Integer: if (!tp.Set(sp.AsInteger())) { skippedWrites++; continue; } break;
                                        case StorageType.String: if (!tp.Set(sp.AsString() ?? "")) { skippedWrites++; continue; } break;
                                        case StorageType.ElementId: if (!tp.Set(sp.AsElementId())) { skippedWrites++; continue; } break;
                                        default: skippedWrites++; continue;   // None - no safe copy
                                    }
                                    copied++;
                                    thisTarget++;
                                }
                                catch
                                {
                                    skippedWrites++;
                                }
                            }
                            if (thisTarget == 0) targetsUntouched.Add(target.Id.GetValue().ToString());
                        }

                        if (copied == 0)
                            throw new InvalidOperationException(
                                "Not one parameter value could be written to any target. " +
                                "Nothing was committed - the parameter sets simply do not line up " +
                                "(different categories or families?).");

                        txn.Commit();
                        committed = true;
                    }
                    catch (Exception)
                    {
                        txn.RollBack();
                        throw;
                    }
                }

                if (targetsUntouched.Count > 0)
                    warnings.Add($"{targetsUntouched.Count} target(s) received NO values at all " +
                                 $"(ids {string.Join(", ", targetsUntouched.Take(15))}) - their parameter " +
                                 "sets do not overlap the source's.");
                if (skippedWrites > 0)
                    warnings.Add($"{skippedWrites} individual parameter write(s) were skipped " +
                                 "(absent on the target, read-only, or storage-type mismatch). This is " +
                                 "normal across mixed families; it is listed so 'copied' is never read " +
                                 "as 'copied everything'.");

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true, ["elementIds"] = targets.Select(t => t.Id.GetValue().ToString()).ToArray(), ["txn"] = TxnName, ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["parametersCopied"] = sourceParams.Select(p => p.Definition.Name).ToList(),
                    ["valueWrites"] = copied, ["skippedWrites"] = skippedWrites,
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new { ok = false, error = ex.Message, txn = committed ? TxnName : null, ms = sw.ElapsedMilliseconds, warnings = warnings };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// The source's parameters to copy. With an explicit list, each named parameter
        /// that exists on the source with a value is taken and the rest are reported.
        /// Otherwise every parameter of the source that has a definition, a value and is
        /// writable is taken, except Mark.
        /// </summary>
        private List<Parameter> CollectSourceParams(Element source, MatchPropertiesRequestInfo info,
                                                     List<string> warnings, bool explicitList)
        {
            var candidates = new List<Parameter>();
            if (explicitList)
            {
                var unknown = new List<string>();
                foreach (var raw in info.ParameterNames)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    Parameter sp = null;
                    try { sp = source.LookupParameter(raw.Trim()); } catch { }
                    if (sp == null || !sp.HasValue) unknown.Add(raw.Trim());
                    else candidates.Add(sp);
                }
                if (unknown.Count > 0)
                    warnings.Add($"{unknown.Count} named parameter(s) are absent or empty on the source " +
                                 $"and cannot be copied: {string.Join(", ", unknown)}.");
                return candidates;
            }

            bool skippedMark = false;
            foreach (Parameter p in source.Parameters)
            {
                try
                {
                    if (p.Definition == null || !p.HasValue || p.IsReadOnly) continue;
                    // Copying Mark makes two elements carry the same identifier, and a
                    // schedule then counts them once. Excluded by default; a caller that
                    // names it in parameterNames opts in knowing that.
                    if (string.Equals(p.Definition.Name, "Mark", StringComparison.OrdinalIgnoreCase))
                    { skippedMark = true; continue; }
                    candidates.Add(p);
                }
                catch { }
            }
            if (skippedMark)
                warnings.Add("\"Mark\" was EXCLUDED from the default sweep - copying it makes duplicate " +
                             "identifiers that double-count in schedules. Name it in parameterNames to copy " +
                             "it deliberately, or use renumber_elements to give the targets sequential marks instead.");
            return candidates;
        }

        private string CategoryNameOf(Element el)
        {
            try { return el.Category != null ? el.Category.Name : "(no category)"; }
            catch { return "(no category)"; }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "Match Element Properties";
    }
}
