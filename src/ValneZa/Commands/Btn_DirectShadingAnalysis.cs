using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ValneZa.AppFunctions;
using Serilog;

using ValneZa_Resources.Properties;
using ValneZa_Resources.Forms;

namespace ValneZa.Commands
{
    /// <summary>
    /// Manual mode: the sun position and result steps below open their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Btn_DirectShadingAnalysis : AbstractButton, IButtonData
    {
        // Class Info
        public String ClassName { get; } = typeof(Btn_DirectShadingAnalysis).FullName;

        // Button Info
        public String ButtonName { get; } = "directShadingAnalaysis";
        public String ButtonLabel { get; } = "Direct Shading Analysis";
        public String PanelLabel { get; } = "Testing";

        // Images
        public Bitmap ImageSmall { get; } = Resources.icon_Testing_sm;
        public Bitmap ImageLarge { get; } = Resources.icon_Testing;

        // Tooltip
        public AbstractButton.ToolTipData ToolTip { get; } = new AbstractButton.ToolTipData
        {
            Title = "Direct Shading Analysis",
            Content = "Run Direct Shading Analysis.",
            ExpandedContent = null,  // Optional
            ExpandedVideoPath = null,  // Optional
            IsProgressive = false
        };

        /// <summary>
        /// No initializer, so this is always false for this button.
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
                return LaunchWindowShadingAnalysis(uiDoc, app, this);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to run " + ButtonName, ButtonName);
                Hdl_Notifications.ShowExecutionError(ButtonName, ex);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        /// <summary>
        /// The analysis runs only when the form returns OK. Any other result marks the button as
        /// cancelled and returns Cancelled. The form is disposed on every path.
        /// </summary>
        public static Result LaunchWindowShadingAnalysis(
            UIDocument uiDoc,
            Autodesk.Revit.ApplicationServices.Application app, 
            AbstractButton button
            )
        {
            using frmShadingAnalysis shadingForm = new frmShadingAnalysis(); // Get their values and run the method
            if (shadingForm.ShowDialog() == System.Windows.Forms.DialogResult.OK) return ExecuteWindowShadingAnalysis(uiDoc, app, button);
            button.CommandCancelled = true;

            // Check if the command was cancelled and set appropriate result
            if (button.CommandCancelled)
            {
                return Result.Cancelled;
            } 
            else
            {
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// One sample: the local time that was analysed and its shadow fraction. Night samples are
        /// stored as 1.
        /// </summary>
        public class sun_shad
        { 
            public DateTime date { get; set; } 
            public double shadowFraction { get; set; } 
        }

        public class csvdate
        {
            public DateTime date { get; set; }
            public DateTime time { get; set; }
        }

        /// <summary>
        /// Uses the same selection rules as ExecuteWindowShadingAnalysis but keeps no element. Esc
        /// during a pick returns Failed, not Cancelled.
        /// </summary>
        public static Result SelectSurfaceToAnalyse(
            UIDocument uiDoc, 
            Autodesk.Revit.ApplicationServices.Application app, 
            AbstractButton button
            )
        {
            Document doc = uiDoc.Document;

            var selection = uiDoc.Selection;

            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();

            List<ElementId> windowElementIDs = new List<ElementId>();

            if (selectedIds.Count == 0)
            {
                // No element Selected, ask the user to select a Wall
                TaskDialog.Show("Selection required", "Please select a Window or Curtain Wall element");

                try
                {
                    // PickObject means in UIDocument class
                    Reference r = uiDoc.Selection.PickObject(ObjectType.Element);
                    Element e = doc.GetElement(r.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    TaskDialog.Show("Revit", "Selection failed, execution aborted");
                    return Result.Failed;
                }
            }
            else if (1 == selectedIds.Count)
            {
                // At least one element was selected, if one is a wall, consider it the target element 
                Element remaining = doc.GetElement(selectedIds.First());
            }
            else
            {
                // More than one element was selected
                TaskDialog.Show("Selection Error", "Please select only one element.");
                try
                {
                    // PickObject means in UIDocument class
                    Reference r = uiDoc.Selection.PickObject(ObjectType.Element);
                    Element e = doc.GetElement(r.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    TaskDialog.Show("Selection Error", "Selection failed, execution aborted");
                    return Result.Failed;
                }
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Reads sample times from a CSV and takes one window or curtain wall. For each time it
        /// moves the sun and computes a shadow fraction. It then shows the average and writes a
        /// per-sample CSV plus a log next to the input file.
        /// </summary>
        public static Result ExecuteWindowShadingAnalysis(
           UIDocument uiDoc,
           Autodesk.Revit.ApplicationServices.Application app, 
           AbstractButton button
           )
        {
            Document doc = uiDoc.Document;

            List<string> log = new List<string>();
            log.Add(string.Format("Window Shading Analysis Log {0:yyyy-MM-dd HH:mm:ss}:\r\n", DateTime.Now));

            // View that we are in
            View vw = doc.ActiveView;

            // SunAndShadow Setting Object
            SunAndShadowSettings sunshadset = vw.SunAndShadowSettings;

            // Ensure decimal places are separated by .
            var ci = new CultureInfo("en-US");
            // This changes the culture of the calling thread and is not restored on return.
            // DateTime.TryParse below therefore reads month/day order, and fractions written to
            // the output use a decimal point.
            CultureInfo.CurrentCulture = ci;

            // Selected element element of interest declaration
            Element windowElement;

            // to store date time before converting into datetimeoffset
            List<DateTimeOffset> internalTimesList = new List<DateTimeOffset>(); //the sun position will be computed foe each date time

            // Get the time zone information from the project
            double TZ = sunshadset.TimeZone;

            //Custom converter for date and time
            TimeSpan ts = TimeSpan.FromHours(TZ); //Revit time zone is in hours
            // Builds the offset suffix from the project time zone, keeping the trailing space. TZ
            // = -5 gives "-05:00 ", TZ = 5.5 gives "+05:30 " and TZ = 0 gives "+00:00 ".
            string timeStampTZ = (TZ < 0 ? "-" : "+") + ts.Duration().ToString(@"hh\:mm") + " ";

            // ASK USER TO SELECT A CSV FILE THAT CONTAIN THE DATE AND TIME
            FileOpenDialog fo = new FileOpenDialog(" csv, txt |*.csv;*.txt");
            fo.Title = "Select a CSV file with dates to analyse";
            fo.Show();
            ModelPath csvfile = fo.GetSelectedModelPath();

            if (csvfile == null)
            {
                TaskDialog.Show("Date time file selection failled", "Provide a CSV file with date formated as 06/21/2023 13:00:00");
                return Result.Failed;
            }

            // add information to the log
            log.Add("Path of CSV File Used for Analysis: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(csvfile));
            string fp = ModelPathUtils.ConvertModelPathToUserVisiblePath(csvfile);

            // read the csv file and convert the values into usable date and time
            string[] csvlines = File.ReadAllLines(fp);

            // Each line must hold a whole date-time and nothing else. Headers, blank lines or
            // lines with extra columns fail TryParse and are skipped silently. The parsed
            // wall-clock time is kept and only the project offset is attached: with TZ = -5, 13:00
            // becomes 13:00 at -05:00.
            foreach (string csvLine in csvlines)
            {
                DateTime parsedDate;
                if (DateTime.TryParse(csvLine, out parsedDate))
                    internalTimesList.Add(DateTimeOffset.Parse(parsedDate.ToString() + timeStampTZ, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal));
            }
            // A file with no parseable line fails here, before any selection is asked for.
            if (internalTimesList.Count == 0)
            {
                TaskDialog.Show("Date time file selection failled", "Provide a CSV file with date formated as 06/21/2023 13:00:00");
                return Result.Failed;
            }

            // prepare the output file and path
            string filePath = System.IO.Path.GetDirectoryName(fp);
            string logFileName = "PHLS_Window_Shading_Analysis.log";
            string logFilePath = System.IO.Path.Combine(filePath, logFileName);
            // ASK USER TO SELECT AN ELEMENT FOR SHADING ANALYSIS
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();
            List<ElementId> elemsToAvoidList = new List<ElementId>();
            // No element Selected, ask the user to select a Wall
            if (selectedIds.Count == 0)
            {
                TaskDialog.Show("Selection required", "Please select a Window or Curtain Wall element");

                try
                {
                    // PickObject means in UIDocument class
                    Reference r = uiDoc.Selection.PickObject(ObjectType.Element);
                    windowElement = doc.GetElement(r.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    TaskDialog.Show("Revit", "Selection failed, execution aborted");
                    return Result.Failed;
                }
            }
            else if (1 == selectedIds.Count)
            {
                // At least one element was selected, if one is a wall, consider it the target element 
                windowElement = doc.GetElement(uiDoc.Selection.GetElementIds().First());
            }
            else
            {
                // More than one element was selected
                TaskDialog.Show("Selection Error", "Please select only one element.");
                try
                {
                    // PickObject means in UIDocument class
                    Reference r = uiDoc.Selection.PickObject(ObjectType.Element);
                    windowElement = doc.GetElement(r.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    TaskDialog.Show("Selection Error", "Selection failed, execution aborted");
                    return Result.Failed;
                }
            }
            //This may change if the target is not a wall but some specified family that can be used to enclose a space
            TaskDialog.Show("Revit",
                String.Format(
                    "Selected  element : " + "\n" +
                    "Name : {0}" + "\n" +
                    "Id : {1}" + "\n" +
                    "Type : {2}",
                windowElement.Name, windowElement.Id.ToString(), windowElement.Category.Name)

                );

            //Replacing what we had with only the element of interest
            selectedIds.Clear();
            selectedIds.Add(windowElement.Id);
            
            // Get Elements
            FilteredElementCollector fec1 = new FilteredElementCollector(doc, selectedIds);
            fec1.OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_Windows);
            FilteredElementCollector fec2 = new FilteredElementCollector(doc, selectedIds);
            fec2.OfCategory(BuiltInCategory.OST_Walls);
            ICollection<Element> elements = fec1.UnionWith(fec2).ToElements();

            // Extract Curtain Grid of Wall Selected
            CurtainGrid winGrid = null;
            // A wall is accepted only if it carries a curtain grid, so plain walls are rejected
            // here, before the count check.
            if (Hdl_RvtDeprecation.IntFromElementId(windowElement.Category.Id) == ((int)BuiltInCategory.OST_Walls))
            {
                winGrid = (windowElement as Wall).CurtainGrid;
                if (winGrid == null)
                {
                    TaskDialog.Show("Invalid Selection", "The selected wall does not contain a curtain grid");
                    return Result.Failed;
                }
            }

            if (elements.Count() != 1)
            {
                TaskDialog.Show(
                    "Invalid Selection",
                    "Possible errors:" + "\n" +
                    " - None or more than one element was selected." + "\n" +
                    " - The selected element is not a window or a curtain wall."
                    );
                return Result.Failed;
            }
            else
            {
                // add window elements and relating information to the log file
                log.Add(String.Format(
                  "\nElement of interest: " + "\n" +
                    "Name: {0}" + "\n" +
                    "Id: {1}" + "\n" +
                    "Type: {2}" + "\n",
                windowElement.Name, windowElement.Id.ToString(), windowElement.Category.Name));
            }

            // And we finally start the processing of the geometry
            if (Hdl_RvtDeprecation.IntFromElementId(windowElement.Category.Id) == ((int)BuiltInCategory.OST_Walls))
            {
                // Code to avoid Curtain Grid
                Autodesk.Revit.DB.Wall curtainWall = windowElement as Wall;

                winGrid = curtainWall.CurtainGrid;

                // Curtain Grid will be avoided = code to do with the shadow computation area
                elemsToAvoidList.Add(curtainWall.Id);
                elemsToAvoidList.AddRange(winGrid.GetPanelIds());
                elemsToAvoidList.AddRange(winGrid.GetVGridLineIds());
                elemsToAvoidList.AddRange(winGrid.GetUGridLineIds());
                log.Add("The following element will be avoided as a possible shadowing candidate");
                foreach (ElementId elemID in elemsToAvoidList)
                {
                    Element elem = doc.GetElement(elemID);
                    log.Add(elemID.ToString() + " " + elem.Name.ToString());
                }
            }


            List<Face> glazing_faces = new List<Face>(); // What is being analysed
            List<Solid> glazing_solids = new List<Solid>(); // generic blob that represent the glazing,
            List<XYZ> glazing_face_normal_vector = new List<XYZ>(); // orientation of each of the glazing 
            (glazing_solids, glazing_faces, glazing_face_normal_vector) = Hdl_Glazing.GetGlassSurfacesAndSolids(
                doc, 
                windowElement, 
                ref log);

            // log the normal of each glazing face
            foreach (XYZ window_normal in glazing_face_normal_vector)
            {
                log.Add("Glass Face Normal: " + window_normal.ToString());
            }

            // Keyed by the integer id of the chosen element. Only that one key is ever added, so
            // the loops over Keys below run once.
            Dictionary<int,List<sun_shad>> shadFracsDict = new Dictionary<int, List<sun_shad>>();
            using (Transaction t = new Transaction(doc))
            {
            // Setting StartDateAndTime modifies the document, so it needs an open transaction. The
            // rollback after the loop leaves the view's sun settings as they were.
            t.Start("Sun position update");
            shadFracsDict.Add(Hdl_RvtDeprecation.IntFromElementId(windowElement.Id), new List<sun_shad>());
            foreach (DateTimeOffset internaltime in internalTimesList)
            {
                DateTime tempDateTime = internaltime.DateTime; // Keep the original variable as is

                // Kind is set to Local. The night test compares this value with sunrise and sunset
                // converted by ToLocalTime, which uses the machine's time zone, not TZ.
                tempDateTime = DateTime.SpecifyKind(tempDateTime, DateTimeKind.Local);

                DateTime sunsetLocalTime;
                // Get sunset and sunrise times before the transaction
                var utcSunset = sunshadset.GetSunset(tempDateTime.Date);
                DateTime sunriseLocalTime; 
                var utcSunrise = sunshadset.GetSunrise(tempDateTime.Date);

                sunsetLocalTime = utcSunset.ToLocalTime();
                sunriseLocalTime = utcSunrise.ToLocalTime();

                sunshadset.StartDateAndTime = tempDateTime;
                sun_shad date_shad = new sun_shad();
                date_shad.date = tempDateTime;
                log.Add("\nDate Time: " + tempDateTime.ToString());
                // Night rule: before sunrise or after sunset the sample counts as fully shaded
                // (1), and no geometry is computed.
                if (tempDateTime > sunsetLocalTime | tempDateTime < sunriseLocalTime)
                {
                    log.Add("Night time. No computation needed. SFA set to 1");
                    log.Add("Sunrise: " + sunriseLocalTime.ToString());
                    log.Add("Sunset: " + sunsetLocalTime.ToString());
                    date_shad.shadowFraction = 1;
                    shadFracsDict[Hdl_RvtDeprecation.IntFromElementId(windowElement.Id)].Add(date_shad);
                    continue;
                }
                else
                {
                    //Get sun light direction and coordinates        
                    XYZ sunDirection = Hdl_Sun.GetSunDirection(vw);
                    log.Add("Sun Direction: " + sunDirection.ToString());

                    // Compute shadow fraction analysis
                    var shadowResults = Hdl_ShadowComputations.ComputeShadow(doc, glazing_faces, glazing_solids, glazing_face_normal_vector, sunDirection, elemsToAvoidList, log);

                    date_shad.shadowFraction = Hdl_ShadowComputations.AnalyzeShadowOnWindow(shadowResults);

                    // Log the results
                    log.Add("Computation status for each glass face: ");
                    // Only the configuration and status of each result are logged; the faces are
                    // not.
                    foreach (var (f, shadowingFace, shadowConfiguration, status) in shadowResults)
                    {
                        log.Add(" - Shadow configuration: " + shadowConfiguration);
                        log.Add(" - Shadow computation status: " + status);
                    }
                    log.Add("Shadow Fraction Value: " + date_shad.shadowFraction);

                    shadFracsDict[Hdl_RvtDeprecation.IntFromElementId(windowElement.Id)].Add(date_shad); // add the computed value for a specific hour
                }
            }
            t.RollBack();
            }
            log.Add("\n\nNumber of SFA values to output : " + shadFracsDict[Hdl_RvtDeprecation.IntFromElementId(windowElement.Id)].Count());
            using (Transaction transaction = new Transaction(doc))
            {
                transaction.Start("Set average values to windows");
                foreach (int windowElementId in shadFracsDict.Keys)
                {
                    // Each processed time adds exactly one entry and at least one time was parsed,
                    // so Count is never zero here. For example, samples 1, 0.5 and 0 average to
                    // 0.5; the dialog shows the value rounded to 3 decimals.
                    double averageShadowFrac = 0;
                    foreach (sun_shad shadow_fraction_value in shadFracsDict[windowElementId])
                    {
                        averageShadowFrac += shadow_fraction_value.shadowFraction;
                    }
                    averageShadowFrac = averageShadowFrac / shadFracsDict[windowElementId].Count();
                    TaskDialog.Show("Revit", "The Shadow Fraction Average for element with id " + windowElementId + " is equal to " + Math.Round(averageShadowFrac, 3));
                }
                transaction.Commit();
            }
            log.Add(String.Format("Setting SFA value of element with id {0} complete", windowElement.Id.ToString()));

            // Export hourly SFA values to a csv file named after the window id
            string hourlySFAFileName = "window_id_" + windowElement.Id.ToString() + ".csv";
            string hourlySFAFilePath = System.IO.Path.Combine(filePath, hourlySFAFileName);
            List<String> sunshadOutput = new List<String>();
            foreach (int windowElementId in shadFracsDict.Keys)
            {
                foreach (sun_shad shadow_fraction_value in shadFracsDict[windowElementId])
                {
                    // One line per sample, such as "… 13:00:00 ; 0.25". There is no header, and
                    // lines are joined with CRLF without a trailing newline.
                    sunshadOutput.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss}", shadow_fraction_value.date) + " ; " + shadow_fraction_value.shadowFraction);
                }
            }
            File.WriteAllText(hourlySFAFilePath, string.Join("\r\n", sunshadOutput), System.Text.Encoding.UTF8);
            log.Add(String.Format("Exporting values in {0} complete", (hourlySFAFilePath)));

            // Write all output to log file and export
            log.Add(String.Format("\r\n----END OF LOG----", new object[0]));
            File.WriteAllText(logFilePath, string.Join("\r\n", log), System.Text.Encoding.UTF8);

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
