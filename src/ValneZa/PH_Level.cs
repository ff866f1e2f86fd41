/*
 * Wraps a Revit level for the PHPP. Only elements in the Levels category qualify, and a level
 * never has a user-defined description. Every parameter is resolved through the generic lookup and
 * returned as a single entry.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ValneZa
{
    public class PH_Level : Abs_Element
    {
        public PH_Level(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
        {
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Levels";
        }

        protected override string getDefaultDescription()
        {
            return "Level";
        }

        protected override string getUserDefinedDescription()
        {
            return null;
        }

        protected override List<PHParameterEntry> populateParameterEntries(PHParameter parameter)
        {
            return new List<PHParameterEntry> { lookupGenericParameterValue(parameter) };
        }
    }
}
