// Stand-in for Revit's API: open/save options are API objects the caller disposes; units' number symbols.
using System;

namespace Autodesk.Revit.DB
{
    public partial class OpenOptions : IDisposable
    {
        public void Dispose() { }
    }

    public partial class SaveAsOptions : IDisposable
    {
        public void Dispose() { }
    }

    public enum DecimalSymbol { Dot = 0, Comma = 1 }

    public enum DigitGroupingSymbol { Dot = 0, Comma = 1, Space = 2, Apostrophe = 3, Tick = 4 }

    public partial class Units
    {
        public DecimalSymbol DecimalSymbol { get; set; } = DecimalSymbol.Dot;
        public DigitGroupingSymbol DigitGroupingSymbol { get; set; } = DigitGroupingSymbol.Comma;
    }

    public partial class Parameter
    {
        /// <summary>No global parameters drive parameters here: always the invalid id.</summary>
        public ElementId GetAssociatedGlobalParameter() => ElementId.InvalidElementId;
    }

    public partial class Element
    {
        /// <summary>Instances whose kind has types can take another type; types themselves cannot.</summary>
        public bool CanHaveTypeAssigned() => !(this is ElementType) && GetTypeId() != ElementId.InvalidElementId;
    }
}
