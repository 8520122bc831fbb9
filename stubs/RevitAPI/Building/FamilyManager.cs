// Stand-in for Revit's API: the family editor side (family documents, FamilyManager, family types and parameters), written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The types and parameters of the family a family document edits.</summary>
    public partial class FamilyManager
    {
        private readonly List<FamilyType> _types = new List<FamilyType>();
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        private FamilyType _current;

        internal FamilyManager(Document familyDocument) { DocumentInternal = familyDocument; }

        internal Document DocumentInternal { get; }

        public FamilyTypeSet Types => new FamilyTypeSet(_types);

        public FamilyParameterSet Parameters => new FamilyParameterSet(_parameters);

        public FamilyType CurrentType
        {
            get => _current;
            set
            {
                DocumentInternal?.CheckModifiable();
                if (value != null && !_types.Contains(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a type of this family.");
                var old = _current;
                DocumentInternal?.RecordUndo(() => _current = old);
                _current = value;
            }
        }

        /// <summary>A family parameter of the name the element's parameter carries, when one exists.</summary>
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter)
        {
            if (elementParameter == null) return null;
            return elementParameter.AssociatedFamilyParameterInternal
                   ?? _parameters.FirstOrDefault(p => p.Definition.Name == elementParameter.Definition?.Name);
        }

        public bool CanElementParameterBeAssociated(Parameter elementParameter) =>
            elementParameter != null && !elementParameter.IsReadOnly;

        /// <summary>Adds a family parameter and its value in each type.</summary>
        internal FamilyParameter AddParameterInternal(string name, StorageType storageType, ForgeTypeId spec, bool isInstance)
        {
            var p = new FamilyParameter(new InternalDefinition(name, BuiltInParameter.INVALID, spec ?? Element.SpecOf(storageType), storageType), storageType, isInstance)
            {
                Id = new ElementId(-(_parameters.Count + 1) * 1000 - 7)
            };
            _parameters.Add(p);
            return p;
        }

        internal FamilyType AddTypeInternal(string name)
        {
            var t = new FamilyType(name);
            _types.Add(t);
            if (_current == null) _current = t;
            return t;
        }
    }

    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();

        internal FamilyType(string name) { Name = name; }

        public string Name { get; internal set; }

        public bool HasValue(FamilyParameter familyParameter) => familyParameter != null && Values.TryGetValue(familyParameter, out var v) && v != null;

        public double? AsDouble(FamilyParameter familyParameter) =>
            HasValue(familyParameter) && familyParameter.StorageType == StorageType.Double ? Convert.ToDouble(Values[familyParameter]) : (double?)null;

        public int? AsInteger(FamilyParameter familyParameter) =>
            HasValue(familyParameter) && familyParameter.StorageType == StorageType.Integer ? Convert.ToInt32(Values[familyParameter]) : (int?)null;

        public string AsString(FamilyParameter familyParameter) =>
            HasValue(familyParameter) && familyParameter.StorageType == StorageType.String ? Values[familyParameter] as string : null;

        public ElementId AsElementId(FamilyParameter familyParameter) =>
            HasValue(familyParameter) ? Values[familyParameter] as ElementId : null;

        /// <summary>The value as text: lengths in millimetres, other numbers as they are.</summary>
        public string AsValueString(FamilyParameter familyParameter)
        {
            if (!HasValue(familyParameter)) return null;
            var v = Values[familyParameter];
            if (v is double d)
                return familyParameter.Definition.GetDataType() == SpecTypeId.Length
                    ? Math.Round(d * 304.8, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm"
                    : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(Definition definition, StorageType storageType, bool isInstance)
        {
            Definition = definition;
            StorageType = storageType;
            IsInstance = isInstance;
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsInstance { get; internal set; }

        public bool IsShared => GUIDInternal != Guid.Empty;

        internal Guid GUIDInternal { get; set; }

        public string Formula { get; internal set; }

        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);

        public bool IsReadOnly => false;
    }

    /// <summary>The types of a family, as FamilyManager.Types gives them.</summary>
    public class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> _items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<FamilyType> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>The parameters of a family, as FamilyManager.Parameters gives them.</summary>
    public class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<FamilyParameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Parameter
    {
        /// <summary>In a family document: the family parameter this element parameter is bound to.</summary>
        internal FamilyParameter AssociatedFamilyParameterInternal { get; set; }
    }
}
