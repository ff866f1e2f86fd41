/*
 * Ribbon command that prepares a Revit document for syncing with the PHPP. ExecuteInitialization
 * runs every change inside one transaction. It first deletes shared parameters whose name or type
 * disagree with the parameter data file, asking the user each time, then creates parameters from a
 * temporary shared parameter file. Next it loads the thermal bridge family, imports schedules, and
 * creates four 3D views and two materials. After each step the optional button's CommandCancelled
 * flag is checked, and parameter results pass through out arguments into a final summary dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;
using ValneZa.AppFunctions;
using Properties = ValneZa_Resources.Properties;
using Bitmap = System.Drawing.Bitmap;

namespace ValneZa.Commands;

/// <summary>
/// Button which performs the initial project setup,
/// automatically creating the neccessary parameters,
/// and finding/importing the thermal bridge family
/// if it is not already loaded in the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class Btn_InitialProjectSetup : AbstractButton, IButtonData
{
    /// <summary>
    /// ButtonName is also the name Execute uses when logging and reporting a failure.
    /// </summary>
    public string ClassName { get; } = typeof(Btn_InitialProjectSetup).FullName!;
    public string ButtonName { get; } = "phInitialSetup";
    public string ButtonLabel { get; } = "Initial Project\rSetup";
    public string PanelLabel { get; } = "Settings";
    public bool RequiresLicense { get; } = true;
    public Bitmap ImageSmall { get; } = Properties.Resources.icon_CreateParams_sm;
    public Bitmap ImageLarge { get; } = Properties.Resources.icon_CreateParams;

    public AbstractButton.ToolTipData ToolTip { get; } = new AbstractButton.ToolTipData()
    {
        Title = "Initial Project Setup",
        Content = "Automatically creates Parameters within the project to store PHPP specific information.\r\n\r\nAutomatically creates 3D Views & Schedules within the project for easy analysis and modification of the relevant PHPP data.\r\n\r\nAutomatically loads the Linear Thermal Bridge Family Object into the project ready to use.",
        ExpandedContent = "Parameters will have the prefix ‘PHPP’ for easy identification and are grouped under ‘Energy Analysis.’\r\n\r\nParameters will be created within ‘Project Information’, as well as for Floors, Walls, Ceilings, Roofs, Doors, Windows, and Room elements.\r\n\r\n3D Views and Schedules will have the prefix ‘PH Live Sync’",
        ExpandedVideoPath = null,
        IsProgressive = true,
    };

    /// <summary>
    /// Any exception escaping the setup is logged, shown through ShowExecutionError and returned as
    /// Result.Failed instead of propagating to Revit.
    /// </summary>
    public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            return ExecuteInitialization(commandData.Application.ActiveUIDocument, this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
            Hdl_Notifications.ShowExecutionError(ButtonName, ex);
            return Result.Failed;
        }
    }

    /// <summary>
    /// Performs the initial setup.
    /// </summary>
    /// <param name="button">Button clicked (if any).
    /// Note: if specified, will update properties in that button instance if an error occurs.</param>
    public static Result ExecuteInitialization(UIDocument uidoc, AbstractButton? button)
    {
        // button may be null when setup is started without a clicked button; then every
        // cancellation check below evaluates to false, and only an exception stops the run.
        var doc = uidoc.Document;

        // One PHDataSync built from the parameter data file feeds both the deletion check and the
        // parameter creation, so both work from the same definitions.
        var dataSync = new PHDataSync(Hdl_FilesIO.ParameterDataFile);

        Dictionary<string, HashSet<string>> totalParamsWithCategories;
        List<string> newParams, failParams;
        // All steps share this transaction. Each early return of Cancelled leaves it uncommitted,
        // so it is rolled back when the using block disposes it and nothing from this run is kept.
        using (Transaction t = new Transaction(doc))
        {
            t.Start("Initialize PH Live Sync");

            // This must run before createParameters, because a shared parameter with the file's
            // GUID but the wrong name or type has to be removed before the correct one can be
            // created.
            deleteInvalidParameters(doc, dataSync, button);
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            createParameters(doc, dataSync
                            , out totalParamsWithCategories
                            , out newParams
                            , out failParams);
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            importThermalBridgeFamily(doc);
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            // The return value counts the schedules created; zero shows no dialog.
            var schedulesCreated = Hdl_Views.ImportSchedulesFromTemplate(doc);
            if (schedulesCreated > 0)
            {
                Hdl_Notifications.ShowSuccess($"PH Live Sync has successfully created {schedulesCreated} PHPP schedules in the project.");
            }
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            create3DViews(doc);
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            createPHLSMaterials(doc);
            if (button?.CommandCancelled ?? false) return Result.Cancelled;

            t.Commit();
        }

        // Set ActiveView to New Synced Elements 3D View.
        var syncedElements3DView = Hdl_Views.Get3DViewByName(doc, Hdl_Views.SyncedElementsViewName);
        // This runs after commit, so the view is in the document. If no view of that name is
        // found, for example because its creation failed, the active view stays unchanged.
        if (syncedElements3DView != null)
        {
            uidoc.ActiveView = syncedElements3DView;
        }

        // This is reached only when no step cancelled, so the out values from createParameters are
        // assigned.
        notifyUser(totalParamsWithCategories, newParams, failParams);

        return Result.Succeeded;
    }

    #region Delete Over Parameters

    /// <summary>
    /// Deletes PHPP parameters whose name or type no longer match the parameter data file.
    /// </summary>
    private static void deleteInvalidParameters(Document doc, PHDataSync dataSync, AbstractButton? button)
    {
        // Tuples with the same name, type and GUID collapse into one. Entries whose GUID is
        // Guid.Empty are dropped before any lookup.
        var parameters = new HashSet<(string Name, string ValueType, Guid Guid)>(); //New HashSet PER document
        dataSync.Parameters.ForEach(p => parameters.Add((p.Name, p.ValueType, p.ParameterGuid)));
        parameters.RemoveWhere(p => p.Guid == Guid.Empty);

        int invalidCount = 0;

        foreach (var paramFromFile in parameters)
        {
            // A GUID not found in the document is skipped here and left for createParameters to
            // add.
            var paramDefinition = SharedParameterElement.Lookup(doc, paramFromFile.Guid);
            if (paramDefinition is not null)
            {
                var internalDefinition = paramDefinition.GetDefinition();
                var docParamValueType = internalDefinition.GetDataType().TypeId;
                // The converted value is what gets compared with the file's ValueType and quoted
                // in the question below.
                docParamValueType = Hdl_Conversions.ParameterDataTypeFromForgeId(docParamValueType);

                if ((paramDefinition.Name != paramFromFile.Name) || (docParamValueType != paramFromFile.ValueType))
                {
                    invalidCount++;

                    // Yes deletes and continues. No or Cancel marks the button cancelled and
                    // returns at once, leaving later mismatches unchecked. The question text is
                    // the same for every parameter, so a ticked Yes deletes later mismatches in
                    // this session without asking, and a ticked No cancels at the first mismatch.
                    var deleteParam = Hdl_Notifications.AskUser_Cancellable(
                        "Delete invalid parameter?",
                        $"A PHPP parameter has been found with an incorrect or outdated name/type. " +
                        $"The parameter \"{paramDefinition.Name}\" of type \"{docParamValueType}\" must be deleted in order to create the parameter " +
                        $"\"{paramFromFile.Name}\" of type \"{paramFromFile.ValueType}\".\r\n" +
                        $"Any values currently stored in that parameter will be lost. Continue?");

                    if (deleteParam is null || deleteParam == false)
                    {
                        if (button is not null)
                        {
                            button.CommandCancelled = true;
                        }
                        return;
                    }

                    // The binding is removed first, then the parameter element itself.
                    doc.ParameterBindings.Remove(internalDefinition);
                    doc.Delete(paramDefinition.Id);
                }
            }
        }

        // A cancel returns before this point, so regeneration happens only after a completed pass
        // that deleted at least one parameter.
        if (invalidCount > 0) doc.Regenerate(); //Regenerate ONLY if invalids deleted.
    }
    #endregion

    #region Add Parameters

    /// <summary>
    /// Create the PHPP Parameters in the project, based on the Shared Parameter&Revit’s set file.
    /// </summary>
    private static void createParameters(Document doc, PHDataSync dataSync
            , out Dictionary<string, HashSet<string>> totalParamsWithCategories
            , out List<string> newParams
            , out List<string> failParams)
    {
        // Set Shared Parameter File. Once this is done it does not matter which PH/Revit parameters we are creating, as it will look at the same file.
        string originalSharedParameterFile = doc.Application.SharedParametersFilename;
        // The application-wide shared parameter file is swapped for a temporary one generated from
        // the data. The finally block restores the previous setting and deletes the temporary file
        // even if creation throws.
        string pathToSharedParameterFile = Hdl_FilesIO.GenerateTemporarySharedParamFile(dataSync.GetSharedParameterFileContent());
        doc.Application.SharedParametersFilename = pathToSharedParameterFile;

        try
        {
        // Get total num of parameters and their categories before anything: this is to notify the user of CreateSuccess/Skip/Fail from the ones we Tried to create.
        totalParamsWithCategories = dataSync.GetSharedParametersCategories(); //Returns Dictionary<string_name, HashSet<string>_categories>

        // Set phpp Parameter definitions based on the new file.
        Hdl_Parameters.SetDefinitionsFromSharedFile(doc, dataSync); //This is done because those files can have an older guid from prior file iterations.

        // Set paramtype based on previous values, if existing. I.e. instance based on determinator 0 (all instance).
        var definitionsWithTypes = dataSync.GetParameterDefinitions().
                                            Where(e => e.Definition is not null).
                                            Select(e => ((Definition Definition, object paramGroup))(e.Definition, e.BuiltInParameterGroup));

        // Shared becomes the list of created parameter names and Missing the list of failures for
        // the summary.
        var tupleResult = Hdl_Parameters.AddSharedParameters(doc, definitionsWithTypes, totalParamsWithCategories);

        newParams = tupleResult.Shared;
        failParams = tupleResult.Missing;
        }
        finally
        {
        //Re-set original before finishing
        doc.Application.SharedParametersFilename = originalSharedParameterFile;
        File.Delete(pathToSharedParameterFile);
        }
    }

    #endregion

    #region Import Thermal Bridge Family

    /// <summary>
    /// Loads the Thermal Bridge Family from an embedded resource
    /// into the <see cref="Document"/> (if it is not already loaded).
    /// </summary>
    private static void importThermalBridgeFamily(Document doc)
    {
        // The family is loaded only when it is not already in the document; a failed load shows a
        // logged warning, and setup carries on.
        var tbFamily = Hdl_Elements.FindLoadedFamily(doc, Hdl_FilesIO.ThermalBridgeFamilyName);
        if (tbFamily is null)
        {
            if (Hdl_Elements.LoadThermalBridgeFamily(doc))
            {
                Hdl_Notifications.ShowSuccess($"PH Live Sync has successfully loaded the Linear Thermal Bridge family into the project.");
            }
            else
            {
                Hdl_Notifications.ShowWarning($"Could not load the Linear Thermal Bridge family into the project.", true);
            }
        }
    }

    #endregion

    #region Create 3D Views

    private static void create3DViews(Document doc)
    {
        // Each helper returns its view name when it created the view, and null when the view
        // already existed or creation failed. The names are joined with blank lines into one
        // success dialog, shown only if at least one view was created.
        var viewNames = new List<string?>();

        viewNames.Add(createSyncedElements3DView(doc, Hdl_Views.SyncedElementsViewName));
        viewNames.Add(createRadiationGains3DView(doc, Hdl_Views.RadiationGainsViewName));
        viewNames.Add(createRadiationLoads3DView(doc, Hdl_Views.RadiationLoadsViewName));
        viewNames.Add(createFacesAddedOrSubtracted3DView(doc, Hdl_Views.FacesAddedOrSubtractedViewName));

        string createdViews = string.Join("\r\n\r\n", viewNames.Where(s => !string.IsNullOrEmpty(s)));
        if (createdViews.Length > 0)
        {
            Hdl_Notifications.ShowSuccess($"PH Live Sync has successfully created the following 3D views:\r\n\r\n{createdViews}");
        }
    }

    /// <summary>
    /// Logs the exception and warns without logging a second time. It returns null so the failed
    /// view is left out of the success list while setup continues.
    /// </summary>
    private static string? viewCreationError(Exception ex, string viewName)
    {
        Log.Error(ex, "Could not create a 3D View named {ViewName}.", viewName);
        Hdl_Notifications.ShowWarning($"Could not create a 3D View named {viewName}. Please check the log file for more information.", false);
        return null;
    }

    private static string? createSyncedElements3DView(Document doc, string viewName)
    {
        try
        {
            // An existing view with this name is left as it is, so re-running setup does not
            // reapply its background or filters.
            if (Hdl_Views.ViewExists(doc, viewName, false))
            {
                return null;
            }

            var view = Hdl_Views.Create3DView(doc, viewName);

            // Set view background
            view.SetBackground(get3DViewBackground(Properties.Resources.Synched_Elements_3DView_Legend, "syncedElems"));

            // Add filters
            var phSyncParam = Hdl_Parameters.GetSharedParameter(doc, "PHPP Sync").Id;
            // These filters rely on the PHPP Sync parameter created earlier in createParameters.
            // Any exception while building them is caught below and reported as a failure for this
            // view.
            Hdl_ViewsFilter.GetFilter_EnerPHit(doc, phSyncParam).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_Comfort(doc, phSyncParam).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_DoorUValue(doc, phSyncParam).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_SyncedDoorsWindows(doc, phSyncParam).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_Synced(doc, phSyncParam).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_TB(doc, "PHPP Thermal Bridges - Perimeter", "Perimeter", new Color(255, 128, 0)).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_TB(doc, "PHPP Thermal Bridges - Ambient", "Ambient", new Color(0, 128, 0)).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_TB(doc, "PHPP Thermal Bridges - Floor Slab / Basement Ceiling", "Floor Slab / Basement Ceiling", new Color(255, 0, 0)).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_NonSynced(doc, phSyncParam, 0, true).ApplyToView(view);

            return viewName;
        }
        catch (Exception ex)
        {
            return viewCreationError(ex, viewName);
        }
    }

    private static string? createRadiationGains3DView(Document doc, string viewName)
    {
        try
        {
            if (Hdl_Views.ViewExists(doc, viewName, false))
            {
                return null;
            }

            var view = Hdl_Views.Create3DView(doc, viewName);

            // Set view background
            view.SetBackground(get3DViewBackground(Properties.Resources.Radiation_Gains_3DView_Legend, "radGains"));

            // Add filters
            var phSyncParam = Hdl_Parameters.GetSharedParameter(doc, "PHPP Sync").Id;
            // The radiation gains and loads views differ only in legend image, temporary file name
            // and the parameter name given to the radiation filter.
            Hdl_ViewsFilter.GetFilter_NonSynced(doc, phSyncParam, 50, true).ApplyToView(view);
            Hdl_ViewsFilter.CreateApply_RadiationFilter(view, phSyncParam, "PHPP Radiation gains");

            return viewName;
        }
        catch (Exception ex)
        {
            return viewCreationError(ex, viewName);
        }
    }

    private static string? createRadiationLoads3DView(Document doc, string viewName)
    {
        try
        {
            if (Hdl_Views.ViewExists(doc, viewName, false))
            {
                return null;
            }

            var view = Hdl_Views.Create3DView(doc, viewName);

            // Set view background
            view.SetBackground(get3DViewBackground(Properties.Resources.Radiation_Loads_3DView_Legend, "radLoads"));

            // Add filters
            var phSyncParam = Hdl_Parameters.GetSharedParameter(doc, "PHPP Sync").Id;
            Hdl_ViewsFilter.GetFilter_NonSynced(doc, phSyncParam, 50, true).ApplyToView(view);
            Hdl_ViewsFilter.CreateApply_RadiationFilter(view, phSyncParam, "PHPP Radiation loads");

            return viewName;
        }
        catch (Exception ex)
        {
            return viewCreationError(ex, viewName);
        }
    }

    private static string? createFacesAddedOrSubtracted3DView(Document doc, string viewName)
    {
        try
        {
            if (Hdl_Views.ViewExists(doc, viewName, false))
            {
                return null;
            }

            // This view's filters take no PHPP Sync parameter, so its creation does not depend on
            // that parameter existing.
            var view = Hdl_Views.Create3DView(doc, viewName);

            // Set view background
            view.SetBackground(get3DViewBackground(Properties.Resources.Building_Elements_With_Faces_Associated_Legend, "facesAssociated"));

            // Add filters
            Hdl_ViewsFilter.GetFilter_ElementHasFaceAreaAddedAndSubtracted(doc).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_ElementHasFaceAreaAdded(doc).ApplyToView(view);
            Hdl_ViewsFilter.GetFilter_ElementHasFaceAreaSubtracted(doc).ApplyToView(view);

            return viewName;
        }
        catch (Exception ex)
        {
            return viewCreationError(ex, viewName);
        }
    }

    private static ViewDisplayBackground get3DViewBackground(Bitmap backgroundFile, string tempName)
    {
        // The embedded bitmap is saved as a PNG in the system temp folder under a fixed name per
        // view, overwriting any earlier copy. A non-stretched image background is built from that
        // file, with both UV arguments at (0, 0).
        string path = Path.GetTempPath() + tempName + ".png";
        backgroundFile.Save(path);
        var uv = new UV(0, 0);
        var uv2 = new UV(0, 0);

        return ViewDisplayBackground.CreateImage(path, ViewDisplayBackgroundImageFlags.DontStretch, uv, uv2);
    }

    #endregion

    #region Create PHLS Materials

    private static void createPHLSMaterials(Document doc)
    {
        // Follows the same pattern as create3DViews: each helper returns the name it created or
        // null, and one success dialog lists the created materials.
        var materialNames = new List<string?>();

        // Each material gets a separate surface color and pattern color.
        materialNames.Add(createPHLSLightBlueMaterial(doc, Hdl_Materials.PHLSLightBlueMaterialName, new Color(34, 167, 240), new Color(34, 167, 241)));
        materialNames.Add(createPHLSDarkBlueMaterial(doc, Hdl_Materials.PHLSDarkBlueMaterialName, new Color(0, 103, 176), new Color(0, 103, 177)));


        string createdMaterials = string.Join("\r\n\r\n", materialNames.Where(s => !string.IsNullOrEmpty(s)));
        if (createdMaterials.Length > 0)
        {
            Hdl_Notifications.ShowSuccess($"PH Live Sync has successfully created the following Materials:\r\n\r\n{createdMaterials}");
        }
    }

    private static string? materialCreationError(Exception ex, string materialName)
    {
        Log.Error(ex, "Could not create a material named {MaterialName}.", materialName);
        Hdl_Notifications.ShowWarning($"Could not create a material named {materialName}. Please check the log file for more information.", false);
        return null;
    }

    /// <summary>
    /// Returns null without changes when a material of this name exists. A creation exception is
    /// logged, warned about, and also yields null.
    /// </summary>
    private static string? createPHLSLightBlueMaterial(Document doc, string materialName, Color materialColor, Color patternColor)
    {
        try
        {
            if (Hdl_Materials.MaterialExists(doc, materialName, false))
            {
                return null;
            }

            Hdl_Materials.CreateMaterial(doc, materialName, materialColor, patternColor);

            return materialName;
        }
        catch (Exception ex)
        {
            return materialCreationError(ex, materialName);
        }
    }

    /// <summary>
    /// Same steps as the light blue material, for the dark blue name and colors.
    /// </summary>
    private static string? createPHLSDarkBlueMaterial(Document doc, string materialName, Color materialColor, Color patternColor)
    {
        try
        {
            if (Hdl_Materials.MaterialExists(doc, materialName, false))
            {
                return null;
            }

            Hdl_Materials.CreateMaterial(doc, materialName, materialColor, patternColor);

            return materialName;
        }
        catch (Exception ex)
        {
            return materialCreationError(ex, materialName);
        }
    }

    #endregion

    #region Notify User Task Dialog

    /// <summary>
    /// Builds the final summary. The skipped count is the total minus created and failed: 40
    /// parameters in the data, 30 created and 2 failed gives 8 reported as already existing.
    /// </summary>
    private static void notifyUser(Dictionary<string, HashSet<string>> totalParamsWithCategories
                                 , List<string> newParams
                                 , List<string> failParams)
    {
        //Notify User
        var td = new TaskDialog("Complete") { MainIcon = TaskDialogIcon.TaskDialogIconInformation, CommonButtons = TaskDialogCommonButtons.Ok };

        int totalParams = totalParamsWithCategories.Count;
        int skippedParams = totalParams - (newParams.Count + failParams.Count);
        var mainInfo = new StringBuilder();
        mainInfo.AppendLine($"PH Live Sync has successfully created {newParams.Count} of the {totalParams} parameters required in the project for syncing with the PHPP.");
        if (skippedParams > 0) mainInfo.AppendLine($"\r\nPH Live Sync has skipped creating {skippedParams} that already exist in the project.");

        // Any failure switches the icon to a warning, points the user to the parameter data file,
        // and lists each failed name in parentheses in the expanded section.
        if (failParams.Count > 0)
        {
            mainInfo.AppendLine($"\r\nPH Live Sync has failed to create {failParams.Count}. Please check the file \"{Hdl_FilesIO.ParameterDataFile}\".");
            td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;

            var failed = new StringBuilder("Failed Parameter Names:\r\n");
            foreach (var item in failParams)
                failed.Append($"({item}) ");

            td.ExpandedContent = failed.ToString();
        }

        td.MainInstruction = mainInfo.ToString();
        td.Show();
    }
    #endregion
}
