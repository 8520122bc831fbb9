/*
 * Collects project-level context from the active Revit document into one dictionary keyed by
 * section name, running on Revit's API thread through Execute. A caller stores the request with
 * SetParameters, which also clears the wait handle, then raises the external event and blocks in
 * WaitForCompletion until the finally block in Execute signals. NormalizeInclude turns the
 * requested include list into a set of section names, and each Build method reads one part of the
 * document. A single warnings list is shared by the normalizer and the builders and is returned
 * with the result. Any exception replaces the whole result with an ok=false object carrying the
 * message.
 */
using Autodesk.Revit.DB;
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
    /// Returns the project context: levels with elevations, grid names,
    /// phases, worksets if workshared, linked models with their load status,
    /// project info (name/number/client/address) and the length display units.
    /// Unlike find_elements/get_element, this surfaces things that exist
    /// as model context rather than as individual selectable elements.
    /// </summary>
    public class GetProjectContextEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Set at the end of every Execute and cleared by SetParameters or ResetCompletion; waiting
        /// without clearing it first returns at once on the previous run's signal.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// May be null; Execute then builds from a default-constructed request.
        /// </summary>
        public ProjectContextRequestInfo RequestData { get; private set; }
        /// <summary>
        /// A Dictionary&lt;string, object&gt; on success or an anonymous ok=false object on
        /// failure; only meaningful after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        // Accepted include values. Anything else reaching the normalizer is
        // ignored there with a warning, not silently dropped.
        private static readonly HashSet<string> AllSections = new HashSet<string>(
            new[] { "levels", "grids", "phases", "worksets", "links", "projectInfo" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resetting here means a following WaitForCompletion waits for the next Execute rather
        /// than a finished earlier one.
        /// </summary>
        public void SetParameters(ProjectContextRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Assigned at the start of Execute; _uiDoc and _doc are re-read on each access, so every
        /// builder sees whichever document is active during that call.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            try
            {
                // With a default request, the section set depends only on its Include; null or
                // empty means every section is built.
                var request = RequestData ?? new ProjectContextRequestInfo();
                var sections = NormalizeInclude(request.Include, warnings);

                var context = new Dictionary<string, object>();
                // Unrequested sections are left out of the response entirely, not written as null.
                if (sections.Contains("levels")) context["levels"] = BuildLevels();
                if (sections.Contains("grids")) context["grids"] = BuildGrids();
                if (sections.Contains("phases")) context["phases"] = BuildPhases();
                if (sections.Contains("worksets")) context["worksets"] = BuildWorksets(warnings);
                if (sections.Contains("links")) context["links"] = BuildLinks(warnings);
                if (sections.Contains("projectInfo")) context["projectInfo"] = BuildProjectInfo();
                // Display units always included — cheap, and the caller
                // needs it for interpreting every number in the response.
                context["units"] = BuildUnits(warnings);

                // The elapsed time covers normalization and every builder, including the units
                // lookup.
                sw.Stop();
                context["ok"] = true;
                context["ms"] = sw.ElapsedMilliseconds;
                context["warnings"] = warnings;
                Result = context;
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new { ok = false, error = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // In finally so that a waiting caller is released even when a builder throws.
                _resetEvent.Set();
            }
        }

        private static HashSet<string> NormalizeInclude(List<string> requested, List<string> warnings)
        {
            // A new copy is returned, so nothing downstream can change the static AllSections set.
            if (requested == null || requested.Count == 0)
                return new HashSet<string>(AllSections, StringComparer.OrdinalIgnoreCase);

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in requested)
            {
                // The match ignores case and the caller's spelling is stored; the set is
                // case-insensitive too, so Execute's Contains("projectInfo") still finds
                // "PROJECTINFO". Example: ["Levels", "foo"] yields {"Levels"} plus one warning
                // naming 'foo'.
                if (AllSections.Contains(raw))
                {
                    set.Add(raw);
                }
                else
                {
                    warnings.Add(
                        $"get_project_context: unrecognized include value '{raw}' ignored " +
                        $"(valid: {string.Join(", ", AllSections)}; 'units' is always returned regardless of include).");
                }
            }
            return set;
        }

        private List<object> BuildLevels()
        {
            // Every Level in the document, in collector order. Elevation is converted from feet,
            // e.g. 10.0 ft × 304.8 = 3048 mm.
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(Level));
            return collector.Cast<Level>()
                .Select(l => (object)new
                {
                    id = l.Id.GetValue().ToString(),
                    name = l.Name,
                    elevationMm = l.Elevation * 304.8 // internal feet -> millimeters
                })
                .ToList();
        }

        private List<object> BuildGrids()
        {
            // Only the id and name are reported; grid geometry is not read.
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(Grid));
            return collector.Cast<Grid>()
                .Select(g => (object)new
                {
                    id = g.Id.GetValue().ToString(),
                    name = g.Name
                })
                .ToList();
        }

        /// <summary>
        /// All phases defined in the project, in the order Revit enumerates
        /// them. `index` is just that enumeration order.
        /// </summary>
        private List<object> BuildPhases()
        {
            var result = new List<object>();
            // Phases are read by position, so index is 0-based and follows the collection's order.
            var phases = _doc.Phases;
            for (int i = 0; i < phases.Size; i++)
            {
                var phase = phases[i];
                result.Add(new
                {
                    id = phase.Id.GetValue().ToString(),
                    name = phase.Name,
                    index = i
                });
            }
            return result;
        }

        /// <summary>
        /// User worksets of the document. Reports a warning rather than an
        /// error when the document isn't workshared at all, and returns an
        /// empty list in that case.
        /// </summary>
        private List<object> BuildWorksets(List<string> warnings)
        {
            // Non-workshared documents are not an error: the section becomes an empty list and one
            // warning is added.
            if (!_doc.IsWorkshared)
            {
                warnings.Add("not workshared");
                return new List<object>();
            }

            // Only user worksets are listed. Their id is the integer value, unlike the string ids
            // used in the other sections.
            var collector = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset);
            return collector.Select(w => (object)new
            {
                id = w.Id.IntegerValue,
                name = w.Name
            }).ToList();
        }

        private List<object> BuildLinks(List<string> warnings)
        {
            var result = new List<object>();
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance));
            // Each link instance gets its own entry, so one linked file placed twice appears
            // twice.
            foreach (RevitLinkInstance link in collector.Cast<RevitLinkInstance>().ToList())
            {
                string status;
                try
                {
                    // The linked file status enum name is reported verbatim.
                    var linkType = _doc.GetElement(link.GetTypeId()) as RevitLinkType;
                    // If the type id does not resolve to a RevitLinkType, the status is "Unknown"
                    // and no warning is added; only a thrown exception adds a warning.
                    status = linkType?.GetLinkedFileStatus().ToString() ?? "Unknown";
                }
                catch (Exception ex)
                {
                    status = "Unknown";
                    warnings.Add(
                        $"get_project_context: could not read loaded status for link '{link.Name}' (id {link.Id.GetValue()}): {ex.Message}");
                }

                result.Add(new
                {
                    id = link.Id.GetValue().ToString(),
                    name = link.Name,
                    loadedStatus = status
                });
            }
            return result;
        }

        private object BuildProjectInfo()
        {
            var projectInfo = _doc.ProjectInformation;
            // A null ProjectInformation leaves the projectInfo key present with a null value.
            if (projectInfo == null)
                return null;

            return new
            {
                name = projectInfo.Name,
                number = projectInfo.Number,
                client = projectInfo.ClientName,
                address = projectInfo.Address
            };
        }

        private object BuildUnits(List<string> warnings)
        {
            // Only the length spec's display unit is read; other specs are not reported.
            var units = _doc.GetUnits();
            var lengthFormat = units.GetFormatOptions(SpecTypeId.Length);
            var unitId = lengthFormat.GetUnitTypeId();

            // Canonical names an AI caller would read directly. Anything not
            // hand-enumerated here still gets a stable-ish fallback (the raw
            // ForgeTypeId string) plus a warning — never "pretend it's
            // metric" when it actually isn't.
            string unitName = CanonicalUnitName(unitId, warnings);

            // True only for millimeters, centimeters and meters; every other unit, recognized or
            // not, gives false.
            bool isMetric = unitId.Equals(UnitTypeId.Millimeters)
                         || unitId.Equals(UnitTypeId.Centimeters)
                         || unitId.Equals(UnitTypeId.Meters);

            return new
            {
                unit = unitName,
                isMetric
            };
        }

        /// <summary>
        /// Maps seven known length units to lowercase labels; any other unit returns its raw TypeId
        /// string and adds a warning.
        /// </summary>
        private static string CanonicalUnitName(ForgeTypeId unitId, List<string> warnings)
        {
            // Standard length display units an architectural model could
            // plausibly be set to.
            if (unitId.Equals(UnitTypeId.Millimeters)) return "millimeters";
            if (unitId.Equals(UnitTypeId.Centimeters)) return "centimeters";
            if (unitId.Equals(UnitTypeId.Meters)) return "meters";
            if (unitId.Equals(UnitTypeId.Inches)) return "inches";
            if (unitId.Equals(UnitTypeId.Feet)) return "feet";
            if (unitId.Equals(UnitTypeId.FeetFractionalInches)) return "feet_and_inches";
            if (unitId.Equals(UnitTypeId.FractionalInches)) return "fractional_inches";

            warnings.Add(
                $"get_project_context: unrecognized length display unit '{unitId.TypeId}' - " +
                $"reporting the raw ForgeTypeId string; treat isMetric as a best-effort guess for this unit.");
            // The fallback is the ForgeTypeId identifier, so the unit value is not always one of
            // the labels above.
            return unitId.TypeId;
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout (10 seconds by default);
        /// Result may still hold an earlier run's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Get Project Context";
    }
}
