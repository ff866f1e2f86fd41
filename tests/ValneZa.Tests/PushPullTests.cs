/*
 * Drives the push and pull commands through the test host on copies of PHPP workbooks and checks
 * both sides: cells written into the workbook by row and column, and parameters written back into
 * the returned Revit document. Each run takes a JSON model from house, whose PHPP path points at
 * the copy, plus scripted answers that the dialogs take in order. Failure paths are checked by
 * message and status, and a missing .bak backup shows that a push wrote nothing. The edit helper
 * plays the user changing the workbook between a push and a pull.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Push Data to PHPP and Pull from PHPP on the example building, their questions and error paths.</summary>
    [Collection("Host")]
    public class PushPullTests
    {
        // the push writes gross areas back only where "PHPP Total Area of Additional Element Faces to be Added" has a value
        private static JObject house(string phpp)
        {
            var model = TestFiles.House(phpp);
            // Walls, floors and roofs get this parameter set to 0, which counts as a value.
            // Without it, the first fact's closing checks of gross areas in Revit would find
            // nothing written.
            foreach (var e in model["elements"].Cast<JObject>().Where(e => new[] { "Walls", "Floors", "Roofs" }.Contains((string)e["category"])))
                e["parameters"]["PHPP Total Area of Additional Element Faces to be Added"] = 0;
            return model;
        }

        /// <summary>
        /// Reads the first parameter of that name on the element with that id; First throws if
        /// there is none. AsValueString returns the displayed text, so a yes/no parameter reads as
        /// "Yes".
        /// </summary>
        private static string value(Document doc, int id, string name) => doc.GetElement(new ElementId(id)).GetParameters(name).First().AsValueString();

        // as a person does in Excel: enter the values, and Excel recalculates the workbook as it saves it
        private static void edit(string phpp, params (string Sheet, string Cell, object Value)[] cells)
        {
            // Calculate runs before Save so that the formula results saved in the file agree with
            // the newly entered inputs.
            using (var package = new ExcelPackage(new FileInfo(phpp)))
            {
                foreach (var c in cells) package.Workbook.Worksheets[c.Sheet].Cells[c.Cell].Value = c.Value;
                package.Workbook.Calculate();
                package.Save();
            }
        }

        /// <summary>
        /// Every failure path is checked the same way: its message plus a Failed status, for the
        /// push unless another command is named.
        /// </summary>
        private static void fails(string output, string message, string command = "Btn_PushToPHPP")
        {
            Assert.Contains(message, output);
            Assert.Contains(command + ": Failed", output);
        }

        /// <summary>
        /// Reads one row across several columns: row(phpp, "Areas", 41, "C", "E") reads C41 and E41
        /// and returns their texts in that order.
        /// </summary>
        private static string[] row(string phpp, string sheet, int row, params string[] columns) => columns.Select(c => TestFiles.Cell(phpp, sheet, c + row)).ToArray();

        [Fact]
        public void PushWritesTheBuildingIntoThePhppAndGrossAreasIntoRevit()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            // The scripted answers are consumed in order by the dialogs the push shows.
            var (doc, output) = TestFiles.Run(house(phpp), "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP");
            Assert.Contains("successfully synced 12 elements", output);
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);

            // Area rows: floor 30, walls 20..23, roof 31; the door is the north wall's subtraction
            Assert.Equal(new[] { "Floor 000030", "1", "80", "", "0", "180", "Hor", "30" }, row(phpp, "Areas", 41, "C", "E", "F", "G", "J", "K", "L", "S"));
            Assert.Equal(new[] { "Wall 000021", "30", "1.89", "0", "90", "North", "21" }, row(phpp, "Areas", 43, "C", "F", "G", "J", "K", "L", "S"));
            // Row 45 is the south wall with area number 5 in column B. That number prefixes the
            // window's "installed in" text, 5-Wall 000023.
            Assert.Equal(new[] { "5", "Wall 000023", "30", "", "180", "South", "23" }, row(phpp, "Areas", 45, "B", "C", "F", "G", "J", "L", "S"));
            Assert.Equal(new[] { "1", "180", "90", "South", "1.2", "1.5", "5-Wall 000023", "40" }, row(phpp, "Windows", 24, "C", "E", "F", "G", "H", "I", "J", "P"));
            Assert.Equal(new[] { "Window 000040", "40" }, row(phpp, "Shading", 19, "C", "G"));
            Assert.Equal(new[] { "Roof edge", "1", "36", "50" }, row(phpp, "Areas", 166, "C", "E", "F", "S"));
            Assert.Equal(new[] { "Living", "Level 1", "72", "60" }, row(phpp, "Addl vent", 13, "D", "E", "F", "K"));
            Assert.Equal("Level 1", TestFiles.Cell(phpp, "Addl vent", "C58"));
            Assert.Equal(new[] { "1", "1.89", "1.1" }, row(phpp, "Areas", 33, "E", "F", "I"));
            Assert.Equal(new[] { "51.5", "-0.12" }, row(phpp, "Climate", 6, "C").Concat(row(phpp, "Climate", 7, "C")));
            Assert.Equal(new[] { "72", "80" }, row(phpp, "Verification", 9, "D").Concat(row(phpp, "Verification", 10, "D")));
            Assert.Equal("Synced with PH Live Sync", TestFiles.Cell(phpp, "Areas", "C39"));

            using (var package = new ExcelPackage(new FileInfo(phpp)))
            {
                var areas = package.Workbook.Worksheets["Areas"];
                // The verification total stays a formula over the Areas net column instead of
                // being overwritten by a value.
                Assert.Equal("SUM(Areas!H1:H300)", package.Workbook.Worksheets["Verification"].Cells["D11"].Formula);
                package.Workbook.Calculate();
                // the group formula names group 8; the net area takes the window "installed in" row 5 off
                Assert.Equal(("8-External wall - Ambient", "28.2"), (areas.Cells["D45"].Text, areas.Cells["H45"].Text));
                // "PH Live Sync Locked Field - Center Align" on locked columns, "PH Live Sync Field" on the others
                var (id, description) = (areas.Cells["S41"].Style, areas.Cells["C41"].Style);
                // The id column is locked, filled and centred, while the description column stays
                // editable with a lighter fill.
                Assert.Equal((true, "FFBDD7EE", ExcelHorizontalAlignment.Center), (id.Locked, id.Fill.BackgroundColor.Rgb, id.HorizontalAlignment));
                Assert.Equal((false, "FFDDEBF7"), (description.Locked, description.Fill.BackgroundColor.Rgb));
            }
            // The backup is made before writing, so its C41 is still empty.
            Assert.Equal("", TestFiles.Cell(phpp + ".bak", "Areas", "C41"));

            // Auto Populate in Revit
            Assert.Equal(new[] { "30", "180", "5" }, new[] { "PHPP Gross Area", "PHPP Deviation from North", "PHPP Area Number" }.Select(n => value(doc, 23, n)));
            Assert.Equal("80", value(doc, 30, "PHPP Gross Area"));
            Assert.Equal("5-Wall 000023", value(doc, 40, "PHPP Installed in"));
        }

        [Fact]
        public void PushWithPhpp9InTheSouthernHemisphereAsksAndTurnsDeviationsTo180Minus()
        {
            string phpp = TestFiles.CopyPhpp("9.6");
            var model = house(phpp);
            model["site"]["latitude"] = -33.87;
            // Answering No to the hemisphere question cancels the push, and the absence of a .bak
            // file shows that nothing was written.
            var (_, output) = TestFiles.Run(model, "--answer", "No", "Btn_PushToPHPP");
            Assert.Contains("This project is located in the Southern Hemisphere.", output);
            Assert.Contains("Btn_PushToPHPP: Cancelled", output);
            Assert.False(File.Exists(phpp + ".bak"));

            (_, output) = TestFiles.Run(model, "--answer", "Yes", "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP");
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);
            // 9.6 rows 37..: floor, walls 20 (west, 270), 21 (north, 0), 22 (east, 90), 23 (south, 180)
            Assert.Equal(new[] { "-90", "180", "90", "0" }, Enumerable.Range(38, 4).Select(r => TestFiles.Cell(phpp, "Areas", "J" + r)));
            // In version 9.6 the latitude goes to Climate B4, not C6 as in 10.4.
            Assert.Equal("-33.87", TestFiles.Cell(phpp, "Climate", "B4"));

            // PHPP 10 takes the site as it is: no question
            var model10 = house(TestFiles.CopyPhpp("10.4"));
            model10["site"]["latitude"] = -33.87;
            (_, output) = TestFiles.Run(model10, "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP");
            Assert.DoesNotContain("Southern Hemisphere", output);
        }

        [Fact]
        public void PushStopsWithoutFilenameParameterFileWritableFileOrParameters()
        {
            var noParameter = house(TestFiles.CopyPhpp("10.4"));
            // Removing both the shared parameter and its value on Project Information leaves the
            // project with no PHPP filename.
            noParameter["sharedParameters"].Cast<JObject>().First(p => (string)p["name"] == "PHPP Filename").Remove();
            ((JObject)TestFiles.Element(noParameter, "Project Information")["parameters"]).Remove("PHPP Filename");
            string output = TestFiles.Run(noParameter, "Btn_PushToPHPP").Output;
            fails(output, "PH Live Sync has not setup this project for syncing yet.");

            string missing = Path.Combine(TestFiles.NewDir(), "gone.xlsx");
            output = TestFiles.Run(house(missing), "Btn_PushToPHPP").Output;
            fails(output, "The PHPP file previously selected for this project can not be found at:");

            // A workbook holding one cell on Sheet1 is not a PHPP and cannot be read as one.
            output = TestFiles.Run(house(TestFiles.MakeWorkbook(("Sheet1", "A1", "no PHPP"))), "Btn_PushToPHPP").Output;
            fails(output, "could not be read");

            string readOnly = TestFiles.CopyPhpp("10.4");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            output = TestFiles.Run(house(readOnly), "Btn_PushToPHPP").Output;
            fails(output, $"The file '{readOnly}' is set as Read-Only.");

            string phpp = TestFiles.CopyPhpp("10.4");
            var noGroup = house(phpp);
            // Only the group number parameter is removed. The push is answered Yes and still fails
            // before any backup is made.
            noGroup["sharedParameters"].Cast<JObject>().First(p => (string)p["name"] == "PHPP Group Number").Remove();
            output = TestFiles.Run(noGroup, "--answer", "Yes", "Btn_PushToPHPP").Output;
            fails(output, "There are PHPP parameters missing from this document.");
            Assert.False(File.Exists(phpp + ".bak"));
        }

        [Fact]
        public void PushNeedingMoreRowsThanAZoneHasAsksForThemAndWritesNothing()
        {
            // the Area zone ends above row 44: 3 rows for 6 surfaces
            string phpp = TestFiles.CopyPhpp("10.4");
            // Clearing the end label at A161 and writing it at A44 moves the end of the Areas zone
            // up. The Windows zone is untouched, so only Areas is reported.
            edit(phpp, ("Areas", "A161", null), ("Areas", "A44", "Area input end"));
            string output = TestFiles.Run(house(phpp), "--answer", "Yes", "Btn_PushToPHPP").Output;
            Assert.Contains("Additional data rows are required in the PHPP", output);
            Assert.Contains("Areas Worksheet: 3 additional rows required.", output);
            Assert.DoesNotContain("Windows Worksheet", output);
            Assert.Contains("Btn_PushToPHPP: Failed", output);
            Assert.False(File.Exists(phpp + ".bak"));
            // When rows are short nothing is written, so the first Areas row stays empty.
            Assert.Equal("", TestFiles.Cell(phpp, "Areas", "C41"));
        }

        [Fact]
        public void UnsyncedThermalBridgeIsAskedAboutAndLeftOut()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            var model = house(phpp);
            // The generic model, listed below as id 50, is taken out of syncing. Answering No to
            // the continue question then cancels the push.
            TestFiles.Element(model, "Generic Models")["parameters"]["PHPP Sync"] = 0;
            string output = TestFiles.Run(model, "--answer", "Yes", "--answer", "No", "Btn_PushToPHPP").Output;
            Assert.Contains("Some Linear Thermal Bridges are not set to sync. Would you like to continue?", output);
            Assert.Contains("The Element ID of the 1 Linear Thermal Bridge element(s) found were:\n  50", output.Replace("\r", ""));
            Assert.Contains("Btn_PushToPHPP: Cancelled", output);
            Assert.False(File.Exists(phpp + ".bak"));

            // Continuing leaves the bridge out: row 166, which held "Roof edge" in the full push,
            // stays empty while the floor is still written.
            output = TestFiles.Run(model, "--answer", "Yes", "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP").Output;
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);
            Assert.Equal("", TestFiles.Cell(phpp, "Areas", "C166"));
            Assert.Equal("Floor 000030", TestFiles.Cell(phpp, "Areas", "C41"));
        }

        [Fact]
        public void UnsyncedHostOrInsertOfASyncedElementIsAskedAboutThenSynced()
        {
            // wall 21 hosts the synced door, window 40 sits in the synced wall 23
            string phpp = TestFiles.CopyPhpp("10.4");
            var model = house(phpp);
            TestFiles.Element(model, "Walls", 21)["parameters"]["PHPP Sync"] = 0;
            TestFiles.Element(model, "Windows")["parameters"]["PHPP Sync"] = 0;
            string output = TestFiles.Run(model, "--answer", "Yes", "--answer", "No", "Btn_PushToPHPP").Output;
            Assert.Contains("Automatically update 'PHPP Sync' parameters?", output);
            // Both unsynced elements are counted, and answering No to the update question cancels.
            Assert.Contains("2 element(s) were found which are not set to sync", output);
            Assert.Contains("Btn_PushToPHPP: Cancelled", output);
            Assert.False(File.Exists(phpp + ".bak"));

            var (doc, text) = TestFiles.Run(model, "--answer", "Yes", "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP");
            Assert.Contains("Btn_PushToPHPP: Succeeded", text);
            // After Yes, both elements read Yes in the returned document and are written: wall 21
            // to Areas row 43 and window 40 to Windows row 24.
            Assert.Equal(("Yes", "Yes"), (value(doc, 21, "PHPP Sync"), value(doc, 40, "PHPP Sync")));
            Assert.Equal(new[] { "Wall 000021", "21" }, row(phpp, "Areas", 43, "C", "S"));
            Assert.Equal("40", TestFiles.Cell(phpp, "Windows", "P24"));
        }

        [Fact]
        public void PullSetsThePhppResultsOnTheElementsOfTheirRows()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            var model = house(phpp);
            // A push first fills the workbook rows with the elements' ids.
            Assert.Contains("Btn_PushToPHPP: Succeeded", TestFiles.Run(model, "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP").Output);
            // entered in the PHPP: a shading factor on the south wall's row (its gains are a formula of it), the window's gains themselves
            edit(phpp, ("Areas", "M45", 0.5), ("Windows", "L24", 150.0));

            // The pull runs on the same model, so its elements carry the ids written to the rows.
            var (doc, output) = TestFiles.Run(model, "Btn_PullFromPHPP");
            Assert.Contains("Btn_PullFromPHPP: Succeeded", output);
            // south wall: net 28.2 m² x 280 (heating) / 230 (cooling) x 0.02 x 0.5
            Assert.Equal(("78.96", "64.86"), (value(doc, 23, "PHPP Radiation gains"), value(doc, 23, "PHPP Radiation loads")));
            Assert.Equal("30.92", value(doc, 21, "PHPP Radiation gains"));
            // The window's gains come back as entered, 150, while its loads are the workbook's own
            // result.
            Assert.Equal(("150", "165.6"), (value(doc, 40, "PHPP Radiation gains"), value(doc, 40, "PHPP Radiation loads")));

            // A pull from a workbook that is not a PHPP fails with its own message and status.
            output = TestFiles.Run(house(TestFiles.MakeWorkbook(("Sheet1", "A1", "no PHPP"))), "Btn_PullFromPHPP").Output;
            fails(output, "Could not execute pull from PHPP.", "Btn_PullFromPHPP");
        }
    }

}
