/*
 * Provides the shared base for ribbon commands and the helper that places each command on the
 * Revit ribbon. LoadButton takes a button description, finds or creates its tab and panel, and
 * builds a push button that tells Revit the command's assembly path and class name. It converts
 * the button's bitmaps to WPF images and attaches a rich tooltip through the underlying Windows
 * ribbon item. Failures while loading a button or setting its tooltip are logged and not rethrown.
 * Two protected checks let derived commands confirm that a document has the parameters and linked
 * file they need before they run.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValneZa.Commands
{
    public abstract class AbstractButton : IExternalCommand
    {
        /// <summary>
        /// Each instance copies this value into TabLabel when it is constructed, so changing it
        /// later only affects buttons created afterwards.
        /// </summary>
        public static string CommonTabLabel = "PH Live Sync";

        public string TabLabel { get; } = CommonTabLabel;
        /// <summary>
        /// Path of the assembly that contains this class. LoadButton passes it to PushButtonData so
        /// Revit can load the command class from that file.
        /// </summary>
        public string AssemblyName { get; } = Assembly.GetExecutingAssembly().Location;
        public bool CommandCancelled { get; set; } = false;

        public abstract Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements);

        public static void LoadButton(UIControlledApplication application, IButtonData btn)
        {
            try
            {
                // Add new tab if it does not already exists
                bool newTab = true;
                // The tab is searched for on the underlying Windows ribbon, and matching is on the
                // exact name. A tab is created only when no match is found, so buttons sharing a
                // TabLabel end up on one tab.
                foreach (Autodesk.Windows.RibbonTab tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs)
                {
                    if (tab.Name == btn.TabLabel)
                    {
                        newTab = false;
                        break;
                    }
                }
                if (newTab)
                {
                    application.CreateRibbonTab(btn.TabLabel);
                }

                // Check if the panel alrady exist, and create it if it doesn't
                RibbonPanel ribbonPanel = application.GetRibbonPanels(btn.TabLabel)
                    .Find(p => p.Name == btn.PanelLabel);

                // Find returns null when no panel on the tab has this label. The panel is then
                // created once and reused by later buttons with the same PanelLabel.
                if (ribbonPanel == null)
                {
                    ribbonPanel = application.CreateRibbonPanel(btn.TabLabel, btn.PanelLabel);
                }

                // When the button is clicked, Revit creates the command from ClassName inside the
                // file at AssemblyName, so both must name the deriving command type and its file.
                PushButtonData buttonData = new PushButtonData(btn.ButtonName, btn.ButtonLabel, btn.AssemblyName, btn.ClassName)
                {
                    Image = bitmapToImageSource(btn.ImageSmall),
                    LargeImage = bitmapToImageSource(btn.ImageLarge)
                };

                // Only buttons that require a licence get an availability class, which Revit
                // consults to enable or grey out the button. Other buttons have no such check
                // attached.
                if (btn.RequiresLicense) buttonData.AvailabilityClassName = "ValneZa.Commands.CommandAvailability";

                RibbonItem revitButton = ribbonPanel.AddItem(buttonData);
                setRibbonItemToolTip(revitButton, btn.ToolTip);
            }
            catch (Exception e)
            {
                // Any exception, for example a null label passed to Revit, is logged with the
                // button name and the method returns. That button is then absent from the ribbon,
                // but the exception does not reach the caller.
                Serilog.Log.Error(e, "Could not load the '{ButtonName}' button. Please verify that none of the properties in the 'AbstractButton' class are null.", btn.ButtonName);
            }
        }

        /// <summary>
        /// Serialises the GDI bitmap to PNG in memory and decodes that stream into a WPF
        /// BitmapImage for the ribbon.
        /// </summary>
        private static BitmapImage bitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                // After Save the stream position sits at the end, so it must be rewound or the
                // decoder would read nothing.
                memory.Position = 0;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the using block disposes the memory stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }

        /// <summary>
        /// Plain values that are copied field by field into an Autodesk.Windows.RibbonToolTip by
        /// setRibbonItemToolTip.
        /// </summary>
        public struct ToolTipData
        {
            public string Title;
            public string Content;
            public string ExpandedContent;
            public string ExpandedVideoPath;
            public bool IsProgressive;
        }
        private static void setRibbonItemToolTip(RibbonItem revitItem, ToolTipData tt)
        {
            try
            {
                // A null ExpandedVideoPath gives no video. A non-null path must form a valid
                // absolute Uri, otherwise the constructor throws and the catch below logs it.
                var winToolTip = new Autodesk.Windows.RibbonToolTip
                {
                    Title = tt.Title,
                    Content = tt.Content,
                    ExpandedContent = tt.ExpandedContent,
                    ExpandedVideo = tt.ExpandedVideoPath == null ? null : new Uri(tt.ExpandedVideoPath),
                    IsProgressive = tt.IsProgressive
                };

                var winItem = convertToWindowsItem(revitItem);

                // The conversion yields null when the reflected call returns something that is not
                // a Windows ribbon item. In that case the tooltip is skipped without any message.
                if (winItem != null)
                {
                    winItem.ToolTip = winToolTip;
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not set the RibbonItemToolTip for '{Title}'", tt.Title);
            }
        }
        /// <summary>
        /// Reaches the Windows ribbon object behind a Revit RibbonItem by invoking its non-public
        /// getRibbonItem method through reflection. If that method is not found, method is null and
        /// Invoke throws, and setRibbonItemToolTip catches and logs it.
        /// </summary>
        private static Autodesk.Windows.RibbonItem convertToWindowsItem(RibbonItem revitItem)
        {
            var method = revitItem.GetType().GetMethod("getRibbonItem", BindingFlags.NonPublic | BindingFlags.Instance);
            var ribbonItem = method.Invoke(revitItem, null) as Autodesk.Windows.RibbonItem;
            return ribbonItem;
        }

        // Helper for getting the Revit data for the active file and making sure that all necessary components are present prior to syncing
        protected static bool syncCheckPasses(Autodesk.Revit.DB.Document doc)
        {
            // Verify that the required PHPP file parameter exists in this document
            if (!Hdl_Parameters.ParameterExists(doc, "PHPP Filename"))
            {
                // The checks run in order and stop at the first failure: the parameter must exist,
                // it must hold a value, and that file must exist on disk.
                AppFunctions.Hdl_Notifications.ShowWarning("PH Live Sync has not setup this project for syncing yet. Please press the 'Initial Project Setup' button first and then try again.", true);
                return false;
            }

            // Get the filepath from the Revit project's Project Information, and verify that there isn't already one
            string filename = Hdl_Parameters.GetAsString(doc.ProjectInformation, "PHPP Filename");
            // Null means the parameter exists but holds no value. An empty string passes this
            // check, but File.Exists returns false for it, so it reaches the next warning instead.
            if (filename == null)
            {
                AppFunctions.Hdl_Notifications.ShowWarning("Please select a PHPP file to sync with first by pressing the 'Select PHPP File' button.");
                return false;
            }
            
            if (!System.IO.File.Exists(filename))
            {
                AppFunctions.Hdl_Notifications.ShowWarning("The PHPP file previously selected for this project can not be found at:\r\n"
                    + filename + "\r\n\r\nPlease select the file again by pressing the 'Select PHPP File' button.");
                return false;
            }

            // If all checks passed
            return true;
        }

        // Helper for getting the Revit data for the active file and making sure that all necessary components are present prior the helper tools
        protected static bool toolsCheckPasses(Autodesk.Revit.DB.Document doc)
        {
            // Verify that the required parameters for the tools features exist
            if (!Hdl_Parameters.ParameterExists(doc, "Face IDs for Areas to be Added") || !Hdl_Parameters.ParameterExists(doc, "PHPP Total Area of Additional Element Faces to be Added")
                || !Hdl_Parameters.ParameterExists(doc, "Face IDs for Areas to be Subtracted") || !Hdl_Parameters.ParameterExists(doc, "PHPP Total Area of Additional Element Faces to be Subtracted"))
            {
                // All four parameters must exist. The short-circuiting OR stops at the first
                // missing one, and a single warning covers any of them.
                AppFunctions.Hdl_Notifications.ShowWarning("PH Live Sync needs to setup this project before using this tool. "
                    + "Please press the 'Initial Project Setup' button first and then try again.", true);
                return false;
            }

            return true;
        }
    }
}
