/*
 * Revit selection filter for face picks: add mode accepts faces of other elements whose normal at
 * UV (0.5, 0.5) matches the exterior direction, and subtract mode accepts the element's own
 * matching faces except the stored exterior face.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ValneZa.Commands;

public class FaceAddSubtractSelectionFilter : ISelectionFilter
{
    private Element Element { get; }
    private bool Add { get; }
    private XYZ ExteriorDir { get; }
    private Face ExteriorFace { get; }

    public FaceAddSubtractSelectionFilter(Element e, bool add, XYZ exDir, Face exFace)
    {
        Element = e;
        Add = add;
        ExteriorDir = exDir;
        ExteriorFace = exFace;
    }

    public bool AllowElement(Element elem)
    {
        return true;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        var refElement = Element.Document.GetElement(reference);
        // Add mode rejects the filtered element itself, and subtract mode rejects every other
        // element.
        if (Add ? refElement.Id == Element.Id : refElement.Id != Element.Id)
            return false;

        var face = refElement.GetGeometryObjectFromReference(reference) as Face;

        if (Element.Category.Id.Value == (long)BuiltInCategory.OST_Roofs)
        {
            if (face != null)
            {
                var normal = face.ComputeNormal(new UV(0.5, 0.5));
                var result = normal.DotProduct(XYZ.BasisZ);
                // For roofs, faces whose normal has a Z component below 0.001 (vertical or facing
                // down) are rejected, and so are references that are not faces.
                if (result - 0 < 0.001)
                    return false;
            }
            else
            {
                return false;
            }
        }

        // With no exterior direction, any face that passes the checks above is accepted.
        if (ExteriorDir == null)
            return true;

        var sameDir = false;
        if ((face != null) && (face.ComputeNormal(new UV(.5, .5)).IsAlmostEqualTo(ExteriorDir)))
            sameDir = true;

        if (Add)
            return sameDir;

        var sameFace = false;
        // The stored exterior face is recognised by hash code, so subtract mode never accepts it.
        if ((face != null) && (face.GetHashCode() == ExteriorFace?.GetHashCode()))
            sameFace = true;

        return sameDir && !sameFace;
    }
}
