/*
 * Turns the optional printed texts of a LabelsInfo into label values, each tied to one shared
 * parameter, and writes them onto an element. LabelWriter.Prepare runs LabelRules.Plan, then
 * checks once per writer which shared parameters the document holds. If any needed parameter is
 * missing, it returns the empty plan and records a single ledger entry. Otherwise the returned
 * LabelPlan keeps the writer, values and reference, and Apply writes each value by GUID through
 * StrictParameterWrite, recording into the writer's ledger.
 */
using Autodesk.Revit.DB;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One planned write: the label key, the shared parameter it fills and the text to put there.
    /// </summary>
    public sealed class LabelValue
    {
        public string Key { get; }

        public GardetecParameter Parameter { get; }

        public string Value { get; }

        public LabelValue(string key, GardetecParameter parameter, string value)
        {
            Key = key;
            Parameter = parameter;
            Value = value;
        }
    }

    public static class LabelRules
    {
        /// <summary>
        /// Fixed key order, which Plan and so every write follows.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = (IReadOnlyList<string>)new string[5]
        {
      "size",
      "flow",
      "level",
      "material",
      "capacity"
        };

        /// <summary>
        /// Maps a key to its shared parameter; an unknown key gives null.
        /// </summary>
        public static GardetecParameter ParameterFor(string key)
        {
            switch (key)
            {
                case "size":
                    return GardetecParameterGuids.SizeLabel;
                case "flow":
                    return GardetecParameterGuids.FlowLabel;
                case "level":
                    return GardetecParameterGuids.LevelLabel;
                case "material":
                    return GardetecParameterGuids.MaterialLabel;
                case "capacity":
                    return GardetecParameterGuids.CapacityLabel;
                default:
                    return (GardetecParameter)null;
            }
        }

        /// <summary>
        /// A null field means no label for that key, while an empty or whitespace field throws and
        /// names the field as reference plus key, such as "r.flow is blank" for reference r. A null
        /// info gives an empty list.
        /// </summary>
        public static IReadOnlyList<LabelValue> Plan(LabelsInfo info, string reference)
        {
            List<LabelValue> labelValueList = new List<LabelValue>();
            if (info == null)
                return (IReadOnlyList<LabelValue>)labelValueList;
            foreach (string key in LabelRules.Keys)
            {
                string str = LabelRules.TextOf(info, key);
                if (str != null)
                {
                    if (string.IsNullOrWhiteSpace(str))
                        throw new ArgumentException(reference + "." + key + " is blank. Give the printed text, or omit " + key + " to write no label.");
                    labelValueList.Add(new LabelValue(key, LabelRules.ParameterFor(key), str));
                }
            }
            return (IReadOnlyList<LabelValue>)labelValueList;
        }

        private static string TextOf(LabelsInfo info, string key)
        {
            switch (key)
            {
                case "size":
                    return info.Size;
                case "flow":
                    return info.Flow;
                case "level":
                    return info.Level;
                case "material":
                    return info.Material;
                case "capacity":
                    return info.Capacity;
                default:
                    return (string)null;
            }
        }

        /// <summary>
        /// Returns the distinct parameter names whose entry is absent or false; with a null
        /// dictionary, every name counts as missing.
        /// </summary>
        public static string[] MissingBindings(
          IReadOnlyList<LabelValue> values,
          IReadOnlyDictionary<string, bool> boundByName)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            return ((IEnumerable<string>)((IEnumerable<LabelValue>)values).Select<LabelValue, string>((Func<LabelValue, string>)(v => v.Parameter.Name)).Distinct<string>().Where<string>((Func<string, bool>)(name => !(boundByName != null && boundByName.TryGetValue(name, out bool bound) && bound)))).ToArray<string>();
        }
    }

    internal sealed class LabelPlan
    {
        /// <summary>
        /// Has no owner, so Apply writes nothing; it is returned whenever there is nothing to write
        /// or a binding is missing.
        /// </summary>
        public static readonly LabelPlan Empty = new LabelPlan((LabelWriter)null, (IReadOnlyList<LabelValue>)new List<LabelValue>(), (string)null);
        private readonly LabelWriter _owner;
        private readonly IReadOnlyList<LabelValue> _values;
        private readonly string _reference;

        internal LabelPlan(LabelWriter owner, IReadOnlyList<LabelValue> values, string reference)
        {
            this._owner = owner;
            this._values = values;
            this._reference = reference;
        }

        public int Count => this._values.Count;

        /// <summary>
        /// Pairs of parameter name and text, for reporting what would be written.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Values
        {
            get
            {
                return this._values.Select<LabelValue, KeyValuePair<string, string>>((Func<LabelValue, KeyValuePair<string, string>>)(v => new KeyValuePair<string, string>(v.Parameter.Name, v.Value)));
            }
        }

        /// <summary>
        /// Each write carries reference.key as its path, such as r.size, so ledger entries point
        /// back at the input field.
        /// </summary>
        public void Apply(StrictWriteSet writes, Element element)
        {
            if (this._owner == null)
                return;
            foreach (LabelValue labelValue in (IEnumerable<LabelValue>)this._values)
                StrictParameterWrite.SetTextByGuid(writes, this._owner.Ledger, element, labelValue.Parameter.Guid, labelValue.Parameter.Name, this._reference + "." + labelValue.Key, labelValue.Value);
        }
    }

    internal sealed class LabelWriter
    {
        private readonly Document _doc;
        /// <summary>
        /// Records whether each known shared parameter exists in the document, keyed by name; it is
        /// filled on the first check and reused after.
        /// </summary>
        private Dictionary<string, bool> _bound;
        /// <summary>
        /// Keeps the not-bound entry to one per writer, however many elements ask.
        /// </summary>
        private bool _notBoundRaised;

        public LabelWriter(Document doc, FidelityLedger ledger)
        {
            this._doc = doc != null ? doc : throw new ArgumentNullException(nameof(doc));
            this.Ledger = ledger != null ? ledger : throw new ArgumentNullException(nameof(ledger));
        }

        public FidelityLedger Ledger { get; }

        public LabelPlan Prepare(LabelsInfo info, string reference)
        {
            if (info == null)
                return LabelPlan.Empty;
            IReadOnlyList<LabelValue> values = LabelRules.Plan(info, reference);
            if (values.Count == 0)
                return LabelPlan.Empty;
            // Returns a live plan only when every needed parameter is bound.
            return !this.AllBound(values, reference) ? LabelPlan.Empty : new LabelPlan(this, values, reference);
        }

        private bool AllBound(IReadOnlyList<LabelValue> values, string reference)
        {
            if (this._bound == null)
            {
                this._bound = new Dictionary<string, bool>();
                // A parameter counts as bound when SharedParameterElement.Lookup finds its GUID in
                // the document.
                foreach (GardetecParameter all in GardetecParameterGuids.All)
                    this._bound[all.Name] = SharedParameterElement.Lookup(this._doc, all.Guid) != null;
            }
            string[] missingBindings = LabelRules.MissingBindings(values, (IReadOnlyDictionary<string, bool>)this._bound);
            if (missingBindings.Length == 0)
                return true;
            if (!this._notBoundRaised)
            {
                this._notBoundRaised = true;
                // The message names the first reference that asked and lists every missing
                // parameter, with "is" or "are" following the count.
                this.Ledger.Raise("PROVENANCE_NOT_BOUND", "labels were given (first at " + reference + ") but " + string.Join(", ", missingBindings) + (missingBindings.Length == 1 ? " is" : " are") + " not bound in this project, so no label is written by this call. Run bind_shared_parameters first.", (string)null, reference, missingBindings[0]);
            }
            return false;
        }
    }
}
