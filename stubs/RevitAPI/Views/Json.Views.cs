// Stand-in for Revit's API: how the views and annotation elements save into and open from the stand-in's JSON document form.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule
    {
        internal override void WriteKindExtra(JObject extra)
        {
            var d = Definition;
            if (d == null) return;
            extra["schedule"] = new JObject
            {
                ["categoryId"] = d.CategoryId.Value, ["itemized"] = d.IsItemized, ["grandTotal"] = d.ShowGrandTotal, ["headers"] = d.ShowHeaders,
                ["fields"] = new JArray(d.Fields.Select(f => new JObject
                {
                    ["id"] = f.FieldId.IntegerValue, ["type"] = f.FieldType.ToString(), ["parameterId"] = f.ParameterId.Value,
                    ["name"] = f.GetName(), ["heading"] = f.ColumnHeading, ["hidden"] = f.IsHidden,
                })),
                ["sort"] = new JArray(d.GetSortGroupFields().Select(s => new JObject { ["field"] = s.FieldId.IntegerValue, ["descending"] = s.SortOrder == ScheduleSortOrder.Descending })),
            };
        }

        internal override void ReadKindExtra(JObject extra)
        {
            if (!(extra["schedule"] is JObject o)) return;
            var d = Definition = new ScheduleDefinition(this, new ElementId((long)o["categoryId"]));
            d.IsItemized = (bool?)o["itemized"] ?? true;
            d.ShowGrandTotal = (bool?)o["grandTotal"] ?? false;
            d.ShowHeaders = (bool?)o["headers"] ?? true;
            foreach (var f in (JArray)o["fields"] ?? new JArray())
                d.RestoreField((int)f["id"], new SchedulableField(Enum.TryParse<ScheduleFieldType>((string)f["type"], out var t) ? t : ScheduleFieldType.Instance,
                    new ElementId((long)f["parameterId"]), (string)f["name"]), (string)f["heading"], (bool?)f["hidden"] ?? false);
            foreach (var s in (JArray)o["sort"] ?? new JArray())
                d.RestoreSort(new ScheduleSortGroupField(new ScheduleFieldId((int)s["field"]), (bool?)s["descending"] == true ? ScheduleSortOrder.Descending : ScheduleSortOrder.Ascending));
        }
    }

    public partial class ScheduleDefinition
    {
        internal void RestoreField(int id, SchedulableField source, string heading, bool hidden)
        {
            Fields.Add(new ScheduleField(this, new ScheduleFieldId(id), source) { ColumnHeading = heading ?? source.NameInternal, IsHidden = hidden });
            _nextFieldId = Math.Max(_nextFieldId, id + 1);
        }

        internal void RestoreSort(ScheduleSortGroupField s) => _sortGroup.Add(s);
    }

    public partial class ScheduleSheetInstance
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["scheduleId"] = ScheduleId.Value; extra["point"] = Document.P(Point); }
        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); ScheduleId = new ElementId((long?)extra["scheduleId"] ?? -1); _point = Document.P(extra["point"]) ?? XYZ.Zero; }
    }

    public partial class TextElement
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["text"] = Text; extra["coord"] = Document.P(Coord);
            if (_width > 0) extra["width"] = _width;
            if (BoldInternal) extra["bold"] = true;
            if (HAlignInternal != HorizontalTextAlignment.Left) extra["horizontalAlignment"] = HAlignInternal.ToString();
            if (VAlignInternal != VerticalTextAlignment.Top) extra["verticalAlignment"] = VAlignInternal.ToString();
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _text = (string)extra["text"] ?? ""; _coord = Document.P(extra["coord"]) ?? XYZ.Zero;
            _width = (double?)extra["width"] ?? -1; BoldInternal = (bool?)extra["bold"] ?? false;
            if (Enum.TryParse<HorizontalTextAlignment>((string)extra["horizontalAlignment"], out var h)) HAlignInternal = h;
            if (Enum.TryParse<VerticalTextAlignment>((string)extra["verticalAlignment"], out var v)) VAlignInternal = v;
        }
    }

    public partial class DimensionType
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["styleType"] = StyleType.ToString(); }
        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse<DimensionStyleType>((string)extra["styleType"], out var s)) StyleType = s;
            else if (Category?.BuiltInCategory == BuiltInCategory.OST_SpotElevations) StyleType = DimensionStyleType.SpotElevation;
            else if ((FamilyName ?? "").StartsWith("Angular")) StyleType = DimensionStyleType.Angular;
        }
    }

    public partial class FilledRegionType
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["masking"] = IsMaskingInternal; extra["foregroundPatternId"] = ForegroundPatternId.Value; }
        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            IsMaskingInternal = (bool?)extra["masking"] ?? false;
            ForegroundPatternId = new ElementId((long?)extra["foregroundPatternId"] ?? -1);
        }
    }

    public partial class FilledRegion
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["boundaries"] = new JArray(_boundaries.Select(l => new JArray(l.Select(Document.CurveToJson))));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _boundaries = ((JArray)extra["boundaries"] ?? new JArray()).Select(l => CurveLoop.Create(((JArray)l).Select(Document.CurveFromJson).ToList())).ToList();
        }
    }

    public partial class ReferencePlane
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["bubbleEnd"] = Document.P(BubbleEnd); extra["freeEnd"] = Document.P(FreeEnd); extra["cutVector"] = Document.P(CutVectorInternal);
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            BubbleEnd = Document.P(extra["bubbleEnd"]) ?? XYZ.Zero; FreeEnd = Document.P(extra["freeEnd"]) ?? XYZ.BasisX; CutVectorInternal = Document.P(extra["cutVector"]) ?? XYZ.BasisZ;
        }
    }

    public partial class Revision
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["revision"] = new JObject { ["sequence"] = SequenceNumber, ["date"] = _date, ["description"] = _description, ["issuedTo"] = _issuedTo, ["issuedBy"] = _issuedBy, ["issued"] = _issued };
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (!(extra["revision"] is JObject r)) return;
            SequenceNumber = (int?)r["sequence"] ?? 0; _date = (string)r["date"] ?? ""; _description = (string)r["description"] ?? "";
            _issuedTo = (string)r["issuedTo"] ?? ""; _issuedBy = (string)r["issuedBy"] ?? ""; _issued = (bool?)r["issued"] ?? false;
        }
    }

    public partial class IndependentTag
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["tagged"] = new JArray(_tagged.Select(i => i.Value)); extra["hasLeader"] = HasLeader; }
        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _tagged.AddRange(((JArray)extra["tagged"] ?? new JArray()).Select(i => new ElementId((long)i)));
            HasLeader = (bool?)extra["hasLeader"] ?? false;
        }
    }

    public partial class ParameterFilterElement
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["categories"] = new JArray(_categories.Select(c => c.Value)); }
        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); _categories = ((JArray)extra["categories"] ?? new JArray()).Select(c => new ElementId((long)c)).ToList(); }
    }

    public partial class ElevationMarker
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["views"] = new JArray(_views.Select(v => v.Value)); extra["scale"] = ScaleInternal; }
        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["views"] is JArray a) for (int i = 0; i < 4 && i < a.Count; i++) _views[i] = new ElementId((long)a[i]);
            ScaleInternal = (int?)extra["scale"] ?? 100;
        }
    }
}
