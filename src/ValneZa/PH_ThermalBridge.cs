/*
 * Wraps a linear thermal bridge for the PHPP, modelled as a Generic Models element whose family
 * name contains "LINEAR THERMAL BRIDGE". Parameters are sent by upper-cased name to helpers for
 * sync status, element ID, a quantity of 1, denomination, group number and area number; all others
 * go to the generic lookup. The group number depends on the PHPP version: version 9 gets the bare
 * number, and any other version gets a spreadsheet formula.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa
{
    public class PH_ThermalBridge : Abs_Element
    {
        /// <summary>
        /// This group is used whenever the element's group number reads below 1.
        /// </summary>
        private readonly int _defaultGroupNumber = 99;
        public PH_ThermalBridge(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
        {
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Generic Models" && AppFunctions.Hdl_Elements
                .GetFamilyName(element).ToUpper().Contains("LINEAR THERMAL BRIDGE");
        }

        protected override string getDefaultDescription()
        {
            return "Thermal Bridge";
        }

        protected override string getUserDefinedDescription()
        {
            var userDescription = Hdl_Parameters.GetAsString(RevitElement, "PHPP Thermal bridge - denomination");
            if (userDescription != null)
            {
                var descriptorsToExclude = new[] { "Thermal Bridge" };
                var nameAndNumberPairs = userDescription.Split('-')[0].Split(' ');

                if (nameAndNumberPairs.Length > 1 && descriptorsToExclude.Contains(nameAndNumberPairs[0]) &&
                    nameAndNumberPairs[1].Length == 6)
                {
                    if (int.TryParse(nameAndNumberPairs[1], out _))
                        userDescription = null;
                }
            }

            return userDescription;
        }

        protected override List<PHParameterEntry> populateParameterEntries(PHParameter parameter)
        {
            switch (parameter.Name.ToUpper())
            {
                case "PHPP SYNC":
                    return updateSyncStatus(parameter);
                case "ELEMENT ID":
                    return new List<PHParameterEntry> { getElementId(parameter) };
                case "QUANTITY":
                    return new List<PHParameterEntry> { getEntryWithArbitraryValue(parameter, 1) };
                case "PHPP THERMAL BRIDGE - DENOMINATION":
                    return getDescriptionEntry(parameter);
                case "PHPP GROUP NUMBER TB":
                    return getGroupNumber(parameter);
                case "PHPP AREA NUMBER":
                    return getAreaNumberEntries(parameter);
                default:
                    return new List<PHParameterEntry> { lookupGenericParameterValue(parameter) };
            }
        }

        private List<PHParameterEntry> getDescriptionEntry(PHParameter parameter)
        {
            var description = Hdl_Parameters.GetAsString(RevitElement, "PHPP Thermal bridge - denomination");
            // An empty denomination falls back to the element's type name followed by its element
            // ID.
            if (string.IsNullOrEmpty(description))
                description = string.Format("{0} {1}", AppFunctions.Hdl_Elements.GetTypeName(RevitElement), RevitElementId);
            if (string.IsNullOrEmpty(description))
                description = this.getDefaultDescription();
            return new List<PHParameterEntry> { parameter.AddEntry(description, this.RevitElementId, this.Key,false) };
        }

        private List<PHParameterEntry> getGroupNumber(PHParameter parameter)
        {
            var entries = new List<PHParameterEntry>();
            int groupNumber = Hdl_Parameters.GetAsInteger(RevitElement, parameter.Name);
            if (groupNumber < 1)
                groupNumber = _defaultGroupNumber;

            string checkFormula;
            // For versions not starting with 9, the cell gets a formula. It joins the group number
            // with the column M value whose column N entry in rows 8 to 27 matches that number,
            // and it shows an empty string when there is no match. With group 3 it yields "3-"
            // followed by that value.
            if (PHPPVersion.StartsWith("9"))
                checkFormula = groupNumber.ToString();
            else
                checkFormula = string.Format("=IF(ISERROR({0}&\"-\"&INDEX($M$8:$M$27,MATCH({1},$N$8:$N$27,0))),\"\", {2}&\"-\"&INDEX($M$8:$M$27,MATCH({3},$N$8:$N$27,0)))", groupNumber, groupNumber, groupNumber, groupNumber);

            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, groupNumber, checkFormula);
            entries.Add(parameter.AddEntry(entry));
            return entries;
        }

        private List<PHParameterEntry> getAreaNumberEntries(PHParameter parameter)
        {
            // Numbers follow the order in which bridges add entries to this parameter, so the
            // third bridge processed gets "3".
            int index = parameter.Entries.Count + 1;
            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, index.ToString());
            return new List<PHParameterEntry> { parameter.AddEntry(entry) };
        }
    }
}
