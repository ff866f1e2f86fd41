/*
 * Pushes Revit model data into a PHPP spreadsheet as a ribbon command, and the static ExecutePush
 * is also run by the settings-file button. ExecutePush checks the sync setup and can offer to
 * miter wall joins. It then gathers the elements that are in scope through their 'PHPP Sync' flag
 * or a host/insert relationship, and wraps them in PH_* element objects. Parameter entries are
 * indexed per input zone and populated, the columns are written, and the workbook is backed up and
 * saved. Computed values are then written back to Revit parameters in a transaction. Helper call
 * order matters because openings and project info consume the element lists built before them, and
 * cancellation is polled through the calling button's CommandCancelled flag between stages.
 */
#region Imports
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValneZa.AppFunctions;
using ValneZa_Resources;
using ValneZa_Resources.Properties;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
#endregion

namespace ValneZa.Commands {

    /// <summary>
    /// Manual transaction mode lets ExecutePush open and commit its own Revit transactions; the
    /// class supplies both the command entry point and the ribbon button metadata exposed through
    /// IButtonData.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_PushToPHPP : AbstractButton, IButtonData {
        #region Public Properties
        public string ClassName { get; } = typeof(Btn_PushToPHPP).FullName;
        #endregion    

        #region IButtonData Implementation
        public string ButtonName { get; } = "phPushToPHPP";
        public string ButtonLabel { get; } = "Push Data\rto PHPP";
        public string PanelLabel { get; } = "PH Live Sync";
        public bool RequiresLicense { get; } = true;
        public Bitmap ImageSmall { get; } = Resources.icon_SyncPush_sm;
        public Bitmap ImageLarge { get; } = Resources.icon_SyncPush;
        public ToolTipData ToolTip { get; } = new ToolTipData {
            Title = "Push Data to PHPP",
            Content = "Pushes the BIM data to the PHPP file.",
            ExpandedContent = "Any existing data in the Areas, Windows, and Shading Worksheets of the PHPP file is overwritten with the current BIM data.",
            ExpandedVideoPath = null,
            IsProgressive = true
        };
        #endregion

