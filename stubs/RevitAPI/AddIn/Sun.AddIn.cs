// Stand-in for Revit's API: a view's sun settings; the sun's altitude and azimuth come from the start time
// (UTC) and the project's site location by the usual solar-position formulas.
using System;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private SunAndShadowSettings sunSettings;

        public SunAndShadowSettings SunAndShadowSettings => sunSettings ??= new SunAndShadowSettings { OwnerInternal = this };
    }

    public partial class SunAndShadowSettings
    {
        internal View OwnerInternal;
        private SunAndShadowType type = SunAndShadowType.StillSun;
        private DateTime start = new DateTime(DateTime.UtcNow.Year, 6, 21, 12, 0, 0, DateTimeKind.Utc);

        public SunAndShadowType SunAndShadowType { get => type; set => Set(ref type, value); }

        /// <summary>The still sun's time, in UTC.</summary>
        public DateTime StartDateAndTime { get => start; set => Set(ref start, DateTime.SpecifyKind(value, DateTimeKind.Utc)); }

        /// <summary>A still sun has one frame.</summary>
        public int ActiveFrame { get; set; } = 1;

        /// <summary>Radians above the horizon.</summary>
        public double GetFrameAltitude(int frame) => Solar().Altitude;

        /// <summary>Radians clockwise from true north.</summary>
        public double GetFrameAzimuth(int frame) => Solar().Azimuth;

        private void Set<T>(ref T field, T value)
        {
            Document doc = OwnerInternal.Document;
            doc.CheckModifiable();
            T before = field;
            field = value;
            var self = this;
            if (typeof(T) == typeof(DateTime)) doc.RecordUndo(() => self.start = (DateTime)(object)before);
            else doc.RecordUndo(() => self.type = (SunAndShadowType)(object)before);
        }

        private (double Altitude, double Azimuth) Solar()
        {
            SiteLocation site = OwnerInternal.Document.SiteLocation;
            double lat = site?.Latitude ?? 0, lon = site?.Longitude ?? 0;
            double hours = start.TimeOfDay.TotalHours;
            double g = 2 * Math.PI / 365 * (start.DayOfYear - 1 + (hours - 12) / 24);
            double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g) - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
            double solarMinutes = hours * 60 + eqTime + 4 * lon * 180 / Math.PI;
            double hourAngle = (solarMinutes / 4 - 180) * Math.PI / 180;
            double altitude = Math.Asin(Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle));
            double azimuth = Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat)) + Math.PI;
            return (altitude, azimuth % (2 * Math.PI));
        }
    }
}
