// Stand-in for Revit's API: a document's phases, default types, warnings, unused elements and painted faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypesInternal = new Dictionary<ElementTypeGroup, ElementId>();

        private static readonly Dictionary<ElementTypeGroup, string> GroupClass = new Dictionary<ElementTypeGroup, string>
        {
            [ElementTypeGroup.TextNoteType] = "TextNoteType", [ElementTypeGroup.LinearDimensionType] = "DimensionType",
        };

        /// <summary>Warnings left in the model after commits (failing elements still present).</summary>
        internal readonly List<FailureMessage> WarningsInternal = new List<FailureMessage>();


    }

    public partial class Phase
    {
        internal int SequenceInternal { get; set; }
        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); SequenceInternal = (int?)extra["sequence"] ?? 0; }
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["sequence"] = SequenceInternal; }
    }



    public partial class Face
    {
        public bool IsInside(UV point)
        {
            // The face is treated as one flat polygon of its corners, measured from the first
            // corner along the first edge; Revit reads the point in the face's own surface
            // parametrization.
            var o = Corners[0]; var n = ComputeNormal(null); var u = (Corners[1] - o).Normalize(); var v = n.CrossProduct(u);
            var poly = Corners.Select(c => new UV((c - o).DotProduct(u), (c - o).DotProduct(v))).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > point.V) != (poly[j].V > point.V)
                    && point.U < (poly[j].U - poly[i].U) * (point.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U) inside = !inside;
            return inside;
        }

        public bool IsInside(UV point, out IntersectionResult result)
        {
            result = new IntersectionResult { UVPoint = point, XYZPoint = Evaluate(point) };
            return IsInside(point);
        }
    }
}

