/*
 * Supplies project-wide PHPP values from the Project Information element: the add-in version,
 * footprint and treated floor areas summed from the model, site latitude and longitude, and door
 * totals. The constructor takes the full list of sync elements and filters its doors into three
 * lists, holding the doors whose U-value, absorptivity or emissivity is above zero.
 * populateParameterEntries sends each upper-cased parameter name to one helper or to the generic
 * lookup, and each helper registers one entry through parameter.AddEntry and returns it in a
 * one-item list. Door count, area and averages all rest on the U-value list, so a door without a
 * U-value is left out of them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ValneZa.AppFunctions;
using System.Linq;

namespace ValneZa
{
    public class PH_ProjectInfo : Abs_Element
    {
        /// <summary>
        /// The door lists below are built with ToList at construction, so doors added to this list
        /// afterwards are not counted.
        /// </summary>
        private readonly List<Abs_Element> _syncElements;
        private readonly List<PH_Door> _doorsWithUValues;
        private readonly List<PH_Door> _doorsWithAbsorptivity;
        private readonly List<PH_Door> _doorsWithEmissivity;

        /// <summary>
        /// This constructor sets up the comparison lists of exterior doors with areas (used for various parameters).
        /// </summary>
        /// <param name="revitElement">The Revit element.</param>
        /// <param name="syncElements">The list of sync-able elements.</param>
        /// <param name="phppVersion">The semantic version number of the PHPP.</param>
        public PH_ProjectInfo(Element revitElement, List<Abs_Element> syncElements, string phppVersion)
            : base(revitElement, phppVersion)
        {
            _syncElements = syncElements;

            // A door whose U-value read as NaN was set to 0 and is dropped here; this list drives
            // the door count, the door area and the U-value average.
            _doorsWithUValues = _syncElements.OfType<PH_Door>().Where(door => door.UValue > 0).ToList();

            _doorsWithAbsorptivity = _syncElements.OfType<PH_Door>().Where(door => door.ExtAbsorptivity > 0).ToList();

            _doorsWithEmissivity = _syncElements.OfType<PH_Door>().Where(door => door.ExtEmissivity > 0).ToList();
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Project Information";
        }

        protected override string getDefaultDescription()
        {
            return "Project Information";
        }

        protected override string getUserDefinedDescription()
        {
            return null;
        }

        protected override List<PHParameterEntry> populateParameterEntries(PHParameter parameter)
        {
            // Names are compared upper-cased, so the case of the parameter name does not change
            // which helper runs.
            switch (parameter.Name.ToUpper())
            {
                case "PH LIVE SYNC VERSION":
                    return getValneZaVersion(parameter);
                case "PROJECTED BUILDING FOOTPRINT":
                    return getBuildingFootprint(parameter);
                case "TREATED FLOOR AREAS":
                    return getTreatedFloorArea(parameter);
                case "DOOR COUNT":
                    return getDoorCount(parameter);
                case "DOOR AREA":
                    return getDoorArea(parameter);
                case "LATITUDE":
                    return getLatOrLong(parameter, true);
                case "LONGITUDE":
                    return getLatOrLong(parameter, false);
                case "DOOR PHPP U VALUE":
                case "DOOR EXTERIOR ABSORPTIVITY":
                case "DOOR EXTERIOR EMISSIVITY":
                    return getDoorsConservativeValue(parameter);
                default:
                    return new List<PHParameterEntry> { lookupGenericParameterValue(parameter) };
            }
        }

        private List<PHParameterEntry> getValneZaVersion(PHParameter parameter)
        {
            // Only the third item of the returned tuple is written as the entry value.
            var latestVersion = Hdl_FilesIO.GetValneZaVersion().Item3;
            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, latestVersion);
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getBuildingFootprint(PHParameter parameter)
        {
            const BuiltInCategory category = BuiltInCategory.OST_Areas;
            var collector = new FilteredElementCollector(RevitElement.Document).OfCategory(category)
                .WhereElementIsNotElementType();

            double footprintArea = 0;
            PHParameterEntry entry;
            foreach (var item in collector)
            {
                var area = item as SpatialElement;
                // Every area whose name contains the phrase, in any case, is added, so several
                // matching areas sum into one footprint; each collected item is cast to
                // SpatialElement before its name is read.
                if (area.Name.ToUpper().Contains("PROJECTED BUILDING FOOTPRINT")) footprintArea += area.Area;
            }

            // A zero total means no matching area was found; a warning is shown and a null string
            // entry is written instead of 0.
            if (footprintArea > 0)
                entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, footprintArea);
            else
            {
                Hdl_Notifications.ShowWarning(
                    "No 'Projected Building Footprint' was found.\r\nPlease create an Area Plan with an Area called 'Projected Building Footprint' if you would like to sync this information with the PHPP.");
                entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, (string)null);
            }

            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getTreatedFloorArea(PHParameter parameter)
        {
            const BuiltInCategory category = BuiltInCategory.OST_Rooms;
            var collector = new FilteredElementCollector(RevitElement.Document).OfCategory(category)
                .WhereElementIsNotElementType();

            double treatedFloorArea = 0;
            PHParameterEntry entry;

            foreach (Element item in collector)
            {
                // TFA% is stored as a whole percent and scaled to a fraction, so a room with area
                // 20 and TFA% 60 contributes 20 × 0.6 = 12.
                double treatedFactor = Convert.ToDouble(Hdl_Parameters.GetAsInteger(item, "PHPP TFA%")) / 100;
                double roomArea = Hdl_Parameters.GetAsDouble(item, "Area");

                treatedFloorArea += roomArea * treatedFactor;
            }

            // As with the footprint, a zero sum shows a warning and writes a null entry.
            if (treatedFloorArea > 0)
                entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, treatedFloorArea);
            else
            {
                Hdl_Notifications.ShowWarning(
                    "No 'Treated Floor Areas' were found.\r\nPlease place rooms within the project and enter the TFA% parameter that applies for each room if you would like to sync this information with the PHPP");
                entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, (string)null);
            }

            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getDoorCount(PHParameter parameter)
        {
            // The PHPP gets one combined exterior door: the count is 0 when no door has a U-value
            // and 1 otherwise, while getDoorArea merges the areas and getDoorsConservativeValue
            // averages the values.
            int doorCount = 1;
            int numOfDoors = _doorsWithUValues.Count;
            string absTip = "";
            // The note about averaged absorptivity and emissivity is included only when the PHPP
            // version does not start with 9.
            if (!PHPPVersion.StartsWith("9")) absTip = "The average Exterior Absorptivity and Emissivity values have also been used.\r\n\r\n";

            if (_doorsWithUValues.Count == 0)
                doorCount = 0;
            else if (_doorsWithUValues.Count > 1)
            {
                // With two or more doors, a warning attached to the parameter explains the merging
                // and lists each door's element ID on its own line.
                string doorNumbers = "";
                foreach (var dr in _doorsWithUValues)
                {
                    doorNumbers += string.Format("\r\n{0}", dr.RevitElementId);
                }
                parameter.Warnings.Add("There was more than 1 'Exterior Door' found in the project," +
                                       string.Format(
                                           " so the areas of these {0} Exterior Doors have been combined and entered into the",
                                           numOfDoors) +
                                       " Areas Worksheet of the PHPP as 1 total 'User determined m²' value for the 'Exterior Door' input.\r\n\r\n" +
                                       string.Format("The average U-Value of these {0} doors has also been used for the Exterior Door 'U-Value' input,", numOfDoors) +
                                       " though this is not recommended and should be addressed.\r\n\r\n" +
                                       absTip +
                                       string.Format("The areas of these {0} Exterior Doors have also been automatically subtracted from their host wall by entering", numOfDoors) +
                                       " their areas in the 'User Subtraction m²' input next to the relevant wall.\r\n\r\n" +
                                       "For reference, the ID numbers of the doors are:" + doorNumbers);
            }

            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, doorCount);
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getDoorArea(PHParameter parameter)
        {
            // Sums the areas of the same doors that were counted; for example, doors of 2.1 and
            // 1.9 give a single door area of 4.0.
            double doorArea = _doorsWithUValues.Sum(x => x.Area);
            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, doorArea);
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getDoorsConservativeValue(PHParameter parameter)
        {
            double averageValue = 0;
            // The parameter name picks the value by case-sensitive substring. Absorptivity and
            // emissivity are averaged only over doors that also have a U-value, so they describe
            // the same doors as the count and area. When no branch applies the entry is 0.
            // Example: U-values of 0.8 and 1.0 average to 0.9.
            if (parameter.Name.Contains("U Value") && _doorsWithUValues.Count > 0)
                averageValue = _doorsWithUValues.Average(x => x.UValue);
            else if (parameter.Name.Contains("absorptivity") && _doorsWithAbsorptivity.Any(dr => dr.UValue > 0))
                averageValue = _doorsWithAbsorptivity.Where(dr => dr.UValue > 0).Average(x => x.ExtAbsorptivity);
            else if (parameter.Name.Contains("emissivity") && _doorsWithEmissivity.Any(dr => dr.UValue > 0))
                averageValue = _doorsWithEmissivity.Where(dr => dr.UValue > 0).Average(x => x.ExtEmissivity);

            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, averageValue);
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }

        private List<PHParameterEntry> getLatOrLong(PHParameter parameter, bool getLatitude)
        {
            // SiteLocation gives its angles in radians; dividing by π/180 turns them into degrees,
            // so 0.5 rad becomes about 28.65°.
            const double toRad = Math.PI / 180d;
            double degrees;

            if (getLatitude)
                degrees = RevitElement.Document.SiteLocation.Latitude / toRad;
            else
                degrees = RevitElement.Document.SiteLocation.Longitude / toRad;

            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, degrees);
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }
    }
}
