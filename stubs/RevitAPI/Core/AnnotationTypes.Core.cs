// Stand-in for Revit's API: the saved form ("extra" record) of the annotation types a template holds (filled region and dimension types).
using System;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilledRegionType
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            if (IsMaskingInternal) extra["masking"] = true;
            extra["foregroundPatternId"] = ForegroundPatternId.Value;
            extra["color"] = new JArray(ForegroundPatternColor.Red, ForegroundPatternColor.Green, ForegroundPatternColor.Blue);
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            IsMaskingInternal = (bool?)extra["masking"] ?? false;
            ForegroundPatternId = new ElementId((long?)extra["foregroundPatternId"] ?? -1);
            if (extra["color"] is JArray c && c.Count == 3) ForegroundPatternColor = new Color((byte)(int)c[0], (byte)(int)c[1], (byte)(int)c[2]);
        }
    }

    public partial class DimensionType
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["styleType"] = StyleType.ToString();
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse<DimensionStyleType>((string)extra["styleType"], out var s)) StyleType = s;
        }
    }
}
