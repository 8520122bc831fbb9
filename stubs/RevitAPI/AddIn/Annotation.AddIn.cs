// Stand-in for Revit's API: what the add-in's annotation tools read and write on text notes, leaders and
// dimensions, the default type of a group, compound-structure cores and project positions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class TextNote
    {
        /// <summary>Text runs along the note's rotation in its view's plane; lines stack at right angles to it.</summary>
        public XYZ BaseDirection => InViewPlane(0);
        public XYZ UpDirection => InViewPlane(Math.PI / 2);

        private XYZ InViewPlane(double turn)
        {
            var view = Document?.GetElement(OwnerViewId) as View;
            double a = ((Location as LocationPoint)?.Rotation ?? 0) + turn;
            return (view?.RightDirection ?? XYZ.BasisX) * Math.Cos(a) + (view?.UpDirection ?? XYZ.BasisY) * Math.Sin(a);
        }

        internal List<Leader> LeadersInternal = new List<Leader>();

        public IList<Leader> GetLeaders() => LeadersInternal.ToList();
    }

    public partial class Leader
    {
        public XYZ Anchor { get; set; } = XYZ.Zero;
    }

    public partial class FormattedText
    {
        /// <summary>Italic is never set on text here.</summary>
        public FormatStatus GetItalicStatus() => FormatStatus.None;

        /// <summary>Replaces the characters of the range with the text.</summary>
        public void SetPlainText(TextRange textRange, string plainText)
        {
            if (textRange.Start < 0 || textRange.End > _text.Length) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(textRange));
            _text = _text.Substring(0, textRange.Start) + (plainText ?? "") + _text.Substring(textRange.End);
        }
    }

    public partial class Dimension
    {
        /// <summary>True while every referenced element is still in the document.</summary>
        public bool AreReferencesAvailable => Document != null && RefsInternal.All(r => Document.GetElement(r.ElementId) != null);

        public string Below { get; set; } = "";
    }

    public partial class DimensionSegment
    {
        public string Below { get; set; } = "";
    }

    public partial class CompoundStructure
    {
        /// <summary>Layers here run the full height of the host, so a structure is always vertically homogeneous.</summary>
        public bool IsVerticallyHomogeneous() => true;

        /// <summary>The core is the run of Structure layers; without one, the whole structure.</summary>
        public int GetFirstCoreLayerIndex()
        {
            int i = _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            return i < 0 ? 0 : i;
        }

        public int GetLastCoreLayerIndex()
        {
            int i = _layers.FindLastIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            return i < 0 ? _layers.Count - 1 : i;
        }
    }

    public partial class ProjectLocation
    {
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(OffsetInternal.X, OffsetInternal.Y, OffsetInternal.Z, AngleInternal);
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }

        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        /// <summary>Angle from project north to true north, in radians.</summary>
        public double Angle { get; set; }
    }
}
