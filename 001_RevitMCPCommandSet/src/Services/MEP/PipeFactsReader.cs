/*
 * Sorts requested ids into pipe segments, piping systems, pipe fittings and pipe devices. Segments
 * and fittings seed a single PeCurveWalk, which is run once after every id has been sorted. Piping
 * systems reach NoteSystem from three sources: a direct request, segments read by the walk, and
 * devices. NoteSystem keeps one record per system id, and these records are added to the input at
 * the end. Ids that are missing or of any other kind are reported by id rather than raising an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    // =========================================================================
    // Plumbing — the reader
    // =========================================================================
    //
    // Gathers the pipes, piping systems, pipe fittings and pipe devices named by
    // id into a RawFactsInput. The graph walk itself is PeCurveWalk's.

    /// <summary>
    /// The piping reading. A run is grown from each requested pipe over the
    /// connector graph; a fitting is seeded into the walk and a device is read on
    /// its own. An element that is none of these says so by id in
    /// <c>UnsupportedIds</c>.
    /// </summary>
    internal sealed class PipeFactsReader
    {
        private readonly Document _doc;
        private readonly RawFactsInput _input;
        /// <summary>
        /// Piping system records keyed by id, held until Read has finished the walk.
        /// </summary>
        private readonly Dictionary<long, RawSystem> _systems = new Dictionary<long, RawSystem>();

        public PipeFactsReader(Document doc, RawFactsInput input) { _doc = doc; _input = input; }

        /// <summary>
        /// Whether an element is a pipe, a flex pipe or a piping system, or a
        /// family instance in a pipe fitting or pipe device category.
        /// </summary>
        public static bool Accepts(Element el)
        {
            if (el is Pipe || el is FlexPipe || el is PipingSystem) return true;
            if (!(el is FamilyInstance)) return false;
            var cat = PeFactsRead.CategoryName(el);
            return cat != null && (PeFactsRead.PipeFittingCategories.Contains(cat)
                                   || PeFactsRead.PipeDeviceCategories.Contains(cat));
        }

        private void NoteSystem(MEPSystem sys)
        {
            // Other kinds of system are ignored. A system is also skipped when its id is already
            // held here or already present in the input's Systems.
            if (!(sys is PipingSystem)) return;
            var id = sys.Id.GetValue();
            if (_systems.ContainsKey(id) || _input.Systems.Any(x => x.Id == id)) return;
            _systems[id] = PeFactsRead.SystemRecord(_doc, sys);
        }

        public void Read(IList<long> ids, int max)
        {
            var w = new PeCurveWalk(_doc, _input, NoteSystem);
            // Distinct ensures a repeated id is read and reported only once.
            foreach (var id in ids.Distinct())
            {
                var el = _doc.GetElement(ElementIdCompat.New(id));
                var key = id.ToString(CultureInfo.InvariantCulture);
                if (el == null) { _input.MissingIds.Add(key); continue; }

                if (el is PipingSystem psys) { NoteSystem(psys); continue; }

                // Only pipe-domain segments are seeded. A conduit or cable-tray segment falls
                // through and is listed as unsupported.
                if (el is MEPCurve mc && PeFactsRead.CurveDomainOf(mc) == "pipe")
                {
                    w.SeedCurve(mc);
                    continue;
                }

                var cat = PeFactsRead.CategoryName(el);
                if (el is FamilyInstance fi && cat != null
                    && PeFactsRead.PipeFittingCategories.Contains(cat)) { w.SeedFitting(fi); continue; }

                if (el is FamilyInstance dev && cat != null && PeFactsRead.PipeDeviceCategories.Contains(cat))
                {
                    // Devices are read on their own and never walked, but their systems still
                    // reach NoteSystem.
                    _input.Devices.Add(PeFactsRead.DeviceOf(_doc, dev, NoteSystem, null));
                    continue;
                }

                _input.UnsupportedIds.Add(new KeyValuePair<string, string>(key,
                    el.Category != null ? el.Category.Name : "(no category)"));
            }
            // Run is called after every id has been handled, so all seeded segments and fittings
            // are in the walk before it starts.
            w.Run(max);

            // This runs after the walk because the walk's segments add systems through NoteSystem.
            foreach (var s in _systems.Values) _input.Systems.Add(s);
        }
    }
}
