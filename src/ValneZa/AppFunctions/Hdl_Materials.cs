/*
 * Checks whether a material with a given name already exists and creates materials with a solid
 * surface foreground pattern. The two constants hold material names for callers, and these methods
 * do not read them. A caller can use MaterialExists before CreateMaterial to avoid creating a
 * second material with the same name.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace ValneZa.AppFunctions
{
    public static class Hdl_Materials
    {
        public const string PHLSLightBlueMaterialName = "PHLS Light Blue";
        public const string PHLSDarkBlueMaterialName = "PHLS Dark Blue";
        
        public static bool MaterialExists(Document doc, string materialName, bool isMaterial = false)
        {
            var fec = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            if (!isMaterial)
                fec.OfClass(typeof(Material));
            else
                fec.OfClass(typeof(Material));

            foreach (var element in fec)
            {
                // The name comparison is exact and case-sensitive, and the first match returns
                // true.
                if (((Material)element).Name == materialName)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Throws before any material is created when the document has no solid fill pattern,
        /// because First finds nothing.
        /// </summary>
        public static Material CreateMaterial(Document doc, string materialName, Color materialColor, Color patternColor)
        {
            // Choose first fill pattern type that is solid fill
            var solidFillPatternElement = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().First(a => a.GetFillPattern().IsSolidFill);

            // Create material and change it accordingly
            var materialId = Material.Create(doc, materialName);
            var newMaterial = doc.GetElement(materialId) as Material;
            
            newMaterial.Color = materialColor;
            // With render appearance off, the Color set above is what shaded views show.
            newMaterial.UseRenderAppearanceForShading = false;
            newMaterial.SurfaceForegroundPatternColor = patternColor;
            // The solid fill makes patternColor cover the whole surface.
            newMaterial.SurfaceForegroundPatternId = solidFillPatternElement.Id;
            return newMaterial;
        }
    }
}
