/*
 * Ribbon command that has the user pick one face in the active document and reads that face's
 * geometry object. Execute collects the UI document and application and passes them to
 * ExecuteDiffuseShadingAnalysis. That method shows an instruction dialog, then waits for the face
 * pick. A cancelled pick returns Cancelled, while any other pick error is logged and rethrown, so
 * Execute's handler turns it into Failed. CreateTestImage is separate from the command path: it
 * draws a red rectangle outline on a 500 by 300 bitmap in memory, then disposes it.
 */
using System;
using System.Drawing;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ValneZa.AppFunctions;
using Serilog;

using ValneZa_Resources.Properties;

namespace ValneZa.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute, and the shown command path
    /// starts none of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_DiffuseShadingAnalysis : AbstractButton, IButtonData
    {
        // Class Info
        public String ClassName { get; } = typeof(Btn_DiffuseShadingAnalysis).FullName;

        // Button Info
        public String ButtonName { get; } = "diffuseShadingAnalysis";
        public String ButtonLabel { get; } = "Diffuse Shading Analysis";
        public String PanelLabel { get; } = "Testing";

        // Images
        public Bitmap ImageSmall { get; } = Resources.icon_Testing_sm;
        public Bitmap ImageLarge { get; } = Resources.icon_Testing;

        // Tooltip
        public AbstractButton.ToolTipData ToolTip { get; } = new AbstractButton.ToolTipData
        {
            Title = "Diffuse Shading Analysis",
            Content = "Run Diffuse Shading Analysis.",
            ExpandedContent = null,  // Optional
            ExpandedVideoPath = null,  // Optional
            IsProgressive = false
        };

        /// <summary>
        /// Has no initializer, so it keeps the default value false.
        /// </summary>
        public Boolean RequiresLicense { get; }

        public override Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Aliases
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;

                // Pass the necessary parameters to the method
                return ExecuteDiffuseShadingAnalysis(uiDoc, app, this);
            }
            catch (Exception ex)
            {
                // {ButtonName} is a Serilog structured property, so the button name is stored as a
                // separate searchable field as well as in the message text.
                Log.Error(ex, "Failed to run {ButtonName}", ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
                // The user has already seen the notification, so returning Failed keeps the
                // exception from reaching Revit as well.
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        public static Result ExecuteDiffuseShadingAnalysis(
            UIDocument uiDoc,
            Autodesk.Revit.ApplicationServices.Application app,
            AbstractButton button
            )
        {
            Document doc = uiDoc.Document;

            // Ask the user to select a surface
            new TaskDialog("Select a surface to analyse")
            {
                // With TitleAutoPrefix false, the title is shown exactly as given, without the
                // add-in name prefix.
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                MainInstruction = "Please select a surface to analyse.",
                TitleAutoPrefix = false,
                CommonButtons = TaskDialogCommonButtons.Ok
            }.Show();

            // Show() is modal, so the face pick below starts only after the user closes the
            // instruction dialog.
            Reference faceReference;
            try
            {
                // PickObject blocks until one face is clicked; pressing Esc raises
                // OperationCanceledException rather than returning null.
                faceReference = uiDoc.Selection.PickObject(ObjectType.Face, "Please select a surface to analyse.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log.Information("Command was cancelled.");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Selection failed.");
                // A bare throw keeps the original stack trace, and when called from Execute the
                // error ends in its catch block.
                throw;
            }

            // Get the selected face geometry
            doc.GetElement(faceReference).GetGeometryObjectFromReference(faceReference);

            return Result.Succeeded;
        }

        public static void CreateTestImage()
        {
            // Create a new image with width and height
            int width = 500;
            int height = 300;
            Bitmap bitmap = new Bitmap(width, height);

            Graphics graphics = Graphics.FromImage(bitmap);
            using Pen pen = new Pen(System.Drawing.Color.Red);

            // Define a rectangle and draw it
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(50, 50, 200, 100);
            // The rectangle starts at (50, 50) and is 200 by 100, so its outline spans x 50 to 250
            // and y 50 to 150, inside the image.
            graphics.DrawRectangle(pen, rectangle);

            // The Graphics is disposed before the bitmap it draws on, since it holds a handle onto
            // that bitmap's pixels.
            graphics.Dispose();
            bitmap.Dispose();
        }
    }
}
