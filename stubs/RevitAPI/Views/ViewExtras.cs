// Stand-in for Revit's API: sun settings of a view, filter order, text note directions and leaders, dimension below-text, formatted text edits and hidden-in-view, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private SunAndShadowSettings _sun;

        /// <summary>The view's sun settings (an element of its own, made on first use).</summary>
        public SunAndShadowSettings SunAndShadowSettings
        {
            get
            {
                if (_sun == null || !_sun.IsValidObject)
                {
                    _sun = new SunAndShadowSettings();
                    _sun.OwnerViewId = Id;
                    _sun.Name = "Sun Settings";
                    if (Document != null) using (Document.Unchecked()) Document.AddElement(_sun);
                }
                return _sun;
            }
        }

        /// <summary>The filters applied to the view, in their order.</summary>
        public IList<ElementId> GetOrderedFilters() => FilterIdsInternal.ToList();
    }

    public partial class SunAndShadowSettings
    {
        private SunAndShadowType _type = SunAndShadowType.StillSun;
        private DateTime _start = new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc);

        public SunAndShadowType SunAndShadowType
        {
            get => _type;
            set { Document?.CheckModifiable(); Change(() => _type, v => _type = v, value); }
        }

        /// <summary>Start of the study in UTC (local time less the time zone).</summary>
        public DateTime StartDateAndTime
        {
            get => _start;
            set { Document?.CheckModifiable(); Change(() => _start, v => _start = v, value); }
        }

        public double ActiveFrame { get; set; } = 1;

        /// <summary>Latitude of the project site in radians (the stand-in's site: 51.5° N, 0° E).</summary>
        internal double LatitudeInternal { get; set; } = 51.5 * Math.PI / 180;
        internal double LongitudeInternal { get; set; } = 0;

        /// <summary>Sun altitude (radians above the horizon) at the start time, by the solar position formulas.</summary>
        public double GetFrameAltitude(double frame) { Sun(out double alt, out _); return alt; }

        /// <summary>Sun azimuth (radians from north, clockwise) at the start time.</summary>
        public double GetFrameAzimuth(double frame) { Sun(out _, out double az); return az; }

        private void Sun(out double altitude, out double azimuth)
        {
            var t = _start;
            double day = t.DayOfYear, hours = t.Hour + t.Minute / 60.0 + t.Second / 3600.0;
            double decl = 23.44 * Math.PI / 180 * Math.Sin(2 * Math.PI / 365 * (day - 81));
            double b = 2 * Math.PI * (day - 81) / 364;
            double eot = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);
            double solarHours = hours + LongitudeInternal * 180 / Math.PI / 15 + eot / 60;
            double hourAngle = (solarHours - 12) * 15 * Math.PI / 180;
            double lat = LatitudeInternal;
            double sinAlt = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            altitude = Math.Asin(Math.Max(-1, Math.Min(1, sinAlt)));
            double cosAz = (Math.Sin(decl) - Math.Sin(altitude) * Math.Sin(lat)) / (Math.Cos(altitude) * Math.Cos(lat));
            azimuth = Math.Acos(Math.Max(-1, Math.Min(1, cosAz)));
            if (hourAngle > 0) azimuth = 2 * Math.PI - azimuth;
        }
    }

    public partial class TextNote
    {
        private readonly List<Leader> _leaders = new List<Leader>();

        /// <summary>The direction the text runs: the owner view's right direction.</summary>
        public XYZ BaseDirection => (Document?.GetElement(OwnerViewId) as View)?.RightDirection ?? XYZ.BasisX;

        public XYZ UpDirection => (Document?.GetElement(OwnerViewId) as View)?.UpDirection ?? XYZ.BasisY;

        public IList<Leader> GetLeaders() => _leaders.ToList();

        public Leader AddLeader(TextNoteLeaderTypes leaderType, XYZ end)
        {
            var l = new Leader { Anchor = Coord, Elbow = Coord, End = end ?? Coord };
            _leaders.Add(l);
            Document?.RecordUndo(() => _leaders.Remove(l));
            return l;
        }
    }

    public partial class Leader
    {
        public XYZ Anchor { get; set; } = XYZ.Zero;
    }

    public partial class Dimension
    {
        private string _below = "";

        /// <summary>Text shown below the dimension value.</summary>
        public string Below
        {
            get => _below;
            set { Document?.CheckModifiable(); Change(() => _below, v => _below = v, value ?? ""); }
        }

        /// <summary>Whether every reference still points at an element of the document.</summary>
        public bool AreReferencesAvailable => Document != null && RefsInternal.All(r => Document.GetElement(r) != null);
    }

    public partial class DimensionSegment
    {
        public string Below { get; set; } = "";
    }

    public partial class FormattedText
    {
        private string _edited;
        internal bool ItalicInternal;

        public FormatStatus GetItalicStatus() => ItalicInternal ? FormatStatus.All : FormatStatus.None;

        public void SetItalicStatus(bool isItalic) { ItalicInternal = isItalic; }

        /// <summary>Replaces the characters of the range with the text.</summary>
        public void SetPlainText(TextRange textRange, string text)
        {
            var s = _edited ?? GetPlainText();
            if (textRange.Start < 0 || textRange.End > s.Length) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The range is outside the text.");
            _edited = s.Substring(0, textRange.Start) + (text ?? "") + s.Substring(textRange.End);
        }

        public void SetPlainText(string text) { _edited = text ?? ""; }
    }

    public partial class Element
    {
        /// <summary>Whether the element is hidden in the view: its category is hidden there.</summary>
        public bool IsHidden(View view) =>
            view != null && Category != null && view.HiddenCategoriesInternal.Contains(Category.Id.Value);
    }
}
