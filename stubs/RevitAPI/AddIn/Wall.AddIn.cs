// Stand-in for Revit's API: a straight wall's side faces as planes half its width either side of the
// location line, for references that dimensions measure between.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Wall
    {
        /// <summary>The planar side face of a straight wall, named by a reference; null for other walls.</summary>
        internal Reference SideFaceInternal(ShellLayerType side)
        {
            if (!((Location as LocationCurve)?.Curve is Line line)) return null;
            XYZ normal = side == ShellLayerType.Exterior ? Orientation : Orientation.Negate();
            XYZ offset = normal * (Width / 2), up = XYZ.BasisZ * 10;
            XYZ a = line.GetEndPoint(0) + offset, b = line.GetEndPoint(1) + offset;
            var face = new PlanarFace(normal, new List<XYZ> { a, b, b + up, a + up });
            return new Reference(this) { FaceNameInternal = side == ShellLayerType.Exterior ? "exterior" : "interior", GlobalPoint = a, GeometryObjectInternal = face };
        }
    }
}
