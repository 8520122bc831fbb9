// Stand-in for Revit's API: whether a point of a face's parameter plane lies within the face, as MEP placement on host faces asks it.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Face
    {
        /// <summary>True when the point (in the frame <see cref="Project"/> gives) lies within the face's boundary.</summary>
        public bool IsInside(UV point)
        {
            if (point == null || Corners.Count < 3) return false;
            var o = Corners[0]; var n = ComputeNormal(null); var u = (Corners[1] - o).Normalize(); var v = n.CrossProduct(u);
            var poly = Corners.Select(c => new UV((c - o).DotProduct(u), (c - o).DotProduct(v))).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.V > point.V) != (b.V > point.V)
                    && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }
            return inside;
        }
    }
}
