using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa.AppFunctions
{
    public static class Hdl_Glazing
    {
        /// <summary>
        /// The glass of a window (or of a curtain wall's panels): the solids whose faces are of a glass material, their
        /// faces that look out (towards the window's facing orientation, or the wall's), and those faces' normals.
        /// </summary>
        public static (List<Solid>, List<Face>, List<XYZ>) GetGlassSurfacesAndSolids(Document doc, Element element, ref List<string> log)
        {
            var solids = new List<Solid>();
            var faces = new List<Face>();
            var normals = new List<XYZ>();

            var glazedElements = new List<Element> { element };
            // Null when the element is neither a family instance nor a wall; then every planar
            // glass face is kept, whatever its direction.
            XYZ outside = (element as FamilyInstance)?.FacingOrientation;
            if (element is Wall wall)
            {
                outside = wall.Orientation;
                if (wall.CurtainGrid != null)
                {
                    // For a curtain wall the panels take the wall's place, and the wall's own
                    // geometry is not searched.
                    glazedElements = wall.CurtainGrid.GetPanelIds().Select(doc.GetElement).ToList();
                }
            }

            foreach (var solid in Hdl_Geometry.GetSolids(glazedElements))
            {
                // A face counts as glass when its material name contains "GLASS" in any case, as
                // in "Glass - Clear". A face without a material never matches.
                var glassFaces = solid.Faces.Cast<Face>().Where(f => doc.GetElement(f.MaterialElementId) is Material m && m.Name.ToUpper().Contains("GLASS")).ToList();
                if (!glassFaces.Any()) continue;
                // The solid is kept even if none of its glass faces looks out.
                solids.Add(solid);
                // Only planar faces are kept. With unit normals, a dot product above 0.5 means
                // within 60° of the outside direction.
                foreach (var face in glassFaces.OfType<PlanarFace>().Where(f => outside == null || f.FaceNormal.DotProduct(outside) > 0.5))
                {
                    faces.Add(face);
                    normals.Add(face.FaceNormal);
                }
            }

            log.Add($"Glass solids found: {solids.Count}, glass faces looking out: {faces.Count}");
            return (solids, faces, normals);
        }
    }
}
