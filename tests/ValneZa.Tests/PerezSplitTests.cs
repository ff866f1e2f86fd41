/*
 * Runs the host's Perez Split command on a two-date file for a Vienna site and checks the results
 * log against an in-test copy of NOAA's solar equations and a daylight share computed from a
 * declination series. The fact splits the log into one block per date and reads labelled numbers
 * out of each block with value. A second fact checks that the command fails when no dates file is
 * opened. Noaa.Sun is also used by the shading tests to predict sun angles.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Perez Split run by the host: its results log, the NOAA sun angles in it, and the daylight fraction of the day in its month.</summary>
    [Collection("Host")]
    public class PerezSplitTests
    {
        // Vienna: 48.21 N, 16.37 E, UTC+1
        private const double lat = 48.21, lon = 16.37, tz = 1;

        private static double value(string block, string label)
        {
            // Takes the first line of the block that starts with the label and a colon; First
            // throws if no line does, which fails the test. For "Sun Declination: 23.44 deg" the
            // text after the colon is trimmed and read only up to the first character that is not
            // a digit, sign, point or E, giving "23.44".
            string line = block.Split('\n').First(l => l.StartsWith(label + ":"));
            string number = new string(line.Substring(label.Length + 1).Trim().TakeWhile(c => char.IsDigit(c) || "-+.E".Contains(c)).ToArray());
            return double.Parse(number, CultureInfo.InvariantCulture);
        }

        // Hours of daylight on day n of the year (Duffie & Beckman: N = 2/15 acos(-tan(lat) tan(decl)), Spencer's declination)
        private static double daylight(int n)
        {
            // Day angle in radians: day 1 gives 0, and day 60 gives 2π·59/365, about 1.016.
            double b = 2 * Math.PI * (n - 1) / 365;
            double decl = 0.006918 - 0.399912 * Math.Cos(b) + 0.070257 * Math.Sin(b) - 0.006758 * Math.Cos(2 * b)
                + 0.000907 * Math.Sin(2 * b) - 0.002697 * Math.Cos(3 * b) + 0.00148 * Math.Sin(3 * b);
            // Sunset hour angle in degrees, turned into hours at 15 degrees an hour and doubled
            // for sunrise to sunset. With a declination near 0 the cosine is 0, the angle is 90
            // degrees and the day is 2/15 × 90 = 12 hours.
            return 2.0 / 15 * Math.Acos(-Math.Tan(lat * Math.PI / 180) * Math.Tan(decl)) * 180 / Math.PI;
        }

        [Fact]
        public void PerezSplitLogsABlockPerDateWithNoaasDeclinationAndZenithBesideTheDatesFile()
        {
            var model = TestFiles.House("");
            model["site"] = JObject.FromObject(new { latitude = lat, longitude = lon, timeZone = tz, projectNorth = 0 });
            string dates = Path.Combine(TestFiles.NewDir(), "dates.txt");
            // Solar noon at the June solstice and a March morning. The second date is 1 March, day
            // 60 of 2023, which the share check below relies on.
            var times = new[] { new DateTime(2023, 6, 21, 12, 0, 0), new DateTime(2023, 3, 1, 10, 0, 0) };
            // a blank line between the dates is no date
            File.WriteAllText(dates, string.Join("\n\n", times.Select(t => t.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture))));

            string output = TestFiles.Run(model, "--open", dates, "Btn_PerezSplit").Output;

            string log = Path.Combine(Path.GetDirectoryName(dates), "Diffuse_Insolation_&_Direct_Beam_Insolation_Results.log");
            Assert.Contains("Calculations Complete.", output);
            Assert.Contains("File Location: " + log, output);
            Assert.Contains("Btn_PerezSplit: Succeeded", output);
            // Splitting on a newline followed by "Date: " gives one piece per date. Skip(1) drops
            // the header before the first date, and the blank line in the dates file must not
            // produce a third block.
            string[] blocks = File.ReadAllText(log).Split(new[] { "\nDate: " }, StringSplitOptions.None).Skip(1).ToArray();
            Assert.Equal(2, blocks.Length);
            for (int i = 0; i < times.Length; i++)
            {
                var sun = Noaa.Sun(times[i], lat, lon, tz);
                Assert.Equal(sun.Declination, value(blocks[i], "Sun Declination"), 0.01);
                Assert.Equal(sun.Zenith, value(blocks[i], "Solar Zenith Angle"), 0.01);
            }
            // the published declination at the June solstice
            Assert.Equal(23.44, value(blocks[0], "Sun Declination"), 0.01);

            // 1 March's share of March's daylight (divided by February's total it would be about 30% more here)
            double share = daylight(60) / Enumerable.Range(60, 31).Sum(daylight);
            // The tolerance is relative, 0.02% of the expected share, which is about 6e-6 for a
            // share near 0.03.
            Assert.Equal(share, value(blocks[1], "Total dalight hours for the day of intrest as fraction of total daylight hours for the whole month"), share * 0.0002);
        }

        [Fact]
        public void PerezSplitWithoutADatesFileFails()
        {
            string output = TestFiles.Run(TestFiles.House(""), "Btn_PerezSplit").Output;
            Assert.Contains("[TaskDialog] File selection failed", output);
            Assert.Contains("Btn_PerezSplit: Failed", output);
        }
    }

    /// <summary>The equations of NOAA's solar calculator, for a local clock time at a site (degrees; azimuth clockwise from north).</summary>
    internal static class Noaa
    {
        private const double R = Math.PI / 180;

        public static (double Declination, double Zenith, double Azimuth) Sun(DateTime local, double latitude, double longitude, double timeZone)
        {
            // Shifts the local clock to UTC, turns the OLE Automation date into a Julian day and
            // counts Julian centuries of 36525 days from the J2000 epoch. Every series below is a
            // polynomial in this t.
            double t = (local.AddHours(-timeZone).ToOADate() + 2415018.5 - 2451545) / 36525;
            double l0 = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360;
            double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double center = Math.Sin(m * R) * (1.914602 - t * (0.004817 + 0.000014 * t)) + Math.Sin(2 * m * R) * (0.019993 - 0.000101 * t) + Math.Sin(3 * m * R) * 0.000289;
            double omega = 125.04 - 1934.136 * t;
            double apparent = l0 + center - 0.00569 - 0.00478 * Math.Sin(omega * R);
            double obliquity = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60 + 0.00256 * Math.Cos(omega * R);
            double decl = Math.Asin(Math.Sin(obliquity * R) * Math.Sin(apparent * R)) / R;
            double y = Math.Pow(Math.Tan(obliquity / 2 * R), 2);
            // Equation of time in minutes: the series is in radians, 1/R turns it into degrees,
            // and 4 minutes per degree turns it into minutes.
            double eot = 4 / R * (y * Math.Sin(2 * l0 * R) - 2 * e * Math.Sin(m * R) + 4 * e * y * Math.Sin(m * R) * Math.Cos(2 * l0 * R)
                - 0.5 * y * y * Math.Sin(4 * l0 * R) - 1.25 * e * e * Math.Sin(2 * m * R));
            // True solar time in minutes, divided by 4 to give degrees, minus 180 so that solar
            // noon is 0. For Vienna at 12:00 this is (720 + eot + 65.48 − 60) / 4 − 180 = 1.37 +
            // eot/4 degrees.
            double hourAngle = (local.TimeOfDay.TotalMinutes + eot + 4 * longitude - 60 * timeZone) / 4 - 180;
            // At hour angle 0 this reduces to latitude minus declination, about 48.21 − 23.44 =
            // 24.77 degrees at the solstice noon.
            double zenith = Math.Acos(Math.Sin(latitude * R) * Math.Sin(decl * R) + Math.Cos(latitude * R) * Math.Cos(decl * R) * Math.Cos(hourAngle * R)) / R;
            // Atan2 measures from south, positive toward the west, so adding 180 gives an
            // afternoon sun an azimuth above 180.
            double azimuth = Math.Atan2(Math.Sin(hourAngle * R), Math.Cos(hourAngle * R) * Math.Sin(latitude * R) - Math.Tan(decl * R) * Math.Cos(latitude * R)) / R + 180;
            return (decl, zenith, azimuth);
        }
    }
}
