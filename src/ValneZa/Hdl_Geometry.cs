/*
 * Collects Revit faces and solids and sorts faces by whether their normal points up, down or
 * sideways. It also has helpers for compass headings, hemisphere tests and bounding boxes. The
 * element overload of GetFacesFacing calls GetSolids, which expands geometry instances, then
 * checks each solid's faces. Curved faces are checked through GetFaceAverageNormal, which sums
 * triangulated mesh normals. Every member is static and no state is shared, so calls can come in
 * any order.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneZa
{
    public static class Hdl_Geometry
    {
        /// <summary>
        /// Direction classes for GetFacesFacing, tested on the Z of a unit normal: Up needs Z &gt;
        /// 0.01, Down needs Z &lt; -0.01, and Side needs Z strictly between the two.
        /// </summary>
        public enum Designation
        {
            Up,
            Down,
            Side
        }

        /// <summary>
        /// Walks the region tree depth first and keeps only leaf faces, so a face split into
        /// regions is replaced by its regions and never added itself. The list is only appended to.
        /// </summary>
        public static void ExtractFacesRecursively(Face face, ref List<Face> faces)
        {
            if (!face.HasRegions)
            {
                faces.Add(face);
                return;
            }
            foreach (Face region in face.GetRegions())
            {
                ExtractFacesRecursively(region, ref faces);
            }
        }

        public static List<Face> GetWallExteriorFaces(Wall wall)
        {
            List <Face> faces = new List<Face>();

            // References whose geometry does not resolve to a Face are skipped, so the result can
            // be shorter than the reference list.
            IList<Reference> sideFaces = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            foreach (Reference sideFace in sideFaces)
            {
                Face face = wall.Document.GetElement(sideFace).GetGeometryObjectFromReference(sideFace) as Face;
                if (face != null)
                {
                    faces.Add(face);
                }
            }
            return faces;
        }




        public static List<Face> GetFacesFacing(Element element, Designation direction)
        {
            List <Solid> solids = GetSolids(element);
            return GetFacesFacing(solids, direction);
        }

        public static List<Face> GetFacesFacing(List<Solid> solids, Designation direction)
        {
            List<Face> faces = new List<Face>();
            foreach (Solid solid in solids)
            {
                faces.AddRange(GetFacesFacing(solid, direction));
            }
            return faces;
        }

        /// <summary>
        /// Only cylindrical, ruled and planar faces are sorted, and any other face type is silently
        /// dropped. A Z of exactly 0.01 or -0.01 matches no class: 0.005 is Side, 0.02 is Up, -0.3
        /// is Down.
        /// </summary>
        public static List<Face> GetFacesFacing(Solid solid, Designation direction)
        {
            List <Face> faces = new List <Face>();

            foreach (Face face in solid.Faces)
            {
                // Curved faces have no single normal, so the averaged mesh normal stands in for
                // it.
                if (face is CylindricalFace || face is RuledFace)
                {
                    var z = GetFaceAverageNormal(face).Z;
                    if (direction == Designation.Up && z > .01 ||
                        direction == Designation.Down && z < -.01 ||
                        direction == Designation.Side && z < .01 && z > -.01)
                    {
                        faces.Add(face);

                    }
                    continue;
                }

                PlanarFace planarFace = face as PlanarFace;
                if (planarFace != null)
                {
                    var z = planarFace.FaceNormal.Z;
                    if (direction == Designation.Up && z > .01 ||
                        direction == Designation.Down && z < -.01 || 
                        direction == Designation.Side && z < .01 && z > -.01)
                    {
                        faces.Add(face);

                    }


                    continue;
                }

            }
            return faces;
        }

        /// <summary>
        /// Returns how many degrees off north a face is oriented
        /// </summary>
        public static double GetDegreeDeviationFromNorth(XYZ faceNormal, Document document)
        {
            double heading = 0;
            ProjectPosition loc = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            XYZ trueNorthVector = Transform.CreateRotationAtPoint(-XYZ.BasisZ, loc.Angle, XYZ.Zero).OfVector(XYZ.BasisY);
            if (!faceNormal.IsAlmostEqualTo(trueNorthVector))
            {
                heading = UnitUtils.ConvertFromInternalUnits(faceNormal.AngleOnPlaneTo(trueNorthVector, XYZ.BasisZ), Hdl_UnitDisplay.Degree);
            }

            return heading;
        }

        public static bool IsInSouthernHemisphere(Document document)
        {
            // Only a strictly negative latitude counts as southern, so a site on the equator is
            // treated as northern.
            if (document.SiteLocation.Latitude < 0)
            {
                return true;
            }
            return false;
        }
      
        /// <summary>
        /// Planar faces return their exact normal. Other faces sum the normals of their
        /// triangulation and then normalize, with each normal weighted equally whatever area it
        /// covers.
        /// </summary>
        public static XYZ GetFaceAverageNormal(Face face)
        {
            PlanarFace pFace = face as PlanarFace;
            if (pFace != null)
            {
                return pFace.FaceNormal;
            }
            XYZ cumNorm = XYZ.Zero;
            var meshNorms = getMeshNormals(face.Triangulate());
            foreach (var n in meshNorms)
            {
                cumNorm = cumNorm.Add(n);
            }
            return cumNorm.Normalize();
        }

        public static List<Solid> GetSolids(IList<Element> elements)
        {
            List <Solid> solids = new List<Solid>();
            foreach (Element element in elements)
            {
                solids.AddRange(GetSolids(element));
            }
            return solids;
        }
/// <summary>
/// Returns list of solids from the element.
/// </summary>
        public static List<Solid> GetSolids(Element element)
        {
            List <Solid> solids = new List <Solid>();
            Options opt = new Options() { IncludeNonVisibleObjects = false };

            GeometryElement geometryElement = element.get_Geometry(opt);

            if (geometryElement != null)
            {
                foreach (GeometryObject geomObj in geometryElement)
                {
                    Solid solid = geomObj as Solid;

                    if (solid != null && solid.Faces.Size > 0)
                    {
                        solids.Add(solid);
                        continue;
                    }
                    GeometryInstance geomInstance = geomObj as GeometryInstance;
                    if (geomInstance != null)
                    {
                        GeometryElement instanceGeometryElement = geomInstance.GetInstanceGeometry();
                        foreach (GeometryObject instanceGeomObj in instanceGeometryElement)
                        {
                            solid = instanceGeomObj as Solid;
                            if (solid != null && solid.Faces.Size > 0)
                            {
                                solids.Add(solid);
                            }
                        }
                    }
                }
            }
            return solids;
        }

        public static int GetFaceId(Face face)
        {
            return face.Id;
        }

		/// <summary>
		/// Returns a bounding box that contains all the provided points.
		/// </summary>
		/// <param name="points">A list of points.</param>
		/// <exception cref="ArgumentException"></exception>
		public static BoundingBoxXYZ GetBoxForPoints(List<XYZ> points)
        {
            if (points == null || points.Count == 0)
            {
                throw new ArgumentException("No points provided to create BoundingBoxXYZ");
            }

            // The bounds start at opposite infinities, so the first point sets both min and max.
            // For example, (1,5,0) and (3,2,4) give Min (1,2,0) and Max (3,5,4).
            double minX = Double.PositiveInfinity;
            double minY = Double.PositiveInfinity;
            double minZ = Double.PositiveInfinity;
            double maxX = Double.NegativeInfinity;
            double maxY = Double.NegativeInfinity;
            double maxZ = Double.NegativeInfinity;
            foreach (XYZ point in points)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.Z < minZ) minZ = point.Z;

                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
                if (point.Z > maxZ) maxZ = point.Z;
            }

            return new BoundingBoxXYZ
            {
                Max = new XYZ(maxX, maxY, maxZ),
                Min = new XYZ(minX, minY, minZ)
            };
        }
        /// <summary>
        /// Midpoint of Min and Max: Min (0,0,0) and Max (4,2,6) give (2,1,3). The box's Transform
        /// is not applied, so the point is in the box's own coordinates.
        /// </summary>
        public static XYZ GetBoxCenter(BoundingBoxXYZ bBox)
        {
            return (bBox.Max - bBox.Min) / 2 + bBox.Min;
        }


        private static List<XYZ> getMeshNormals(Mesh mesh)
        {
            return mesh.GetNormals().ToList();
        }
    }
}
