/*
 * Runs a Revit command in which the user picks one building assembly element, then picks faces of
 * other elements whose areas are added to or subtracted from it. The picked faces are stored on
 * that element as a pipe-separated text parameter of stable face references, and their summed area
 * is stored in a matching area parameter. Execute calls ExecuteAddSubtractFaceAreas, which
 * validates the view and finds two named materials. It then calls RefreshFaceIds, which first
 * calls CleanDuplicates, and then calls addSubtractFaces, which finishes with UpdateGrossArea.
 * Paint is used only for highlighting: every face that gets painted gets a closure that later puts
 * back its earlier material or removes the paint.
 */
using Autodesk.Revit.Attributes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Exceptions;
using ValneZa_Resources.Properties;
using Serilog;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using ValneZa.AppFunctions;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace ValneZa.Commands
{
    /// <summary>
    /// Manual mode means the command opens its own Transactions. It opens several separate ones and
    /// commits each, so every paint step and every parameter write is its own committed change.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_AddSubtractFace : AbstractButton, IButtonData
    {
        #region Properties

        /// <summary>
        /// These values are exposed through IButtonData. None of them is read by the command logic
        /// below.
        /// </summary>
        public string ClassName { get; } = typeof(Btn_AddSubtractFace).FullName;

        public string ButtonName { get; } = "addSubtractFace";

        public string ButtonLabel { get; } = "Add or Subtract\rFace Areas";

        public string PanelLabel { get; } = "Tools";

        public bool RequiresLicense { get; } = true;

        public Bitmap ImageSmall { get; } = Resources.icon_AddSubtractFace_sm;

        public Bitmap ImageLarge { get; } = Resources.icon_AddSubtractFace;

        public ToolTipData ToolTip { get; } = new ToolTipData
        {
            Title = "Add or Subtract Face Areas",
            Content = "Add or Subtract the areas of the faces of other elements to or from the selected building assembly element.",
            ExpandedContent = $"Example: Use this tool to add the surface area of the floor edge to the adjacent wall surface area to capture the total external thermal envelope area.{Environment.NewLine}Or use this tool to subtract parts of the roof area that overhang the thermal envelope.{Environment.NewLine}{Environment.NewLine}You can also modify previous face selections using this tool.",
            ExpandedVideoPath = null,
            IsProgressive = true
        };

        #endregion

        /// <summary>
        /// Any exception that escapes the work below is logged, shown to the user and turned into
        /// Result.Failed, so it does not propagate to Revit.
        /// </summary>
        public override Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                return ExecuteAddSubtractFaceAreas(commandData.Application.ActiveUIDocument, this);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
                return Result.Failed;
            }
        }

        #region Static methods

        /// <summary>
        /// Returns Failed when a check fails or a highlight material is missing. Returns Cancelled
        /// when the user declines the view warning, presses Esc at the element pick or cancels the
        /// add/subtract dialog. Otherwise it returns Succeeded.
        /// </summary>
        public static Result ExecuteAddSubtractFaceAreas(UIDocument uiDoc, AbstractButton button)
        {
            var doc = uiDoc.Document;

            // Both checks run before any dialog or document change, so a failure leaves the model
            // untouched.
            if (!toolsCheckPasses(doc) || !syncCheckPasses(doc))
                return Result.Failed;

            #region Validate view

            var view = uiDoc.ActiveView;
            // The non-short-circuit | evaluates all four name comparisons, but the outcome is the
            // same as with ||. The prompt appears only in views whose names match one of the four
            // special view names.
            if (view.Name == Hdl_Views.SyncedElementsViewName | view.Name == Hdl_Views.FacesAddedOrSubtractedViewName | view.Name == Hdl_Views.RadiationGainsViewName | view.Name == Hdl_Views.RadiationLoadsViewName)
            {
                var continueInView = Hdl_Notifications.AskUser("Would you like to change the view first?", $"The current view has view filters applied that will prevent face selections from being highlighted.{Environment.NewLine}{Environment.NewLine}It is recommended that you choose an alternative view.{Environment.NewLine}{Environment.NewLine}Continue anyway?", true);

                // A false answer ends the command before anything is picked or painted. A true
                // answer proceeds in the current view.
                if (!continueInView) return Result.Cancelled;
            }

            #endregion

            #region Select element

            var selectElemDialog = new TaskDialog("Select a Building Assembly")
            {
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                MainInstruction = "Please select a building assembly to modify.",
                TitleAutoPrefix = false,
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            selectElemDialog.Show();

            Reference selectedElemRef;
            try
            {
                // PickObject throws OperationCanceledException when the user presses Esc, and that
                // maps to Cancelled. Any other exception is logged and rethrown to Execute's
                // handler.
                selectedElemRef = uiDoc.Selection.PickObject(ObjectType.Element, "Please select a building assembly element to modify.");
            }
            catch (OperationCanceledException)
            {
                Log.Information("Command was cancelled.");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Selection failed.");
                throw;
            }

            var elem = doc.GetElement(selectedElemRef);

            #endregion

            #region Get materials

            // InvalidElementId marks "not found". If several materials share a name, the last one
            // enumerated wins.
            var lightBlueMaterialId = ElementId.InvalidElementId;
            var darkBlueMaterialId = ElementId.InvalidElementId;

            new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfClass(typeof(Material))
                .ToList()
                .ForEach(x =>
                {
                    switch (x.Name)
                    {
                        case Hdl_Materials.PHLSLightBlueMaterialName: lightBlueMaterialId = x.Id; break;
                        case Hdl_Materials.PHLSDarkBlueMaterialName: darkBlueMaterialId = x.Id; break;
                    }
                });

            // Both highlight materials must already exist in the document. If either is missing,
            // the command stops with Failed before anything is painted.
            if (lightBlueMaterialId == ElementId.InvalidElementId || darkBlueMaterialId == ElementId.InvalidElementId)
                return Result.Failed;

            #endregion

            #region Refresh

            // Must run before any painting or picking: it rewrites every element's stored face
            // lists from current geometry and fills usedIds with faces owned by elements other
            // than elem. The duplicate check in the selection loop depends on that map.
            RefreshFaceIds(elem, out var usedIds);

            #endregion

            #region Paint

            // Each closure puts one face of the chosen element back to its state before the dark
            // blue paint. The closures run in the finally block below.
            var undoActions = new List<Action>();

            using (var trans = new Transaction(doc))
            {
                trans.Start("Paint first object.");

                foreach (var solid in getSolidGeometry(elem).ToList())
                {
                    var faces = new List<Face>();
                    // The list is cleared for each face of the solid, so it holds only what the
                    // helper extracts from the current face.
                    foreach (Face face in solid.Faces)
                    {
                        faces.Clear();
                        Hdl_Geometry.ExtractFacesRecursively(face, ref faces);
                        foreach (var f in faces)
                        {
                            // The current state is recorded before painting. A painted face gets a
                            // closure that repaints its earlier material; an unpainted face gets a
                            // closure that removes paint.
                            if (doc.IsPainted(elem.Id, f))
                            {
                                // The material id is read into a local before the face is painted
                                // over, so the closure holds the earlier material and not the dark
                                // blue one.
                                var mId = f.MaterialElementId;
                                undoActions.Add(() => doc.Paint(elem.Id, f, mId));
                            }
                            else
                            {
                                undoActions.Add(() => doc.RemovePaint(elem.Id, f));
                            }

                            // Dark blue marks the chosen element for the whole face-picking
                            // session.
                            doc.Paint(elem.Id, f, darkBlueMaterialId);
                        }
                    }
                }

                trans.Commit();
            }

            #endregion

            #region Add or Subtract?

            var addSubtractDialog = new TaskDialog("Add or Subtract Faces?")
            {
                MainInstruction = "Would you like to Add or Subtract the areas of other element faces to this building assembly element?",
                FooterText = $"If you would like to deselect a previously 'added' face area from this building assembly element, use the Add button again.{Environment.NewLine}{Environment.NewLine}To deselect a previously 'subtracted' face area from this building assembly element, use the Subtract button again.",
                TitleAutoPrefix = false
            };
            addSubtractDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Add");
            addSubtractDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Subtract");
            addSubtractDialog.CommonButtons = TaskDialogCommonButtons.Cancel;

            // Only Add, Subtract and Cancel are switched on. Any other result skips face picking
            // and goes on to the completion dialog.
            var resultDialog = addSubtractDialog.Show();
            try
            {
                switch (resultDialog)
                {
                    case TaskDialogResult.CommandLink1:
                        // Only the light blue material goes on; add=true selects the "Added"
                        // parameter pair, and false below selects the "Subtracted" pair.
                        addSubtractFaces(uiDoc, elem, lightBlueMaterialId, true, usedIds);
                        break;
                    case TaskDialogResult.CommandLink2:
                        addSubtractFaces(uiDoc, elem, lightBlueMaterialId, false, usedIds);
                        break;
                    case TaskDialogResult.Cancel:
                        // The finally block still runs on this return, so the dark blue paint is
                        // removed even on cancel.
                        return Result.Cancelled;
                }
            }
            finally
            {
                #region Undo

                // Runs after success, cancel or an exception from addSubtractFaces, so the chosen
                // element's paint is restored in every case. A new transaction is needed because
                // the painting one was already committed.
                using (var trans = new Transaction(doc))
                {
                    trans.Start("Reinstate/Remove paint from first object.");

                    foreach (var undoAction in undoActions)
                        undoAction();

                    trans.Commit();
                }

                #endregion
            }

            #endregion

            new TaskDialog("Selection Complete")
            {
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                MainInstruction = $"Selections Complete.{Environment.NewLine}{Environment.NewLine}Your selections have been saved.",
                TitleAutoPrefix = false,
                CommonButtons = TaskDialogCommonButtons.Ok
            }.Show();

            return Result.Succeeded;
        }

        /// <summary>
        /// Selects the parameter pair from add, loads the saved face ids and paints their faces
        /// light blue. It then loops over face picks that toggle a face in or out of the list until
        /// Esc. Finally it writes the id string and total area, restores all paint and updates the
        /// gross area of e.
        /// </summary>
        private static void addSubtractFaces(UIDocument uiDoc, Element e, ElementId lightBlue, bool add, Dictionary<string, ElementId> usedIds)
        {
            var doc = uiDoc.Document;

            string addSubtractFaceIdsName, addSubtractFaceAreasName, instruction;
            XYZ normal = null;
            Face currentFace = null;

            if (add)
            {
                addSubtractFaceIdsName = "Face IDs for Areas to be Added";
                addSubtractFaceAreasName = "PHPP Total Area of Additional Element Faces to be Added";
                instruction = "Please select faces to be added to the building assembly's area. Press ESC when done.";
            }
            else
            {
                addSubtractFaceIdsName = "Face IDs for Areas to be Subtracted";
                addSubtractFaceAreasName = "PHPP Total Area of Additional Element Faces to be Subtracted";
                instruction = "Please select faces to be subtracted from the building assembly's area. Press ESC when done.";
            }

            #region Get source reference

            // Only walls give a reference face. The first exterior side face and its normal at UV
            // (0.5, 0.5) go to the selection filter. For any other element type, both stay null
            // and the filter receives nulls.
            switch (e)
            {
                case Wall wall:
                    var wallRefs = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                    currentFace = wall.GetGeometryObjectFromReference(wallRefs[0]) as Face;
                    if (currentFace != null)
                        normal = currentFace.ComputeNormal(new UV(.5, .5));
                    break;
            }

            #endregion

            #region Get parameters

            // Parameters are looked up by name and the first match is taken. If either parameter
            // is missing, the method returns before painting anything, and the caller still shows
            // the completion dialog.
            var addSubtractIdsParam = e.GetParameters(addSubtractFaceIdsName).FirstOrDefault();
            var addSubtractAreasParam = e.GetParameters(addSubtractFaceAreasName).FirstOrDefault();
            if (addSubtractIdsParam == null || addSubtractAreasParam == null)
                return;

            #endregion

            #region Load saved face IDs

            var faceIds = new List<IdWrapper>();
            if (addSubtractIdsParam.HasValue && !string.IsNullOrWhiteSpace(addSubtractIdsParam.AsString()))
            {
                // The stored text is split on "|", and each piece becomes one IdWrapper. For
                // example, "A|B" gives two entries.
                var rawStrings = addSubtractIdsParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList();
                faceIds.AddRange(rawStrings.Select(id => new IdWrapper(id)));
            }

            #endregion

            // Maps each host element id to its tracked faces. Each FaceWrapper pairs a face with
            // the closure that restores that face's paint.
            var faces = new Dictionary<ElementId, List<FaceWrapper>>();

            #region Paint saved faces

            using (var t2 = new Transaction(doc))
            {
                t2.Start("Paint previously selected faces.");

                // Iterating backwards keeps RemoveAt(i) from shifting entries not yet visited.
                // With 3 entries, removing index 2 leaves indices 0 and 1 in place.
                for (var i = faceIds.Count - 1; i >= 0; i--)
                {
                    var id = faceIds[i];

                    Reference reference;
                    try
                    {
                        reference = Reference.ParseFromStableRepresentation(doc, id.FaceId);
                    }
                    catch (Exception)
                    {
                        // An unparsable reference is dropped from faceIds, which is the list
                        // written back when parameters are set.
                        faceIds.RemoveAt(i);
                        continue;
                    }

                    var faceHost = doc.GetElement(reference.ElementId);
                    var face = faceHost.GetGeometryObjectFromReference(reference) as Face;

                    var faceHostExists = faces.ContainsKey(faceHost.Id);

                    // A reference that parses but no longer resolves to a face stays in faceIds.
                    // It gets no paint and adds no area.
                    if (face == null)
                    {
                        continue;
                    }

                    Action action;
                    // Same restore-closure pattern as for the chosen element: repaint the earlier
                    // material, or remove paint if the face had none.
                    if (doc.IsPainted(faceHost.Id, face))
                    {
                        var mId = face.MaterialElementId;
                        action = () => doc.Paint(faceHost.Id, face, mId);
                    }
                    else
                    {
                        action = () => doc.RemovePaint(faceHost.Id, face);
                    }

                    // Light blue shows which faces are already in the list before the user starts
                    // picking.
                    doc.Paint(faceHost.Id, face, lightBlue);

                    if (faceHostExists)
                    {
                        faces[faceHost.Id].Add(new FaceWrapper(face, action));
                    }
                    else
                    {
                        faces[faceHost.Id] = new List<FaceWrapper> { new FaceWrapper(face, action) };
                    }
                }

                t2.Commit();
            }

            #endregion

            #region Select faces

            var selectFaceDialog = new TaskDialog("Select a Face")
            {
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                MainInstruction = $"Please select one or more faces.{Environment.NewLine}{Environment.NewLine}Press ESC when finished to end the command and to save your selections.",
                TitleAutoPrefix = false,
                CommonButtons = TaskDialogCommonButtons.Ok
            };
            selectFaceDialog.Show();

            #endregion

            #region Selection loop

            // Each pick runs in its own transaction, so every toggle commits separately. The loop
            // ends only through Esc (break) or another exception (rethrow).
            while (true)
            {
                try
                {
                    using (var trans = new Transaction(doc))
                    {
                        trans.Start("Process selected face.");

                        // The filter is rebuilt on every pick from the assembly element, the add
                        // flag and the wall face data.
                        var selectFilter = new FaceAddSubtractSelectionFilter(e, add, normal, currentFace);
                        var selectedRef = uiDoc.Selection.PickObject(ObjectType.Face, selectFilter, instruction);
                        // The stable representation is the key used for the usedIds lookup and the
                        // value stored in the id list.
                        var stable = selectedRef.ConvertToStableRepresentation(doc);

                        #region Check duplicates

                        // usedIds lists faces owned by other elements, so a hit means the face is
                        // already claimed elsewhere.
                        if (usedIds.ContainsKey(stable))
                        {
                            var duplicateDialog = new TaskDialog("Duplicate selection.")
                            {
                                MainInstruction = "This face is already associated with another element. Would you like to associate it with this element instead, and remove it from being associated with the other element?",
                                TitleAutoPrefix = false
                            };
                            duplicateDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Yes");
                            duplicateDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "No");
                            duplicateDialog.CommonButtons = TaskDialogCommonButtons.Cancel;

                            var duplicateFaceResult = duplicateDialog.Show();

                            switch (duplicateFaceResult)
                            {
                                case TaskDialogResult.CommandLink1:
                                    // Yes strips the face from the other element's Added and
                                    // Subtracted lists and recalculates its areas, then forgets
                                    // the claim so this pick continues as a new selection.
                                    removeFaceId(doc, usedIds[stable], stable, add);
                                    removeFaceId(doc, usedIds[stable], stable, !add);
                                    usedIds.Remove(stable);
                                    break;
                                case TaskDialogResult.CommandLink2:
                                case TaskDialogResult.Cancel:
                                    // No or Cancel skips this pick. Leaving the using block
                                    // without Commit rolls back the iteration's transaction.
                                    continue;
                            }
                        }

                        #endregion

                        var selectedElement = doc.GetElement(selectedRef);
                        var selectedFace = selectedElement.GetGeometryObjectFromReference(selectedRef) as Face;

                        var elemExists = faces.ContainsKey(selectedElement.Id);
                        var selectedElementFaces = elemExists ? faces[selectedElement.Id] : new List<FaceWrapper>();

                        if (selectedFace != null)
                        {
                            // The normal and area are stored as text. InvariantCulture keeps the
                            // area's decimal point the same on any system locale.
                            var faceNormal = selectedFace.ComputeNormal(new UV(.5, .5)).ToString();
                            var faceArea = selectedFace.Area.ToString(CultureInfo.InvariantCulture);
                            var idWrapper = new IdWrapper(stable, faceNormal, faceArea);

                            // The default restore action only removes paint. It is replaced below
                            // if the face already had paint before this pick.
                            var faceWrapper = new FaceWrapper(selectedFace, () => doc.RemovePaint(selectedElement.Id, selectedFace));

                            // The lookup relies on FaceWrapper equality. A hit means the face is
                            // already selected, so this second pick deselects it: its paint is
                            // restored and it leaves both lists. faceIds.Remove in turn relies on
                            // IdWrapper equality.
                            var index = selectedElementFaces.IndexOf(faceWrapper);
                            if (index != -1)
                            {
                                selectedElementFaces[index].Action();
                                selectedElementFaces.RemoveAt(index);
                                faceIds.Remove(idWrapper);
                            }
                            else
                            {
                                // A new selection records the face's current paint before it turns
                                // light blue, so the closure can put back the earlier material.
                                if (doc.IsPainted(selectedElement.Id, selectedFace))
                                {
                                    var mId = selectedFace.MaterialElementId;
                                    faceWrapper.Action = () => doc.Paint(selectedElement.Id, selectedFace, mId);
                                }

                                selectedElementFaces.Add(faceWrapper);
                                faceIds.Add(idWrapper);
                                doc.Paint(selectedElement.Id, selectedFace, lightBlue);
                            }
                        }

                        if (!elemExists)
                        {
                            faces.Add(selectedElement.Id, selectedElementFaces);
                        }
                        else
                        {
                            // For an existing key, the list is the same instance that was read
                            // out, so this store does not change its contents.
                            faces[selectedElement.Id] = selectedElementFaces;
                        }

                        trans.Commit();
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Information("Command was cancelled.");
                    break;
                }
                catch (Exception ex)
                {
                    // On any other failure, the paint of every tracked face is restored in a fresh
                    // transaction before rethrowing. The caller's finally then restores the chosen
                    // element.
                    Log.Fatal(ex, "Selection failed.");
                    using (var trans = new Transaction(doc))
                    {
                        trans.Start("Reinstate paint of selected faces.");
                        faces.Values.SelectMany(x => x).ToList().ForEach(f => f.Action());
                        trans.Commit();
                    }
                    throw;
                }
            }

            #endregion

            // Nothing is written when no face was ever tracked. A host whose faces were all
            // deselected still counts as an entry: one saved face picked again leaves an empty
            // list, so the method writes area 0 and an empty id string.
            if (!faces.Any())
                return;

            #region Set parameters

            using (var trans = new Transaction(doc))
            {
                trans.Start("Set parameters.");

                // Sums Face.Area over all tracked faces, in Revit internal units. Faces of 10 and
                // 5 give 15. Ids that no longer resolve to a face add nothing.
                var totalAdditionalArea = faces.Values.SelectMany(x => x).Sum(x => x.Face.Area);
                addSubtractAreasParam.Set(totalAdditionalArea);

                // Joined with the same "|" separator that the load step splits on.
                var joinedIds = string.Join("|", faceIds.Select(x => x.GetJoinedString()));
                addSubtractIdsParam.Set(joinedIds);

                // Every tracked face gets its earlier paint back in the same transaction that
                // saves the parameters, so the light blue never remains in the model.
                foreach (var id in faces.Keys)
                {
                    foreach (var f in faces[id])
                    {
                        f.Action();
                    }
                }

                trans.Commit();
            }

            #endregion

            #region Update gross areas

            // Only the edited element's gross area is recalculated. Elements that lost a face
            // through the duplicate dialog are not passed here.
            UpdateGrossArea(doc, new List<ElementId> { e.Id });

            #endregion
        }

        /// <summary>
        /// Visible geometry only. The result is an eagerly built list of the solids that have at
        /// least one face.
        /// </summary>
        private static IEnumerable<Solid> getSolidGeometry(Element e)
        {
            var opt = new Options { IncludeNonVisibleObjects = false };
            var geo = e.get_Geometry(opt);
            var solids = new List<Solid>();
            extractSolidsRecursively(geo, ref solids);
            return solids;
        }

        /// <summary>
        /// Geometry instances are opened through GetInstanceGeometry and searched again. Solids
        /// with no faces, and geometry that is neither an instance nor a solid, are skipped.
        /// </summary>
        private static void extractSolidsRecursively(GeometryElement geo, ref List<Solid> solids)
        {
            foreach (var geom in geo)
            {
                var instance = geom as GeometryInstance;
                if (instance != null)
                {
                    extractSolidsRecursively(instance.GetInstanceGeometry(), ref solids);
                }
                else
                {
                    var solid = geom as Solid;
                    if (solid != null && solid.Faces.Size > 0)
                    {
                        solids.Add(solid);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites one element's Added or Subtracted list without the given face. The area total
        /// comes from the remaining entries' stored areas, not from geometry: removing B from
        /// "A|B|C" leaves "A|C" with area A+C. It opens no transaction, so the caller must already
        /// have one started.
        /// </summary>
        private static void removeFaceId(Document doc, ElementId elementId, string faceId, bool add)
        {
            string addSubtractFaceIdsName, addSubtractFaceAreasName;
            if (add)
            {
                addSubtractFaceIdsName = "Face IDs for Areas to be Added";
                addSubtractFaceAreasName = "PHPP Total Area of Additional Element Faces to be Added";
            }
            else
            {
                addSubtractFaceIdsName = "Face IDs for Areas to be Subtracted";
                addSubtractFaceAreasName = "PHPP Total Area of Additional Element Faces to be Subtracted";
            }

            var el = doc.GetElement(elementId);

            var addSubtractIdsParam = el.GetParameters(addSubtractFaceIdsName).FirstOrDefault();
            var addSubtractAreasParam = el.GetParameters(addSubtractFaceAreasName).FirstOrDefault();
            // Missing parameters or a blank id string leave the element unchanged.
            if (addSubtractIdsParam == null || addSubtractAreasParam == null || string.IsNullOrWhiteSpace(addSubtractIdsParam.AsString()))
                return;

            var rawStrings = addSubtractIdsParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList();

            var faceIds = rawStrings.Select(x => new IdWrapper(x));
            var newFaceIds = new List<IdWrapper>();

            foreach (var id in faceIds)
            {
                // Only the face reference part is compared, so every entry carrying that reference
                // is removed.
                if (id.FaceId != faceId)
                {
                    newFaceIds.Add(id);
                }
            }

            var joinedIds = string.Join("|", newFaceIds.Select(x => x.GetJoinedString()));
            addSubtractIdsParam.Set(joinedIds);

            var totalArea = newFaceIds.Sum(x => x.GetArea());
            addSubtractAreasParam.Set(totalArea);
        }

        /// <summary>
        /// Removes duplicated face associations. Keeps only the face area link on the element with the lowest revit id.
        /// </summary>
        public static void CleanDuplicates(Element e)
        {
            // Each pair is handled separately: a face claimed in both an Added list and a
            // Subtracted list is not treated as a duplicate here.
            var doc = e.Document;

            using (var t = new Transaction(doc))
            {
                t.Start("Clean Duplicates");

                var paramNamePairs = new List<Tuple<string, string>>();
                paramNamePairs.Add(new Tuple<string, string>("Face IDs for Areas to be Added",
                    "PHPP Total Area of Additional Element Faces to be Added"));
                paramNamePairs.Add(new Tuple<string, string>("Face IDs for Areas to be Subtracted",
                    "PHPP Total Area of Additional Element Faces to be Subtracted"));

                foreach (var tuple in paramNamePairs)
                {
                    tuple.Deconstruct(out var faceIdAdditionalParamName, out var faceAreaParamName);

                    var faceToElementIdMapping = new Dictionary<string, List<ElementId>>();

                    var addSubtractIdsParam = e.GetParameters(faceIdAdditionalParamName).FirstOrDefault();
                    var addSubtractAreasParam = e.GetParameters(faceAreaParamName).FirstOrDefault();
                    // If e lacks either parameter, the method returns from inside the using. The
                    // transaction is disposed uncommitted, so no change from this call is kept.
                    if (addSubtractIdsParam == null || addSubtractAreasParam == null)
                        return;

                    // get rid of elements whose Face ID string is empty
                    var valueProvider = new ParameterValueProvider(addSubtractIdsParam.Id);
                    // The filter is built from e's parameter id and inverted by the true argument.
                    // It keeps elements whose value is not equal to the empty string.
                    var equals = new FilterStringEquals();
                    var rule = new FilterStringRule(valueProvider, equals, "");
                    var paramFilter = new ElementParameterFilter(rule, true);

                    // iterate through each building element
                    var buildingElements = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(paramFilter)
                        .ToList();

                    foreach (var buildingElement in buildingElements)
                    {
                        var faceIdAddParam = buildingElement.GetParameters(faceIdAdditionalParamName).FirstOrDefault();
                        var addParam = buildingElement.GetParameters(faceAreaParamName).FirstOrDefault();
                        if (faceIdAddParam == null || addParam == null)
                            continue; // skip this element and move to the next

                        var rawStrings = faceIdAddParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList();

                        var wrappers = rawStrings.Select(x => new IdWrapper(x));
                        foreach (var wrapper in wrappers)
                        {
                            // Builds face reference → list of every element id whose stored list
                            // contains that reference.
                            if (faceToElementIdMapping.ContainsKey(wrapper.FaceId))
                            {
                                faceToElementIdMapping[wrapper.FaceId].Add(buildingElement.Id);
                            }
                            else
                            {
                                faceToElementIdMapping.Add(wrapper.FaceId, new List<ElementId> { buildingElement.Id });
                            }
                        }
                    }

                    foreach (var kvp in faceToElementIdMapping)
                    {
                        if (kvp.Value.Count > 1)
                        {
                            // Sorting by ElementId.Value keeps the lowest id. Owners 412, 305 and
                            // 530 sort to 305, 412, 530, and Skip(1) removes the face from 412 and
                            // 530.
                            foreach (var elementId in kvp.Value.OrderBy(x => x.Value).Skip(1))
                            {
                                // Reference equality with the first tuple makes add true for the
                                // Added pair and false for the Subtracted pair.
                                removeFaceId(doc, elementId, kvp.Key, tuple == paramNamePairs[0]);
                            }
                            
                        }
                    }
                    

                }

                t.Commit();
            }
        }

        /// <summary>
        /// usedIds is always a new dictionary and stays empty when e is null. CleanDuplicates
        /// commits its own transaction first. This method then rebuilds every element's lists in a
        /// second transaction.
        /// </summary>
        public static void RefreshFaceIds(Element e, out Dictionary<string, ElementId> usedIds)
        {
            usedIds = new Dictionary<string, ElementId>();

            if (e == null)
                return;

            CleanDuplicates(e);

            var doc = e.Document;

            using (var t = new Transaction(doc))
            {
                t.Start("Refresh Parameters.");

                var paramNamePairs = new List<Tuple<string, string>>();
                paramNamePairs.Add(new Tuple<string, string>("Face IDs for Areas to be Added",
                    "PHPP Total Area of Additional Element Faces to be Added"));
                paramNamePairs.Add(new Tuple<string, string>("Face IDs for Areas to be Subtracted",
                    "PHPP Total Area of Additional Element Faces to be Subtracted"));

                foreach (var tuple in paramNamePairs)
                {
                    tuple.Deconstruct(out var faceIdAdditionalParamName, out var faceAreaParamName);

                    var addSubtractIdsParam = e.GetParameters(faceIdAdditionalParamName).FirstOrDefault();
                    var addSubtractAreasParam = e.GetParameters(faceAreaParamName).FirstOrDefault();
                    // As in CleanDuplicates, a missing parameter on e returns inside the using,
                    // and the uncommitted refresh is discarded.
                    if (addSubtractIdsParam == null || addSubtractAreasParam == null)
                        return;

                    // get rid of elements whose Face ID string is empty
                    var valueProvider = new ParameterValueProvider(addSubtractIdsParam.Id);
                    var equals = new FilterStringEquals();
                    var rule = new FilterStringRule(valueProvider, equals, "");
                    var paramFilter = new ElementParameterFilter(rule, true);

                    // iterate through each building element
                    var buildingElements = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(paramFilter)
                        .ToList();

                    foreach (var buildingElement in buildingElements)
                    {
                        var faceIdAddParam = buildingElement.GetParameters(faceIdAdditionalParamName).FirstOrDefault();
                        var addParam = buildingElement.GetParameters(faceAreaParamName).FirstOrDefault();
                        if (faceIdAddParam == null || addParam == null)
                            continue; // skip this element and move to the next

                        var rawStrings = faceIdAddParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList();

                        var faceIds = rawStrings.Select(x => new IdWrapper(x));
                        var newFaceIds = new List<IdWrapper>();

                        foreach (var id in faceIds)
                        {
                            Reference reference;
                            try
                            {
                                reference = Reference.ParseFromStableRepresentation(doc, id.FaceId);
                            }
                            catch (Exception)
                            {
                                // Entries that fail to parse, or that no longer resolve to a face,
                                // are left out of newFaceIds and so vanish from the stored string.
                                continue;
                            }

                            var face =
                                doc.GetElement(reference.ElementId).GetGeometryObjectFromReference(reference) as Face;

                            if (face == null)
                            {
                                continue;
                            }

                            // Normal and area are recomputed from current geometry. A face that
                            // grew from 10 to 12 is stored, and summed, as 12.
                            id.FaceNormal = face.ComputeNormal(new UV(.5, .5)).ToString();
                            id.FaceArea = face.Area.ToString(CultureInfo.InvariantCulture);

                            newFaceIds.Add(id);
                        }

                        var joinedIds = string.Join("|", newFaceIds.Select(x => x.GetJoinedString()));
                        faceIdAddParam.Set(joinedIds);

                        // The area total is rebuilt from the refreshed entries, so it always
                        // matches the rewritten id string.
                        var totalArea = newFaceIds.Sum(x => x.GetArea());
                        addParam.Set(totalArea);

                        // Faces of e itself are left out of usedIds, so picking one of them again
                        // toggles it instead of raising the duplicate dialog. A face listed under
                        // two other elements maps to whichever was processed last.
                        if (buildingElement.Id != e.Id)
                        {
                            foreach (var newFaceId in newFaceIds)
                            {
                                usedIds[newFaceId.FaceId] = buildingElement.Id;
                            }
                        }
                    }
                }

                t.Commit();
            }
        }

        /// <summary>
        /// Reads the file name from project information and loads the sync data. It fills parameter
        /// entries for the given elements, then writes one summed gross area per element. A null
        /// sync instance ends the method with no changes.
        /// </summary>
        public static void UpdateGrossArea(Document doc, List<ElementId> ids)
        {
            #region Get data sync file

            var phppName = Hdl_Parameters.GetAsString(doc.ProjectInformation, "PHPP Filename");
            var dataSync = PHDataSync.GetDataSyncInstance(Hdl_FilesIO.ParameterDataFile, phppName);

            if (dataSync == null)
                return;

            #endregion

            #region Get elements

            var buildingAssemblyElements = new List<Element>();

            // Ids that no longer resolve to an element are skipped.
            foreach (var revitId in ids)
            {
                var elem = doc.GetElement(revitId);
                if (elem == null)
                    continue;

                buildingAssemblyElements.Add(elem);
            }

            #endregion

            #region Populate parameter data for building assembly elements

            // Parameters that push out or are populated in Revit both get entries. Only the
            // populated ones are written below.
            var parametersToPush = dataSync.Parameters.Where(param => param.PushesToPHPP || param.PopulatedInRevit).ToList();

            foreach (var e in Btn_PushToPHPP.getSurfaceElements(buildingAssemblyElements, dataSync.PHPPVersion))
            {
                parametersToPush.ForEach(param => e.PopulateParameterEntries(param));
            }

            #endregion

            using (var trans = new Transaction(doc))
            {
                trans.Start("Update PHPP GROSS AREA");

                foreach (var param in parametersToPush.Where(param => param.PopulatedInRevit))
                {
                    try
                    {
                        // Upper-casing makes the name match case-insensitive, so "phpp gross area"
                        // also qualifies.
                        if (param.Name.ToUpper() != "PHPP GROSS AREA")
                            continue; // this will take care of PHPP Gross Area on PH Components

                        // Entries are grouped by element, so each element gets a single summed
                        // value.
                        var grouping = param.Entries.GroupBy(x => x.RevitElementId);

                        foreach (var group in grouping)
                        {
                            var elem = doc.GetElement(new ElementId((long)group.Key));
                            var p = elem.GetParameters("PHPP Total Area of Additional Element Faces to be Added")
                                .FirstOrDefault();
                            // Elements whose Added area parameter is missing or unset are skipped
                            // and keep their gross area.
                            if (p != null && p.HasValue)
                            {
                                var entry = group.First();
                                // The first entry of the group carries the sum of the group's
                                // positive values. Entries 20, 5 and -3 give 25.
                                entry.RevitValue = group.Where(x => ((double)x.RevitValue > 0)).Sum(x => (double)x.RevitValue);
                                Hdl_Parameters.SetParamValue(new List<PHParameterEntry> { entry }, doc, true, out _);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded on that parameter and logged. The loop goes on,
                        // and the transaction is still committed with whatever succeeded.
                        param.Warnings.Add($"Attempt to populate the values of parameter '{param.Name}' in Revit failed.");
                        Log.Error(ex, "Failed to populate the values of parameter '{ParameterName}'.", param.Name);
                    }
                }

                trans.Commit();

            }

        }

        #endregion
    }
}
