/*
 * Describes a ceiling whose faces come from three sources: faces the user lists to add, faces the
 * user lists to exclude, and the bottom faces of the Revit host object. Face numbers run on
 * without gaps: added faces take 1, 2, and so on first, then each bottom face that is not
 * excluded. No area-subtraction entries are produced.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using ValneZa.Commands;
using System.Collections.Generic;

namespace ValneZa
{
  #region Ceilings

  public class PH_Ceiling : Abs_SurfaceElement
  {
    /// <summary>
    /// Used when the element's group number is below 1.
    /// </summary>
    protected override int defaultGroupNumber { get; } = 11;

    #region Constructor
    public PH_Ceiling(Element revitElement, string phppVersion) : base(revitElement, phppVersion)
    {
    }

    protected override bool isValidRevitElement(Element element)
    {
      return element.Category.Name == "Ceilings";
    }

    protected override string getDefaultDescription()
    {
      return "Ceiling";
    }

    /// <summary>
    /// With no initializer this is 0, so a NaN slope is written as 0 rather than "Unknown".
    /// </summary>
    protected override double defaultInclinationAngle { get; }

    protected override void setFaces()
    {
      int faceNumber = 1;

      // Collect the top user added faces
      var document = RevitElement.Document;
      // Each parameter is looked up by name, and the first match is used if there are several.
      var faceIdsToAdd = RevitElement.GetParameters("Face IDs for Areas to be Added").FirstOrDefault();
      var faceIdsToSubtract = RevitElement.GetParameters("Face IDs for Areas to be Subtracted").FirstOrDefault();

      if (faceIdsToAdd != null && !string.IsNullOrWhiteSpace(faceIdsToAdd.AsString()))
      {
        // The value is split on "|", and each part is wrapped so its FaceId can be parsed as a
        // stable reference.
        var wrappers = faceIdsToAdd.AsString().Split(new string[] { "|" }, StringSplitOptions.None).ToList().Select(x => new IdWrapper(x)).ToList();
        foreach (var wrapper in wrappers)
        {
          Reference stable;
          try
          {
            stable = Reference.ParseFromStableRepresentation(document, wrapper.FaceId);
          }
          catch (Exception)
          {
            // A reference that fails to parse is skipped, and the remaining ones are still
            // processed.
            continue;
          }

          var planarFace = document.GetElement(stable.ElementId).GetGeometryObjectFromReference(stable) as PlanarFace;

          // Only planar faces are accepted; any other referenced geometry is ignored and uses no
          // face number.
          if (planarFace != null)
          {
            Faces.Add(new PH_Face(planarFace, faceNumber, this));
            faceNumber++;
          }
        }
      }

      var faceIdsToSubtractFaces = new HashSet<Face>();
      if (faceIdsToSubtract != null && !string.IsNullOrWhiteSpace(faceIdsToSubtract.AsString()))
      {
        var wrappers = faceIdsToSubtract.AsString().Split(new string[] { "|" }, StringSplitOptions.None).ToList().Select(x => new IdWrapper(x)).ToList();
        foreach (var wrapper in wrappers)
        {
          Reference stable;
          try
          {
            stable = Reference.ParseFromStableRepresentation(document, wrapper.FaceId);
          }
          catch (Exception)
          {
            continue;
          }

          var face = document.GetElement(stable.ElementId).GetGeometryObjectFromReference(stable) as Face;
          // Excluded faces are kept in a set so each bottom face can be checked for membership.
          faceIdsToSubtractFaces.Add(face);
        }
      }

      // Collect the bottom faces
      foreach (Reference faceId in getEnvelopeFaces())
      {
        var pFace = RevitElement.GetGeometryObjectFromReference(faceId) as PlanarFace;
        if (pFace != null)
        {
          var accessibleFaces = new List<Face>();
          // Each bottom face is broken into its sub-faces, and each sub-face not in the exclusion
          // set becomes its own numbered surface.
          Hdl_Geometry.ExtractFacesRecursively(pFace, ref accessibleFaces);
          foreach (var face in accessibleFaces)
          {
            if (!faceIdsToSubtractFaces.Contains(face))
            {
              Faces.Add(new PH_Face(face as PlanarFace, faceNumber, this));
              faceNumber++;
            }
          }
        }
      }
    }
    /// <summary>
    /// Overridable, so a derived type can supply other envelope faces in place of the bottom faces.
    /// </summary>
    protected virtual IList<Reference> getEnvelopeFaces()
    {
      return HostObjectUtils.GetBottomFaces(RevitElement as HostObject);
    }
    #endregion

    #region Wall Slope Properties
    protected override List<PHParameterEntry> getAreaSubtraction(PHParameter parameter)
    {
      // Ceilings contribute no area subtraction, so the list is empty.
      return new List<PHParameterEntry>();
    }

    #endregion
  }
  #endregion

}
