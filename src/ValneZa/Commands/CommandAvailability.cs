/*
 * Gates commands on licensing: commands are available only when a project is open and the static
 * IsLicensed flag is true. CheckLicense shows the license form modally.
 */
using System;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Serilog;

namespace ValneZa.Commands
{
    public class CommandAvailability : IExternalCommandAvailability
    {
        // License status
        public static bool IsLicensed { get; set; } = false;

        public static void CheckLicense()
        {
            // Show form for user license input
            try
            {
                frmLicenseCheck frm = new frmLicenseCheck();
                frm.ShowDialog();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so IsLicensed keeps whatever value it
                // had.
                Log.Fatal(ex, "Failed to check license");
            }
        }

        /// <summary>
        /// Returns false with no active document, such as when Revit shows no open project.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiApp, CategorySet selectedCategories)
        {
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            if (!(uiDoc is null) && !(uiDoc.Document is null))
            {
                return IsLicensed;
            }
            return false;
        }
    }
}
