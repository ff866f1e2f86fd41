/*
 * Opens the online user manual in the default browser from the Help panel. No document is read or
 * changed, and the button can be used without a licence.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using System.Drawing;

namespace ValneZa.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class Btn_LinkHelp : AbstractButton, IButtonData
    {
        public override Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            string tempAddress = "http://www.addin-home.example/help";
            System.Diagnostics.Process webpage = new System.Diagnostics.Process();
            // UseShellExecute hands the address to the shell, which opens it with the default
            // browser rather than running it as a program.
            webpage.StartInfo = new System.Diagnostics.ProcessStartInfo(tempAddress)
            {
                UseShellExecute = true
            };
            webpage.Start();
            return Result.Succeeded;
        }

        public string ClassName { get; } = typeof(Btn_LinkHelp).FullName;
        public string ButtonName { get; } = "phHelp";
        public string ButtonLabel { get; } = "Instructions";
        public string PanelLabel { get; } = "Help";
        public Bitmap ImageSmall { get; } = ValneZa_Resources.Properties.Resources.icon_Help_sm;
        public Bitmap ImageLarge { get; } = ValneZa_Resources.Properties.Resources.icon_Help;
        /// <summary>
        /// False leaves the button without an availability class, so the manual can still be
        /// reached while the add-in is unlicensed.
        /// </summary>
        public bool RequiresLicense { get; } = false;
        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "Instructions",
            Content = "Open the online user manual for PH Live Sync.",
            ExpandedContent = null,
            ExpandedVideoPath = null,
            IsProgressive = false
        };
    }
}
