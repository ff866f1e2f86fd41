using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using Serilog;
using System;

namespace ValneZa.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class Btn_SettingsFile : AbstractButton, IButtonData
    {
        public override Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            // Any exception from the pick, pull or push chain is logged, shown to the user and
            // turned into Failed, so it never escapes to Revit.
            try
            {
                return ExecutePickFile(commandData.Application.ActiveUIDocument.Document, this);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to run {ButtonName}", this.ButtonName);
                Hdl_Notifications.ShowExecutionError(this.ButtonName, e);
                return Result.Failed;
            }
        }

        // ExecutePickFile is seperate so that it can be re-used by the Welcome Screen
        public static Result ExecutePickFile(Document doc, AbstractButton callingButton)
        {
            // Verify that the required PHPP file parameter exists in this document
            if (!Hdl_Parameters.ParameterExists(doc, "PHPP Filename"))
            {
                // Stop before the dialog opens, because the chosen path could not be stored
                // without this parameter.
                AppFunctions.Hdl_Notifications.ShowError("The required parameter 'PHPP Filename' has not been created yet.\r\n" +
                    "Please use the 'Initial Project Setup' button to automatically create it.");
                return Result.Failed;
            }

            // Show the frmSelectFile for the user to either select a file or cancel
            frmSelectFile selectWindow = new frmSelectFile(false, false);
            selectWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // Check if a path exists for the doc being worked on, and update the TextBox to it
            string selection = Hdl_Parameters.GetAsString(doc.ProjectInformation, "PHPP Filename");
            // Only a stored non-null value is prefilled; otherwise the text box keeps its default.
            if (selection != null)
            {
                selectWindow.tbxFilename.Text = selection;
            }

            // Show the form as a dialog window
            selectWindow.ShowDialog();
            // A false DialogResult means the user backed out, so nothing is saved, pulled or
            // pushed.
            if (selectWindow.DialogResult == false)
            {
                return Result.Cancelled;
            }
            selection = selectWindow.getSelectedFile();
            // A null PHPPFile means the file could not be opened or loaded, and PHPPFileStatus
            // holds the reason.
            PHDataSync phpp = new PHDataSync(Hdl_FilesIO.ParameterDataFile, selection);

            // Verify that the PHDataSync class was able to open the file and load the worksheets properly. Then display results to the user.
            if (phpp.PHPPFile == null)
            {
                Hdl_Notifications.ShowError(phpp.PHPPFileStatus, true);
                return Result.Failed;
            }
            else if (phpp.PHPPFile.IsReadOnly)
            {
                // Read-only is only a warning: the path is still saved and the pull and push still
                // run.
                Hdl_Notifications.ShowWarning("The selected PHPP file is set as 'Read-Only'. You will not be able to 'Push' any data to this file.\r\n" +
                            "Please change the file properties and try again.");
            }

            // Save the PHPP filepath to the Revit project, so that it is saved in the settings and loads automatically next time
            ProjectInfo projInfo = doc.ProjectInformation;
            // An empty selection skips saving the path but still continues on to the pull and
            // push.
            if (projInfo != null && !String.IsNullOrEmpty(selection))
            {
                // With TransactionMode.Manual the command must open its own transaction before
                // Revit allows the parameter change.
                using (Transaction transaction = new Transaction(doc))
                {
                    transaction.Start("Update PHPP Filepath parameter");

                    if (Hdl_Parameters.SetParamValue(projInfo, "PHPP Filename", selection, true))
                    {
                        Hdl_Notifications.ShowSuccess(phpp.PHPPFileStatus + "\r\n\r\n"
                            + "PH Live Sync has saved the PHPP file name you have selected to the 'PHPP Filename' parameter, "
                            + "which can be found in the project under 'Project Information.'");

                    }
                    // The commit runs even if SetParamValue returns false; only the success
                    // message depends on that result.
                    transaction.Commit();
                }
            }

            // Run the PULL and PUSH via their helper methods so other commands can run this "subset" of the sync function without the UI elements
            Result pullSuccess = Btn_PullFromPHPP.ExecutePull(doc, callingButton);
            // The push runs only after a successful pull. A Cancelled or Failed pull result is
            // passed straight back.
            if (pullSuccess != Result.Succeeded) return pullSuccess;

            return Btn_PushToPHPP.ExecutePush(doc, callingButton);
        }

        public string ClassName { get; } = typeof(Btn_SettingsFile).FullName;
        public string ButtonName { get; } = "phSettingsFile";
        public string ButtonLabel { get; } = "Select\rPHPP File";
        public string PanelLabel { get; } = "Settings";
        public System.Drawing.Bitmap ImageSmall { get; } = ValneZa_Resources.Properties.Resources.icon_SelectFile_sm;
        public System.Drawing.Bitmap ImageLarge { get; } = ValneZa_Resources.Properties.Resources.icon_SelectFile;
        public bool RequiresLicense { get; } = true;
        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "Select PHPP File",
            Content = "Select the PHPP file that you would like to Sync with.",
            ExpandedContent = "Note: Any existing data within the Areas, Windows, and Shading Worksheets within the PHPP file will be overwritten with the current BIM data. " +
                "\r\n\r\nFor best results, cells that should no longer be updated within PHPP will be colour coded and locked so that they can only be updated " +
                "by changing the BIM and re-syncing. (Examples: Floor areas, or Window quantities, or a Wall's Deviation from North.)\r\n\r\n" +
                "The File Name and Path will be stored in the Project Information under the 'PHPP Filename' parameter for reference.",
            ExpandedVideoPath = null,
            IsProgressive = true
        };
    }
}
