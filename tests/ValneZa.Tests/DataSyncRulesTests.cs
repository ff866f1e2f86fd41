using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using ValneZa;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>The rules the push and pull rest on: entry values and units, zone order, zone rows, PHPP version and language.</summary>
    [Collection("Host")]
    public class DataSyncRulesTests
    {
        private static PHParameter param(PHDataSync sync, string name, string zone = "Area")
        {
            return sync.Parameters.First(p => p.Name == name && p.InputZone.Name == zone);
        }

        [Fact]
        public void EntriesConvertRevitUnitsToTheCellsDisplayUnitsAndBack()
        {
            var sync = new PHDataSync(Hdl_FilesIO.ParameterDataFile);
            var gross = param(sync, "PHPP Gross Area");
            // 2 m² given in ft² is written to the cell as "2".
            Assert.Equal("2", new PHParameterEntry(gross, 1, "k", 2 * 10.763910416709722).ExcelValue);
            Assert.Equal(2 * 10.763910416709722, (double)new PHParameterEntry(gross, 1, "k", excelValue: "2").RevitValue, 6);
            // Radians become degrees: π/2 gives 90.
            Assert.Equal("90", new PHParameterEntry(param(sync, "PHPP Deviation from North"), 1, "k", Math.PI / 2).ExcelValue);
            // A percent becomes a fraction: 80 gives 0.8.
            Assert.Equal("0.8", new PHParameterEntry(param(sync, "PHPP Reduction factor shading"), 1, "k", 80).ExcelValue);
            // A zero subtraction and a NaN area both leave the cell empty.
            Assert.Equal("", new PHParameterEntry(param(sync, "Area Subtraction"), 1, "k", 0.0).ExcelValue);
            Assert.Equal("", new PHParameterEntry(gross, 1, "k", double.NaN).ExcelValue);
            Assert.Equal(3, new PHParameterEntry(param(sync, "Quantity"), 1, "k", excelValue: "3").RevitValue);
            // An empty cell gives null, not 0.
            Assert.Null(new PHParameterEntry(param(sync, "Quantity"), 1, "k", excelValue: "").RevitValue);
            Assert.Equal("Wall 1", new PHParameterEntry(param(sync, "PHPP Orientation"), 1, "k", excelValue: "Wall 1").RevitValue);
        }

        [Fact]
        public void SurfacesOfOneElementShareTheFirstDescriptionWithTheirOwnSurfaceNumber()
        {
            var sync = new PHDataSync(Hdl_FilesIO.ParameterDataFile);
            var description = param(sync, "PHPP Building assembly description");
            var primary = new PHParameterEntry(description, 1, "a", "Outer wall - Surface 1");
            var second = new PHParameterEntry(description, 1, "b", "Wall 000001 - Surface 2");
            // The second surface takes the first one's description with the given suffix in place
            // of its own: "Outer wall - Surface 1" becomes "Outer wall - Surface 2".
            second.EnforceValueMatch(primary, " Surface 2");
            Assert.Equal("Outer wall - Surface 2", second.ExcelValue);

            var group = param(sync, "PHPP Group Number");
            var other = new PHParameterEntry(group, 1, "b", 9);
            // Without a suffix the value is copied as is: 9 becomes 8.
            other.EnforceValueMatch(new PHParameterEntry(group, 1, "a", 8));
            Assert.Equal(8, other.RevitValue);
        }

        [Fact]
        public void ZoneEntriesSortByKindThenNameKeepingTheirRowsAndEntriesFindTheirRow()
        {
            var sync = new PHDataSync(Hdl_FilesIO.ParameterDataFile, TestFiles.CopyPhpp("9.6"));
            var zone = sync.InputZones["Area"];
            zone.IndexedEntries.Add("Roof 000005 - Surface 1", 1);
            zone.IndexedEntries.Add("Wall 000003 - Surface 1", 2);
            zone.IndexedEntries.Add("Floor 000009 - Surface 1", 3);
            zone.IndexedEntries.Add("Wall 000002 - Surface 1", 4);
            // Kinds sort floor, wall, roof, then by name within a kind, and the row numbers 1 to 4
            // are handed out again in that order.
            zone.SortEntryOrder();
            Assert.Equal(new[] { "Floor 000009 - Surface 1", "Wall 000002 - Surface 1", "Wall 000003 - Surface 1", "Roof 000005 - Surface 1" },
                zone.IndexedEntries.OrderBy(e => e.Value).Select(e => e.Key));
            // Row = zone start 37 + index 2 - 1 = 38.
            Assert.Equal(37 + 2 - 1, new PHParameterEntry(param(sync, "PHPP Gross Area"), 2, "Wall 000002 - Surface 1", 1.0).RowNumber);

            // a key of no known kind: the zone falls back to plain name order
            zone.IndexedEntries.Add("Beam 000001", 5);
            // "Beam" is of no known kind, so every key is sorted by name and it comes first.
            zone.SortEntryOrder();
            Assert.Equal(1, zone.IndexedEntries["Beam 000001"]);
        }

        [Fact]
        public void ZoneRowsComeFromTheSearchWordsOfTheVersionFound()
        {
            var sync9 = new PHDataSync(Hdl_FilesIO.ParameterDataFile, TestFiles.CopyPhpp("9.6"));
            Assert.Equal(("9.6", "EN"), (sync9.PHPPVersion, sync9.PHPPLanguage.Symbol));
            // Both versions give the zone 120 rows: 37 to 156 and 41 to 160.
            Assert.Equal((37, 156), (sync9.InputZones["Area"].RowStart, sync9.InputZones["Area"].RowEnd));
            var sync10 = new PHDataSync(Hdl_FilesIO.ParameterDataFile, TestFiles.CopyPhpp("10.4"));
            Assert.Equal("10.4", sync10.PHPPVersion);
            Assert.Equal((41, 160), (sync10.InputZones["Area"].RowStart, sync10.InputZones["Area"].RowEnd));

            // the end marker moved up: the zone ends above it
            string path = TestFiles.CopyPhpp("10.4");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var sheet = package.Workbook.Worksheets["Areas"];
                var end = sheet.Cells["A1:A300"].First(c => c.Text == "Area input end");
                end.Value = null;
                sheet.Cells["A60"].Value = "Area input end";
                package.Save();
            }
            // The end marker moved to A60, so the zone ends on row 59.
            Assert.Equal(59, new PHDataSync(Hdl_FilesIO.ParameterDataFile, path).InputZones["Area"].RowEnd);
        }

        [Fact]
        public void LanguageComesFromItsSheetAndAnUnknownVersionIsRefused()
        {
            // The language is taken from the sheet name, and the Area zone then lives on the
            // "Flächen" sheet.
            string german = TestFiles.MakeWorkbook(("Nachweis", "A1", "PHPP Version 10.4"));
            var sync = new PHDataSync(Hdl_FilesIO.ParameterDataFile, german);
            Assert.Equal(("DE", "10.4"), (sync.PHPPLanguage.Symbol, sync.PHPPVersion));
            Assert.Equal("Flächen", sync.InputZones["Area"].Sheet);

            string unknown = TestFiles.MakeWorkbook(("Verification", "B2", "PHPP Version 8.5"));
            var refused = new PHDataSync(Hdl_FilesIO.ParameterDataFile, unknown);
            // An unknown version leaves no file and says why in the status.
            Assert.Null(refused.PHPPFile);
            Assert.Contains("version", refused.PHPPFileStatus);
            // A workbook with no known sheet gives no instance at all.
            Assert.Null(PHDataSync.GetDataSyncInstance(Hdl_FilesIO.ParameterDataFile, TestFiles.MakeWorkbook(("Sheet1", "A1", "x"))));
        }
    }
}
