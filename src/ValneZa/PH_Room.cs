using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa
{
    public class PH_Room : Abs_Element
    {
        public PH_Room(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
        {
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Rooms";
        }

        protected override string getDefaultDescription()
        {
            return "Room";
        }

        /// <summary>
        /// The user will be given the option to synchronise these rooms.
        /// Rooms whose name (before any hyphen) is the default "Room" followed by a 6 digit number
        /// get no user defined description.
        /// </summary>
        /// <returns>The users description for this element.</returns>
        protected override string getUserDefinedDescription()
        {
            var userDescription = Hdl_Parameters.GetAsString(RevitElement,"Name");
            if (userDescription != null)
            {
                var descriptorsToExclude = new[]{"Room"};
                // Only the part before the first hyphen is split on spaces, so "Room 123456 -
                // Kitchen" yields "Room", "123456" and an empty item.
                var nameAndNumberPairs = userDescription.Split('-')[0].Split(' ');

                // The name is dropped only when the first word is exactly "Room" and the second is
                // six characters that parse as an integer; "Room 12345a" or "Living Room" is kept.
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
                case "ELEMENT ID":
                    return new List<PHParameterEntry> { getElementId(parameter) };
                case "QUANTITY":
                    return new List<PHParameterEntry> { getEntryWithArbitraryValue(parameter, 1) };
                case "NAME":
                    return getNameEntry(parameter);
                case "LEVEL":
                    return getLevel(parameter);
                case "PHPP CLEAR HEIGHT FACTOR":
                    return getClearHeightFactor(parameter);
                case "PHPP VN50 FACTOR":
                    return getVn50Factor(parameter);
                default:
                    return new List<PHParameterEntry> { lookupGenericParameterValue(parameter) };
            }
        }

        private List<PHParameterEntry> getNameEntry(PHParameter parameter)
        {
            var name = this.getUserDefinedDescription();
            // Null or empty descriptions are replaced by the element key, so every room entry
            // carries a name.
            if (string.IsNullOrEmpty(name))
                name = this.Key;

            return new List<PHParameterEntry> { parameter.AddEntry(name, this.RevitElementId,this.Key,false) };
        }

        private List<PHParameterEntry> getLevel(PHParameter parameter)
        {
            var levelEntries = new List<PHParameterEntry>();
            
            var levelName = Hdl_Parameters.GetAsValueString(RevitElement, "Level");
            var excelLevelName = "";
            // When the level is missing, the level value stays null while the second value becomes
            // an empty string.
            if (levelName != null)
                excelLevelName = levelName;

            var entry = new PHParameterEntry(parameter,RevitElementId, this.Key, levelName, excelLevelName);
            levelEntries.Add(parameter.AddEntry(entry));
            return levelEntries;
        }

        private List<PHParameterEntry> getClearHeightFactor(PHParameter parameter)
        {
            var entries = new List<PHParameterEntry>();
            // A missing value string means the parameter is unset, which is read as 100 percent.
            // The integer percent is kept as the entry value and its fraction as text, so 85 gives
            // "0.85".
            var factorPercent = Hdl_Parameters.GetAsValueString(RevitElement, "PHPP Clear Height Factor") == null ? 100 : Hdl_Parameters.GetAsInteger(RevitElement, "PHPP Clear Height Factor");
            var realFactor = Convert.ToDouble(factorPercent) / 100;
            string factorText = realFactor.ToString();
            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, factorPercent, factorText);
            entries.Add(parameter.AddEntry(entry));
            return entries;
        }

        private List<PHParameterEntry> getVn50Factor(PHParameter parameter)
        {
            var entries = new List<PHParameterEntry>();
            // Uses the same defaulting as the clear height factor: an unset value reads as 100,
            // which gives "1" as text.
            var factorPercent = Hdl_Parameters.GetAsValueString(RevitElement, "PHPP Vn50 Factor") == null ? 100 : Hdl_Parameters.GetAsInteger(RevitElement, "PHPP Vn50 Factor");
            var realFactor = Convert.ToDouble(factorPercent) / 100;
            string factorText = realFactor.ToString();
            var entry = new PHParameterEntry(parameter, this.RevitElementId, this.Key, factorPercent, factorText);
            entries.Add(parameter.AddEntry(entry));
            return entries;
        }
    }
}
