/*
 * Tests the add-in's start-up log, the licence gate on commands, the licence dialog and the two
 * link buttons, several of them by steering the host through environment variables. Each change to
 * XDG_DATA_HOME, PATH or the static CommandAvailability.IsLicensed is made inside try and undone
 * in finally. Environment variables and statics are process-wide and outlive the test, so later
 * tests must see the original values. The link test stands scripts in for the system opener and
 * polls for what they record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.Commands;
using Xunit;

namespace ValneZa.Tests
{
    /// <summary>The add-in's start and log file, the licence gate and the License Information dialog, and the link buttons.</summary>
    [Collection("Host")]
    public class StartAndLicenseTests
    {
        [Fact]
        public void StartLogsToItsFileEveryButtonOfferedAndTheErrorsCommandsLog()
        {
            // the log folder is in the user's local application data (XDG_DATA_HOME under Mono): a new one, so the file is this run's
            string data = TestFiles.NewDir(), xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), missing = Path.Combine(data, "dates.txt");
            string output, logFolder;
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                // LogFolder is read while the variable points at the new folder, so the assertions
                // below look at this run's folder.
                logFolder = Hdl_FilesIO.LogFolder;
                output = TestFiles.Run(TestFiles.House(""), "--open", missing, "Btn_PerezSplit").Output;
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            }

            Assert.StartsWith(data, logFolder);
            Assert.Contains("ValneZa.App.OnStartup: Succeeded", output);
            Assert.Contains("Btn_PerezSplit: Failed", output);
            // Single requires exactly one matching log file in the fresh folder.
            string log = File.ReadAllText(Directory.GetFiles(logFolder, "PHLiveSync_*.log").Single());
            Assert.Contains("PH Live Sync " + Hdl_FilesIO.GetValneZaVersion().Version + " starting", log);
            // under Mono each button's ribbon image (WPF) fails to load, and says so
            Type[] types;
            try { types = typeof(App).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; } // frmSelectFile, a WPF window, does not load under Mono
            // Every concrete IButtonData type is a button the add-in offers, and each one is
            // instantiated to get its ButtonName.
            var buttons = types.Where(t => t != null && typeof(IButtonData).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Assert.Contains(typeof(Btn_PullFromPHPP), buttons);
            foreach (Type type in buttons)
                Assert.Contains("Could not load the '" + ((IButtonData)Activator.CreateInstance(type)).ButtonName + "' button", log);
            // The dates file was never created, so both the Perez Split failure and the missing
            // path reach the log.
            Assert.Contains("Failed to run perezSplit", log);
            Assert.Contains(missing, log);
        }

        [Fact]
        public void CommandsAreUnavailableWithoutALicenceAndWithoutADocument()
        {
            string model = Path.Combine(TestFiles.NewDir(), "model.json");
            File.WriteAllText(model, TestFiles.House("").ToString());
            var withDocument = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            withDocument.OpenAndActivateDocument(model);
            var withoutDocument = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            var gate = new CommandAvailability();

            Assert.False(CommandAvailability.IsLicensed);
            Assert.False(gate.IsCommandAvailable(withDocument, new CategorySet()));
            try
            {
                // IsLicensed is static, so it is reset in finally for the tests that follow.
                CommandAvailability.IsLicensed = true;
                Assert.True(gate.IsCommandAvailable(withDocument, new CategorySet()));
                // A licence alone is not enough without an open document.
                Assert.False(gate.IsCommandAvailable(withoutDocument, new CategorySet()));
            }
            finally
            {
                CommandAvailability.IsLicensed = false;
            }
        }

        [Fact]
        public void LicenseDialogWithoutALicenceReportsTheRefusedActivation()
        {
            string output = TestFiles.Run(TestFiles.House(""), "--answer", "Activate", "Btn_LicenseDialog").Output;

            int asked = output.IndexOf("No active PH Live Sync license was found.");
            // Comparing IndexOf positions checks the order: the dialog title, then the question,
            // then the echoed Activate choice before the refusal.
            Assert.True(asked > output.IndexOf("[PH Live Sync License]"));
            Assert.True(output.IndexOf("The activation was refused", asked) > output.IndexOf("-> Activate", asked));
            Assert.Contains("Btn_LicenseDialog: Succeeded", output);
            Assert.False(CommandAvailability.IsLicensed);
        }

        [Fact]
        public void LinkButtonsHandTheirAddressesToTheShell()
        {
            // Mono 6.8 finds xdg-open but never runs it (mono/mono#19836); its shell start first runs the address itself as a
            // program found on PATH, so a script at <dir>/http:/host/path stands in for the opener and records what it was given
            string dir = TestFiles.NewDir(), opened = Path.Combine(dir, "opened.txt");
            foreach (string page in new[] { "help", "revit-objects" })
            {
                // The script's path mirrors the address, so looking the address up as a program
                // under dir finds this file.
                string script = Path.Combine(dir, "http:", "www.addin-home.example", page);
                Directory.CreateDirectory(Path.GetDirectoryName(script));
                // The script appends $0, the path it was started as, to opened.txt.
                File.WriteAllText(script, "#!/bin/sh\necho \"$0\" >> '" + opened + "'\n");
                Process.Start(new ProcessStartInfo("chmod", "+x '" + script + "'") { UseShellExecute = false }).WaitForExit();
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            string output;
            try
            {
                // Putting dir first on PATH makes the addresses resolve to the scripts.
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
                output = TestFiles.Run(TestFiles.House(""), "Btn_LinkHelp", "Btn_LinkFamilyObj").Output;
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Contains("Btn_LinkHelp: Succeeded", output);
            Assert.Contains("Btn_LinkFamilyObj: Succeeded", output);
            // The scripts run in their own processes, so the test polls up to 50 × 100 ms, five
            // seconds, for both lines.
            for (int i = 0; i < 50 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(100);
            var addresses = File.ReadAllLines(opened).Select(l => l.Substring(dir.Length + 1)).OrderBy(a => a);
            Assert.Equal(new[] { "http://www.addin-home.example/help", "http://www.addin-home.example/revit-objects" }, addresses);
        }
    }
}
