/*
 * Wraps a Revit window opening, which qualifies by the Windows category. Its default description
 * is "Skylight" when its host's category name contains ROOF, and "Window" otherwise.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ValneZa
{
    public class PH_Window : Abs_OpeningElement
    {
        public PH_Window(Element element, ref List<Abs_Element> possibleHosts, string phppVersion) : base(element,
            ref possibleHosts, phppVersion)
        {
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Windows";
        }

        protected override string getDefaultDescription()
        {
            if (IsSkylight())
                return "Skylight";
            else return "Window";
        }

        public bool IsSkylight()
        {
            bool isSkylight;
            // Only family instances are checked; any other element is never a skylight.
            if (RevitElement is FamilyInstance instance && instance.Host.Category.Name.ToUpper().Contains("ROOF"))
                isSkylight = true;
            else isSkylight = false;

            return isSkylight;
        }
    }
}
