/*
 * Represents an opening such as a window, door or skylight hosted in a surface element, and builds
 * its rows for the PHPP sync. The constructor first links the opening to its host element and to
 * one face of that host, then reads width and height from the Revit element; so the host must
 * already be built, with its Faces set, and be in the list passed in. populateParameterEntries
 * picks a builder by parameter name and always returns one entry keyed by the opening's Key.
 * Description, angles and orientation come from the host face, width and height from the Revit
 * values, and all other names go through the generic lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ValneZa.Commands;

namespace ValneZa
{
  public abstract class Abs_OpeningElement : Abs_Element
  {
    public double Width { get; set; }
    public bool WidthIsTypeParameter { get; set; }
    public double Height { get; set; }
    public bool HeightIsTypeParameter { get; set; }
    /// <summary>
    /// Derived on each read, so it follows later changes to Width or Height; e.g. 3 by 4 gives 12.
    /// The host adds this value to the gross area of the face the opening sits in.
    /// </summary>
    public double Area { get => Width * Height; }
    /// <summary>
    /// Set only when the Revit element is a FamilyInstance whose host id matches an element in the
    /// candidate list that is an Abs_SurfaceElement; otherwise it stays null, and so does HostFace.
    /// </summary>
    public Abs_SurfaceElement Host { get; private set; } = null;
    public PH_Face HostFace { get; private set; } = null;

    #region Constructor
    protected Abs_OpeningElement(Element element, ref List<Abs_Element> possibleHostElements, string phppVersion) : base(element, phppVersion)
    {
      findAndLinkWithHostFace(possibleHostElements);
      setOpeningDimensions();
    }

    public static string[] FamilyParameters { get; } = new[] { "Width", "Height", "Top Frame Width", "Bottom Frame Width", "Left Frame Width", "Right Frame Width", "Top Frame Width Operable", "Bottom Frame Width Operable", "Left Frame Width Operable", "Right Frame Width Operable", "Threshold Width", "Mullion fm Width", "Mullion m Width", "Mullion m1 Width", "Mullion m2 Width", "Transom t Width", "Transom t1 Width", "Transom t2 Width" };
    #endregion

    #region Parameters
    protected override List<PHParameterEntry> populateParameterEntries(PHParameter parameter)
    {
      // Matching is case-insensitive because the name is upper-cased before the switch.
      switch (parameter.Name.ToUpper())
      {
        case "PHPP SYNC":
          return updateSyncStatus(parameter);
        case "ELEMENT ID":
          return new List<PHParameterEntry> { getElementId(parameter) };
        case "QUANTITY":
          // Every opening counts as one unit.
          return new List<PHParameterEntry> { getEntryWithArbitraryValue(parameter, 1) };

        // Override variable values
        case "PHPP DESCRIPTION":
          return getDescriptionEntry(parameter);
        case "PHPP DEVIATION FROM NORTH":
          return getDeviationFromNorth(parameter);
        case "PHPP ANGLE OF INCLINATION":
          return getInclinationAngle(parameter);
        case "PHPP ORIENTATION":
          return getOrientation(parameter);
        case "PHPP INSTALLED IN":
          return getHostDescription(parameter);
        // Compare to accurate geometry in Primary face
        case "WIDTH":
          return getOpeningWidth(parameter);
        case "HEIGHT":
          return getOpeningHeight(parameter);
        // Pull directly from PHPP
        default:
          return new List<PHParameterEntry> { lookupGenericParameterValue(parameter) };
      }
    }

    private List<PHParameterEntry> getDescriptionEntry(PHParameter parameter)
    {
      string description = getUserDefinedDescription();
      if (string.IsNullOrEmpty(description))
      {
        // With no usable user text, the element Key serves as the description.
        description = Key;
      }
      return new List<PHParameterEntry> { parameter.AddEntry(description, RevitElementId, Key, false) };
    }

    /// <summary>Only accept user set value if it is NOT a PH Live Sync value.</summary>
    protected override string getUserDefinedDescription()
    {
      var userValue = Hdl_Parameters.GetAsString(RevitElement, "PHPP Description");
      if (userValue != null)
      {
        // A value of the form prefix, space, six-character integer, e.g. "Window 000123", is
        // treated as a generated sync value and dropped, so the Key fallback is used. "Window A"
        // or "Window 12345" is kept.
        var prefixes = new[] { "Door", "Window", "Skylight" };
        var values = userValue.Split(' ');
        if (values.Length > 1 && prefixes.Contains(values[0]) && values[1].Length == 6 && int.TryParse(values[1], out _))
        {
          userValue = null;
        }
      }

      return userValue;
    }

    private List<PHParameterEntry> getHostDescription(PHParameter parameter)
    {
      // The prefix is the host face's index in the "Area" input zone; e.g. index 5 and face
      // description "Wall - Surface 2" give "5-Wall - Surface 2".
      var hostZoneIndex = parameter.GetInputZone("Area").IndexedEntries[HostFace.Key];

      var fullDescription = HostFace.GetDescription();
      var indexDescription = $"{hostZoneIndex}-{fullDescription}";
      return new List<PHParameterEntry> { parameter.AddEntry(indexDescription, RevitElementId, Key, false) };
    }

    private List<PHParameterEntry> getDeviationFromNorth(PHParameter parameter)
    {
      // The face stores degrees; the value is converted into Revit's internal angle unit before
      // the entry is added.
      var degreeValue = UnitUtils.ConvertToInternalUnits(HostFace.DeviationFromNorth, Hdl_UnitDisplay.Degree);
      return new List<PHParameterEntry> { parameter.AddEntry(degreeValue, RevitElementId, Key) };
    }

    private List<PHParameterEntry> getInclinationAngle(PHParameter parameter)
    {
      var degreeValue = UnitUtils.ConvertToInternalUnits(HostFace.AngleOfInclination, Hdl_UnitDisplay.Degree);
      return new List<PHParameterEntry> { parameter.AddEntry(degreeValue, RevitElementId, Key) };
    }

    private List<PHParameterEntry> getOrientation(PHParameter parameter)
    {
      var orientation = HostFace.Orientation;
      return new List<PHParameterEntry> { parameter.AddEntry(orientation, RevitElementId, Key, false) };
    }

    private List<PHParameterEntry> getOpeningWidth(PHParameter parameter)
    {
      // When the width comes from a type parameter, the entry is marked locked and given the
      // locked-field formatting. getOpeningHeight does the same for height.
      var entryTemplate = new PHParameterEntry(parameter, RevitElementId, Key, Width);
      if (WidthIsTypeParameter)
      {
        entryTemplate.IsLocked = true;
        entryTemplate.Formatting = parameter.GetFormatting("PH Live Sync Locked Field - Center Align");
      }

      return new List<PHParameterEntry> { parameter.AddEntry(entryTemplate) };
    }

    private List<PHParameterEntry> getOpeningHeight(PHParameter parameter)
    {
      var entryTemplate = new PHParameterEntry(parameter, RevitElementId, Key, Height);
      if (HeightIsTypeParameter)
      {
        entryTemplate.IsLocked = true;
        entryTemplate.Formatting = parameter.GetFormatting("PH Live Sync Locked Field - Center Align");
      }

      return new List<PHParameterEntry> { parameter.AddEntry(entryTemplate) };
    }

    private void setOpeningDimensions()
    {
      // The out flag tells whether the value was read from a type parameter rather than from the
      // instance.
      var revitWidth = Hdl_Parameters.GetAsDouble(RevitElement, "Width", out bool widthIsTypeParameter);
      Width = revitWidth;
      WidthIsTypeParameter = widthIsTypeParameter;

      var revitHeight = Hdl_Parameters.GetAsDouble(RevitElement, "Height", out bool heightIsTypeParameter);
      Height = revitHeight;
      HeightIsTypeParameter = heightIsTypeParameter;
    }

    private void findAndLinkWithHostFace(List<Abs_Element> possibleHosts)
    {
      if (RevitElement is FamilyInstance instance)
      {
        var hostId = Hdl_RvtDeprecation.IntFromElementId(instance.Host.Id);
        Host = possibleHosts.Find(x => x.RevitElementId == hostId) as Abs_SurfaceElement;
        if (Host != null)
        {
          // Registering here is what lets the host count this opening's area in its gross face
          // area.
          Host.Openings.Add(this);
          // The face is chosen in two stages: first the faces whose normal has the smallest angle
          // to the opening's normal, then the one of those closest to the opening's location
          // point.
          var possibleFaces = getFacesMatchingOpeningNormal(Host.Faces);
          HostFace = getFaceClosestToOpeningCenter(possibleFaces);
        }
      }
    }

    private List<PH_Face> getFacesMatchingOpeningNormal(List<PH_Face> hostElementFaces)
    {
      // Faces are grouped by exact angle value, so faces with equal angles share a key, while
      // angles that differ only by rounding get separate keys.
      var faceAngles = new Dictionary<double, List<PH_Face>>();

      var instance = RevitElement as FamilyInstance;
      var openingNormal = instance.FacingOrientation;
      if (this is PH_Window window && window.IsSkylight())
      {
        // For a skylight, the normal is replaced by the cross product of the hand and facing
        // directions, a vector perpendicular to both.
        openingNormal = instance.HandOrientation.CrossProduct(openingNormal);
      }

      foreach (var face in hostElementFaces)
      {
        var angleToFace = openingNormal.AngleTo(face.FaceNormal);
        angleToFace = Math.Abs(angleToFace);
        if (faceAngles.ContainsKey(angleToFace))
        {
          faceAngles[angleToFace].Add(face);
        }
        else
        {
          faceAngles.Add(angleToFace, new List<PH_Face> { face });
        }
      }

      // Choose the face with the smallest angle
      var smallestAngle = faceAngles.Keys.Min();
      // The host needs at least one face, because Min on an empty key set throws.
      var facesAtSmallestAngle = faceAngles[smallestAngle];
      return facesAtSmallestAngle;
    }

    private PH_Face getFaceClosestToOpeningCenter(List<PH_Face> faces)
    {
      var smallestDistance = double.PositiveInfinity;
      PH_Face closestFace = null;
      // The opening's Revit location must be a LocationPoint; its point serves as the opening
      // center.
      var location = RevitElement.Location as LocationPoint;
      var openingCenter = location.Point;

      foreach (var face in faces)
      {
        var directDistance = openingCenter.DistanceTo(face.FaceCenter);
        // The strict comparison keeps the first face on ties. An empty list returns null.
        if (directDistance < smallestDistance)
        {
          smallestDistance = directDistance;
          closestFace = face;
        }
      }

      return closestFace;
    }

    #endregion
  }
}
