// Stand-in for Revit's API: connector elements of a family document (ConnectorElement), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A connector as the family defines it: origin and facing in family coordinates, domain,
    /// shape, size, classification and flow direction.
    /// </summary>
    public partial class ConnectorElement
    {
        internal FamilyConnectorDef Def = new FamilyConnectorDef();

        public XYZ Origin => Def.Origin;
        public Domain Domain => Def.Domain;
        public ConnectorProfileType Shape => Def.Shape;
        public MEPSystemClassification SystemClassification => Def.Classification;
        public FlowDirectionType Direction => Def.Direction;
        public bool IsPrimary { get; internal set; }

        /// <summary>The connector's Flow Direction parameter (0 bidirectional, 1 in, 2 out), by the id its callers read.</summary>
        internal const BuiltInParameter FlowDirectionParam = (BuiltInParameter)(-1140219);

        public double Radius
        {
            get => Def.Shape == ConnectorProfileType.Round ? Def.Radius : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not round.");
            set => Def.Radius = value;
        }

        public double Width
        {
            get => Def.Shape != ConnectorProfileType.Round ? Def.Width : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is round.");
            set => Def.Width = value;
        }

        public double Height
        {
            get => Def.Shape != ConnectorProfileType.Round ? Def.Height : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is round.");
            set => Def.Height = value;
        }

        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Def.Facing.Normalize();
                XYZ x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                var t = Transform.Identity;
                t.Origin = Def.Origin;
                t.BasisX = x;
                t.BasisY = z.CrossProduct(x).Normalize();
                t.BasisZ = z;
                return t;
            }
        }

        /// <summary>Adds one connector element per connector the family defines to its family document.</summary>
        internal static void AddTo(Document familyDoc, Family family)
        {
            bool first = true;
            using (familyDoc.Unchecked())
                foreach (var def in family.ConnectorDefs)
                {
                    var ce = new ConnectorElement { Def = def, IsPrimary = first };
                    first = false;
                    familyDoc.AddElement(ce);
                    ce.SetParam(FlowDirectionParam, (int)def.Direction);
                }
        }
    }
}
