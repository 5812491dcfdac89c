// Stand-in for RhinoCommon (Rhino is not available here): Sun (NOAA solar-position approximation).
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Render
{
    public class Sun
    {
        /// <summary>Degrees above the horizon (geometric, no refraction).</summary>
        public double Altitude { get; private set; }

        /// <summary>Unit vector from the sun toward the site: east +X, north +Y, up +Z (Z negative by day).</summary>
        public Vector3d Vector { get; private set; }

        /// <summary>
        /// when is the site's clock time in the zone of round(longitude / 15) hours (no daylight
        /// saving); latitude and longitude in degrees, north and east positive. Declination and
        /// equation of time follow NOAA's solar calculator.
        /// </summary>
        public void SetPosition(DateTime when, double latitude, double longitude)
        {
            double zone = Math.Round(longitude / 15.0, MidpointRounding.AwayFromZero);
            DateTime utc = when.AddHours(-zone);
            double julianDay = 2451545.0 + (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;
            double jc = (julianDay - 2451545.0) / 36525.0;

            double meanLongitude = (280.46646 + jc * (36000.76983 + jc * 0.0003032)) % 360.0;
            double meanAnomaly = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);
            double eccentricity = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);
            double m = Rad(meanAnomaly);
            double centre = Math.Sin(m) * (1.914602 - jc * (0.004817 + 0.000014 * jc))
                + Math.Sin(2 * m) * (0.019993 - 0.000101 * jc) + Math.Sin(3 * m) * 0.000289;
            double omega = Rad(125.04 - 1934.136 * jc);
            double apparentLongitude = meanLongitude + centre - 0.00569 - 0.00478 * Math.Sin(omega);
            double meanObliquity = 23 + (26 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60) / 60;
            double obliquity = Rad(meanObliquity + 0.00256 * Math.Cos(omega));
            double declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(Rad(apparentLongitude)));

            double y = Math.Pow(Math.Tan(obliquity / 2), 2);
            double l0 = Rad(meanLongitude);
            double equationOfTime = 4 * Deg(y * Math.Sin(2 * l0) - 2 * eccentricity * Math.Sin(m)
                + 4 * eccentricity * y * Math.Sin(m) * Math.Cos(2 * l0)
                - 0.5 * y * y * Math.Sin(4 * l0) - 1.25 * eccentricity * eccentricity * Math.Sin(2 * m)); // minutes

            double trueSolarMinutes = utc.TimeOfDay.TotalMinutes + equationOfTime + 4 * longitude;
            double hourAngle = Rad(trueSolarMinutes / 4 - 180); // positive in the afternoon (sun in the west)

            double lat = Rad(latitude);
            double east = -Math.Cos(declination) * Math.Sin(hourAngle);
            double north = Math.Sin(declination) * Math.Cos(lat) - Math.Cos(declination) * Math.Cos(hourAngle) * Math.Sin(lat);
            double up = Math.Sin(declination) * Math.Sin(lat) + Math.Cos(declination) * Math.Cos(hourAngle) * Math.Cos(lat);

            var towardSun = new Vector3d(east, north, up);
            towardSun.Unitize();
            Altitude = Deg(Math.Asin(towardSun.Z));
            Vector = -towardSun;
        }

        /// <summary>Deep orange at the horizon (and below) to pale warm white with the sun overhead.</summary>
        public static Color ColorFromAltitude(double altitudeDegrees)
        {
            double t = Math.Max(0, Math.Min(1, altitudeDegrees / 90.0));
            Color low = Color.FromArgb(255, 110, 30), high = Color.FromArgb(255, 250, 230);
            return Color.FromArgb(
                (int)Math.Round(low.R + t * (high.R - low.R)),
                (int)Math.Round(low.G + t * (high.G - low.G)),
                (int)Math.Round(low.B + t * (high.B - low.B)));
        }

        private static double Rad(double degrees) => degrees * Math.PI / 180.0;
        private static double Deg(double radians) => radians * 180.0 / Math.PI;
    }
}
