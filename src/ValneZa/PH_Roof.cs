using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ValneZa
{
  /// <summary>A roof: its top faces (PHPP group 10, Roof/ceiling - ambient).</summary>
  public class PH_Roof : PH_Ceiling
  {
    /// <summary>
    /// Roofs go to PHPP group 10 instead of the ceiling's 11.
    /// </summary>
    protected override int defaultGroupNumber { get; } = 10;

    public PH_Roof(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
    {
    }

    protected override bool isValidRevitElement(Element element)
    {
      return element.Category.Name == "Roofs";
    }

    protected override string getDefaultDescription()
    {
      return "Roof";
    }

    /// <summary>
    /// Roofs take their top faces. Ceilings and floors take bottom faces.
    /// </summary>
    protected override IList<Reference> getEnvelopeFaces()
    {
      return HostObjectUtils.GetTopFaces(RevitElement as HostObject);
    }
  }
}
