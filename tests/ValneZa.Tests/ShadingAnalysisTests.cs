using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Direct and Diffuse Shading Analysis run by the host: the shaded fraction of a south window under a roof overhang.</summary>
    [Collection("Host")]
    public class ShadingAnalysisTests
    {
        // The example house (51.5 N, 0.12 W, UTC): window 40 in the south wall 23 (exterior -Y), its glass 0.9 to 2.4 m high.
        // The wall is made 2 cm thick so that the glass (a 2 cm pane centred in it) is flush with its face, 1 cm south of its axis:
        // only the roof shades it. The roof's underside is at 3.0 m, its south edge at y = -0.6 m.
        private const double glassBottom = 0.9, glassTop = 2.4, glassFace = -0.01, roofUnderside = 3.0, roofEdge = -0.6;

        /// <summary>
        /// With an overhang, the roof reaches y = −0.6 over the south wall. Without one, the roof
        /// is removed and nothing shades the window.
        /// </summary>
        private static JObject house(bool overhang)
        {
            var model = TestFiles.House("");
            TestFiles.Element(model, "Walls", 23)["thickness"] = 0.02;
            var roof = TestFiles.Element(model, "Roofs", 31);
            if (overhang) roof["boundary"] = JArray.FromObject(new[] { new[] { -0.5, roofEdge }, new[] { -0.5, 8.5 }, new[] { 10.5, 8.5 }, new[] { 10.5, roofEdge } });
            else roof.Remove();
            return model;
        }

        // Runs the analysis on the dates (a line each, as the add-in asks: 06/21/2023 13:00:00, and a blank line); returns the output and the dates' folder
        private static (string Output, string Dir) analyse(JObject model, string select, params string[] args)
        {
            string dir = TestFiles.NewDir();
            // The blank line yields no date. 02:00 is night, with the sun below the horizon.
            File.WriteAllLines(Path.Combine(dir, "dates.txt"), new[] { "06/21/2023 13:00:00", "", "06/21/2023 02:00:00" });
            return (TestFiles.Run(model, args.Concat(new[] { "--open", Path.Combine(dir, "dates.txt"), "--select", select, "Btn_DirectShadingAnalysis" }).ToArray()).Output, dir);
        }

        /// <summary>
        /// Second ';'-separated field of the row for that time. First throws if the time has no
        /// row.
        /// </summary>
        private static double fraction(string dir, string time) => double.Parse(File.ReadAllLines(Path.Combine(dir, "window_id_40.csv"))
            .First(l => l.StartsWith("2023-06-21 " + time)).Split(';')[1], CultureInfo.InvariantCulture);

        [Fact]
        public void SouthWindowUnderAnOverhangIsShadedAsTheSunAndGeometryGiveAndFullyAtNight()
        {
            var (output, dir) = analyse(house(true), "40");

            // the sun at 13:00 by NOAA's equations; its height over the glass as seen in the window's vertical section
            var sun = Noaa.Sun(new DateTime(2023, 6, 21, 13, 0, 0), 51.5, -0.12, 0);
            // Tangent of the profile angle: the altitude's tangent divided by the cosine of the
            // sun's azimuth off south, the wall's outward normal.
            double tanProfile = Math.Tan((90 - sun.Zenith) * Math.PI / 180) / Math.Cos((sun.Azimuth - 180) * Math.PI / 180);
            // Height of the shadow edge on the glass. The overhang reaches 0.59 m out from the
            // glass. With tanProfile = 1.5, the edge is at 3.0 − 0.885 = 2.115 m, so 0.285/1.5 =
            // 19% is shaded.
            double shadedAbove = roofUnderside - (glassFace - roofEdge) * tanProfile;
            double expected = Math.Max(0, Math.Min(1, (glassTop - shadedAbove) / (glassTop - glassBottom)));
            double sunny = fraction(dir, "13:00");
            Assert.Equal(expected, sunny, 0.02);
            // At night the window counts as fully shaded.
            Assert.Equal(1, fraction(dir, "02:00"));
            Assert.Contains("The Shadow Fraction Average for element with id 40 is equal to "
                + Math.Round((sunny + 1) / 2, 3).ToString(CultureInfo.InvariantCulture), output);
            Assert.Contains("Shadow Fraction Value: ", File.ReadAllText(Path.Combine(dir, "PHLS_Window_Shading_Analysis.log")));
            Assert.Contains("Btn_DirectShadingAnalysis: Succeeded", output);

            (output, dir) = analyse(house(false), "40");
            Assert.Equal(0, fraction(dir, "13:00"));

            // a time zone of a fractional hour: 13:00 at UTC+5:30 on its meridian (82.5 E) is shaded as 13:00 in London
            var model = house(true);
            // 82.5 = 5.5 × 15, so local clock time and mean solar time agree as they do at
            // London's longitude. Latitude and date are unchanged, so the sun's position matches
            // within the tolerance.
            model["site"]["longitude"] = 82.5;
            model["site"]["timeZone"] = 5.5;
            (output, dir) = analyse(model, "40");
            Assert.Contains("Btn_DirectShadingAnalysis: Succeeded", output);
            Assert.Equal(sunny, fraction(dir, "13:00"), 0.02);
        }

        [Fact]
        public void ShadingAnalysisIsCancelledAtItsFormAndRefusesAWallWithoutCurtainGrid()
        {
            // "Cancel" at the analysis form ends the run before any CSV is written.
            var (output, dir) = analyse(house(true), "40", "--answer", "Cancel");
            Assert.Contains("[Direct Shading Analysis]", output);
            Assert.Contains("Btn_DirectShadingAnalysis: Cancelled", output);
            Assert.False(File.Exists(Path.Combine(dir, "window_id_40.csv")));

            // The wall, not its window, is selected.
            output = analyse(house(true), "23").Output;
            Assert.Contains("The selected wall does not contain a curtain grid", output);
            Assert.Contains("Btn_DirectShadingAnalysis: Failed", output);
        }

        [Fact]
        public void DiffuseShadingAnalysisSucceedsOnAPickedFaceAndIsCancelledWithoutOne()
        {
            Assert.Contains("Btn_DiffuseShadingAnalysis: Succeeded", TestFiles.Run(house(true), "--pick", "23:0", "Btn_DiffuseShadingAnalysis").Output);
            // Without a picked face the command is cancelled.
            Assert.Contains("Btn_DiffuseShadingAnalysis: Cancelled", TestFiles.Run(house(true), "Btn_DiffuseShadingAnalysis").Output);
        }
    }
}
