using Autodesk.Revit.DB;

namespace ValneZa
{
  /// <summary>A floor slab: its bottom faces, like a ceiling (PHPP group 11, Floor slab / basement ceiling).</summary>
  public class PH_Floor : PH_Ceiling
  {
    public PH_Floor(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
    {
    }

    /// <summary>
    /// A floor defaults to 180 degrees, where the ceiling default is 0.
    /// </summary>
    protected override double defaultInclinationAngle { get; } = 180d;

    protected override bool isValidRevitElement(Element element)
    {
      return element.Category.Name == "Floors";
    }

    protected override string getDefaultDescription()
    {
      return "Floor";
    }
  }
}
