/*
 * Ribbon command that restores the PHPP workbook linked to the model from its backup copy. It
 * reads the "PHPP Filename" parameter from Project Information and derives the backup path by
 * appending ".bak". It stops with an error if no filename is set or no backup file exists.
 * Otherwise it asks for confirmation and then hands the backup path to Hdl_FilesIO.RestoreBackup,
 * whose boolean result decides between Succeeded and a "Restore failed." error.
 */
using System;
using System.IO;
using System.Drawing;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using ValneZa.AppFunctions;
using ValneZa_Resources.Properties;

namespace ValneZa.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class Btn_UndoLastPush : AbstractButton, IButtonData
    {
        // Class Info
        public String ClassName { get; } = typeof(Btn_UndoLastPush).FullName;

        // Button Info
        public String ButtonName { get; } = "phUndoLastPush";
        public String ButtonLabel { get; } = "Undo Last\rPush to PHPP";
        public String PanelLabel { get; } = "PH Live Sync";
        /// <summary>
        /// Unlike the testing buttons, this one is flagged as needing a license.
        /// </summary>
        public bool RequiresLicense { get; } = true;

        // Images
        public Bitmap ImageSmall { get; } = Resources.icon_Undo_sm;
        public Bitmap ImageLarge { get; } = Resources.icon_Undo;

        // Tooltip
        public AbstractButton.ToolTipData ToolTip { get; } = new AbstractButton.ToolTipData
        {
            Title = "Undo Last Push to PHPP",
            Content = "Undo the last Push to the PHPP file.",
            ExpandedContent = "The PHPP file will be restored from a backup file that was automatically created before the last Push completed.",
            ExpandedVideoPath = null,
            IsProgressive = true
        };

        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            // Check if filename is already set
            String phppFilePath = Hdl_Parameters.GetAsString(uiDoc.Document.ProjectInformation, "PHPP Filename");
            // An empty or missing parameter means no workbook is linked, so there is nothing to
            // restore.
            if (String.IsNullOrEmpty(phppFilePath))
            {
                Hdl_Notifications.ShowError("No PHPP file has been set for this model.");
                return Result.Failed;
            }

            // Backup file path
            string phppBackupFilePath = phppFilePath + ".bak";

            // Check if backup file exists
            if (!File.Exists(phppBackupFilePath))
            {
                // For example, a linked "house.xlsx" expects its backup at "house.xlsx.bak" in the
                // same folder; if that file is absent the command stops here.
                Hdl_Notifications.ShowError("No backup exists for the PHPP file.");
                return Result.Failed;
            }

            // The file is replaced only after the user confirms; declining returns Cancelled and
            // leaves both files untouched.
            if (Hdl_Notifications.AskUser(
                "Restore last PHPP file backup?",
                "This will completely replace the PHPP file with the contents from the backup file. This cannot be undone." + "\r\n" + "Continue?",
                true))
            {
                // Launch restore
                if (Hdl_FilesIO.RestoreBackup(phppBackupFilePath))
                {
                    return Result.Succeeded;
                }
                else
                {
                    Hdl_Notifications.ShowError("Restore failed.", true);
                    return Result.Failed;
                }
            }
            else
            {
                return Result.Cancelled;
            }
        }
    }
}
