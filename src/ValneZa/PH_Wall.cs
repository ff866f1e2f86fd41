using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Linq;
using ValneZa.Commands;

namespace ValneZa
{
    /// <summary>
    /// Wall element: exterior side faces minus user-subtracted ones, then user-added faces. Default
    /// group 8, inclined 90 degrees.
    /// </summary>
    public class PH_Wall : Abs_SurfaceElement
    {
        protected override int defaultGroupNumber { get; } = 8;
        protected override double defaultInclinationAngle { get; } = 90d;
        
        public PH_Wall(Element element, string phppVersion) : base(element, phppVersion)
        {
        }

        protected override bool isValidRevitElement(Element element)
        {
            return element.Category.Name == "Walls";
        }

        protected override string getDefaultDescription()
        {
            return "Wall";
        }

        protected override void setFaces()
        {
            int faceNumber = 1;
            var doc = RevitElement.Document;
            var subtractedFaceIdsParam = RevitElement.GetParameters("Face IDs for Areas to be Subtracted").FirstOrDefault();

            // Subtracted faces are gathered first, so each side face can be checked against them
            // below.
            var shellFacesToBeSubtracted = new HashSet<Face>();

            if ((subtractedFaceIdsParam != null) && !string.IsNullOrWhiteSpace(subtractedFaceIdsParam.AsString()))
            {
                var stableFaceRepresentations = subtractedFaceIdsParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList().Select(x => new IdWrapper(x)).ToList();
                foreach (var stableFaceRepresentation in stableFaceRepresentations)
                {
                    Reference reference;
                    try
                    {
                        reference = Reference.ParseFromStableRepresentation(doc, stableFaceRepresentation.FaceId);
                    }
                    catch(Exception)
                    {
                        continue;//modified and unmodified families will mismatch so we can ignore it
                    }
                    var face = (doc.GetElement(reference.ElementId).GetGeometryObjectFromReference(reference) as Face);
                    shellFacesToBeSubtracted.Add(face); 
                }
            }

            // Only the exterior shell layer's side faces are taken. Interior side faces never
            // become PH faces.
            foreach (Reference reference in HostObjectUtils.GetSideFaces(this.RevitElement as Wall, ShellLayerType.Exterior))
            {
                var wallFace = RevitElement.GetGeometryObjectFromReference(reference) as PlanarFace;
                if (wallFace != null)
                {
                    var separateWallFaces = new List<Face>();
                    // One side face may yield several faces, and each gets its own number.
                    Hdl_Geometry.ExtractFacesRecursively(wallFace, ref separateWallFaces);

                    foreach (var face in separateWallFaces)
                    {
                        // The subtraction applies only to side faces. User-added faces below are
                        // never checked against it.
                        if (!shellFacesToBeSubtracted.Contains(face))
                        {
                            Faces.Add(new PH_Face(face as PlanarFace, faceNumber, this));
                            faceNumber++;
                        }
                    }
                }
            }

            // Added faces come after the side faces here, the reverse of the ceiling order, so
            // they receive the highest face numbers.
            var addedFaceIdsParam = RevitElement.GetParameters("Face IDs for Areas to be Added").FirstOrDefault();

            if ((addedFaceIdsParam != null) && !string.IsNullOrWhiteSpace(addedFaceIdsParam.AsString()))
            {
                var stableFaceRepresentations = addedFaceIdsParam.AsString().Split(new[] { "|" }, StringSplitOptions.None).ToList().Select(x => new IdWrapper(x)).ToList();
                foreach (var stableFaceRepresentation in stableFaceRepresentations)
                {
                    Reference reference;
                    try
                    {
                        reference = Reference.ParseFromStableRepresentation(doc, stableFaceRepresentation.FaceId);
                    }
                    catch(Exception)
                    {
                        continue; //modified and unmodified families will mismatch so we can ignore it
                    }
                    var wallFace = doc.GetElement(reference.ElementId).GetGeometryObjectFromReference(reference) as PlanarFace;
                     if (wallFace != null)
                    {
                        Faces.Add(new PH_Face(wallFace, faceNumber, this));
                        faceNumber++;
                    }
                }
            }
        }

        protected override List<PHParameterEntry> getAreaSubtraction(PHParameter parameter)
        {
            var parameterEntries = new List<PHParameterEntry>();
            // Only doors with a positive U-value, the same rule as the project door totals, are
            // subtracted from the wall.
            double doorArea = Openings.Where(opening => opening is PH_Door door && door.UValue > 0).Sum(door => door.Area);
            if (doorArea > 0)
            {
                // The whole door area is attached to the first face. First throws if the wall has
                // no faces.
                var firstFaceKey = this.Faces.First().Key;
                var entry = parameter.AddEntry(doorArea, this.RevitElementId, firstFaceKey);
                parameterEntries.Add(entry);
            }

            return parameterEntries;
        }
    }
}
