using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

// the add-in keeps state in statics (dialog answers, "do not show again", the licence flag), as in Revit: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneZa.Tests
{
    /// <summary>Models and workbooks for the tests, and the host run on them.</summary>
    public static class TestFiles
    {
        /// <summary>
        /// Resolves the PHPP folder and house.json beside the test assembly, so the tests do not
        /// depend on the working directory.
        /// </summary>
        private static readonly string here = Path.GetDirectoryName(typeof(TestFiles).Assembly.Location);

        public static string NewDir()
        {
            // A new GUID-named folder for every call, so no two runs share a model, workbook or
            // backup.
            string dir = Path.Combine(Path.GetTempPath(), "phls-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A fresh copy of a stand-in PHPP (in its own folder, so its .bak is its own).</summary>
        public static string CopyPhpp(string version)
        {
            string path = Path.Combine(NewDir(), "phpp.xlsx");
            File.Copy(Path.Combine(here, "PHPP", $"PHPP_{version}_EN.xlsx"), path);
            return path;
        }

        public static string MakeWorkbook(params (string Sheet, string Cell, string Text)[] cells)
        {
            string path = Path.Combine(NewDir(), "book.xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                foreach (var c in cells)
                {
                    // The sheet indexer gives null for a missing name; cells naming the same sheet
                    // reuse it rather than adding a duplicate.
                    var sheet = package.Workbook.Worksheets[c.Sheet] ?? package.Workbook.Worksheets.Add(c.Sheet);
                    sheet.Cells[c.Cell].Value = c.Text;
                }
                package.Save();
            }
            return path;
        }

        public static string Cell(string phpp, string sheet, string cell)
        {
            using (var package = new ExcelPackage(new FileInfo(phpp)))
            {
                // Text is the displayed string, so an empty cell reads as "".
                return package.Workbook.Worksheets[sheet].Cells[cell].Text;
            }
        }

        /// <summary>The example building of the README, its PHPP Filename pointing at the given file.</summary>
        public static JObject House(string phpp)
        {
            var model = JObject.Parse(File.ReadAllText(Path.Combine(here, "house.json")));
            Element(model, "Project Information")["parameters"]["PHPP Filename"] = phpp;
            return model;
        }

        public static JObject Element(JObject model, string category, int? id = null)
        {
            // First throws when nothing matches; with no id the first element of the category is
            // taken.
            return model["elements"].Cast<JObject>().First(e => (string)e["category"] == category && (id == null || (int)e["id"] == id));
        }

        /// <summary>Runs the host on the model with the given arguments; returns the document after the commands and what was printed.</summary>
        public static (Document Doc, string Output) Run(JObject model, params string[] args)
        {
            string path = Path.Combine(NewDir(), "model.json");
            File.WriteAllText(path, model.ToString());
            var output = new StringWriter();
            // The model path always comes first, then the arguments in the order given.
            var doc = RevitHost.Program.Run(new[] { path }.Concat(args).ToArray(), output);
            return (doc, output.ToString());
        }
    }
}
