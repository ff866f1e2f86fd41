/*
 * Binds, reads and writes Revit parameters for a parameter list that is synced with Excel. Shared
 * definitions are matched by name into PHDataSync, then bound to categories through
 * AddSharedParameters. That method turns category names into a CategorySet using
 * GetBuiltInCategoryFromString. The SetParamValue overloads write values, and most find the
 * parameter through GetParameterByName, which falls back from the instance to its type. The GetAs
 * readers return a sentinel when the parameter is missing: NaN, Int32.MinValue, null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Serilog;
using ValneZa.AppFunctions;

namespace ValneZa
{
    public static class Hdl_Parameters
    {
        /// <summary>
        /// Names are matched exactly. Only the first entry with a given name in dataSync.Parameters
        /// is updated. If a name appears in several groups of the shared file, the last group read
        /// wins.
        /// </summary>
        public static void SetDefinitionsFromSharedFile(Document doc, PHDataSync dataSync)
        {
            DefinitionFile definitionFile = doc.Application.OpenSharedParameterFile();
            foreach (DefinitionGroup group in definitionFile.Groups)
            {
                foreach (Definition def in group.Definitions)
                {
                    var param = dataSync.Parameters.Find(p => p.Name == def.Name);
                    if (param != null)
                    {
                        param.Definition = def;
                        param.BuiltInParameterGroup = Hdl_RvtDeprecation.GetBuiltInParameterGroupFromString(param.ParameterGroup);
                    }
                }
            }
        }


        /// <summary>
        /// Returns true if parameters don't match between the parameter list in PHParameters and an external tool list
        /// </summary>
        public static bool MissingFromDocument(Document doc, List<PHParameter> parametersToSync)
        {

            //comparison of names in the PHParameter list starting with PHPP and param list in Revit
            var phppParamNames = parametersToSync.Select(p => p.Name).Where(n => n.StartsWith("PHPP"));

            //comparison to existing parameters within Revit
            List<string> existingParameterNames = GetDefinitionsFromDocument(doc).Select(p => p.Name).ToList();


            // -Thermal bridges come from an rfa file so we have to look in the family to compare them
            Family thermalBridgeFamily = Hdl_Elements.FindLoadedFamily(doc, Hdl_FilesIO.ThermalBridgeFamilyName);
            // The thermal bridge family's own and first-type parameters count as existing, but
            // only while that family is loaded.
            if (thermalBridgeFamily != null)
            {
                var thermalBridgeParamNames = Hdl_Parameters.GetDefinitionsFromFamily(thermalBridgeFamily).Select(p => p.Name);
                existingParameterNames.AddRange(thermalBridgeParamNames);
            }

            //Compare which parameters in the phpp list are not in the current document/revit.
            if (phppParamNames.Except(existingParameterNames).Any())
            {
                //return true if any of them are missing
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the key of every binding in the document's parameter binding map, meaning the
        /// parameters bound to categories. Names can repeat across entries.
        /// </summary>
        public static List<Definition> GetDefinitionsFromDocument(Document doc)
        {
            List<Definition> defs = new List<Definition>();
            DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                defs.Add(iter.Key);
            }

            return defs;
        }

        /// <summary>
        /// Returns a list of all parameter definitions that exist in the current Family.
        /// This does not include parameters on nested families or other embedded elements.
        /// </summary>
        /// <param name="family"></param>
        /// <returns></returns>
        public static List<Definition> GetDefinitionsFromFamily(Family family)
        {
            var defs = new List<Definition>();
            foreach (Parameter param in family.Parameters)
            {
                defs.Add(param.Definition);
            }

            ElementId familySymbolId = family.GetFamilySymbolIds().First();
            Element familySymbol = family.Document.GetElement(familySymbolId);
            foreach (Parameter param in familySymbol.Parameters)
            {
                defs.Add(param.Definition);
            }

            return defs;
        }

        /// <summary>
        /// Only definitions that have an entry in paramCats are handled. If the category set is
        /// empty, the name goes to Missing. If the definition is not yet bound, it is bound as an
        /// instance parameter in the group given by paramGroup and its name goes to Shared. An
        /// already bound definition lands in neither list. Insert changes the document, which Revit
        /// allows only inside an open transaction.
        /// </summary>
        public static (List<string> Shared, List<string> Missing) AddSharedParameters(Document doc, IEnumerable<(Definition Def, object paramGroup)> paramDefs, Dictionary<string, System.Collections.Generic.HashSet<string>> paramCats)
        {
            var addedParameters = new List<string>();
            var missingParameters = new List<string>();
            
            foreach ((Definition def, object paramGroup) in paramDefs)
            {
                if (paramCats.ContainsKey(def.Name))
                {
                    CategorySet cats = CreateCategorySet(doc, paramCats[def.Name]);
                    if (cats.IsEmpty)
                    {
                        missingParameters.Add(def.Name);
                        Log.Information("There are no valid categories selected for the shared parameter \"{ParameterName}\"", def.Name);
                    }
                    else if (doc.ParameterBindings[def] == null)
                    {
                        InstanceBinding instanceBinding = doc.Application.Create.NewInstanceBinding(cats);
                        ForgeTypeId bipg = Hdl_RvtDeprecation.GetParameterGroup(paramGroup);
                        doc.ParameterBindings.Insert(def, instanceBinding, bipg);
                        addedParameters.Add(def.Name);
                    }
                }
            }

            return (Shared:addedParameters, Missing:missingParameters);
        }

        /// <summary>
        /// Gets a build in category from the Excel categories.
        /// </summary>
        /// <param name="cats"></param>
        /// <returns></returns>
        public static ICollection<BuiltInCategory> GetBuiltInCategoriesFromStrings(HashSet<string> cats)
        {
            var categories = new List<BuiltInCategory>();
            foreach (var cat in cats)
            {
                categories.Add(GetBuiltInCategoryFromString(cat));
            }

            return categories;
        }


        /// <summary>
        /// Gets a build in category from the Excel categories.
        /// </summary>
        /// <param name="cat"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static BuiltInCategory GetBuiltInCategoryFromString(string cat)
        {
            switch (cat)
            {
                case ("Walls"):
                    return BuiltInCategory.OST_Walls;
                case ("Curtain Walls"):
                    return BuiltInCategory.OST_Walls;
                case ("Windows"):
                    return BuiltInCategory.OST_Windows;
                case ("Doors"):
                    return BuiltInCategory.OST_Doors;
                case ("Generic Models"):
                    return BuiltInCategory.OST_GenericModel;
                case ("Ceilings"):
                    return BuiltInCategory.OST_Ceilings;
                case ("Floors"):
                    return BuiltInCategory.OST_Floors;
                case ("Roofs"):
                    return BuiltInCategory.OST_Roofs;
                case ("Materials"):
                    return BuiltInCategory.OST_Materials;
                case ("Rooms"):
                    return BuiltInCategory.OST_Rooms;
                case ("Levels"):
                    return BuiltInCategory.OST_Levels;
                case ("Project Information"):
                    return BuiltInCategory.OST_ProjectInformation;
                case ("Spaces"):
                    return BuiltInCategory.OST_MEPSpaces;
                default:
                    throw new Exception("BuiltInCategory not found for " + cat + ".");
            }
        }
        


        // Create a category set, so an instance parameter can be created from the Excel categories.
        public static CategorySet CreateCategorySet(Document doc, HashSet<string> paramCats)
        {
            CategorySet cats = doc.Application.Create.NewCategorySet();
            foreach (var catString in paramCats)
            {
                var cat = catString.Trim();
                try
                {
                    if (string.IsNullOrEmpty(cat))
                    {
                        continue;
                    }
                    var catEnum = GetBuiltInCategoryFromString(cat);
                    var revitCat = doc.Settings.Categories.get_Item(catEnum);
                    cats.Insert(revitCat);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Could not add the category {Category} to a CategorySet", cat);
                }
            }
            return cats;
        }

        // This method ensures that be a parameter exists and the value in Revit is the same as expected from Excel.
        // This lengthy verification catches a lot of complex debugging in Revit if an Excel cell is missing a value or doesn't match.

        private static Parameter verifiedParameterTypeMatch(PHParameterEntry entry, Element element)
        {
            string excelValueType = entry.Parameter.ValueType.ToUpper();
            Parameter param = GetParameterByName(element, entry.Parameter.Name, out bool isTypeParam);
            if (param == null)
            {
                // Source is tagged "Missing Parameter" so that the catch in SetParamValue stores
                // the warning but does not log it as an error.
                throw new Exception("Parameter \"" + entry.Parameter.Name + "\" not found in Revit.") { Source = "Missing Parameter" };

            }

            if ((excelValueType == "TEXT" && param.StorageType != StorageType.String) ||
                (excelValueType == "YESNO" && param.StorageType != StorageType.Integer) ||
                (excelValueType == "INTEGER" && param.StorageType != StorageType.Integer) ||
                (excelValueType == "ELEMENTID" && param.StorageType != StorageType.ElementId) ||
                param.StorageType == StorageType.None)
            {
                throw new Exception("Parameter StorageType mismatched for \"" + entry.Parameter.Name + "\"");
            }

            return param;
        }

        /// <summary>
        /// Every false from the single-entry overload counts as an error, including entries skipped
        /// because they already hold a value or are read-only. An empty list gives true with a
        /// count of 0.
        /// </summary>
        public static bool SetParamValue(List<PHParameterEntry> entries, Document doc, bool overrideExistingData, out int errorCount)
        {
            errorCount = 0;
            foreach (var entry in entries)
            {
                if (!SetParamValue(entry, doc, overrideExistingData))
                {
                    errorCount++;
                }
            }

            if (errorCount > 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns false without throwing in these cases: the element is missing, the parameter
        /// already has a value and override is off, or the parameter is read-only. Only thrown
        /// failures add a message to entry.Parameter.Warnings.
        /// </summary>
        public static bool SetParamValue(PHParameterEntry entry, Document doc, bool overrideExistingData)
        {
            try
            {   
                Element element = doc.GetElement(Hdl_RvtDeprecation.GetNewElementId(entry.RevitElementId));
                if (element == null)
                {
                    Log.Error("Error setting parameter \"{ParameterName}\" to the value \"{ExcelValue}\". An element with id \"{ElementId}\" could not be found.", entry.Parameter.Name, entry.ExcelValue, entry.RevitElementId);
                    return false;
                }
                Parameter param = verifiedParameterTypeMatch(entry, element);


                //check if parameter has value and overwrite is false and return false
                //This does NOT interrupt export nor does ft flag anything as a warning/error.
                if (param.HasValue && !overrideExistingData)
                {
                    return false;
                }

                if (param.IsReadOnly)
                {
                    return false;
                }

                // Dispatches on the runtime type of RevitValue. Both null and NaN mean "clear",
                // which writes the sentinel from Clear instead of a value.
                switch (entry.RevitValue)
                {
                    case string rvtVal:
                        param.Set(rvtVal);
                        break;
                    case int rvtVal:
                        param.Set(rvtVal);
                        break;
                    // This case must come before the general double case, or NaN would be written
                    // as a value.
                    case double rvtVal when double.IsNaN(rvtVal):
                        Clear(param);
                        break;
                    case double rvtVal:
                        param.Set(rvtVal);
                        break;
                    case null:
                        Clear(param);
                        break;
                    default:
                        // Null is handled by the case above, so GetType here is never called on
                        // null.
                        throw new Exception("The property \"RevitValue\" is unexpected type. " + entry.RevitValue.GetType().Name);

                }
             
            }
            catch (Exception ex)
            {

                entry.Parameter.Warnings.Add(ex.Message);
                if(ex.Source != "Missing Parameter")
                {
                    Log.Error(ex, "Error setting parameter \"{ParameterName}\" to the value \"{ExcelValue}\"", entry.Parameter.Name, entry.ExcelValue);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans only the element's own parameters, with no type fallback. If a same-named
        /// parameter is skipped because it has a value or is read-only, the scan continues to the
        /// next one with that name. String storage receives val.ToString(), which uses
        /// current-culture formatting, so 2.5 can become "2,5". Any other storage gets the raw
        /// double. An exception, or finding no writable match, gives false.
        /// </summary>
        public static bool SetParamValue(Element curElem, string paramName, double val, bool overrideExistingData)
        {

            if (curElem == null)
            {
                return false;
            }
            foreach (Parameter curParam in curElem.Parameters)
            {
                if (curParam.Definition.Name == paramName)
                {
                    if (curParam.HasValue && !overrideExistingData)
                    {
                        continue;
                    }

                    if (curParam.IsReadOnly)
                    {
                        continue;
                    }
                    else
                    {
                        if (curParam.StorageType == StorageType.String)
                        {
                            try
                            {
                                curParam.Set(val.ToString());
                                return true;
                            }
                            catch (Exception )
                            {
                                return false;
                            }
                        }
                        else
                        {
                            try
                            {
                                curParam.Set(val);
                                return true;
                            }
                            catch (Exception )
                            {
                                return false;
                            }

                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// String storage gets the text as is. Integer storage parses it through
        /// Hdl_Conversions.StringToInt. Any other storage uses SetValueString, which reads the text
        /// with its units the way Revit displays them. Any exception during the write gives false.
        /// </summary>
        public static bool SetParamValue(Element curElem, string paramName, string val, bool overrideExistingData)
        {
            bool writeParam;
            bool isTypeParam = false;
            Parameter curParam = GetParameterByName(curElem, paramName, out isTypeParam);
            if (curParam != null)
            {
                if (curParam.HasValue && !overrideExistingData)
                {
                    return false;
                }

                if (curParam.IsReadOnly)
                {
                    return false;
                }

                try
                {
                    if (curParam.StorageType == StorageType.String)
                    {
                        curParam.Set(val);
                    }
                    else if(curParam.StorageType == StorageType.Integer)
                    {
                        int intVal = Hdl_Conversions.StringToInt(val);
                        curParam.Set(intVal);
                    }
                    else
                    {
                        curParam.SetValueString(val);
                    }
                    writeParam = true;
                }
                catch
                {
                    writeParam = false;
                }
            }
            else
            {               
                return false;
            }
            return writeParam;
        }

        /// <summary>
        /// Finds the parameter on the instance first, then on its type, and writes the integer
        /// directly. Missing, read-only or already-set parameters (when override is off) give
        /// false, as does an exception.
        /// </summary>
        public static bool SetParamValue(Element curElem, string paramName, int val, bool overrideExistingData)
        {
            bool writeParam;
            bool isTypeParam = false;
            Parameter curParam = GetParameterByName(curElem, paramName, out isTypeParam);
            if (curParam != null)
            {
                if (curParam.HasValue && !overrideExistingData)
                {
                    return false;
                }

                if (curParam.IsReadOnly)
                {
                    return false;
                }

                try
                {
                    curParam.Set(val);
                    writeParam = true;

                }
                catch
                {
                    writeParam = false;
                }
            }
            else
            {
                return false;
            }
            return writeParam;
        }

        /// <summary>
        /// A yes/no parameter is stored as an integer, so true is written as 1 and false as 0.
        /// </summary>
        public static bool SetParamValue(Element curElem, string paramName, bool value, bool overrideExistingData)
        {
            bool writeParam;
            bool isTypeParam = false;

            Parameter curParam = GetParameterByName(curElem, paramName, out isTypeParam);
            if (curParam != null)
            {
                if (curParam.HasValue && !overrideExistingData)
                {
                    return false;
                }

                if (curParam.IsReadOnly)
                {
                    return false;
                }

                try
                {
                    if (value)
                    {
                        curParam.Set(1);
                    }
                    else
                    {
                        curParam.Set(0);
                    }
                    writeParam = true;
                }
                catch
                {
                    writeParam = false;
                }
            }
            else
            {
                return false;
            }
            return writeParam;
        }

        /// <summary>
        /// Clearing writes a sentinel rather than removing the value: 0 for integers,
        /// Double.MinValue for doubles and "" for strings. Any other storage falls through to
        /// Set(0). Readers such as GetAsDouble therefore see Double.MinValue, not NaN, after a
        /// clear.
        /// </summary>
        public static bool Clear(Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    return parameter.Set(0);
                case StorageType.Double:
                    return parameter.Set(Double.MinValue);
                case StorageType.String:
                    return parameter.Set("");
            }
            return parameter.Set(0);
        }
        /// <summary>
        /// Get the parameter of an element by searching through parameters assigned to Occurences and Family Types. This returns the first matching instance and will not prioritize Occurance parameters over Type parameters.
        /// isTypeParam will return true if the parameter lives at the type level.
        /// </summary>
        /// <param name="curElem"></param>
        /// <param name="paramName"></param>
        public static Parameter GetParameterByName(Element curElem, string paramName, out bool isTypeParam)
        {
            isTypeParam = false;
            // Instance parameters are searched first, and the type is consulted only when no
            // instance parameter has this name. When several parameters share the name, the first
            // one returned is used.
            Parameter curParam = curElem.GetParameters(paramName).FirstOrDefault();

            if (curParam == null)
            {
                var elementType = curElem.Document.GetElement(curElem.GetTypeId());
                if (elementType != null)
                {
                    curParam = elementType.GetParameters(paramName).FirstOrDefault();
                    isTypeParam = true;
                }
            }

            return curParam;
        }

        public static IEnumerable<SharedParameterElement> GetAllSharedParameters(Document doc)
        {
           // Yields every SharedParameterElement stored in the document, whether or not it is
           // currently bound to categories.
           return new FilteredElementCollector(doc).WhereElementIsNotElementType().OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>();
        }
		public static SharedParameterElement GetSharedParameter(Document doc, string paramName)
        {
            // Returns null when no shared parameter has exactly this name.
            return GetAllSharedParameters(doc).FirstOrDefault(p => p.Name == paramName);
		}

        /// <summary>
        /// The value is in Revit internal units. A missing parameter gives NaN, so callers must
        /// test with double.IsNaN and not ==.
        /// </summary>
        public static double GetAsDouble(Element curElem, string paramName)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out _)) != null)
            {
                return curParam.AsDouble();
            }

            // Return NaN instead of null for numerical data forecast
            return double.NaN;
        }
        public static double GetAsDouble(Element curElem, string paramName, out bool isTypeParam)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out isTypeParam)) != null)
            {
                return curParam.AsDouble();
            }

            // Return NaN instead of null for numerical data forecast
            return double.NaN;
        }
        /// <summary>
        /// A missing parameter gives Int32.MinValue, which cannot be told apart from a stored value
        /// of Int32.MinValue.
        /// </summary>
        public static int GetAsInteger(Element curElem, string paramName)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out _)) != null)
            {
                return curParam.AsInteger();
            }

            return Int32.MinValue;
        }

        public static int GetAsInteger(Element curElem, string paramName, out bool isTypeParam)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out isTypeParam)) != null)
            {
                return curParam.AsInteger();
            }

            return Int32.MinValue;
        }

        /// <summary>
        /// Returns null when the parameter is missing.
        /// </summary>
        public static string GetAsString(Element curElem, string paramName)
        {
            if (GetParameterByName(curElem, paramName, out _) is Parameter curParam)
            {
                return curParam.AsString();
            }
            return null;
        }
        public static string GetAsString(Element curElem, string paramName, out bool isTypeParam)
        {
            if (GetParameterByName(curElem, paramName, out isTypeParam) is Parameter curParam)
            {
                return curParam.AsString();
            }
            return null;
        }
        /// <summary>
        /// Returns the value formatted the way Revit displays it, with units. A missing parameter
        /// is logged at debug level and gives null.
        /// </summary>
        public static string GetAsValueString(Element curElem, string paramName)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out _)) != null)
            {
                return curParam.AsValueString();
            }

            Log.Debug("Parameter not found - " + paramName + " (" + curElem.Category.Name + " - " + curElem.Name + ")");

            return null;
        }
        public static string GetAsValueString(Element curElem, string paramName, out bool isTypeParam)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out isTypeParam)) != null)
            {
                return curParam.AsValueString();
            }

            Log.Debug("Parameter not found - " + paramName + " (" + curElem.Category.Name + " - " + curElem.Name + ")");

            return null;
        }
        /// <summary>
        /// Extension method on Element that reads a yes/no parameter as true only when its integer
        /// is exactly 1. A missing parameter gives false, which is the same result as a stored No.
        /// </summary>
        public static bool GetAsBoolean(this Element curElem, string paramName)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out _)) != null)
            {
                return curParam.AsInteger() == 1;
            }
            Log.Debug("Parameter not found - " + paramName + " (" + curElem.Category.Name + " - " + curElem.Name + ")");

            return false;
        }
        public static bool GetAsBoolean(Element curElem, string paramName, out bool isTypeParam)
        {
            Parameter curParam;
            if ((curParam = GetParameterByName(curElem, paramName, out isTypeParam)) != null)
            {
                return curParam.AsInteger() == 1;
            }
            Log.Debug("Parameter not found - " + paramName + " (" + curElem.Category.Name + " - " + curElem.Name + ")");

            return false;
        }

        //This checks if a project parameter exists, but does NOT check the family parameters when checking if the parameter exists. 
        public static bool ParameterExists(Document doc, string name)
        {
            // A family document has no project parameter bindings to search, so it always answers
            // false.
            if (doc.IsFamilyDocument)
            {
                Log.Debug("Cannot look for parameters in a Family Document");
                return false;
            }
            DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                // Compares only the exact names of bound definitions. The first match ends the
                // scan.
                if (iter.Key.Name == name)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
