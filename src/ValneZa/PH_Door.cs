/*
 * Represents a door opening for the PHPP. The U-value, exterior absorptivity and exterior
 * emissivity are read once from the Revit element's parameters during construction. Each of these
 * becomes 0 when its read gives NaN, so a zero means the value is not set.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ValneZa
{
    public class PH_Door : Abs_OpeningElement
    {
        public PH_Door(Element element, ref List<Abs_Element> possibleHosts, string phppVersion) : base(element,
            ref possibleHosts, phppVersion)
        {
            this.UValue = Hdl_Parameters.GetAsDouble(this.RevitElement, "PHPP U-Value");
            // Using zero rather than NaN keeps the door out of the project-level door lists, which
            // keep only values greater than 0.
            if (double.IsNaN(this.UValue)) this.UValue = 0;

            this.ExtAbsorptivity = Hdl_Parameters.GetAsDouble(this.RevitElement, "PHPP Exterior absorptivity");
            if (double.IsNaN(this.ExtAbsorptivity)) this.ExtAbsorptivity = 0;

            this.ExtEmissivity = Hdl_Parameters.GetAsDouble(this.RevitElement, "PHPP Exterior emissivity");
            if (double.IsNaN(this.ExtEmissivity)) this.ExtEmissivity = 0;
        }

        public double UValue { get; private set; }
        public double ExtAbsorptivity { get; private set; }
        public double ExtEmissivity { get; private set; }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Doors";
        }

        protected override string getDefaultDescription()
        {
            return "Door";
        }
    }
}
