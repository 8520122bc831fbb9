// Stand-in for Revit's API: rooms, areas and other spatial elements with their boundaries, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement
    {
        /// <summary>A boundary given by the creator (plan polygon, feet); when empty the boundary is found from the walls and separation lines around the location point.</summary>
        internal List<XYZ> BoundaryInternal = new List<XYZ>();

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
            set { Document?.CheckModifiable(); SetParam(BuiltInParameter.ROOM_NUMBER, value ?? ""); }
        }

        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? base.Name;
            set { Document?.CheckModifiable(); SetParam(BuiltInParameter.ROOM_NAME, value ?? ""); }
        }

        public Level Level => Document?.GetElement(LevelId) as Level;

        public double Area => Boundary() is List<Segment> b ? Math.Abs(Polygon.Area(b.Select(s => s.Start).ToList())) : 0;

        public double Perimeter => Boundary() is List<Segment> b ? b.Sum(s => s.Start.DistanceTo(s.End)) : 0;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var result = new List<IList<BoundarySegment>>();
            var b = Boundary();
            if (b == null) return result;
            result.Add(b.Select(s => new BoundarySegment(Line.CreateBound(s.Start, s.End), s.ElementId)).ToList<BoundarySegment>());
            return result;
        }

        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (DerivingInternal) return;
            DerivingInternal = true;
            try
            {
                SetDerived(BuiltInParameter.ROOM_AREA, Area);
            }
            finally { DerivingInternal = false; }
        }

        internal sealed class Segment
        {
            public XYZ Start, End;
            public ElementId ElementId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// The closed boundary at the level's elevation, or null when the element is not placed or
        /// not enclosed. Without a given polygon: the nearest wall (its inner face) or separation
        /// line met going +X, -X, +Y and -Y from the location point bounds a rectangle.
        /// </summary>
        internal List<Segment> Boundary()
        {
            if (Document == null || !(Location is LocationPoint lp)) return null;
            double z = Level?.Elevation ?? lp.Point.Z;
            if (BoundaryInternal.Count >= 3)
                return BoundaryInternal.Select((p, i) => new Segment
                {
                    Start = new XYZ(p.X, p.Y, z),
                    End = new XYZ(BoundaryInternal[(i + 1) % BoundaryInternal.Count].X, BoundaryInternal[(i + 1) % BoundaryInternal.Count].Y, z)
                }).ToList();

            var bounders = new List<Tuple<XYZ, XYZ, double, ElementId>>();
            foreach (var e in Document.AllElements)
            {
                if (!(e.Location is LocationCurve lc) || lc.Curve == null) continue;
                if (e is Wall w)
                {
                    double baseZ = w.BaseZ;
                    if (z < baseZ - 1e-6 || z > baseZ + w.Height + 1e-6) continue;
                    bounders.Add(Tuple.Create(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1), w.Width / 2, w.Id));
                }
                else if (e.Category?.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines)
                {
                    if (e.LevelId != LevelId) continue;
                    bounders.Add(Tuple.Create(lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1), 0.0, e.Id));
                }
            }
            var p0 = lp.Point;
            var hits = new[] { new XYZ(1, 0, 0), new XYZ(-1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, -1, 0) }
                .Select(dir => NearestHit(p0, dir, bounders)).ToList();
            if (hits.Any(h => h == null)) return null;
            double xMax = p0.X + hits[0].Item1, xMin = p0.X - hits[1].Item1, yMax = p0.Y + hits[2].Item1, yMin = p0.Y - hits[3].Item1;
            var c = new[] { new XYZ(xMin, yMin, z), new XYZ(xMax, yMin, z), new XYZ(xMax, yMax, z), new XYZ(xMin, yMax, z) };
            var ids = new[] { hits[3].Item2, hits[0].Item2, hits[2].Item2, hits[1].Item2 };
            return Enumerable.Range(0, 4).Select(i => new Segment { Start = c[i], End = c[(i + 1) % 4], ElementId = ids[i] }).ToList();
        }

        /// <summary>Distance along the ray to the nearest bounding face and the element that owns it.</summary>
        private static Tuple<double, ElementId> NearestHit(XYZ p, XYZ dir, List<Tuple<XYZ, XYZ, double, ElementId>> bounders)
        {
            Tuple<double, ElementId> best = null;
            foreach (var b in bounders)
            {
                XYZ a = b.Item1, e = b.Item2;
                double sx = e.X - a.X, sy = e.Y - a.Y;
                double den = dir.X * sy - dir.Y * sx;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((a.X - p.X) * sy - (a.Y - p.Y) * sx) / den;      // along the ray
                double u = ((a.X - p.X) * dir.Y - (a.Y - p.Y) * dir.X) / den; // along the segment
                if (u < -1e-9 || u > 1 + 1e-9) continue;
                // The face is half the wall's width nearer, measured along the ray.
                double len = Math.Sqrt(sx * sx + sy * sy);
                double cos = Math.Abs(dir.X * sy - dir.Y * sx) / len;
                double face = t - (cos > 1e-9 ? b.Item3 / cos : 0);
                if (face <= 1e-9) continue;
                if (best == null || face < best.Item1) best = Tuple.Create(face, b.Item4);
            }
            return best;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var b = Boundary();
            if (b == null) return base.get_BoundingBox(view);
            double z = b[0].Start.Z;
            double h = this is Autodesk.Revit.DB.Architecture.Room r ? r.UnboundedHeight : 0;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(b.Min(s => s.Start.X), b.Min(s => s.Start.Y), z),
                Max = new XYZ(b.Max(s => s.Start.X), b.Max(s => s.Start.Y), z + h)
            };
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            BoundaryInternal = BoundaryInternal.ToList();
        }
    }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;

        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public enum SpatialElementBoundaryLocation
    {
        Finish,
        Center,
        CoreBoundary,
        CoreCenter,
    }

    public partial class BoundarySegment
    {
        private readonly Curve _curve;

        internal BoundarySegment(Curve curve, ElementId elementId)
        {
            _curve = curve;
            ElementId = elementId ?? ElementId.InvalidElementId;
        }

        public ElementId ElementId { get; }

        public ElementId LinkElementId => ElementId.InvalidElementId;

        public Curve GetCurve() => _curve;
    }

    public partial class Area
    {
        internal ElementId AreaSchemeIdInternal { get; set; } = ElementId.InvalidElementId;

        public AreaScheme AreaScheme => Document?.GetElement(AreaSchemeIdInternal) as AreaScheme
                                         ?? Document?.AllElements.OfType<AreaScheme>().FirstOrDefault();

        public bool IsGrossInterior => AreaScheme?.IsGrossBuildingArea ?? false;
    }

    public partial class AreaScheme
    {
        public bool IsGrossBuildingArea { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>From the level to the upper limit level plus its offset (ROOM_UPPER_LEVEL, ROOM_UPPER_OFFSET); 10 ft when neither is set.</summary>
        public double UnboundedHeight
        {
            get
            {
                double offset = get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0;
                var upperId = get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.AsElementId();
                var upper = upperId == null ? null : Document?.GetElement(upperId) as Level;
                double baseZ = Level?.Elevation ?? 0;
                if (upper != null) return upper.Elevation + offset - baseZ;
                return offset > 0 ? offset : 10.0;
            }
        }

        public double Volume => Area * UnboundedHeight;

        public bool IsPointInRoom(XYZ point)
        {
            var b = Boundary();
            if (b == null || point == null) return false;
            double z = b[0].Start.Z;
            if (point.Z < z - 1e-6 || point.Z > z + UnboundedHeight + 1e-6) return false;
            return Polygon.Contains(b.Select(s => s.Start).ToList(), point.X, point.Y);
        }

        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (DerivingInternal) return;
            DerivingInternal = true;
            try
            {
                SetDerived(BuiltInParameter.ROOM_VOLUME, Volume);
            }
            finally { DerivingInternal = false; }
        }
    }
}