        #region Execution Method
        /// <inheritdoc/>
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            // Any exception escaping ExecutePush is logged and shown to the user, and the command
            // reports Failed instead of letting the exception reach Revit. This includes
            // exceptions from door and window constructors, which are not caught locally.
            try {
                return ExecutePush(commandData.Application.ActiveUIDocument.Document, this);
            } catch (Exception ex) {
                Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
                return Result.Failed;
            }
        }
        #endregion

        #region Custom Public Methods
        /// <summary>
        /// Static so other buttons can run the same push. callingButton supplies the
        /// CommandCancelled flag polled between stages, and it decides whether this is a full
        /// interactive push or a reduced settings-file push.
        /// </summary>
        public static Result ExecutePush(Document doc, AbstractButton callingButton) {
            // A settings-file push skips the hemisphere warning, the wall auto-miter step and the
            // final open-file dialog. It treats a read-only workbook as success and writes only
            // Project Information parameters.
            bool invokedFromSettingsFile = callingButton is Btn_SettingsFile;

            // Stops before any workbook or model change when the sync check fails.
            if (!syncCheckPasses(doc)) {
                return Result.Failed;
            } 
            
            // The workbook name comes from the 'PHPP Filename' parameter on Project Information.
            // It is used to get the data sync instance and later as the path handed to the shell
            // when offering to open the file.
            string phppName = Hdl_Parameters.GetAsString(doc.ProjectInformation, "PHPP Filename");            
            PHDataSync dataSync = PHDataSync.GetDataSyncInstance(Hdl_FilesIO.ParameterDataFile, phppName);

            // A null instance is the only failure signal from GetDataSyncInstance checked here;
            // nothing has been changed yet.
            if (dataSync == null) {
                Hdl_Notifications.ShowError("Could not execute push to PHPP.");
                return Result.Failed;
            }

            // Only PHPP version strings starting with '9' trigger the southern-hemisphere prompt,
            // and declining it cancels the push. Short-circuit evaluation means the geometry check
            // and the dialog run only when the earlier terms hold.
            if (!invokedFromSettingsFile && dataSync.PHPPVersion.StartsWith("9") && Hdl_Geometry.IsInSouthernHemisphere(doc) && !Hdl_Notifications.ShowHemisphereWarning()) {
                return Result.Cancelled;
            }

            // Checked before the miter transaction and before any workbook data is cleared, so an
            // interactive push of a read-only file fails with the model untouched.
            if (dataSync.PHPPFile.IsReadOnly) {
                if (invokedFromSettingsFile) { return Result.Succeeded; } // ignore if called from settings, silently return success
                showReadonlyError(phppName);
                return Result.Failed;
            }

            if (!invokedFromSettingsFile) {
                // The miter edits get their own transaction, finished before the walls are
                // wrapped, since the miter prompt itself says join type affects wall areas. On
                // Cancelled the method returns inside the using block without committing, and
                // disposing a started but uncommitted Revit transaction rolls it back. On Failed
                // it is rolled back explicitly.
                using (Transaction t = new Transaction(doc, "Auto-Miter PHPP Walls")) {
                    t.Start();
                    var miterResult = autoMiterWalls(doc);
                    if (miterResult == Result.Cancelled) {
                        return Result.Cancelled;
                    } else if (miterResult == Result.Succeeded) {
                        t.Commit();
                    }
                    else if (miterResult == Result.Failed) {
                        t.RollBack();
                    }
                }
            }
            // create consolidated parameter list
            var inputParams = dataSync.Parameters.Where(param => param.PushesToPHPP || param.PopulatedInRevit).ToList();
            // Parameters expected by the data sync but absent from the document abort the push
            // before any workbook data is cleared.
            if (Hdl_Parameters.MissingFromDocument(doc, inputParams)) {
                Hdl_Notifications.ShowParameterMismatchError();
                return Result.Failed;
            }

            // This filter runs after the mismatch check, so a settings-file push still needs every
            // input parameter to exist in the document. It keeps Project Information parameters
            // except the footprint and treated floor area ones.
            if (invokedFromSettingsFile) {
                inputParams = inputParams.Where(p => p.Categories.Contains("Project Information") 
                                                  && p.Name != "Projected Building Footprint" 
                                                  && p.Name != "Treated Floor Areas").ToList();
            }

            // The {0} placeholder is left in the template for the progress form to fill. The total
            // is the parameter count, and the form is incremented only in the write loop below.
            string pcMsg = "{0} of " + $"{inputParams.Count}" + " parameters updated...";
            using (frmProgressForm progressForm = new frmProgressForm("Updating PHPP File", pcMsg, inputParams.Count)) {

                // Existing workbook data is cleared up front, before any element is read, so later
                // writes replace the previous push rather than merging with it.
                dataSync.ClearPHPPExcelData();

                // execute method for each element case
                var elements = getAllPossibleElements(doc, dataSync);

                // Face ids are refreshed only when some element was collected. The argument is the
                // first collected wall, which is null when the collection holds no walls.
                if (elements.Any()) {
                    // first get any addition/subtraction element face ids
                    Btn_AddSubtractFace.RefreshFaceIds(elements.FirstOrDefault(x => x.Category.Id.Value == (long)BuiltInCategory.OST_Walls), out _);

                }

                // finally write to PHPP
                var activeElementsToSync = getElementsToSync(doc, elements, out var tBridgesNotSyncing, out var elemsSyncedByProxy);

                // Returning here, or at any later cancellation check, skips the backup, the save
                // and the Revit write-back.
                if (callingButton.CommandCancelled) { return Result.Cancelled; }

                // The proxy question is asked only if the thermal-bridge question was accepted,
                // and declining either cancels the push. Proxy elements were already appended to
                // the sync list by getElementsToSync, so accepting lets them be pushed as they
                // are.
                bool acceptedTBridge = askAboutUnsyncedThermalBridges(tBridgesNotSyncing);
                if (acceptedTBridge) {
                    acceptedTBridge = askAboutProxySync(elemsSyncedByProxy);
                }

                if (!acceptedTBridge) { return Result.Cancelled; }

                // Surface elements come first because the door and window constructors receive
                // this list by reference. The project info element comes last because it receives
                // every PH element built before it.
                var phElements = getSurfaceElements(activeElementsToSync, dataSync.PHPPVersion);

                // opening have to be in separate method called after surface elements
                phElements.AddRange(getOpeningElements(activeElementsToSync, ref phElements, dataSync.PHPPVersion));

                // other elements
                phElements.AddRange(getThermalBridgeElements(activeElementsToSync, dataSync.PHPPVersion));
                phElements.AddRange(getRoomElements(activeElementsToSync, dataSync.PHPPVersion));
                phElements.AddRange(getLevelElements(activeElementsToSync, dataSync.PHPPVersion));

                // project info element
                phElements.Add(getProjInfoElement(activeElementsToSync, phElements, dataSync.PHPPVersion));

                if (callingButton.CommandCancelled) { return Result.Cancelled; }

                // index
                foreach (var zone in dataSync.InputZones.Values) {
                    // For each zone, each element is passed to IndexParameterEntries once for
                    // every input parameter whose categories include the element's category and
                    // whose input zone has this zone's name. Elements matching no such parameter
                    // are not indexed in that zone.
                    foreach (var element in phElements) {
                        foreach (var param in inputParams.Where(p => p.Categories.Contains(element.Category) 
                                                                  && p.InputZone.Name == zone.Name)) {
                            zone.IndexParameterEntries(new List<Abs_Element> { element });
                        }
                    }
                    if (callingButton.CommandCancelled) { return Result.Cancelled; }
                    // Entry order is sorted per zone only after all elements have been offered to
                    // it.
                    zone.SortEntryOrder();
                }

                // populate
                foreach (var element in phElements) {
                    // Each element is given every input parameter in turn, one at a time, not only
                    // those for its category.
                    inputParams.ForEach(param => {
                        element.PopulateParameterEntries(param);
                        return;
                    });
                    if (callingButton.CommandCancelled) { return Result.Cancelled; }
                }

                // create rows
                var rowsRequired = dataSync.CreateRequiredAdditionalRows();
                string msg = "";
                // Builds one line per worksheet that needs more rows and leaves out worksheets
                // reporting zero. Example: Windows → 3 and Areas → 0 produce only 'Windows
                // Worksheet: 3 additional rows required.'
                foreach (var kVal in rowsRequired) {
                    if (kVal.Value > 0) {
                        msg += $"{kVal.Key} Worksheet: {kVal.Value} additional rows required.\r\n";
                    }
                }

                // Any worksheet that is short of rows aborts the push before a single column is
                // written, and the message tells the user how many rows to add to each sheet.
                if (msg != "") {
                    Hdl_Notifications.ShowError("Additional data rows are required in the PHPP for some worksheets to cater for the number of elements in this project."
                                              + "\r\n\r\nPlease add additional rows to each of the worksheets in the PHPP as follows:\r\n" + msg);
                    return Result.Failed;
                }

                if (callingButton.CommandCancelled) { return Result.Cancelled; }

                // write
                int updateCounter = 0;
                Dictionary<string, int> worksheetAddedCounter = new Dictionary<string, int>();
                // Only parameters that push to the PHPP and are valid in Excel are written;
                // parameters only populated in Revit are skipped here. updateCounter and the
                // progress bar both advance once per written parameter, and each call writes that
                // parameter's entries as column data.
                foreach (var p in inputParams.Where(param => param.PushesToPHPP && param.IsValidInExcel).ToList()) {
                    dataSync.WriteColumnData(p.Entries);
                    updateCounter++;
                    progressForm.Increment();
                    if (callingButton.CommandCancelled) { return Result.Cancelled; }
                }

                // write any explicit overrides
                dataSync.WriteExplicitOverrides();
                if (callingButton.CommandCancelled) { return Result.Cancelled; }

                // create backup of existing file
                if (!Hdl_FilesIO.BackupFile(dataSync.PHPPFile.FilePath)
                    && !Hdl_Notifications.AskUser("Backup of PHPP file failed. Continue?",
                                                  "PH Live Sync is about to overwrite the existing PHPP file, but failed to create a backup.\r\n" +
                                                  "Continue anyway?", true)
                ) {
                    // Reached only when the backup failed and the user declined to continue.
                    // Because of short-circuit evaluation the prompt is not shown at all when the
                    // backup succeeds.
                    return Result.Cancelled;
                }

                // save the xlsx file
                dataSync.PHPPFile.SaveFile(out bool phppFileIsOpen);

                // populate the revit outputs
                using (Transaction t = new Transaction(doc)) {
                    // The write-back runs after the workbook save, in one transaction that is
                    // committed even when individual parameters fail.
                    t.Start("Update PHPP Parameters");

                    // Only parameters flagged PopulatedInRevit are written back, including ones
                    // that also push to the PHPP.
                    var outParams = inputParams.Where(param => param.PopulatedInRevit);
                    foreach (var p in outParams) {
                        // Each parameter is written in its own try block, so a failure becomes a
                        // warning on that parameter while the rest are still written in the same
                        // transaction.
                        try {
                            // special case for gross area
                            if (p.Name.ToUpper() == "PHPP GROSS AREA") {
                                // Gross area entries are grouped per Revit element, and the group
                                // key is cast to long to rebuild that element's ElementId.
                                var entries = p.Entries.GroupBy(x => x.RevitElementId);
                                foreach (var group in entries) {
                                    // find additional element faces
                                    var addedAreaParam = doc.GetElement(new ElementId((long)group.Key)).GetParameters("PHPP Total Area of Additional Element Faces to be Added")
                                                                                        .FirstOrDefault();
                                    // Only elements carrying a valued 'PHPP Total Area of
                                    // Additional Element Faces to be Added' parameter get a gross
                                    // area written; for other elements this branch sets nothing.
                                    if (addedAreaParam != null && addedAreaParam.HasValue) {
                                        var entry = group.First();
                                        // The first entry's value is replaced by the sum of the
                                        // group's positive values, and only that entry is written.
                                        // Example: values 12.5, 3.0 and -1.0 give 15.5, because
                                        // the negative value is left out of the total.
                                        entry.RevitValue = group.Where(x => (double)x.RevitValue > 0).Sum(x => (double)x.RevitValue);
                                        Hdl_Parameters.SetParamValue(new List<PHParameterEntry> { entry }, doc, true, out _);
                                    }
                                }
                            } else {
                                // other
                                Hdl_Parameters.SetParamValue(p.GetConsolidatedParameters(), doc, true, out _);
                            }

                        } catch (Exception ex) {
                            // The warning is shown later by ShowWarnings together with the other
                            // parameter warnings.
                            p.Warnings.Add("Attempt to populate the values of parameter '" + p.Name + "' in Revit failed.");
                            Log.Error(ex, "Failed to populate the values of parameter '{ParameterName}'.", p.Name);
                        }
                    }
                    t.Commit();
                }

                notifyAboutRowsAdded(worksheetAddedCounter);
                // Warnings collected on any input parameter, including write-back failures from
                // above, are shown before the summary dialog.
                Hdl_Notifications.ShowWarnings(inputParams);
                var reportString = new StringBuilder();
                // activeElementsToSync.Count includes the proxy elements appended by
                // getElementsToSync.
                notifyAboutSuccessOrFailure(updateCounter, activeElementsToSync.Count, reportString);


                // A settings-file push ends after the write-back with no summary; only the
                // interactive push shows the report dialog.
                if (!invokedFromSettingsFile) {
                    notifyOfferToOpenFile(reportString, phppFileIsOpen, phppName);
                }
            }
            return Result.Succeeded;
        }
        #endregion

        #region Custom Private Methods
        /// <summary>
        /// Asks the user to clear the Read-Only attribute on the named workbook and try again.
        /// </summary>
        private static void showReadonlyError(string phppFileName) {
            Hdl_Notifications.ShowError($"The file '{phppFileName}' is set as Read-Only.\r\nPlease change the file properties and try again.", true);
        }

        /// <summary>
        /// Returns true without prompting when every thermal bridge is set to sync. Otherwise it
        /// returns the user's answer, and the dialog lists the offending element ids separated by
        /// commas.
        /// </summary>
        private static bool askAboutUnsyncedThermalBridges(List<ElementId> tBridgesNotSyncing) {
            bool accepted = true;
            if (tBridgesNotSyncing.Count > 0) {
                accepted = Hdl_Notifications.AskUser($"Some Linear Thermal Bridges are not set to sync. Would you like to continue?",
                    $"{tBridgesNotSyncing.Count} Linear Thermal Bridge element(s) were found that are not set to sync with the PHPP.\r\n\r\n" +
                    $"If this was not intentional, please make sure that the 'PHPP Sync' parameter for these elements are checked before proceeding.\r\n\r\n" +
                    $"The Element ID of the {tBridgesNotSyncing.Count} Linear Thermal Bridge element(s) found were:\r\n" +
                    $"{String.Join(", ", tBridgesNotSyncing)}\r\n\r\n" +
                    $"Would you like to continue anyway?", true);
            }
            return accepted;
        }

        /// <summary>
        /// Returns true without prompting when no element was pulled in through a host
        /// relationship. Otherwise the answer decides whether the push continues; the elements are
        /// in the sync list either way.
        /// </summary>
        private static bool askAboutProxySync(List<ElementId> elemsSyncedByProxy) {
            bool accepted = true;
            if (elemsSyncedByProxy.Count > 0) {
                accepted = Hdl_Notifications.AskUser($"Automatically update 'PHPP Sync' parameters?",
                    $"{elemsSyncedByProxy.Count} element(s) were found which are not set to sync with the PHPP, " +
                    $"but they either host or are hosted in another element which IS set to sync.\r\n\r\n" +
                    $"To continue, these elements all need to be set to sync with the PHPP.\r\n\r\n" +
                    $"Would you like PH Live Sync to automatically set the elements to sync and to continue?\r\n\r\n" +
                    $"The Element ID of the {elemsSyncedByProxy.Count} element(s) found were:\r\n" +
                    $"{String.Join(", ", elemsSyncedByProxy)}", false);
            }
            return accepted;
        }
        
        /// <summary>
        /// Wraps walls, floors, ceilings and roofs, matched by category name, in their PH_* types
        /// and ignores other categories. An element whose constructor throws is logged and left
        /// out, so one bad element does not stop the push.
        /// </summary>
        public static List<Abs_Element> getSurfaceElements(List<Element> revitElemsToSync, string phppVersion) {
            var phElements = new List<Abs_Element>();
            //get wall, floor, ceiling, and roof elements 
            foreach (var element in revitElemsToSync) {
                try {
                    switch (element.Category.Name) {
                        case "Walls":
                            phElements.Add(new PH_Wall(element, phppVersion)); break;
                        case "Floors":
                            phElements.Add(new PH_Floor(element, phppVersion)); break;
                        case "Ceilings":
                            phElements.Add(new PH_Ceiling(element, phppVersion)); break;
                        case "Roofs":
                            phElements.Add(new PH_Roof(element, phppVersion)); break;
                        default:
                            break;
                    }
                } catch (Exception ex) {
                    Log.Error(ex, "Could not create Abs_Element for {ElementName} ({ElementId})", element.Name, element.Id);
                } 
            }
            return phElements;
        }

        /// <summary>
        /// Only doors and windows are wrapped. The surface list goes by reference to each
        /// constructor, so it must already hold the host surfaces. Unlike getSurfaceElements,
        /// constructor exceptions are not caught here and end the whole push through Execute's
        /// catch.
        /// </summary>
        private static List<Abs_OpeningElement> getOpeningElements(List<Element> revitElemsToSync, ref List<Abs_Element> surfaceElements, string phppVersion) {
            var phElements = new List<Abs_OpeningElement>();
            foreach (var element in revitElemsToSync.Where(x => x.Category.Name == "Doors" || x.Category.Name == "Windows")) {
                Abs_OpeningElement phElement = null;
                switch (element.Category.Name) {
                    case "Doors":
                        phElement = new PH_Door(element, ref surfaceElements, phppVersion);
                        break;
                    case "Windows":
                        phElement = new PH_Window(element, ref surfaceElements, phppVersion);
                        break;
                    default:
                        break;
                }                

                if (phElement != null) {
                    phElements.Add(phElement);
                }
            }
            return phElements;
        }

        /// <summary>
        /// A generic model counts as a linear thermal bridge when its upper-cased family name
        /// contains 'LINEAR THERMAL BRIDGE', so this match ignores case.
        /// </summary>
        private static List<PH_ThermalBridge> getThermalBridgeElements(List<Element> revitElemsToSync, string phppVersion) {
            var phElements = new List<PH_ThermalBridge>();
            var thermalBridges = revitElemsToSync.Where(elem => elem.Category.Name == "Generic Models"
                && AppFunctions.Hdl_Elements.GetFamilyName(elem).ToUpper().Contains("LINEAR THERMAL BRIDGE")).ToList();


            foreach (var element in thermalBridges) {
                phElements.Add(new PH_ThermalBridge(element, phppVersion));
            }
            return phElements;
        }

        /// <summary>
        /// Wraps every synced element in the Rooms category.
        /// </summary>
        private static List<PH_Room> getRoomElements(List<Element> revitElemsToSync, string phppVersion) {
            var phElements = new List<PH_Room>();
            var roomElements = revitElemsToSync.Where(elem => elem.Category.Name == "Rooms").ToList();
            foreach (var element in roomElements) {
                phElements.Add(new PH_Room(element, phppVersion));
            }
            return phElements;
        }

        /// <summary>
        /// A level is pushed only if some synced room reports it as its 'Level' value. Those names
        /// are collected without duplicates, matched against level names, and ordered by ascending
        /// elevation. Example: rooms on 'Level 2' and 'Level 1', with Level 1 lower, give Level 1
        /// then Level 2, while a level with no synced room is omitted.
        /// </summary>
        private static List<PH_Level> getLevelElements(List<Element> revitElemsToSync, string phppVersion) {
            var levelRoomElements = revitElemsToSync.Where(elem => elem.Category.Name == "Rooms");
            var levelNames = new List<string>();
            foreach (var element in levelRoomElements) {
                string val = Hdl_Parameters.GetAsValueString(element, "Level");
                if (!levelNames.Contains(val))
                    levelNames.Add(val);
            }
            var phElements = new List<PH_Level>();
            var levelElements = revitElemsToSync.Where(elem => elem.Category.Name == "Levels" && levelNames.Contains(elem.Name))
                                                .OrderBy(elem => ((Level)elem).Elevation);
            foreach (var element in levelElements) {
                phElements.Add(new PH_Level(element, phppVersion));
            }
            return phElements;
        }

        /// <summary>
        /// Single throws unless the sync list holds exactly one Project Information element; that
        /// element also receives all PH elements built before it.
        /// </summary>
        private static PH_ProjectInfo getProjInfoElement(List<Element> revitElemsToSync, List<Abs_Element> phElements, string phppVersion) {
            return new PH_ProjectInfo(revitElemsToSync
                .Single(elem => elem.Category.Name == "Project Information"),
                 phElements, phppVersion);
        }

        /// <summary>
        /// Splits candidates into elements whose sync flag is set and, among the rest, generic
        /// models whose family name contains 'Thermal Bridge' (case-sensitive), which are returned
        /// for the warning prompt. Elements reached through host or insert relationships within two
        /// steps are then appended and also returned, so the result is the synced set plus its
        /// proxies.
        /// </summary>
        private static List<Element> getElementsToSync(Document doc, IList<Element> allPossibleElements,  out List<ElementId> tBridgesNotSyncing, out List<ElementId> elemsSyncedByProxy) {
            var syncElements = new List<Element>();
            tBridgesNotSyncing = new List<ElementId>();
            
            //filter elements by [PHPP Sync] Parameter
            foreach (var elem in allPossibleElements) {
                if (elementNeedsToSync(elem)) {
                    syncElements.Add(elem);
                } else {
                    //check for LTB controlled by sync status
                    if (elem.Category.Name == "Generic Models") {
                        if (AppFunctions.Hdl_Elements.GetFamilyName(elem).Contains("Thermal Bridge")) {
                            tBridgesNotSyncing.Add(elem.Id);
                        }
                    }
                }
            }

            // check for proxy elements
            var proxies = getElementsSyncedByProxy(doc, syncElements, depth: 2);
            elemsSyncedByProxy = proxies.Select(x => x.Id).ToList();
            syncElements.AddRange(proxies);

            return syncElements;
        }

        /// <summary>
        /// Finds elements not themselves flagged to sync that are linked to syncList: the host of
        /// each element and, for host objects, their door and window inserts. Thermal bridge
        /// generic models are neither followed to a host nor searched for inserts.
        /// </summary>
        private static List<Element> getElementsSyncedByProxy(Document doc, List<Element> syncList, int depth = 2) {
            // At depth zero the input list itself comes back, and the caller merges it into its
            // own list without gaining anything. Example: with depth 2, a synced wall yields an
            // unsynced window at the first step, the depth 1 call examines that window's host, and
            // the next call stops.
            if (depth <= 0) { return syncList; }

            depth -= 1;
            var addlElements = new List<Element>();
            foreach (var elem in syncList) {
                if (elem.Category.Name == "Generic Models" &&
                        AppFunctions.Hdl_Elements.GetFamilyName(elem).Contains("Thermal Bridge")) {
                    // do nothing
                } else {
                    var host = AppFunctions.Hdl_Elements.CheckForHost(elem);
                    if (host != null) {
                        if (!elementNeedsToSync(host)) {
                            // Hosts are de-duplicated by element id.
                            if (addlElements.All(e => e.Id != host.Id)) {
                                addlElements.Add(host);
                            }
                        }
                    }

                    if (elem is HostObject hostObj) {
                        // All four FindInserts flags are true, so rectangular openings, shadows,
                        // embedded walls and shared embedded inserts are all returned; only doors
                        // and windows are kept below.
                        foreach (var eId in hostObj.FindInserts(true, true, true, true)) {
                            var insert = doc.GetElement(eId);
                            if (insert != null ) {
                                if (insert.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors 
                                 || insert.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Windows) {
                                    if (!elementNeedsToSync(insert) && !addlElements.Contains(insert)) {
                                        addlElements.Add(insert);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // recurse for elements hosted by addl elements
            foreach (var element in getElementsSyncedByProxy(doc, addlElements, depth)) {
                // Results of the deeper call are merged by id, so an element found at both depths
                // appears once.
                if (addlElements.All(e => e.Id != element.Id)) {
                    addlElements.Add(element);
                }
            }

            return addlElements;
        }

        /// <summary>
        /// Project Information and Levels always count as synced. Any other element needs a 'PHPP
        /// Sync' value string that converts to true, and a missing value means not synced.
        /// </summary>
        private static bool elementNeedsToSync(Element element) {
            if (element.Category.Name == "Project Information") { return true; }
            if (element.Category.Name == "Levels") { return true; }
            var val = Hdl_Parameters.GetAsValueString(element, "PHPP Sync");
            return (val != null) && Hdl_Conversions.StringToBool(val);
        }

        private static IList<Element> getAllPossibleElements(Document doc, PHDataSync dataSync) {
            //get all the elements in the document, that are in the relevant categories
            var multiCatFilter = new ElementMulticategoryFilter(Hdl_Parameters.GetBuiltInCategoriesFromStrings(dataSync.GetAllPossibleCategories()));
            // Collects instances, not element types, in every category the data sync names, so
            // elements of those categories are candidates whether or not they are flagged to sync.
            var elementCategories = new FilteredElementCollector(doc).WherePasses(multiCatFilter).WhereElementIsNotElementType();
            return elementCategories.ToElements();
        }

        private static void notifyOfferToOpenFile(StringBuilder reportString, bool excelFileIsOpen, string phppFile) {
            //TaskDialog notifying success and offering to open the file
            var fileOpenNotification = new TaskDialog("Sync Complete") {
                MainInstruction = "PHPP Sync Complete",
                MainContent = reportString.ToString(),
            };
            // The command link is added only when SaveFile reported that the workbook was not
            // already open; otherwise the dialog just shows the report.
            if (!excelFileIsOpen) {
                fileOpenNotification.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Click here to view the PHPP file.");
            }
            
            var response = fileOpenNotification.Show();
            var startInfo = new System.Diagnostics.ProcessStartInfo(phppFile) {
                UseShellExecute = true
            };
            // The result is compared as an integer because Show returns a TaskDialogResult while
            // the link id is a separate enum. Choosing the link starts the workbook name through
            // the shell, which opens it with its associated program.
            if ((int)TaskDialogCommandLinkId.CommandLink1 == (int)response) {
                var process = new System.Diagnostics.Process {
                    StartInfo = startInfo
                };
                process.Start();
            }
        }

        /// <summary>
        /// Success is reported only when at least one parameter was written and at least one
        /// element was in scope. Example: 12 elements and 40 written parameters give '...synced 12
        /// elements from the BIM to 40 cells...'; a zero in either count gives the failure line.
        /// </summary>
        private static void notifyAboutSuccessOrFailure(int updateCounter, int elementCounter, StringBuilder reportString) {
            //write success/failure message
            if (updateCounter > 0 && elementCounter > 0) {
                reportString.AppendLine("PH Live Sync successfully synced " + elementCounter + " elements from the BIM to " + updateCounter + " cells in the PHPP file.");
            } else {
                reportString.AppendLine("PH Live Sync was unable to sync any of the elements from the BIM to the PHPP file.");
            }
        }

        /// <summary>
        /// Shows a dialog only if some worksheet has a positive count, listing each such worksheet
        /// on its own line.
        /// </summary>
        private static void notifyAboutRowsAdded(Dictionary<string, int> sheetRowsAdded) {
            bool inform = false;
            string msg = "To accommodate the amount of data in your BIM, additional rows were added in the following work sheets:";
            foreach (var kVal in sheetRowsAdded) {
                if (kVal.Value > 0) {
                    msg += $"\r\n{kVal.Key}: {kVal.Value} added.";
                    inform = true;
                }
            }
            if (inform) {
                TaskDialog.Show("Rows Added", msg);
            }
        }

        /// <summary>
        /// Offers to set miter joins on the unmitered ends of walls flagged 'PHPP Sync', asking the
        /// user at most once. It returns Cancelled when the prompt is dismissed, Failed on any
        /// exception, and Succeeded otherwise, including when the user declines; the caller commits
        /// or rolls back based on this.
        /// </summary>
        private static Result autoMiterWalls(Document doc) {
            try {
                // look for walls syncing to phpp
                var syncingWalls = new FilteredElementCollector(doc)
                    .WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Walls))
                    .WhereElementIsNotElementType()
                    .Cast<Wall>().ToList();

                // Null means the user has not been asked yet; after the prompt it holds the answer
                // for the rest of the loop.
                bool? runAutoMiter = null;
                foreach (var wall in syncingWalls) {
                    if (wall.GetAsBoolean("PHPP Sync")) // if syncing
                    {
                        if (!(wall.Location is LocationCurve lc)) { continue; }
                        // Indices 0 and 1 are the two ends of the wall's location curve.
                        for (int i = 0; i < 2; i++) {
                            var eArr = lc.GetElementsAtJoin(i);
                            if (eArr.IsEmpty) { continue; } // no joined element, so not relevant
                            if (!WallUtils.IsWallJoinAllowedAtEnd(wall, i)) { continue; } // check if allowed
                            if (lc.GetJoinType(i) == JoinType.Miter) { continue; } // has miter end

                            // if reached here then syncing status is true, a wall joins to an end, and that end is not mitered
                            bool foundTeeJoin = false;
                            // An end counts as a tee when a different joined wall has its start
                            // point more than 0.001 and its end point more than 1 away from this
                            // end, in Revit internal length units. Ends found this way are skipped
                            // rather than mitered.
                            foreach (var el in eArr) {
                                if (el.Id.IntegerValue != wall.Id.IntegerValue) { // not the same
                                    if (el is Wall partnerWall) { // is a wall
                                        var end0 = lc.Curve.GetEndPoint(i);
                                        // Joined walls whose location is not a curve are ignored.
                                        var partnerCurve = (partnerWall.Location as LocationCurve)?.Curve;
                                        if (partnerCurve == null) continue;
                                        var end0Dist = partnerCurve.GetEndPoint(0).DistanceTo(end0);
                                        var end1Dist = partnerCurve.GetEndPoint(1).DistanceTo(end0);

                                        if (end0Dist > 0.001 && end1Dist > 1) {
                                            foundTeeJoin = true; // found a wall end that is not close to this wall
                                            break;
                                        }
                                    }
                                }
                            }

                            if (foundTeeJoin) { continue; }

                            // if here then should miter, ask if not asked already
                            if (!runAutoMiter.HasValue) {
                                // The cancellable prompt returns null when dismissed, which
                                // returns Cancelled so the caller leaves the transaction
                                // uncommitted.
                                bool? accepted = Hdl_Notifications.AskUser_Cancellable("Automatically miter walls?",
                                    "Some walls that are set to sync with the PHPP don’t have their end joins set to ‘Miter’, which will slightly reduce the wall areas calculated and is not recommended." +
                                    "\r\n\r\nWould you like PH Live Sync to automatically set these walls to have miter end join types?");
                                if (!accepted.HasValue) { return Result.Cancelled; }
                                else { 
                                    runAutoMiter = accepted.Value;
                                }
                            }

                            // if true then apply
                            if (runAutoMiter.Value) {
                                // Reached only after the user answered yes; the join type changes
                                // inside the caller's transaction.
                                lc.SetJoinType(i, JoinType.Miter);
                            }
                        }
                    }
                    
                    // Once the user has declined nothing is left to do, so the loop stops after
                    // the current wall.
                    if (runAutoMiter.HasValue && !runAutoMiter.Value) { break; }
                }

                return Result.Succeeded;

            } catch (Exception ex) {
                Log.Error(ex, "Failed to auto-miter walls");
                // Failed makes the caller roll back the transaction, discarding any joins already
                // mitered.
                return Result.Failed;
            }            
        }
        #endregion

    }

}
