/*
 * Shows licence status from a ribbon button. Licensed users see their licence ID and add-in
 * version, with options to edit the licence or open subscription management in the browser.
 * Unlicensed users are sent through the shared licence check dialogs instead. The button is
 * registered without licence gating, so it can be reached before activation.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using System;
using System.Diagnostics;
using System.Drawing;
using static com.softwarekey.ClientLib.InstantPLUS.Ip2LibManaged;

namespace ValneZa.Commands
{
    /// <summary>
    /// Revit requires a transaction mode on external commands. Manual means any document change
    /// would need an explicitly started Transaction, and this command makes none.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_LicenseDialog : AbstractButton, IButtonData
    {
        /// <summary>
        /// Registers the button by passing a fresh instance as the IButtonData, whose properties
        /// supply the tab, panel, labels, images and tooltip.
        /// </summary>
        public static void LoadButton(UIControlledApplication application)
        {
            var InfoButton = new Btn_LicenseDialog();
            AbstractButton.LoadButton(application, InfoButton);
        }

        public override Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            // Check if the app is licensed
            if (CommandAvailability.IsLicensed)
            {
                // Get info to show, which includes the License ID and current sync version
                int licenseID = 0;
                // licenseID starts at 0 and is filled in by the licensing call through the ref.
                WR_GetLicenseID(ref licenseID);
                var revitExe = Hdl_FilesIO.GetValneZaVersion();
                // Only the third item of the returned tuple is shown, as the version text.
                string syncVersion = revitExe.Item3;

                TaskDialog dialog = new TaskDialog("License Information")
                {
                    MainInstruction = "Your PH Live Sync license is activated.\r\n\r\n"
                    + string.Format("License ID: {0}\r\n", licenseID)
                    + "PH Live Sync Version: " + syncVersion,
                    TitleAutoPrefix = false
                };
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Edit License Info");
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Open Subscription Management");
                dialog.CommonButtons = TaskDialogCommonButtons.Close;


                // Pop Dialog and allow option to edit license info
                TaskDialogResult dialogResults = dialog.Show();

                // Results not matched by these cases fall through to Succeeded. Close is the only
                // common button, and it returns Cancelled.
                switch (dialogResults)
                {
                    case TaskDialogResult.CommandLink1:
                        // The main window handle of the running Revit process is handed to the
                        // activation call along with its fixed arguments.
                        System.IntPtr handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                        WR_Activate(0, 1, 0, handle);
                        break;
                    case TaskDialogResult.CommandLink2:
                        string tempAddress2 = "https://store.addin-home.example/account"; //Manage Subscriptions
                        System.Diagnostics.Process webpage2 = new System.Diagnostics.Process();
                        // UseShellExecute makes the shell open the address with its default
                        // handler, rather than treating it as a program to run.
                        webpage2.StartInfo = new System.Diagnostics.ProcessStartInfo(tempAddress2)
                        {
                            UseShellExecute = true
                        };
                        webpage2.Start();
                        // Dispose releases only this Process object, and the opened browser keeps
                        // running.
                        webpage2.Dispose();
                        break;
                    case TaskDialogResult.Close:
                        return Result.Cancelled;
                }
            }
            else
            {
                // Use standard availability check to pop up the activation and/or expiration notice dialog windows
                CommandAvailability.CheckLicense();
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Full type name that Revit combines with AssemblyName to create this command when the
        /// button is clicked.
        /// </summary>
        public string ClassName { get; } = typeof(Btn_LicenseDialog).FullName;
        public string ButtonName { get; } = "phLicense";
        /// <summary>
        /// The \r splits the label across two lines on the ribbon button.
        /// </summary>
        public string ButtonLabel { get; } = "License\rInformation";
        public string PanelLabel { get; } = "Licensing";
        public Bitmap ImageSmall { get; } = ValneZa_Resources.Properties.Resources.icon_License_sm;
        public Bitmap ImageLarge { get; } = ValneZa_Resources.Properties.Resources.icon_License;
        /// <summary>
        /// False means LoadButton attaches no availability class, so the button works before a
        /// licence is activated.
        /// </summary>
        public bool RequiresLicense { get; } = false;
        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "License Check",
            Content = "Activate your license for PH Live Sync.",
            ExpandedContent = null,
            ExpandedVideoPath = null,
            IsProgressive = false
        };
    }
}
