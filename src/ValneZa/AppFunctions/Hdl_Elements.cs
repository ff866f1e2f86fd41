/*
 * Static helpers that read and load Revit elements. They cover host, type and family names of
 * family instances, the document's single project information element, the types of an instance's
 * family, a loaded family looked up by name prefix, and loading three named types from the thermal
 * bridge family file. Input that is not a FamilyInstance gives null or an empty string rather than
 * throwing. The methods share no state and need no call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Serilog;

namespace ValneZa.AppFunctions
{
    public static class Hdl_Elements
    {
        public static Element CheckForHost(Element element)
        {
            return element is FamilyInstance familyInst
                ? familyInst.Host
                : null;
        }
        
        public static string GetTypeName(Element element)
        {
            return element is FamilyInstance familyInst
                ? familyInst.Symbol.Name
                : "";
        }
        
        public static string GetFamilyName(Element element)
        {
            return element is FamilyInstance familyInst
                ? familyInst.Symbol.FamilyName
                : "";
        }

        public static Element GetProjectInfoElement(Document doc)
        {
            var projectInfoFilter = new ElementCategoryFilter(BuiltInCategory.OST_ProjectInformation);

            // Single throws if the collector finds no project information element or more than
            // one.
            return new FilteredElementCollector(doc)
                .WherePasses(projectInfoFilter)
                .WhereElementIsNotElementType().ToElements().Single();
        }

        public static List<FamilySymbol> GetPossibleTypes(FamilyInstance instance)
        {
            var typeSymbols = new List<FamilySymbol>();
            // A null instance gives an empty list, not null.
            if (instance == null) return typeSymbols;
            foreach (var typeId in instance.Symbol.Family.GetFamilySymbolIds()) 
                typeSymbols.Add(instance.Document.GetElement(typeId) as FamilySymbol);
            return typeSymbols;
        }

        public static Family FindLoadedFamily(Document curDoc, string familyname)
        {
            // Matching is by prefix, so "Door" also matches "Door Double"; the first family in
            // collector order wins, and null is returned when none match.
            return new FilteredElementCollector(curDoc).OfClass(typeof(Family)).Where(
                f => f.Name.StartsWith(familyname)).Cast<Family>().FirstOrDefault();
        }

        public static bool LoadThermalBridgeFamily(Document doc)
        {
            var thermBridgeFam = Hdl_FilesIO.ThermalBridgeFamilyFile;
            // Returns false without touching the document when the path is empty or the file is
            // missing.
            if (string.IsNullOrEmpty(thermBridgeFam) || !File.Exists(thermBridgeFam)) return false;
            
            try
            {
                // The types load in order, so if a later load throws, the earlier types stay
                // loaded even though false is returned.
                doc.LoadFamilySymbol(thermBridgeFam, "Ambient");
                doc.LoadFamilySymbol(thermBridgeFam, "Floor Slab / Basement Ceiling");
                doc.LoadFamilySymbol(thermBridgeFam, "Perimeter");
            }
            catch (Exception)
            {
                Log.Warning("Could not load the Linear Thermal Bridge family");
                return false;
            }

            return true;
        }
    }
}
