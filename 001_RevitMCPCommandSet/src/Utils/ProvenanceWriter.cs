/*
 * Turns a provenance declaration into a per-placement plan and stamps it onto created elements
 * through StrictParameterWrite. Prepare validates the declaration with ProvenanceRules.Plan,
 * checks that every planned parameter is bound in the document, and returns either a plan tied to
 * this writer or the shared Empty plan. The binding map is built once per writer, and the
 * not-bound flag is raised at most once per writer. The plan's Apply is then called for each
 * element the placement created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// What one declared value writes: the parameters to stamp on an element.
    /// Built once per placement and applied per created element.
    /// </summary>
    internal sealed class ProvenancePlan
    {
        /// <summary>
        /// This is null only on Empty. Apply uses it both to recognise the empty plan and to reach
        /// the ledger that strict writes report to.
        /// </summary>
        private readonly ProvenanceWriter _owner;
        private readonly IReadOnlyList<ProvenanceValue> _values;
        private readonly string _reference;

        internal ProvenancePlan(ProvenanceWriter owner, IReadOnlyList<ProvenanceValue> values,
            string reference)
        {
            _owner = owner;
            _values = values;
            _reference = reference;
        }

        public int Count => _values.Count;

        /// <summary>
        /// The planned writes as (parameter name, value), in plan order, for a caller
        /// that writes them itself.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Values =>
            _values.Select(v => new KeyValuePair<string, string>(v.Parameter.Name, v.Value));

        /// <summary>Stamps the planned parameters and nothing else.</summary>
        public void Apply(StrictWriteSet writes, Element element)
        {
            // The Empty plan has no owner and no values, so Apply writes nothing for it.
            if (_owner == null) return;
            foreach (var value in _values)
                StrictParameterWrite.SetTextByGuid(writes, _owner.Ledger, element,
                    value.Parameter.Guid, value.Parameter.Name, _reference, value.Value);
        }

        /// <summary>A plan that writes nothing: declare nothing rather than guess.</summary>
        public static readonly ProvenancePlan Empty = new ProvenancePlan(null, new ProvenanceValue[0], null);
    }

    /// <summary>
    /// Writes a declared value's provenance parameters, resolving once per document
    /// whether the project binds them.
    ///
    /// A missing binding is reported once (PROVENANCE_NOT_BOUND) rather than once per element.
    /// </summary>
    internal sealed class ProvenanceWriter
    {
        private readonly Document _doc;
        // Built once, on first use: only a run declaring provenance pays for it.
        private Dictionary<string, bool> _bound;
        /// <summary>
        /// Set after the first PROVENANCE_NOT_BOUND flag, so later unbound declarations on this
        /// writer fail silently instead of flagging again.
        /// </summary>
        private bool _notBoundRaised;

        public ProvenanceWriter(Document doc, FidelityLedger ledger)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            Ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        }

        public FidelityLedger Ledger { get; }

        /// <summary>
        /// A plan for the declared value, or <see cref="ProvenancePlan.Empty"/> when
        /// none is declared or the declaration cannot be honoured.
        /// </summary>
        public ProvenancePlan Prepare(RevitMCPCommandSet.Models.Common.ProvenanceInfo info, string reference)
        {
            if (info == null) return ProvenancePlan.Empty;
            IReadOnlyList<ProvenanceValue> values = ProvenanceRules.Plan(Ledger, info, reference);
            if (values.Count == 0) return ProvenancePlan.Empty;
            // A single unbound parameter rejects the whole plan, not just that value, so an
            // element never receives partial provenance.
            if (!AllBound(values, reference)) return ProvenancePlan.Empty;
            return new ProvenancePlan(this, values, reference);
        }

        private bool AllBound(IReadOnlyList<ProvenanceValue> values, string reference)
        {
            // Looks up every Gardetec parameter, not only the ones in this plan, so later
            // declarations are answered from the map without querying the document again.
            if (_bound == null)
            {
                _bound = new Dictionary<string, bool>();
                foreach (GardetecParameter p in GardetecParameterGuids.All)
                    _bound[p.Name] = SharedParameterElement.Lookup(_doc, p.Guid) != null;
            }

            var missing = ProvenanceRules.MissingBindings(values, _bound);
            if (missing.Length == 0) return true;

            if (!_notBoundRaised)
            {
                _notBoundRaised = true;
                // The message names the reference of the first failing declaration only; later
                // declarations get no flag of their own.
                Ledger.Raise("PROVENANCE_NOT_BOUND",
                    "provenance was given (first at " + reference + ") but " + string.Join(", ", missing)
                    + (missing.Length == 1 ? " is" : " are") + " not bound in this project, so no provenance "
                    + "is written by this call. Run bind_shared_parameters first.",
                    reference: reference, field: missing[0]);
            }
            return false;
        }
    }
}
