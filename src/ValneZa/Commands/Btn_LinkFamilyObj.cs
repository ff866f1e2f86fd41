/*
 * Opens an online library page in the default browser from a button on the Downloads panel. The
 * document is neither read nor changed. Unlike the help and licence buttons, this button is gated
 * on a valid licence.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using System.Drawing;
using System.Windows;

namespace ValneZa.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class Btn_LinkFamilyObj : AbstractButton, IButtonData
    {
        public override Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            string tempAddress = "http://www.addin-home.example/revit-objects";
            System.Diagnostics.Process webpage = new System.Diagnostics.Process();
            // UseShellExecute lets the shell open the web address with the default browser,
            // instead of treating it as a program path.
            webpage.StartInfo = new System.Diagnostics.ProcessStartInfo(tempAddress)
            {
                UseShellExecute = true
            };
            webpage.Start();
            return Result.Succeeded;

        }

        public string ClassName { get; } = typeof(Btn_LinkFamilyObj).FullName;
        public string ButtonName { get; } = "phLinkFamilyObj";
        public string ButtonLabel { get; } = "Family\rObjects";
        public string PanelLabel { get; } = "Downloads";
        public Bitmap ImageSmall { get; } = ValneZa_Resources.Properties.Resources.icon_Objects_sm;
        public Bitmap ImageLarge { get; } = ValneZa_Resources.Properties.Resources.icon_Objects;
        /// <summary>
        /// True makes LoadButton attach the availability class, so Revit enables this button only
        /// when that licence check allows it.
        /// </summary>
        public bool RequiresLicense { get; } = true;
        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "Family Objects",
            Content = "Open the online library of family objects that have been designed for easy use with PH Live Sync.",
            ExpandedContent = null,
            ExpandedVideoPath = null,
            IsProgressive = false
        };
    }
}
