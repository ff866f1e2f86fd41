#region Imports
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using ValneZa_Resources.Properties;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
#endregion

namespace ValneZa.Commands {

    /// <summary>
    /// Manual mode means this command must open its own transaction, done just before the writes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_PullFromPHPP : AbstractButton, IButtonData {
        #region Public Properties
        public string ClassName { get; } = typeof(Btn_PullFromPHPP).FullName;
        #endregion

        #region IButtonData Implementation
        public string ButtonName { get; } = "phPullFromPHPP";
        public string ButtonLabel { get; } = "Pull Data\rfrom PHPP";
        public string PanelLabel { get; } = "PH Live Sync";
        public bool RequiresLicense { get; } = true;
        public Bitmap ImageSmall { get; } = Resources.icon_SyncPull_sm;
        public Bitmap ImageLarge { get; } = Resources.icon_SyncPull;
        public ToolTipData ToolTip { get; } = new ToolTipData {
            Title = "Pull Data from PHPP",
            Content = "Pulls the PHPP results (such as radiation gains) into the BIM.",
            ExpandedContent = "The values are written to the parameters of the elements whose Element ID stands in the PHPP rows.",
            ExpandedVideoPath = null,
            IsProgressive = true
        };
        #endregion

        #region Execution Method
        /// <inheritdoc/>
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                return ExecutePull(commandData.Application.ActiveUIDocument.Document, this);
            } catch (Exception ex) {
                Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
                return Result.Failed;
            }
        }
        #endregion

        #region Custom Public Methods
        public static Result ExecutePull(Document doc, AbstractButton callingButton) {
            if (!syncCheckPasses(doc)) {
                return Result.Failed;
            }

            string phppName = Hdl_Parameters.GetAsString(doc.ProjectInformation, "PHPP Filename");
            PHDataSync dataSync = PHDataSync.GetDataSyncInstance(Hdl_FilesIO.ParameterDataFile, phppName);
            if (dataSync == null) {
                Hdl_Notifications.ShowError("Could not execute pull from PHPP.");
                return Result.Failed;
            }

            var outputParams = dataSync.Parameters.Where(param => param.PushesToRevit && param.IsValidInExcel).ToList();
            // Aborts before reading any cell if a target parameter is absent, so no pull is ever
            // partly applied.
            if (Hdl_Parameters.MissingFromDocument(doc, outputParams)) {
                Hdl_Notifications.ShowParameterMismatchError();
                return Result.Failed;
            }

            int projectInfoId = Hdl_RvtDeprecation.IntFromElementId(doc.ProjectInformation.Id);
            foreach (var p in outputParams) {
                if (p.IsSingleCell) {
                    // A single-cell value belongs to the project information element and is
                    // labelled with the parameter name instead of a row.
                    p.AddEntry(readCell(dataSync, p, p.ExcelStartRow), projectInfoId, p.Name, true);
                    continue;
                }
                // the zone's Id Column ties each row to its element; rows are read in order, so an element's first face row comes first
                for (int row = p.ExcelStartRow; row <= p.ExcelEndRow; row++) {
                    string id = dataSync.PHPPFile.GetCellData(p.ExcelWorksheet, p.InputZone.IdColumn, row);
                    // Rows whose Id cell is not an integer, such as blank or heading rows, are
                    // skipped without a warning.
                    if (int.TryParse(id, out int elementId)) {
                        p.AddEntry(readCell(dataSync, p, row), elementId, $"Row {row}", true);
                    }
                }
                // Cancellation is checked once per parameter, after all its rows are read, and
                // returns before any transaction opens, so nothing is written.
                if (callingButton.CommandCancelled) { return Result.Cancelled; }
            }

            // Writes start only after every value has been read, so a cancel or a read failure
            // leaves the model untouched; an exception before Commit disposes the transaction
            // uncommitted, which rolls it back.
            using (Transaction t = new Transaction(doc)) {
                t.Start("Pull PHPP Parameters");
                foreach (var p in outputParams) {
                    Hdl_Parameters.SetParamValue(p.GetConsolidatedParameters(), doc, true, out _);
                }
                t.Commit();
            }

            // Warnings are shown only after a successful commit.
            Hdl_Notifications.ShowWarnings(outputParams);
            return Result.Succeeded;
        }
        #endregion

        #region Custom Private Methods
        private static string readCell(PHDataSync dataSync, PHParameter p, int row) {
            return dataSync.PHPPFile.GetCellData(p.ExcelWorksheet, p.ExcelColumnNumber, row, false, p.ConvertToPercentage);
        }
        #endregion
    }
}
