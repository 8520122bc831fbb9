/*
 * The queued writes StrictParameterWrite verifies after the one Regenerate: lengths in
 * millimetres, texts (a built-in parameter or a shared one by GUID) and the sizes left at their
 * type default. SizeSnapshot keeps the raw size values of an existing element so they can be
 * compared after an operation that should not change them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>The writes a command made and still has to read back. The lists start empty.</summary>
    public sealed class StrictWriteSet
    {
        public List<PendingLength> Lengths { get; } = new List<PendingLength>();
        public List<PendingText> Texts { get; } = new List<PendingText>();
        public List<PendingDefault> Defaults { get; } = new List<PendingDefault>();
    }

    /// <summary>A length written in millimetres, to be read back.</summary>
    public sealed class PendingLength
    {
        public Element Element { get; set; }
        public BuiltInParameter Parameter { get; set; }
        public string Reference { get; set; }
        public double RequestedMm { get; set; }
    }

    /// <summary>A size left at its type default, reported with the value it holds.</summary>
    public sealed class PendingDefault
    {
        public Element Element { get; set; }
        public BuiltInParameter Parameter { get; set; }
        public string Reference { get; set; }
    }

    /// <summary>
    /// A text written to a built-in parameter, or to a shared one found by GUID, to be read back.
    /// </summary>
    public sealed class PendingText
    {
        public Element Element { get; set; }
        public BuiltInParameter? Parameter { get; set; }
        public Guid ParameterGuid { get; set; }
        public string Name { get; set; }
        public string Reference { get; set; }
        public string Requested { get; set; }

        /// <summary>The field the ledger rows carry: the built-in parameter's name, else Name.</summary>
        public string Field => Parameter?.ToString() ?? Name;

        /// <summary>The parameter now, or null when the element or the parameter is gone.</summary>
        public Parameter Find()
        {
            if (Element == null || !Element.IsValidObject) return null;
            return Parameter.HasValue ? Element.get_Parameter(Parameter.Value) : Element.get_Parameter(ParameterGuid);
        }
    }

    /// <summary>The raw (internal feet) size values of an element before an operation.</summary>
    public sealed class SizeSnapshot
    {
        public Element Element { get; set; }
        public string Id { get; set; }
        public List<KeyValuePair<BuiltInParameter, double>> Raw { get; } = new List<KeyValuePair<BuiltInParameter, double>>();
    }
}
