// Stand-in for Revit's API: ElementId, an element's id in a document (a long value).
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public bool Equals(ElementId other) => other is object && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public int Compare(ElementId other) => CompareTo(other);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
        public static bool operator <=(ElementId a, ElementId b) => a.CompareTo(b) <= 0;
        public static bool operator >=(ElementId a, ElementId b) => a.CompareTo(b) >= 0;
    }
}
