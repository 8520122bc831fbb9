// Stand-in for Revit's API: the element set that systems and circuits hand out and take, written from this project's callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A set of elements, in insertion order.</summary>
    public partial class ElementSet : IEnumerable
    {
        internal readonly List<Element> Items = new List<Element>();

        public ElementSet() { }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;

        public bool Insert(Element element)
        {
            if (element == null || Items.Contains(element)) return false;
            Items.Add(element);
            return true;
        }

        public bool Contains(Element element) => Items.Contains(element);
        public bool Erase(Element element) => Items.Remove(element);
        public void Clear() => Items.Clear();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}
