using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Add or Subtract Face Areas: picked faces stored on a building element, its areas, and what a push makes of them.</summary>
    [Collection("Host")]
    public class AddSubtractFaceTests
    {
        /// <summary>
        /// Square feet in one square metre: Revit keeps areas in ft², so dividing by this gives m²,
        /// e.g. 25.8333850001033 / 10.7639 = 2.4 m².
        /// </summary>
        private const double SquareFeet = 10.763910416709722;
        private const string Added = "Face IDs for Areas to be Added", AddedArea = "PHPP Total Area of Additional Element Faces to be Added";
        private const string Subtracted = "Face IDs for Areas to be Subtracted", SubtractedArea = "PHPP Total Area of Additional Element Faces to be Subtracted";
        // the floor slab's west edge (8 m x 0.3 m), facing like the west wall's exterior, as the tool stores it
        private const string FloorEdge = "30:4:SURFACE;(-1.000000000, 0.000000000, 0.000000000);25.8333850001033";

        /// <summary>The example building with the PHLS materials that setup creates.</summary>
        private static JObject house(params (int Id, string Name, object Value)[] values)
        {
            JObject model = TestFiles.House(TestFiles.CopyPhpp("10.4"));
            foreach (string name in new[] { "PHLS Light Blue", "PHLS Dark Blue" })
                ((JArray)model["elements"]).Add(new JObject { ["category"] = "Materials", ["name"] = name });
            foreach (var v in values)
                model["elements"].First(e => (int?)e["id"] == v.Id)["parameters"][v.Name] = JToken.FromObject(v.Value);
            return model;
        }

        /// <summary>
        /// Single throws when the parameter is missing or bound more than once.
        /// </summary>
        private static Parameter param(Document doc, long id, string name) => doc.GetElement(new ElementId(id)).GetParameters(name).Single();
        private static double m2(Document doc, long id, string name) => param(doc, id, name).AsDouble() / SquareFeet;

        /// <summary>
        /// Geometry instances are expanded so family instances such as the thermal bridge box yield
        /// faces too; a face with no material gives a null name, and Distinct leaves one entry per
        /// material.
        /// </summary>
        private static IEnumerable<string> faceMaterials(Document doc, long id) =>
            doc.GetElement(new ElementId(id)).get_Geometry(new Options()).SelectMany(g => g is GeometryInstance i ? i.GetInstanceGeometry() : new[] { g }.AsEnumerable())
                .OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).Select(f => doc.GetElement(f.MaterialElementId)?.Name).Distinct();

        [Fact]
        public void AddingAFloorEdgeToAWallStoresItUpdatesTheGrossAreaAndPickingItAgainRemovesIt()
        {
            var (doc, output) = TestFiles.Run(house(), "--pick", "20", "--answer", "Add", "--pick", "30:4", "Btn_AddSubtractFace");
            Assert.Contains("  picked 30:4", output);
            // Running out of face picks ends the pick loop as a cancel, yet the tool as a whole
            // still reports Succeeded.
            Assert.Contains("no pick left: cancelled", output);
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            string[] stored = param(doc, 20, Added).AsString().Split(';');
            Assert.Equal(("30:4:SURFACE", "(-1.000000000, 0.000000000, 0.000000000)"), (stored[0], stored[1]));
            // The stored area is in ft² with '.' decimals, so it is parsed with the invariant
            // culture: 25.8334 / 10.7639 = 2.4 m².
            Assert.Equal(2.4, double.Parse(stored[2], System.Globalization.CultureInfo.InvariantCulture) / SquareFeet, 6);
            Assert.Equal(2.4, m2(doc, 20, AddedArea), 6);
            // The wall's own 8 m x 3 m = 24 m² plus the added 2.4 m².
            Assert.Equal(24 + 2.4, m2(doc, 20, "PHPP Gross Area"), 6);
            // The paint shown while picking is taken off again, so both elements end with their
            // own materials.
            Assert.Equal(new[] { "Default Wall" }, faceMaterials(doc, 20));
            Assert.Equal(new[] { "Default Floor" }, faceMaterials(doc, 30));

            (doc, output) = TestFiles.Run(house((20, Added, FloorEdge), (20, AddedArea, 2.4)), "--pick", "20", "--answer", "Add", "--pick", "30:4", "Btn_AddSubtractFace");
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            // An emptied list is left with no value at all rather than an empty string.
            Assert.False(param(doc, 20, Added).HasValue);
            Assert.Equal(0, m2(doc, 20, AddedArea));
            Assert.Equal(24, m2(doc, 20, "PHPP Gross Area"), 6);
            Assert.Equal(new[] { "Default Floor" }, faceMaterials(doc, 30));
        }

        [Fact]
        public void PaintIsTakenOffAFaceWithoutMaterialAndOffTheElementWhenTheToolIsCancelled()
        {
            // the thermal bridge box's west face has no material of its own and faces like the west wall's exterior
            var (doc, output) = TestFiles.Run(house(), "--pick", "20", "--answer", "Add", "--pick", "50:5", "Btn_AddSubtractFace");
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            Assert.StartsWith("50:5:SURFACE;(-1.000000000, 0.000000000, 0.000000000);", param(doc, 20, Added).AsString());
            // A face with no material of its own is left with none after the tool ends.
            Assert.Equal(new string[] { null }, faceMaterials(doc, 50));

            (doc, output) = TestFiles.Run(house(), "--pick", "20", "--answer", "Add", "--pick", "50:5", "--pick", "50:5", "Btn_AddSubtractFace");
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            Assert.False(param(doc, 20, Added).HasValue);
            Assert.Equal(new string[] { null }, faceMaterials(doc, 50));

            (doc, output) = TestFiles.Run(house(), "--pick", "20", "--answer", "Cancel", "Btn_AddSubtractFace");
            Assert.Contains("Btn_AddSubtractFace: Cancelled", output);
            Assert.Equal(new[] { "Default Wall" }, faceMaterials(doc, 20));
        }

        [Fact]
        public void AFaceHeldTwiceInOneListIsTakenOnlyFromTheHigherIdAndItsOtherFacesAndTheOtherListStay()
        {
            // the floor edge added to walls 20 and 21, each with a roof edge of its own, and subtracted from the floor itself
            const string roofEdge = "31:2:SURFACE;(0, 0, 0);1", otherRoofEdge = "31:3:SURFACE;(0, 0, 0);1";
            JObject model = house((20, Added, FloorEdge + "|" + roofEdge), (21, Added, FloorEdge + "|" + otherRoofEdge), (30, Subtracted, FloorEdge));
            // Picking wall 22 with no face picks still sorts out the face held by walls 20 and 21:
            // only the higher id loses it.
            var (doc, output) = TestFiles.Run(model, "--pick", "22", "--answer", "Add", "Btn_AddSubtractFace");
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            Assert.Equal(new[] { "30:4:SURFACE", "31:2:SURFACE" }, param(doc, 20, Added).AsString().Split('|').Select(id => id.Split(';')[0]));
            Assert.StartsWith("31:3:SURFACE;", param(doc, 21, Added).AsString());
            Assert.DoesNotContain("30:4", param(doc, 21, Added).AsString());
            // The area is measured from the remaining face, 11 m x 0.3 m = 3.3 m², and not read
            // from the ";1" stored in the list text.
            Assert.Equal(11 * 0.3, m2(doc, 21, AddedArea), 6); // the roof's 11 m x 0.3 m edge
            // The floor's Subtracted list is another list, so the same face stays there.
            Assert.Equal(FloorEdge, param(doc, 30, Subtracted).AsString());
            Assert.Equal(2.4, m2(doc, 30, SubtractedArea), 6);
        }

        [Fact]
        public void SubtractAllowsOnlyTheElementsOwnFacesFacingItsExteriorButNotTheExteriorFace()
        {
            // the wall: the floor edge facing the same way is another element's, 20:0 is the exterior face, 20:1 faces inwards
            var (doc, output) = TestFiles.Run(house(), "--pick", "20", "--answer", "Subtract", "--pick", "30:4", "--pick", "20:0", "--pick", "20:1", "Btn_AddSubtractFace");
            // Rejections are reported in pick order; "\r" is dropped so the check holds with
            // either line ending.
            Assert.Contains("  rejected 30:4\n  rejected 20:0\n  rejected 20:1\n  no pick left", output.Replace("\r", ""));
            Assert.False(param(doc, 20, Subtracted).HasValue);

            // a roof (no exterior side): its own faces that look up
            (doc, output) = TestFiles.Run(house(), "--pick", "31", "--answer", "Subtract", "--pick", "30:0", "--pick", "31:1", "--pick", "31:2", "--pick", "31:0", "Btn_AddSubtractFace");
            // The roof has no exterior side, so only its own faces that look up are accepted: 31:0
            // is the top.
            Assert.Contains("  rejected 30:0\n  rejected 31:1\n  rejected 31:2\n  picked 31:0", output.Replace("\r", ""));
            Assert.StartsWith("31:0:SURFACE;(0.000000000, 0.000000000, 1.000000000);", param(doc, 31, Subtracted).AsString());
            // The roof's top, 11 m x 9 m = 99 m².
            Assert.Equal(11 * 9, m2(doc, 31, SubtractedArea), 6);
            Assert.False(param(doc, 31, Added).HasValue);
        }

        [Fact]
        public void AFaceAddedToAnotherElementIsAskedAboutAndMovedOnYes()
        {
            JObject model = house((21, Added, FloorEdge), (21, AddedArea, 2.4));
            var (doc, output) = TestFiles.Run(model, "--pick", "20", "--answer", "Add", "--pick", "30:4", "--answer", "No", "Btn_AddSubtractFace");
            Assert.Contains("This face is already associated with another element.", output);
            Assert.Equal(FloorEdge, param(doc, 21, Added).AsString());
            Assert.False(param(doc, 20, Added).HasValue);

            (doc, output) = TestFiles.Run(model, "--pick", "20", "--answer", "Add", "--pick", "30:4", "--answer", "Yes", "Btn_AddSubtractFace");
            Assert.Contains("This face is already associated with another element.", output);
            Assert.False(param(doc, 21, Added).HasValue);
            Assert.Equal(0, m2(doc, 21, AddedArea));
            Assert.StartsWith("30:4:SURFACE;", param(doc, 20, Added).AsString());
            Assert.Equal(2.4, m2(doc, 20, AddedArea), 6);

            // held in the other list of the other element: the floor subtracts its own edge
            (doc, output) = TestFiles.Run(house((30, Subtracted, FloorEdge), (30, SubtractedArea, 2.4)), "--pick", "20", "--answer", "Add", "--pick", "30:4", "--answer", "Yes", "Btn_AddSubtractFace");
            Assert.Contains("This face is already associated with another element.", output);
            Assert.Contains("Btn_AddSubtractFace: Succeeded", output);
            Assert.False(param(doc, 30, Subtracted).HasValue);
            Assert.Equal(0, m2(doc, 30, SubtractedArea));
            Assert.StartsWith("30:4:SURFACE;", param(doc, 20, Added).AsString());
        }

        [Fact]
        public void APushCountsAnAddedFaceAsARowOfItsWallAndLeavesASubtractedFaceOut()
        {
            JObject model = house((20, Added, FloorEdge), (20, AddedArea, 2.4),
                (22, Subtracted, "22:0:SURFACE;(1.000000000, 0.000000000, 0.000000000);258.333850001033"), (22, SubtractedArea, 24));
            string phpp = (string)TestFiles.Element(model, "Project Information")["parameters"]["PHPP Filename"];
            var (doc, output) = TestFiles.Run(model, "--answer", "Yes", "--answer", "Close", "Btn_PushToPHPP");
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);

            var rows = new Dictionary<string, string>();
            using (var package = new ExcelPackage(new FileInfo(phpp)))
            {
                var sheet = package.Workbook.Worksheets["Areas"];
                // Rows of the Area zone start at 41 in PHPP 10.4 and are read down to the first
                // empty description; key is column C, value is column F and column S.
                for (int row = 41; sheet.Cells[row, 3].Text != ""; row++)
                    rows[sheet.Cells[row, 3].Text] = sheet.Cells[row, 6].Text + " #" + sheet.Cells[row, 19].Text;
            }
            Assert.Equal("24 #20", rows["Wall 000020 - Surface 1"]);
            Assert.Equal("2.4 #20", rows["Wall 000020 - Surface 2"]);
            // With its whole area subtracted, wall 22 gets no row.
            Assert.DoesNotContain(rows.Keys, k => k.StartsWith("Wall 000022"));
            Assert.Equal(6, rows.Count); // the floor, the west wall twice, the north and south walls, the roof
            Assert.Equal(26.4, m2(doc, 20, "PHPP Gross Area"), 6);
        }

        [Fact]
        public void WithoutTheToolsParametersItFailsAndInAPHLiveSyncViewItAsksFirst()
        {
            JObject model = house();
            // Matches the four tool parameters, the "Face IDs ..." lists and the "... Element
            // Faces ..." areas.
            bool tools(string name) => name.StartsWith("Face IDs") || name.Contains("Element Faces");
            model["sharedParameters"] = new JArray(model["sharedParameters"].Where(p => !tools((string)p["name"])));
            foreach (JObject values in model["elements"].Select(e => e["parameters"]).OfType<JObject>())
                values.Properties().Where(p => tools(p.Name)).ToList().ForEach(p => p.Remove());
            var (_, output) = TestFiles.Run(model, "--pick", "20", "Btn_AddSubtractFace");
            Assert.Contains("PH Live Sync needs to setup this project before using this tool.", output);
            Assert.Contains("Btn_AddSubtractFace: Failed", output);
            // The tool fails before any pick prompt.
            Assert.DoesNotContain("[PickObject", output);

            (_, output) = TestFiles.Run(house(), "--answer", "No", "--pick", "20", "Btn_InitialProjectSetup", "Btn_AddSubtractFace");
            // Only the output after setup's success is checked, so setup's own dialogs do not
            // count.
            string tool = output.Substring(output.IndexOf("Btn_InitialProjectSetup: Succeeded"));
            Assert.Contains("Would you like to change the view first?", tool);
            Assert.Contains("Btn_AddSubtractFace: Cancelled", tool);
            Assert.DoesNotContain("Select a Building Assembly", tool);
        }
    }
}
