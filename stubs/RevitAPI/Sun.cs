// Stand-in for Revit's sun settings: sun position, sunrise and sunset for the site, from the NOAA solar position equations.
using System;

namespace Autodesk.Revit.DB
{
    public class SunAndShadowSettings
    {
        private readonly Document doc;
        private DateTime start = new DateTime(DateTime.Today.Year, 6, 21, 12, 0, 0);

        internal SunAndShadowSettings(Document document)
        {
            doc = document;
        }

        // Local time of the project's time zone
        public DateTime StartDateAndTime
        {
            get => start;
            set
            {
                DateTime old = start;
                doc.Change(() => start = old);
                start = value;
            }
        }

        public double TimeZone => doc.SiteLocation.TimeZone;
        /// <summary>
        /// ActiveFrame is fixed at 1 and read-only in this stub, while in Revit it is settable and
        /// tracks the current frame of a sun study.
        /// </summary>
        public double ActiveFrame => 1;
        /// <summary>
        /// The frame argument is ignored in this stub, and the position is always the one for
        /// StartDateAndTime, unlike Revit, which gives the altitude for the given frame of the
        /// study.
        /// </summary>
        public double GetFrameAltitude(double frame) => Solar.Position(doc.SiteLocation, start).Altitude;
        /// <summary>
        /// The frame argument is ignored here as well, so every frame gives the same azimuth.
        /// </summary>
        public double GetFrameAzimuth(double frame) => Solar.Position(doc.SiteLocation, start).Azimuth;
        public DateTime GetSunrise(DateTime date) => Solar.RiseOrSet(doc.SiteLocation, date, true);
        public DateTime GetSunset(DateTime date) => Solar.RiseOrSet(doc.SiteLocation, date, false);
    }

    internal static class Solar
    {
        private const double Rad = Math.PI / 180;

        // Declination (degrees) and equation of time (minutes) at a UTC time
        private static void sun(DateTime utc, out double declination, out double equationOfTime)
        {
            double jc = (utc.ToOADate() + 2415018.5 - 2451545) / 36525;
            double l = (280.46646 + jc * (36000.76983 + jc * 0.0003032)) % 360;
            double m = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);
            double e = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);
            double c = Math.Sin(m * Rad) * (1.914602 - jc * (0.004817 + 0.000014 * jc))
                + Math.Sin(2 * m * Rad) * (0.019993 - 0.000101 * jc) + Math.Sin(3 * m * Rad) * 0.000289;
            double omega = 125.04 - 1934.136 * jc;
            double lambda = l + c - 0.00569 - 0.00478 * Math.Sin(omega * Rad);
            double obliquity = 23 + (26 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60) / 60 + 0.00256 * Math.Cos(omega * Rad);
            declination = Math.Asin(Math.Sin(obliquity * Rad) * Math.Sin(lambda * Rad)) / Rad;
            double y = Math.Pow(Math.Tan(obliquity / 2 * Rad), 2);
            equationOfTime = 4 / Rad * (y * Math.Sin(2 * l * Rad) - 2 * e * Math.Sin(m * Rad)
                + 4 * e * y * Math.Sin(m * Rad) * Math.Cos(2 * l * Rad) - 0.5 * y * y * Math.Sin(4 * l * Rad) - 1.25 * e * e * Math.Sin(2 * m * Rad));
        }

        // Altitude and azimuth (clockwise from true north), radians, at a local time of the site
        internal static (double Altitude, double Azimuth) Position(SiteLocation site, DateTime local)
        {
            double lat = site.Latitude / Rad, lon = site.Longitude / Rad;
            sun(DateTime.SpecifyKind(local, DateTimeKind.Unspecified).AddHours(-site.TimeZone), out double decl, out double eot);
            double solarTime = ((local.TimeOfDay.TotalMinutes + eot + 4 * lon - 60 * site.TimeZone) % 1440 + 1440) % 1440;
            double hourAngle = solarTime / 4 - 180;
            double zenith = Math.Acos(Math.Max(-1, Math.Min(1, Math.Sin(lat * Rad) * Math.Sin(decl * Rad)
                + Math.Cos(lat * Rad) * Math.Cos(decl * Rad) * Math.Cos(hourAngle * Rad))));
            double den = Math.Cos(lat * Rad) * Math.Sin(zenith);
            double azimuth = 180;
            if (Math.Abs(den) > 1e-12)
            {
                double a = Math.Acos(Math.Max(-1, Math.Min(1, (Math.Sin(lat * Rad) * Math.Cos(zenith) - Math.Sin(decl * Rad)) / den))) / Rad;
                azimuth = hourAngle > 0 ? (a + 180) % 360 : (540 - a) % 360;
            }
            return (Math.PI / 2 - zenith, azimuth * Rad);
        }

        // Sunrise or sunset (UTC) on the site's local date; polar day and night give noon -/+ 12 h and noon
        internal static DateTime RiseOrSet(SiteLocation site, DateTime date, bool rise)
        {
            double lat = site.Latitude / Rad, lon = site.Longitude / Rad;
            sun(date.Date.AddHours(12 - site.TimeZone), out double decl, out double eot);
            double cosH = Math.Cos(90.833 * Rad) / (Math.Cos(lat * Rad) * Math.Cos(decl * Rad)) - Math.Tan(lat * Rad) * Math.Tan(decl * Rad);
            double h = cosH >= 1 ? 0 : cosH <= -1 ? 180 : Math.Acos(cosH) / Rad;
            double minutes = 720 - 4 * lon - eot + (rise ? -4 : 4) * h;
            return DateTime.SpecifyKind(date.Date.AddMinutes(minutes), DateTimeKind.Utc);
        }
    }
}
