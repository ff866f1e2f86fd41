/*
 * Holds one surface of a surface element: its area, vertices, normal, center, slope, deviation
 * from north and compass label, all computed once in the constructor. The geometry constructor
 * derives these from a PlanarFace. The second constructor takes area and angles computed elsewhere
 * and leaves vertices, normal and center unset, with face number 1. Key joins the element's Key
 * with " - Surface n" and is used to key PHPP entries for the face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa
{
  public class PH_Face
  {
    public Abs_SurfaceElement SurfaceElement { get; private set; }
    public Face RevitFace { get; private set; }

    public List<XYZ> Vertices { get; private set; }
    public XYZ FaceNormal { get; private set; }
    public XYZ FaceCenter { get; private set; }
    public double Area { get; private set; }
    public double DeviationFromNorth { get; private set; }
    public double AngleOfInclination { get; private set; }
    public string Orientation { get; private set; }
    public int FaceNumber { get; private set; }

    public string SubKey { get => String.Format(" - Surface {0}", FaceNumber); }
    public string Key { get => SurfaceElement.Key + SubKey; }
    public int FaceId { get; private set; }

    public PH_Face(PlanarFace face, int faceNumber, Abs_SurfaceElement surfaceElement, bool negate = false)
    {

      SurfaceElement = surfaceElement;
      RevitFace = face;
      // A negated face reports zero area, but its geometry, angles and orientation are still
      // computed.
      if (negate)
      {
        Area = 0;
      }
      else
      {
        Area = RevitFace.Area;
      }
      // Order matters: vertices feed the center, the normal feeds both angles, and both angles
      // feed the orientation label.
      setPlanarFaceVertices();
      setFaceNormal();
      setFaceCenter();
      DeviationFromNorth = getDegreeDeviationFromNorth(FaceNormal, SurfaceElement.RevitElement.Document);
      AngleOfInclination = getDegreeSlope(FaceNormal);
      Orientation = getOrientation(DeviationFromNorth, AngleOfInclination);
      FaceNumber = faceNumber;
      FaceId = Hdl_Geometry.GetFaceId(RevitFace);
    }

    // These values must be calculated externally for Custom Surfaces
    public PH_Face(Abs_SurfaceElement surfaceElement, double area, double fromNorth, double inclination)
    {
      SurfaceElement = surfaceElement;
      RevitFace = null;
      Area = area;
      DeviationFromNorth = fromNorth;
      AngleOfInclination = inclination;
      Orientation = getOrientation(DeviationFromNorth, AngleOfInclination);
      FaceNumber = 1;
    }

    public string GetDescription()
    {
      var description = SurfaceElement.GetDescription();
      // The surface suffix appears only when the owning element has more than one face.
      if (SurfaceElement.Faces.Count > 1)
      {
        description += SubKey;
      }
      return description;
    }

    private void setPlanarFaceVertices()
    {
      // Points from tessellating every edge of every loop are collected into a HashSet.
      var vertexSet = new HashSet<XYZ>();
      foreach (EdgeArray edgeArray in RevitFace.EdgeLoops)
      {
        foreach (Edge edge in edgeArray)
        {
          var points = edge.Tessellate();
          foreach (var point in points)
          {
            vertexSet.Add(point);
          }
        }
      }

      Vertices = vertexSet.ToList();
    }

    private void setFaceNormal()
    {
      if (RevitFace is PlanarFace pFace)
      {
        FaceNormal = pFace.FaceNormal;
      }
    }

    private void setFaceCenter()
    {
      // The center is the middle of the vertices' bounding box, not the area centroid; for an
      // L-shaped face it can lie outside the face.
      var boundingBox = Hdl_Geometry.GetBoxForPoints(Vertices);
      FaceCenter = Hdl_Geometry.GetBoxCenter(boundingBox);
    }

    private double getDegreeDeviationFromNorth(XYZ faceNormal, Document document)
    {
      var deg = Hdl_Geometry.GetDegreeDeviationFromNorth(faceNormal, document);
      if (SurfaceElement.ShouldAdjustForHemisphere)
      {
        // Mirrors the bearing for the southern-hemisphere adjustment; e.g. 30 becomes 150.
        deg = 180 - deg;
      }

      return Math.Round(deg, 2);
    }

    private string getOrientation(double deviationFromNorth, double angleOfInclination)
    {
      const string North = "North";
      const string South = "South";
      const string East = "East";
      const string West = "West";
      const string Hor = "Hor";

      // Check if it is horizontal (30 degrees or less from being flat)
      if (Math.Abs(Math.Sin(angleOfInclination * (Math.PI / 180))) <= .5)
      {
        return Hor;
      }

      // Otherwise, check for degrees outside of the 90 degree threshold
      var newAngle = deviationFromNorth + 45;

      if (Math.Sin(newAngle * (Math.PI / 180)) >= 0)
      {
        if (Math.Cos(newAngle * (Math.PI / 180)) >= 0)
        {
          return North;
        }
        return East;
      }
      else
      {
        if (Math.Cos(newAngle * (Math.PI / 180)) >= 0)
        {
          return West;
        }
        return South;
      }
    }

    private double getDegreeSlope(XYZ faceNormal)
    {
      // This is the angle between the normal and +Z: 0 for an upward-facing face, 90 for a
      // vertical one and 180 for a downward one.
      var internalAngle = faceNormal.AngleTo(XYZ.BasisZ);
      var degrees = UnitUtils.ConvertFromInternalUnits(internalAngle, Hdl_UnitDisplay.Degree);
      return Math.Round(degrees, 2);
    }
  }
}
