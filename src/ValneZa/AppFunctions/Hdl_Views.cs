/*
 * Helpers for Revit views and schedules: fixed view names, a name-based existence check, creating
 * a named isometric 3D view, and name lookups for 3D views and schedules.
 * ImportSchedulesFromTemplate ties these together. It opens a template document, finds each wanted
 * schedule there with GetScheduleByName, and skips names ViewExists already finds in the target.
 * It then copies the rest in one batch and closes the template without saving. Methods that create
 * or copy elements need the caller to have a transaction open on the target document.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.DB;

namespace ValneZa.AppFunctions
{
    public static class Hdl_Views
    {
        /// <summary>
        /// Names are compared by exact, case-sensitive equality in the lookup methods, so any
        /// change here must match the names of existing views.
        /// </summary>
        public const string SyncedElementsViewName = "PH Live Sync - Synched Elements";
        public const string RadiationGainsViewName = "PH Live Sync - Radiation Gains (Heating Period)";
        public const string RadiationLoadsViewName = "PH Live Sync - Radiation Loads (Cooling Period)";
        public const string FacesAddedOrSubtractedViewName = "PH Live Sync - Building Elements With Other Face Areas Associated";
        /// <summary>
        /// Scans every non-type element of the chosen class and returns true on the first exact
        /// name match. Because ViewSchedule derives from View, schedules also match when isSchedule
        /// is false.
        /// </summary>
        public static bool ViewExists(Document doc, string viewName, bool isSchedule = false)
        {
            //get all views
            FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            // OfClass narrows the same collector in place, so it must run before ToElements.
            if (!isSchedule)
            { collector.OfClass(typeof(View)); }
            else { collector.OfClass(typeof(ViewSchedule)); }
            IList<Element> viewsCollection = collector.ToElements();

            foreach (Element view in viewsCollection)
            {
                // Plain string equality is ordinal and case-sensitive, so "Room schedule" does not
                // match "Room Schedule".
                if (view.Name == viewName)
                { return true; }
            }
            return false;
        }


        /// <summary>
        /// Uses the first ViewFamilyType whose family is ThreeDimensional. If the document has
        /// none, FirstOrDefault yields null and reading its Id throws.
        /// </summary>
        public static View3D Create3DView(Document doc, string viewName)
        {
            ViewFamilyType threeDViewFamilyType = (from ViewFamilyType vt in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                                                   where vt.ViewFamily == ViewFamily.ThreeDimensional
                                                   select vt).FirstOrDefault();

            View3D view3d = View3D.CreateIsometric(doc, threeDViewFamilyType.Id);
            view3d.Name = viewName;
            return view3d;
        }

        /// <summary>
        /// Returns the first View3D with exactly this name, or null when none matches.
        /// </summary>
        public static View Get3DViewByName(Document curDoc, string viewName)
        {
            FilteredElementCollector views = new FilteredElementCollector(curDoc);
            return views.OfClass(typeof(View3D)).Cast<View>().FirstOrDefault(v => v.Name == viewName);
        }

        /// <summary>
        /// The as cast turns a missing match into null, so callers must check the result.
        /// </summary>
        public static ViewSchedule GetScheduleByName(Document curDoc, string schedName)
        {
            FilteredElementCollector views = new FilteredElementCollector(curDoc);
            return views.OfClass(typeof(ViewSchedule)).Cast<View>().FirstOrDefault(v => v.Name == schedName) as ViewSchedule;
        }

        /// <summary>
        /// Returns how many schedules were copied in. It returns 0 when the template file is absent
        /// or every wanted schedule is missing or already present.
        /// </summary>
        internal static int ImportSchedulesFromTemplate(Autodesk.Revit.DB.Document doc)
        {
            int schedCount = 0;
            // Example: if 3 of these 8 names already exist in doc and 1 is absent from the
            // template, 4 are copied and 4 is returned.
            List<string> schedNames = new List<string>
            {
                "PH Live Sync - PHPP Data Schedule - Ceilings",
                "PH Live Sync - PHPP Data Schedule - Doors",
                "PH Live Sync - PHPP Data Schedule - Floors",
                "PH Live Sync - PHPP Data Schedule - Roofs",
                "PH Live Sync - PHPP Data Schedule - Thermal Bridges",
                "PH Live Sync - PHPP Data Schedule - Walls",
                "PH Live Sync - PHPP Data Schedule - Windows",
                "PH Live Sync - Room Schedule"
            };
            if (System.IO.File.Exists(Hdl_FilesIO.ScheduleTemplateFile))
            {
                // The template is opened as a second document and must be closed below whatever
                // the outcome of the loop.
                Autodesk.Revit.DB.Document schedDoc = doc.Application.OpenDocumentFile(Hdl_FilesIO.ScheduleTemplateFile);
                List<ElementId> schedElemIds = new List<ElementId>();
                foreach (string schedName in schedNames)
                {
                    ViewSchedule schedView = Hdl_Views.GetScheduleByName(schedDoc, schedName);
                    // Skipping names that already exist in doc avoids creating a second schedule
                    // with the same name.
                    if (schedView != null && !Hdl_Views.ViewExists(doc, schedName, true))
                    {
                        schedElemIds.Add(schedView.Id);
                        schedCount++;
                    }
                }
                CopyPasteOptions options = new CopyPasteOptions();
                if (schedElemIds.Count > 0)
                { ElementTransformUtils.CopyElements(schedDoc, schedElemIds, doc, Autodesk.Revit.DB.Transform.Identity, options); }
                // Closing with false discards any change to the template so the file on disk stays
                // as it was.
                schedDoc.Close(false);
            }
            return schedCount;
        }
    }
}
