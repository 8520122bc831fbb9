// Stand-in for Revit's API: Parameter and Definition, a value on an element with its storage type and spec.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        private object _value;
        private bool _hasValue;

        internal Parameter(Element element, Definition definition, StorageType storageType, bool readOnly)
        {
            OwnerInternal = element;
            Definition = definition;
            StorageType = storageType;
            IsReadOnly = readOnly;
        }

        public Element Element => OwnerInternal;
        internal Element OwnerInternal { get; set; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => _hasValue;
        public bool UserModifiable => !IsReadOnly;
        public bool IsShared => GuidInternal != Guid.Empty;
        public Guid GUID => GuidInternal != Guid.Empty ? GuidInternal : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not shared.");
        internal Guid GuidInternal { get; set; } = Guid.Empty;
        internal BuiltInParameter BuiltIn => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;

        public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId((long)BuiltIn)
            : (Definition as InternalDefinition)?.IdInternal ?? ElementId.InvalidElementId;

        /// <summary>The raw value (double in internal units, int, string or ElementId).</summary>
        internal object Value => _value;

        internal static StorageType StorageOf(object v) =>
            v is double || v is float ? StorageType.Double
            : v is int || v is long || v is bool || v is short ? StorageType.Integer
            : v is ElementId ? StorageType.ElementId : StorageType.String;

        /// <summary>Writes without the read-only check (records the undo).</summary>
        internal void SetRaw(object value)
        {
            var oldV = _value; var oldH = _hasValue;
            Element?.Document?.RecordUndo(() => { _value = oldV; _hasValue = oldH; });
            Element?.Document?.MarkModified(Element);
            _value = Convert(value);
            _hasValue = value != null;
        }

        /// <summary>A value computed from the element (type name...), kept out of saves and undo.</summary>
        internal bool DerivedInternal { get; set; }

        internal void SetDerived(object value) { _value = Convert(value); _hasValue = value != null; }

        private object Convert(object v)
        {
            if (v == null) return null;
            switch (StorageType)
            {
                case StorageType.Double: return v is ElementId e ? (double)e.Value : System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case StorageType.Integer: return v is bool b ? (b ? 1 : 0) : v is ElementId ie ? (int)ie.Value : System.Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case StorageType.ElementId: return v is ElementId id ? id : new ElementId(System.Convert.ToInt64(v, CultureInfo.InvariantCulture));
                case StorageType.String: return System.Convert.ToString(v, CultureInfo.InvariantCulture);
                default: return v;
            }
        }

        private bool Write(object value, StorageType expected)
        {
            if (StorageType != expected) return false;
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            Element?.Document?.CheckModifiable();
            if (BuiltIn == BuiltInParameter.ELEM_TYPE_PARAM || BuiltIn == BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)
            {
                var typeId = value as ElementId;
                if (!(Element?.Document?.GetElement(typeId) is ElementType)) return false;
                Element.ChangeTypeId(typeId);
                SetDerived(typeId);
                return true;
            }
            if (BuiltIn == BuiltInParameter.ELEM_PARTITION_PARAM)
            {
                var ws = new WorksetId((int)value);
                if (Element?.Document?.GetWorksetTable().GetWorkset(ws)?.Kind != WorksetKind.UserWorkset) return false;
                Element.Change(() => Element.WorksetId, v => Element.WorksetId = v, ws);
                SetDerived(ws.IntegerValue);
                return true;
            }
            SetRaw(value);
            Element?.OnParameterSet(this);
            return true;
        }

        public bool Set(double value) => Write(value, StorageType.Double);
        public bool Set(int value) => Write(value, StorageType.Integer);
        public bool Set(string value) => Write(value ?? "", StorageType.String);
        public bool Set(ElementId value) => Write(value ?? ElementId.InvalidElementId, StorageType.ElementId);

        /// <summary>
        /// Only a plain invariant-culture number is accepted, optionally ending in the display
        /// unit's symbol. For example, "250 mm" under a millimetre display unit becomes 250
        /// converted to internal units. Revit parses the text with the document's unit formatting,
        /// which also takes forms such as feet-and-inches.
        /// </summary>
        public bool SetValueString(string text)
        {
            if (StorageType == StorageType.String) return Set(text);
            if (StorageType == StorageType.Integer) return int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) && Set(i);
            if (StorageType != StorageType.Double) return false;
            var unit = DisplayUnit();
            var t = (text ?? "").Trim();
            if (unit != null && t.EndsWith(UnitUtils.SymbolOf(unit))) t = t.Substring(0, t.Length - UnitUtils.SymbolOf(unit).Length).Trim();
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
            return Set(unit == null ? d : UnitUtils.ConvertToInternalUnits(d, unit));
        }

        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public ForgeTypeId GetUnitTypeId() => DisplayUnit() ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter has no unit.");

        internal ForgeTypeId DisplayUnit()
        {
            var spec = Definition.GetDataType();
            if (!UnitUtils.IsMeasurableSpec(spec)) return null;
            var units = Element?.Document?.GetUnits() ?? Units.MetricDefault();
            return units.GetFormatOptions(spec).GetUnitTypeId();
        }

        public string AsValueString()
        {
            if (!_hasValue && StorageType != StorageType.String) return null;
            switch (StorageType)
            {
                case StorageType.String: return (string)_value;
                case StorageType.Integer:
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return AsInteger() != 0 ? "Yes" : "No";
                    if (BuiltIn == BuiltInParameter.ELEM_PARTITION_PARAM) return Element?.Document?.GetWorksetTable().GetWorkset(new WorksetId(AsInteger()))?.Name;
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId) return null;
                    return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
                case StorageType.Double:
                    var unit = DisplayUnit();
                    // Doubles are written with at most three decimals in invariant culture here,
                    // while Revit rounds and formats them by the document's format options for the
                    // spec.
                    if (unit == null) return AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                    var v = UnitUtils.ConvertFromInternalUnits(AsDouble(), unit);
                    var sym = UnitUtils.SymbolOf(unit);
                    return v.ToString("0.###", CultureInfo.InvariantCulture) + (sym.Length > 0 ? " " + sym : "");
            }
            return null;
        }

        public string AsValueString(FormatOptions options)
        {
            if (StorageType != StorageType.Double || options == null) return AsValueString();
            // Only the unit of the options is used here, with a fixed three-decimal format and no
            // symbol. Revit also applies the accuracy and symbol settings of the given options.
            return UnitUtils.ConvertFromInternalUnits(AsDouble(), options.GetUnitTypeId()).ToString("0.###", CultureInfo.InvariantCulture);
        }

        public override string ToString() => Definition?.Name ?? base.ToString();
    }

    public partial class Element
    {
        /// <summary>Hook for the other areas: called after a public Parameter.Set on this element.</summary>
        internal virtual void OnParameterSet(Parameter p) { }
    }

    public partial class Definition
    {
        internal Definition(string name, ForgeTypeId spec, StorageType st)
        {
            Name = name;
            DataTypeInternal = spec ?? new ForgeTypeId("");
            StorageTypeInternal = st;
        }

        public string Name { get; internal set; }
        internal ForgeTypeId DataTypeInternal { get; set; }
        internal StorageType StorageTypeInternal { get; set; }
        internal ForgeTypeId GroupInternal { get; set; } = GroupTypeId.General;
        internal ForgeTypeId ParameterTypeIdInternal { get; set; }

        public ForgeTypeId GetDataType() => DataTypeInternal;
        public ForgeTypeId GetGroupTypeId() => GroupInternal;
        public override string ToString() => Name;
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip, ForgeTypeId spec, StorageType st) : base(name, spec, st)
        {
            BuiltInParameter = bip;
            if (bip != BuiltInParameter.INVALID) ParameterTypeIdInternal = new ForgeTypeId("autodesk.revit.parameter:" + bip.ToString());
        }

        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((long)BuiltInParameter) : IdInternal ?? ElementId.InvalidElementId;
        internal ElementId IdInternal { get; set; }
        public bool VariesAcrossGroups { get; internal set; }
        public bool Visible { get; internal set; } = true;
    }

    /// <summary>Display names, specs and read-only flags of the built-in parameters that have them.</summary>
    internal static class ParameterCatalog
    {
        internal struct Entry { public string Name; public ForgeTypeId Spec; public bool ReadOnly; }

        private static readonly Dictionary<BuiltInParameter, Entry> Map = new Dictionary<BuiltInParameter, Entry>();

        static ParameterCatalog()
        {
            void A(BuiltInParameter b, string n, ForgeTypeId s = null, bool ro = false) => Map[b] = new Entry { Name = n, Spec = s, ReadOnly = ro };
            A(BuiltInParameter.ALL_MODEL_MARK, "Mark", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Type Comments", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_DESCRIPTION, "Description", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_MODEL, "Model", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_MANUFACTURER, "Manufacturer", SpecTypeId.String.Text);
            A(BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", SpecTypeId.String.Text, true);
            A(BuiltInParameter.ALL_MODEL_FAMILY_NAME, "Family Name", SpecTypeId.String.Text, true);
            A(BuiltInParameter.SYMBOL_NAME_PARAM, "Type Name", SpecTypeId.String.Text, true);
            A(BuiltInParameter.ELEM_TYPE_PARAM, "Type", null);
            A(BuiltInParameter.ELEM_FAMILY_PARAM, "Family", null, true);
            A(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", null);
            A(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", SpecTypeId.Length, true);
            A(BuiltInParameter.LEVEL_ELEV, "Elevation", SpecTypeId.Length);
            A(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "Diameter", SpecTypeId.DuctSize);
            A(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", SpecTypeId.DuctSize);
            A(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", SpecTypeId.DuctSize);
            A(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", SpecTypeId.PipeSize);
            A(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, "Diameter(Trade Size)", SpecTypeId.ConduitSize);
            A(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, "Width", SpecTypeId.CableTraySize);
            A(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, "Height", SpecTypeId.CableTraySize);
            A(BuiltInParameter.RBS_OFFSET_PARAM, "Middle Elevation", SpecTypeId.Length);
            A(BuiltInParameter.RBS_START_OFFSET_PARAM, "Start Middle Elevation", SpecTypeId.Length);
            A(BuiltInParameter.RBS_END_OFFSET_PARAM, "End Middle Elevation", SpecTypeId.Length);
            A(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", null);
            A(BuiltInParameter.RBS_DUCT_FLOW_PARAM, "Flow", SpecTypeId.AirFlow);
            A(BuiltInParameter.RBS_PIPE_FLOW_PARAM, "Flow", SpecTypeId.Flow);
            A(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", SpecTypeId.String.Text, true);
            A(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, "System Classification", SpecTypeId.String.Text, true);
            A(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name", SpecTypeId.String.Text, true);
            A(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", null);
            A(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", null);
            A(BuiltInParameter.RBS_VELOCITY, "Velocity", SpecTypeId.HvacVelocity, true);
            A(BuiltInParameter.RBS_PIPE_VELOCITY_PARAM, "Velocity", SpecTypeId.PipingVelocity, true);
            A(BuiltInParameter.RBS_PRESSURE_DROP, "Pressure Drop", SpecTypeId.HvacPressure, true);
            A(ConnectorElement.FlowDirectionParam, "Flow Direction", SpecTypeId.Int.Integer);
            A(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, "Inner Diameter", SpecTypeId.PipeSize, true);
            A(BuiltInParameter.ELEC_APPARENT_LOAD, "Apparent Load", SpecTypeId.ApparentPower);
            A(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA, "Apparent Load Phase A", SpecTypeId.ApparentPower, true);
            A(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB, "Apparent Load Phase B", SpecTypeId.ApparentPower, true);
            A(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC, "Apparent Load Phase C", SpecTypeId.ApparentPower, true);
            A(BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, "Specified Supply Airflow", SpecTypeId.AirFlow);
            A(BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, "Actual Supply Airflow", SpecTypeId.AirFlow, true);
            A(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height", SpecTypeId.Length);
            A(BuiltInParameter.WALL_BASE_CONSTRAINT, "Base Constraint", null);
            A(BuiltInParameter.WALL_HEIGHT_TYPE, "Top Constraint", null);
            A(BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", SpecTypeId.Length);
            A(BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", SpecTypeId.Length);
            A(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, "Width", SpecTypeId.Length, true);
            A(BuiltInParameter.HOST_AREA_COMPUTED, "Area", SpecTypeId.Area, true);
            A(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", SpecTypeId.Volume, true);
            A(BuiltInParameter.ROOM_NAME, "Name", SpecTypeId.String.Text);
            A(BuiltInParameter.ROOM_NUMBER, "Number", SpecTypeId.String.Text);
            A(BuiltInParameter.ROOM_AREA, "Area", SpecTypeId.Area, true);
            A(BuiltInParameter.ROOM_VOLUME, "Volume", SpecTypeId.Volume, true);
            A(BuiltInParameter.ROOM_HEIGHT, "Height", SpecTypeId.Length);
            A(BuiltInParameter.ROOM_UPPER_OFFSET, "Limit Offset", SpecTypeId.Length);
            A(BuiltInParameter.ROOM_UPPER_LEVEL, "Upper Limit", null);
            A(BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", null);
            A(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, "Part Type", SpecTypeId.Int.Integer, true);
            A(BuiltInParameter.SCHEDULE_LEVEL_PARAM, "Level", null);
            A(BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", SpecTypeId.Length);
            A(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, "Offset from Host", SpecTypeId.Length);
            A(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, "Sill Height", SpecTypeId.Length);
            A(BuiltInParameter.FAMILY_WIDTH_PARAM, "Width", SpecTypeId.Length);
            A(BuiltInParameter.FAMILY_HEIGHT_PARAM, "Height", SpecTypeId.Length);
            A(BuiltInParameter.LINEAR_UNIT, "Import Units", SpecTypeId.String.Text, true);
            A(BuiltInParameter.IMPORT_BASE_FACTOR, "Import Scale", SpecTypeId.Number, true);
            A(BuiltInParameter.PHASE_CREATED, "Phase Created", null);
            A(BuiltInParameter.PHASE_DEMOLISHED, "Phase Demolished", null);
            A(BuiltInParameter.VIEW_NAME, "View Name", SpecTypeId.String.Text);
            A(BuiltInParameter.VIEW_SCALE, "View Scale", SpecTypeId.Int.Integer);
            A(BuiltInParameter.VIEW_PHASE, "Phase", null);
            A(BuiltInParameter.SHEET_NUMBER, "Sheet Number", SpecTypeId.String.Text);
            A(BuiltInParameter.SHEET_NAME, "Sheet Name", SpecTypeId.String.Text);
            A(BuiltInParameter.TEXT_SIZE, "Text Size", SpecTypeId.Length);
            A(BuiltInParameter.TEXT_FONT, "Text Font", SpecTypeId.String.Text);
            A(BuiltInParameter.TEXT_WIDTH_SCALE, "Width Factor", SpecTypeId.Number);
            A(BuiltInParameter.TEXT_STYLE_BOLD, "Bold", SpecTypeId.Boolean.YesNo);
            A(BuiltInParameter.TEXT_STYLE_ITALIC, "Italic", SpecTypeId.Boolean.YesNo);
            A(BuiltInParameter.PROJECT_NAME, "Project Name", SpecTypeId.String.Text);
            A(BuiltInParameter.PROJECT_NUMBER, "Project Number", SpecTypeId.String.Text);
            A(BuiltInParameter.ELEM_PARTITION_PARAM, "Workset", SpecTypeId.Int.Integer);
            A(BuiltInParameter.IFC_GUID, "IfcGUID", SpecTypeId.String.Text);
        }

        internal static Entry Info(BuiltInParameter b) => Map.TryGetValue(b, out var e) ? e : default;

        /// <summary>A readable name for a built-in parameter without a catalogue entry.</summary>
        internal static string NameOf(BuiltInParameter b)
        {
            var parts = b.ToString().Split('_');
            var words = new List<string>();
            foreach (var p in parts)
            {
                if (p.Length == 0 || p == "PARAM" || p == "RBS" || p == "ELEM" || p == "ALL" || p == "MODEL") continue;
                words.Add(p.Substring(0, 1) + p.Substring(1).ToLowerInvariant());
            }
            return words.Count == 0 ? b.ToString() : string.Join(" ", words);
        }
    }
}
