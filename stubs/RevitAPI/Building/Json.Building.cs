// Stand-in for Revit's API: the building elements' own state in a saved document's "extra" record, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class BuildingJson
    {
        internal static JArray P(XYZ p) => p == null ? null : new JArray(p.X, p.Y, p.Z);

        internal static XYZ P(JToken t) => t is JArray a && a.Count == 3 ? new XYZ((double)a[0], (double)a[1], (double)a[2]) : null;

        internal static ElementId Id(JToken t) => t == null || t.Type == JTokenType.Null ? ElementId.InvalidElementId : new ElementId((long)t);
    }

    public partial class Family
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["placement"] = PlacementInternal.ToString();
            if (IsInPlace) extra["inPlace"] = true;
            if (AdaptivePointCountInternal > 0) extra["adaptivePoints"] = AdaptivePointCountInternal;
            if (InstanceParameterNamesInternal.Count > 0)
                extra["instanceParameters"] = new JObject(InstanceParameterNamesInternal.Select(kv => new JProperty(kv.Key, kv.Value.ToString())));
            if (!string.IsNullOrEmpty(SourcePathInternal)) extra["sourcePath"] = SourcePathInternal;
            OnWriteData(extra);
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse((string)extra["placement"] ?? "", out FamilyPlacementType pt)) PlacementInternal = pt;
            IsInPlace = (bool?)extra["inPlace"] ?? false;
            AdaptivePointCountInternal = (int?)extra["adaptivePoints"] ?? 0;
            if (extra["instanceParameters"] is JObject ip)
                foreach (var kv in ip)
                    if (Enum.TryParse((string)kv.Value, out StorageType st)) InstanceParameterNamesInternal[kv.Key] = st;
            SourcePathInternal = (string)extra["sourcePath"];
            OnReadData(extra);
        }
    }

    public partial class FamilySymbol
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["familyId"] = FamilyIdInternal.Value;
            if (IsActive) extra["active"] = true;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            FamilyIdInternal = BuildingJson.Id(extra["familyId"]);
            if ((bool?)extra["active"] == true) Activate();
        }
    }

    public partial class FamilyInstance
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["facing"] = BuildingJson.P(_facing);
            extra["hand"] = BuildingJson.P(_hand);
            if (_facingFlipped) extra["facingFlipped"] = true;
            if (_handFlipped) extra["handFlipped"] = true;
            if (_mirrored) extra["mirrored"] = true;
            if (StructuralTypeInternal != StructuralType.NonStructural) extra["structuralType"] = StructuralTypeInternal.ToString();
            if (SuperComponentIdInternal != ElementId.InvalidElementId) extra["superComponentId"] = SuperComponentIdInternal.Value;
            if (AdaptivePointIdsInternal.Count > 0) extra["adaptivePointIds"] = new JArray(AdaptivePointIdsInternal.Select(i => i.Value));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _facing = BuildingJson.P(extra["facing"]) ?? XYZ.BasisY;
            _hand = BuildingJson.P(extra["hand"]) ?? XYZ.BasisX;
            _facingFlipped = (bool?)extra["facingFlipped"] ?? false;
            _handFlipped = (bool?)extra["handFlipped"] ?? false;
            _mirrored = (bool?)extra["mirrored"] ?? false;
            if (Enum.TryParse((string)extra["structuralType"] ?? "", out StructuralType st)) StructuralTypeInternal = st;
            SuperComponentIdInternal = BuildingJson.Id(extra["superComponentId"]);
            if (extra["adaptivePointIds"] is JArray a) AdaptivePointIdsInternal = a.Select(BuildingJson.Id).ToList();
        }
    }

    public partial class HostObjAttributes
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (_structure != null) extra["layers"] = new JArray(_structure.GetLayers().Select(l => new JArray(l.Width, l.Function.ToString(), l.MaterialId.Value)));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["layers"] is JArray layers)
                _structure = new CompoundStructure(layers.OfType<JArray>().Select(l => new CompoundStructureLayer((double)l[0],
                    Enum.TryParse((string)l[1], out MaterialFunctionAssignment f) ? f : MaterialFunctionAssignment.Structure, BuildingJson.Id(l[2]))));
        }
    }

    public partial class WallType
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["kind"] = KindInternal.ToString();
            extra["function"] = FunctionInternal.ToString();
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse((string)extra["kind"] ?? "", out WallKind k)) KindInternal = k;
            if (Enum.TryParse((string)extra["function"] ?? "", out WallFunction f)) FunctionInternal = f;
        }
    }

    public partial class Wall
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (_flipped) extra["flipped"] = true;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _flipped = (bool?)extra["flipped"] ?? false;
        }
    }

    public partial class HostObject
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (ProfileInternal.Count > 0) extra["profile"] = new JArray(ProfileInternal.Select(l => new JArray(l.Select(BuildingJson.P))));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["profile"] is JArray loops)
                ProfileInternal = loops.OfType<JArray>().Select(l => l.Select(BuildingJson.P).Where(p => p != null).ToList()).ToList();
        }
    }

    public partial class SpatialElement
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (BoundaryInternal.Count > 0) extra["boundary"] = new JArray(BoundaryInternal.Select(BuildingJson.P));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["boundary"] is JArray b) BoundaryInternal = b.Select(BuildingJson.P).Where(p => p != null).ToList();
        }
    }

    public partial class Opening
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["boundary"] = new JArray(BoundaryInternal.Select(BuildingJson.P));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["boundary"] is JArray b) BoundaryInternal = b.Select(BuildingJson.P).Where(p => p != null).ToList();
        }
    }

    public partial class Grid
    {
        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Location == null && extra["start"] != null)
                CurveInternal = Line.CreateBound(BuildingJson.P(extra["start"]), BuildingJson.P(extra["end"]));
        }

        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (Location == null && CurveInternal != null)
            {
                extra["start"] = BuildingJson.P(CurveInternal.GetEndPoint(0));
                extra["end"] = BuildingJson.P(CurveInternal.GetEndPoint(1));
            }
        }
    }

    public partial class Area
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["areaSchemeId"] = AreaSchemeIdInternal.Value;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            AreaSchemeIdInternal = BuildingJson.Id(extra["areaSchemeId"]);
        }
    }

    public partial class AreaScheme
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (IsGrossBuildingArea) extra["gross"] = true;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            IsGrossBuildingArea = (bool?)extra["gross"] ?? false;
        }
    }

    public partial class SiteLocation
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["latitude"] = _latitude;
            extra["longitude"] = _longitude;
            extra["timeZone"] = _timeZone;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _latitude = (double?)extra["latitude"] ?? _latitude;
            _longitude = (double?)extra["longitude"] ?? _longitude;
            _timeZone = (double?)extra["timeZone"] ?? _timeZone;
        }
    }

    public partial class BasePoint
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); if (IsShared) extra["shared"] = true; }

        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); IsShared = (bool?)extra["shared"] ?? false; }
    }

    public partial class Group
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["members"] = new JArray(GetMemberIds().Select(i => i.Value));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["members"] is JArray m)
                foreach (var id in m.Select(BuildingJson.Id))
                    if (Document?.GetElement(id) is Element e) e.GroupId = Id;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Stairs
    {
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["topLevelId"] = TopLevelIdInternal.Value; }

        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); TopLevelIdInternal = BuildingJson.Id(extra["topLevelId"]); }
    }

    public partial class StairsRun
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["width"] = _width;
            extra["base"] = BaseElevation;
            extra["top"] = TopElevation;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            _width = (double?)extra["width"] ?? _width;
            BaseElevation = (double?)extra["base"] ?? 0;
            TopElevation = (double?)extra["top"] ?? 0;
        }
    }

    public partial class Railing
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["path"] = new JArray(PathInternal.Select(c => new JArray(BuildingJson.P(c.GetEndPoint(0)), BuildingJson.P(c.GetEndPoint(1)))));
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["path"] is JArray p)
                PathInternal = p.OfType<JArray>().Select(s => (Curve)Line.CreateBound(BuildingJson.P(s[0]), BuildingJson.P(s[1]))).ToList();
        }
    }
}
