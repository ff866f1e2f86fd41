using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>Initial Project Setup: parameters, family, schedules, views and materials on a model not yet set up.</summary>
    [Collection("Host")]
    public class InitialProjectSetupTests
    {
        /// <summary>
        /// Shared by all tests; read only from the parameter data file.
        /// </summary>
        private static readonly PHDataSync sync = new PHDataSync(Hdl_FilesIO.ParameterDataFile);

        /// <summary>
        /// Takes the first entry with a GUID, so the parameters kept in the model carry the same
        /// GUIDs as the file.
        /// </summary>
        public static Guid FileGuid(string name) => sync.Parameters.First(p => p.Name == name && p.ParameterGuid != Guid.Empty).ParameterGuid;

        /// <summary>The example building without PH Live Sync parameters, family and thermal bridge, but the shared parameters kept (with the file's GUIDs).</summary>
        public static JObject BareHouse(string phpp, params string[] keep)
        {
            JObject model = TestFiles.House(phpp);
            model.Remove("families");
            var shared = model["sharedParameters"].Cast<JObject>().Where(p => keep.Contains((string)p["name"])).ToList();
            // With the file's GUIDs, setup finds these parameters already present and skips them.
            shared.ForEach(p => p["guid"] = FileGuid((string)p["name"]).ToString());
            model["sharedParameters"] = new JArray(shared);
            // Drops the Generic Models elements, which takes out the thermal bridge box.
            model["elements"] = new JArray(model["elements"].Cast<JObject>().Where(e => (string)e["category"] != "Generic Models"));
            foreach (JObject values in model["elements"].Select(e => e["parameters"]).OfType<JObject>())
                foreach (JProperty p in values.Properties().Where(p => p.Name.StartsWith("PHPP") && !keep.Contains(p.Name)).ToList())
                    p.Remove();
            return model;
        }

        private static T[] all<T>(Document doc) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToArray();

        [Fact]
        public void SetupCreatesParametersFamilySchedulesViewsAndMaterialsThenASecondRunNothing()
        {
            var (doc, output) = TestFiles.Run(BareHouse(TestFiles.CopyPhpp("10.4")), "Btn_InitialProjectSetup", "Btn_InitialProjectSetup");
            string[] runs = output.Split(new[] { "Btn_InitialProjectSetup: Succeeded" }, StringSplitOptions.None);
            // Two successful runs split the output into three pieces.
            Assert.Equal(3, runs.Length);
            var created = sync.GetSharedParametersCategories();
            Assert.Equal(28, created.Count);
            // The 28 parameters of the file, none of them failing.
            Assert.Contains("created 28 of the 28 parameters", runs[0]);
            Assert.DoesNotContain("failed to create", runs[0]);

            foreach (var p in sync.GetParameterDefinitions())
            {
                var element = SharedParameterElement.Lookup(doc, p.ParameterGuid);
                Assert.True(element != null, p.Name + " was not created");
                InternalDefinition definition = element.GetDefinition();
                Assert.Equal(p.Name, definition.Name);
                Assert.Equal(p.ValueType, Hdl_Conversions.ParameterDataTypeFromForgeId(definition.GetDataType().TypeId));
                Assert.Equal(("Energy Analysis", GroupTypeId.EnergyAnalysis.TypeId), (p.ParameterGroup, definition.GetGroupTypeId().TypeId));
                // Every parameter is bound per instance, to exactly the categories the file lists
                // for it.
                var binding = Assert.IsType<InstanceBinding>(doc.ParameterBindings[definition]);
                Assert.Equal(created[p.Name].OrderBy(c => c), binding.Categories.Select(c => c.Name).OrderBy(c => c));
            }
            // The wall carries the parameter only once.
            Assert.Single(doc.GetElement(new ElementId(20L)).GetParameters("PHPP Gross Area"));

            Family family = all<Family>(doc).Single(f => f.Name.Contains("Linear Thermal Bridge"));
            Assert.Equal(new[] { "Ambient", "Floor Slab / Basement Ceiling", "Perimeter" },
                family.GetFamilySymbolIds().Select(id => doc.GetElement(id).Name).OrderBy(n => n));
            var template = JObject.Parse(File.ReadAllText(Hdl_FilesIO.ScheduleTemplateFile))["elements"].Select(e => (string)e["name"]);
            Assert.Equal(template.OrderBy(n => n), all<ViewSchedule>(doc).Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(8, template.Count());

            var views = all<View3D>(doc).Where(v => v.Name.StartsWith("PH Live Sync - ")).ToDictionary(v => v.Name);
            Assert.Equal(4, views.Count);
            // Every PH Live Sync view has a background set.
            Assert.All(views.Values, v => Assert.NotNull(v.GetBackground()));
            string filters(string view) => string.Join(", ", views[view].GetFilters().Select(id => doc.GetElement(id).Name));
            // Filters are compared in the order they were applied to the view.
            Assert.Equal("PHPP EnerPHit Exemption, PHPP Comfort Exemption, PHPP Synced Doors with U Values, PHPP Synced Windows & Doors, "
                + "PHPP Synced Building Elements, PHPP Thermal Bridges - Perimeter, PHPP Thermal Bridges - Ambient, "
                + "PHPP Thermal Bridges - Floor Slab / Basement Ceiling, PHPP Non-Synched Items", filters("PH Live Sync - Synched Elements"));
            Assert.Equal(3, views["PH Live Sync - Building Elements With Other Face Areas Associated"].GetFilters().Count);
            Assert.Contains("PHPP Radiation Gains less than -30 kWh/a", filters("PH Live Sync - Radiation Gains (Heating Period)"));
            Assert.Contains("PHPP Radiation Loads less than -30 kWh/a", filters("PH Live Sync - Radiation Loads (Cooling Period)"));
            // Setup leaves this view active, which the face tool then asks about.
            Assert.Equal("PH Live Sync - Synched Elements", doc.ActiveView.Name);

            var materials = all<Material>(doc).Where(m => m.Name.StartsWith("PHLS")).ToDictionary(m => m.Name, m => (m.Color.Red, m.Color.Green, m.Color.Blue));
            Assert.Equal(((byte)34, (byte)167, (byte)240), materials["PHLS Light Blue"]);
            Assert.Equal(((byte)0, (byte)103, (byte)176), materials["PHLS Dark Blue"]);

            // the second run: nothing new, and it says so
            Assert.Contains("created 0 of the 28 parameters", runs[1]);
            Assert.Contains("skipped creating 28 that already exist", runs[1]);
            Assert.DoesNotContain("[TaskDialog] Success", runs[1]);
            Assert.Equal(8, all<ViewSchedule>(doc).Length);
            Assert.Single(all<Family>(doc), f => f.Name.Contains("Linear Thermal Bridge"));
            Assert.Equal(2, all<Material>(doc).Count(m => m.Name.StartsWith("PHLS")));
            Assert.Equal(4, all<View3D>(doc).Count(v => v.Name.StartsWith("PH Live Sync - ")));
        }

        [Fact]
        public void WithoutTheFamilyFileTheThermalBridgeFiltersAreLeftOutOfAViewThatGetsItsOtherFilters()
        {
            string family = Hdl_FilesIO.ThermalBridgeFamilyFile;
            // The family file is moved aside; finally moves it back so later tests in the
            // collection find it.
            File.Move(family, family + ".away");
            try
            {
                var (doc, output) = TestFiles.Run(BareHouse(TestFiles.CopyPhpp("10.4")), "Btn_InitialProjectSetup");
                Assert.Contains("Could not load the Linear Thermal Bridge family into the project.", output);
                // Without the family the thermal bridge filters cannot be built, but the view is
                // still made with its six other filters.
                Assert.Contains("Could not create all filter rules for the 'PHPP Thermal Bridges - Perimeter' view filter.", output);
                Assert.DoesNotContain("Could not create a 3D View", output);
                Assert.Contains("Btn_InitialProjectSetup: Succeeded", output);
                View3D view = all<View3D>(doc).Single(v => v.Name == "PH Live Sync - Synched Elements");
                Assert.Equal("PHPP EnerPHit Exemption, PHPP Comfort Exemption, PHPP Synced Doors with U Values, PHPP Synced Windows & Doors, "
                    + "PHPP Synced Building Elements, PHPP Non-Synched Items", string.Join(", ", view.GetFilters().Select(id => doc.GetElement(id).Name)));
            }
            finally
            {
                File.Move(family + ".away", family);
            }
        }

        [Fact]
        public void AnOutdatedParameterIsAskedAboutNoCancelsYesDeletesAndRecreatesIt()
        {
            JObject model = BareHouse(TestFiles.CopyPhpp("10.4"));
            Guid guid = FileGuid("PHPP Gross Area");
            // An old parameter under the file's GUID, but with another name and type.
            model["sharedParameters"] = JArray.Parse("[{'name': 'PHPP Gross Area (old)', 'type': 'TEXT', 'categories': ['Walls'], 'guid': '" + guid + "'}]");

            var (doc, output) = TestFiles.Run(model, "--answer", "No", "Btn_InitialProjectSetup");
            Assert.Contains("Delete invalid parameter?", output);
            Assert.Contains("\"PHPP Gross Area (old)\" of type \"TEXT\"", output);
            Assert.Contains("Btn_InitialProjectSetup: Cancelled", output);
            Assert.Equal("PHPP Gross Area (old)", SharedParameterElement.Lookup(doc, guid).Name);
            // "No" cancels before any other parameter is created.
            Assert.Null(SharedParameterElement.Lookup(doc, FileGuid("PHPP Sync")));

            (doc, output) = TestFiles.Run(model, "--answer", "Yes", "Btn_InitialProjectSetup");
            Assert.Contains("Btn_InitialProjectSetup: Succeeded", output);
            Assert.Contains("created 28 of the 28 parameters", output);
            var recreated = SharedParameterElement.Lookup(doc, guid).GetDefinition();
            Assert.Equal(("PHPP Gross Area", "AREA"), (recreated.Name, Hdl_Conversions.ParameterDataTypeFromForgeId(recreated.GetDataType().TypeId)));
            // "Yes" deletes the old parameter, so the wall no longer carries it.
            Assert.Empty(doc.GetElement(new ElementId(20L)).GetParameters("PHPP Gross Area (old)"));
        }

        [Fact]
        public void AfterSetupThePushFindsNoParameterMissing()
        {
            string phpp = TestFiles.CopyPhpp("10.4");
            // Keeps "PHPP Sync" and "PHPP Filename", so setup creates only 26 of the 28.
            JObject model = BareHouse(phpp, "PHPP Sync", "PHPP Filename");
            var (_, before) = TestFiles.Run(model, "--answer", "Yes", "Btn_PushToPHPP");
            Assert.Contains("There are PHPP parameters missing from this document.", before);
            Assert.Contains("Btn_PushToPHPP: Failed", before);

            var (_, output) = TestFiles.Run(model, "--answer", "Yes", "--answer", "Close", "Btn_InitialProjectSetup", "Btn_PushToPHPP");
            Assert.Contains("created 26 of the 28 parameters", output);
            Assert.DoesNotContain("parameters missing", output);
            Assert.Contains("Btn_PushToPHPP: Succeeded", output);
            // In PHPP 10.4 the zone starts at 41 with the floor, so wall 20 lands on row 42: 8 m x
            // 3 m = 24 m².
            Assert.Equal(("Wall 000020", "24"), (TestFiles.Cell(phpp, "Areas", "C42"), TestFiles.Cell(phpp, "Areas", "F42"))); // 8 m x 3 m
        }
    }
}
