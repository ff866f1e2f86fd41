/*
 * Base for surface elements such as ceilings, split into one or more PH_Face surfaces, each
 * written as its own PHPP row keyed by face.Key. The constructor sets the hemisphere flag before
 * calling setFaces, because each PH_Face reads that flag while computing its deviation from north.
 * populateParameterEntries picks a builder by parameter name, and most builders return one entry
 * per face, in Faces order. Some shared fields are then forced to match the first face's entry.
 * Openings is filled by opening elements that find this element as their host; the gross area adds
 * their areas to the face they sit in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ValneZa.Commands;

namespace ValneZa
{
  public abstract class Abs_SurfaceElement : Abs_Element
  {
    public List<PH_Face> Faces { get; protected set; } = new List<PH_Face>();
    public List<Abs_OpeningElement> Openings { get; protected set; } = new List<Abs_OpeningElement>();

    protected Abs_SurfaceElement(Element element, string phppVersion) : base(element, phppVersion)
    {
      // The adjustment applies only for PHPP versions starting with "9" and only for documents
      // located in the southern hemisphere.
      ShouldAdjustForHemisphere = PHPPVersion.StartsWith("9") && Hdl_Geometry.IsInSouthernHemisphere(element.Document);
      // setFaces runs from the base constructor, before any derived constructor body, so
      // implementations can rely only on state set so far or on field initializers.
      setFaces();
    }

    public string BasicBuildingAssemblyDescription { get; private set; }
    public bool ShouldAdjustForHemisphere { get; private set; }

    protected abstract void setFaces();
    protected abstract List<PHParameterEntry> getAreaSubtraction(PHParameter parameter);
    protected abstract double defaultInclinationAngle { get; }
    protected abstract int defaultGroupNumber { get; }

    #region Parameters

    /// <summary>Only accept user set value if it is NOT a PH Live Sync value.</summary>
    protected override string getUserDefinedDescription()
    {
      var userValue = Hdl_Parameters.GetAsString(RevitElement, "PHPP Building assembly description");
      if (userValue != null)
      {
        var prefixes = new[] { "Floor", "Wall", "Ceiling", "Roof" };
        // Only the text before the first '-' is tested, so "Wall 123456 - Surface 2" is checked as
        // "Wall 123456 " and is dropped as a generated value.
        var values = userValue.Split('-')[0].Split(' ');
        if (values.Length > 1 && prefixes.Contains(values[0]) && values[1].Length == 6 && int.TryParse(values[1], out _))
        {
          userValue = null;
        }
      }

      return userValue;
    }

    protected override List<PHParameterEntry> populateParameterEntries(PHParameter parameter)
    {
      switch (parameter.Name.ToUpper())
      {
        case "PHPP SYNC":
          return updateSyncStatus(parameter);
        case "ELEMENT ID":
          return getElementIdEntries(parameter);
        case "QUANTITY":
          return getArbitraryValueEntries(parameter, 1);
        case "PHPP GROSS AREA":
          return getAreaEntries(parameter);
        case "AREA SUBTRACTION":
          return getAreaSubtraction(parameter);
        case "PHPP AREA NUMBER":
          return getAreaNumberEntries(parameter);
        case "PHPP BUILDING ASSEMBLY DESCRIPTION":
          return getDescriptionEntries(parameter);
        case "PHPP GROUP NUMBER":
          return getGroupNumber(parameter);
        case "PHPP ANGLE OF INCLINATION":
          return getInclinationAngles(parameter);
        case "PHPP DEVIATION FROM NORTH":
          return getDeviationFromNorth(parameter);
        case "PHPP ORIENTATION":
          return getOrientation(parameter);
        default:
          return getGenericParameterValue(parameter);
      }
    }

    private List<PHParameterEntry> getGenericParameterValue(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        // Each face gets its own lookup keyed by face.Key; listed fields are then aligned to the
        // first face.
        entries.Add(lookupGenericParameterValue(parameter, key: face.Key));
      }

      entries = enforceMultisurfaceValueMatch(entries);
      return entries;
    }

    private List<PHParameterEntry> getElementIdEntries(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      string revitId = RevitElementId.ToString();
      foreach (var face in Faces)
      {
        var entryTemplate = new PHParameterEntry(parameter, RevitElementId, face.Key, revitId);
        entries.Add(parameter.AddEntry(entryTemplate));
      }

      return entries;
    }

    private List<PHParameterEntry> getDescriptionEntries(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        string description = GetDescription();
        // The surface suffix is added only when there are several faces; e.g. "Wall - Surface 2".
        if (Faces.Count > 1)
        {
          description = $"{description} - Surface {face.FaceNumber}";
        }
        var entry = parameter.AddEntry(description, RevitElementId, face.Key, false);
        entries.Add(entry);
      }

      entries = enforceMultisurfaceValueMatch(entries, postfix: "Surface");
      return entries;
    }

    private List<PHParameterEntry> getGroupNumber(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      int groupNumber = Hdl_Parameters.GetAsInteger(RevitElement, parameter.Name);
      // Values below 1 are replaced by the subclass's default group number.
      if (groupNumber < 1)
      {
        groupNumber = defaultGroupNumber;
      }

      string checkFormula;
      // Version 9 takes the plain number. Other versions get an Excel formula that joins the
      // number and the M8:M27 label whose N8:N27 cell equals the number, and shows an empty string
      // when there is no match.
      if (PHPPVersion.StartsWith("9"))
      {
        checkFormula = groupNumber.ToString();
      }
      else
      {
        checkFormula = string.Format("=IF(ISERROR({0}&\"-\"&INDEX($M$8:$M$27,MATCH({1},$N$8:$N$27,0))),\"\", {2}&\"-\"&INDEX($M$8:$M$27,MATCH({3},$N$8:$N$27,0)))", groupNumber, groupNumber, groupNumber, groupNumber);
      }

      foreach (var face in Faces)
      {
        var entryTemplate = new PHParameterEntry(parameter, RevitElementId, face.Key, groupNumber, checkFormula);
        entries.Add(parameter.AddEntry(entryTemplate));
      }

      entries = enforceMultisurfaceValueMatch(entries);
      return entries;
    }

    private List<PHParameterEntry> getAreaEntries(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        var area = face.Area;

        // Gross area is the face area plus the area of every opening whose host face has the same
        // face number; e.g. a face of 20 with two openings of 2 gives 24.
        foreach(var o in Openings)
        {
          if(o.HostFace.FaceNumber == face.FaceNumber)
          {
            area += o.Area;
          }
        }

        var entryTemplate = new PHParameterEntry(parameter, RevitElementId, face.Key, area);
        entries.Add(parameter.AddEntry(entryTemplate));
      }

      return entries;
    }

    private List<PHParameterEntry> getAreaNumberEntries(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        var entryTemplate = new PHParameterEntry(parameter, RevitElementId, face.Key, "");
        // The entry is built with an empty value, then its Revit value is replaced by the zone
        // index number it was given.
        entryTemplate.RevitValue = entryTemplate.ZoneIndexNumber.ToString();
        entries.Add(parameter.AddEntry(entryTemplate));
      }

      return entries;
    }

    private List<PHParameterEntry> getDeviationFromNorth(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        var degreeValue = UnitUtils.ConvertToInternalUnits(face.DeviationFromNorth, Hdl_UnitDisplay.Degree);
        var entry = parameter.AddEntry(degreeValue, RevitElementId, face.Key);
        entries.Add(entry);
      }

      return entries;
    }

    private List<PHParameterEntry> getOrientation(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        var entry = parameter.AddEntry(face.Orientation, RevitElementId, face.Key, false);
        entries.Add(entry);
      }

      return entries;
    }

    private List<PHParameterEntry> getArbitraryValueEntries(PHParameter parameter, int value)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        entries.Add(getEntryWithArbitraryValue(parameter, value, key: face.Key));
      }

      return entries;
    }

    protected virtual List<PHParameterEntry> getInclinationAngles(PHParameter parameter)
    {
      var entries = new List<PHParameterEntry>();
      foreach (var face in Faces)
      {
        PHParameterEntry entry;
        var degreeValue = UnitUtils.ConvertToInternalUnits(face.AngleOfInclination, Hdl_UnitDisplay.Degree);
        if (double.IsNaN(degreeValue))
        {
          // A NaN slope falls back to the subclass default, and the entry shows "Unknown" only if
          // that default is also NaN.
          degreeValue = defaultInclinationAngle;
        }

        if (double.IsNaN(degreeValue))
        {
          entry = new PHParameterEntry(parameter, RevitElementId, face.Key, "Unknown");
        }
        else
        {
          entry = new PHParameterEntry(parameter, RevitElementId, face.Key, degreeValue);
        }
        entries.Add(parameter.AddEntry(entry));
      }

      return entries;
    }

    private List<PHParameterEntry> enforceMultisurfaceValueMatch(List<PHParameterEntry> orderedEntries, string postfix = null)
    {
      // With fewer than two faces there is nothing to align.
      if (orderedEntries.Count < 2)
      {
        return orderedEntries;
      }

      var headers = new[]
      {
        "PHPP Building assembly description",
        "PHPP Group Number",
        "PHPP Selection building assembly / Building system",
        "PHPP Selection building element",
        "PHPP Reduction factor shading",
        "PHPP Exterior absorptivity",
        "PHPP Exterior emissivity"
      };

      var primary = orderedEntries.First();
      // Only the fields named in headers are aligned; any other parameter is returned unchanged.
      if (!headers.Contains(primary.Parameter.Name))
      {
        return orderedEntries;
      }
      else
      {
        int surfaceNumber = 1;
        string surfacePostfix = postfix;
        // Every entry, including the first, is matched against the first entry. With a postfix,
        // each gets " {postfix} n" numbered from 1, e.g. " Surface 2"; without one, the postfix
        // passed stays null.
        foreach (var entry in orderedEntries)
        {
          if (postfix != null)
          {
            surfacePostfix = $" {postfix} {surfaceNumber}";
          }

          entry.EnforceValueMatch(primary, postfix: surfacePostfix);
          surfaceNumber++;
        }
      }

      return orderedEntries;
    }
    #endregion
  }
}
