/*
 * Builds parameter descriptions from the "Parameters" sheet of the parameter file and collects the
 * values gathered for each one. GetParameters reads the header row once through
 * IndexColumnHeaders, then reads each data row cell by cell with GetCellData and turns it into a
 * PHParameter tied to the shared PHDataSync. Entries added from Revit or Excel accumulate in
 * Entries, and GetConsolidatedParameters reduces them to one entry per Revit element id. The
 * target location in PHPP comes from the InputZone when that zone is valid, and otherwise from the
 * sheet and row given in the row itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValneZa;
using Serilog;

namespace ValneZa;

/// <summary>
/// Holds values and settings for each parameter synched between Revit and PHPP.
/// </summary>
public class PHParameter
{
    //Excel Parameter File sheet
    private const string _sheetName = "Parameters";
    /// <summary>
    /// Supplies input zones, format styles and the PHPP version; the constructor reads it at once,
    /// so it must not be null.
    /// </summary>
    private PHDataSync _dataSync;
    
    public string PHPPVersion => _dataSync.PHPPVersion;
    public string Name { get; set; }
    public Guid ParameterGuid { get; set; }
    public List<string> Categories { get; set; }
    public string ValueType { get; set; }
    public string Notes { get; set; }
    public string DisplayUnit { get; set; }
    public bool InUse { get; set; }
    public bool SumMultisurfaceValues { get; set; }
    public bool ZeroIsEmptyValue { get; set; }
    public bool IgnoreEmptyValue { get; set; }
    public bool ConvertToPercentage { get; set; }
    public string ParameterGroup { get; set; }
    public bool PushesToPHPP { get; set; }
    public bool PushesToRevit { get; set; }
    public bool CreatedInRevit { get; set; }
    public object Definition { get; set; }
    public object BuiltInParameterGroup { get; set; }
    public string CreationOrder { get; set; }
    public bool PopulatedInRevit { get; set; }
    public bool IsLockedInPHPP { get; set; }
    
    public List<PHParameterEntry> Entries { get; } = new();
    public HashSet<string> Warnings { get; } = new(); //field for keeping user warnings and troubleshooting information
    
    public PHInputZone InputZone { get; set; }
    /// <summary>
    /// InputZone is never null after construction, because the constructor throws when the zone
    /// name is unknown.
    /// </summary>
    public bool IsSingleCell => InputZone.Name == "Explicit Cell";
    /// <summary>
    /// A valid zone overrides the given sheet and rows; otherwise the single given row serves as
    /// both start and end row.
    /// </summary>
    public string ExcelWorksheet => InputZone.IsValid ? InputZone.Sheet : _givenSheet;
    public int ExcelStartRow => InputZone.IsValid ? InputZone.RowStart : _givenRow;
    public int ExcelEndRow => InputZone.IsValid ? InputZone.RowEnd : _givenRow;

    public PHInputZone GetInputZone(string zoneName)
    {
        return _dataSync.InputZones[zoneName];
    }

    public int ExcelColumnNumber { get; set; }
    public string ExcelColumnLetter { get; set; }
    private string _givenSheet;
    private int _givenRow;

    public bool IsValidInExcel => isValidInExcel();
    private string _formatName;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown zone name, which aborts the whole GetParameters
    /// loop.
    /// </summary>
    public PHParameter(PHDataSync dataSync, string categories, string worksheet, int startRow, string inputZoneName, string formatName)
    {
        _dataSync = dataSync;

        if (_dataSync.InputZones.TryGetValue(inputZoneName, out var zone))
            InputZone = zone;
        else throw new KeyNotFoundException("An InputZone named '" + inputZoneName + "' could not be found.");
        
        _givenSheet = worksheet;
        _givenRow = startRow;
        // Only null becomes "Default"; an empty string is kept, and GetFormatting falls back to
        // "Default" if no style has that name.
        _formatName = formatName ?? "Default";

        // "Walls, Floors" becomes ["Walls", "Floors"]; an empty cell, read as "", gives a list
        // holding one empty string.
        Categories = categories
            .Split(',')
            .Select(c => c.Trim())
            .ToList();
    }

    /// <summary> Creates an instance of PHParameter from every parameter row in the parameter file </summary>
    public static List<PHParameter> GetParameters(PHDataSync dataSync, string phppVersion, bool easyPH)
    {
        List<PHParameter> output = new List<PHParameter>();
        // Header text maps to its column number; each indexer below throws KeyNotFoundException
        // when a header, including the version-specific "<version>|Sheet" and its siblings, is
        // absent.
        Dictionary<string, int> headers = dataSync.ParameterFile.IndexColumnHeaders(_sheetName);

        var parameterFile = dataSync.ParameterFile;
        int sheetCol = headers[phppVersion + "|Sheet"];
        int colCol = headers[phppVersion + "|Column"];
        int rowCol = headers[phppVersion + "|Row"];
        int formatCol = headers[phppVersion + "|Formatting"];
        // Row 1 holds the headers, so data starts at row 2, and the first row with an empty Name
        // ends the scan.
        for (int i = 2; i < parameterFile.MaxRows; i++)
        {
            string name = parameterFile.GetCellData(_sheetName, headers["Name"], i);
            if (string.IsNullOrEmpty(name)) break;
            
            string guid = parameterFile.GetCellData(_sheetName, headers["Shared Parameter GUID"], i);
            string categories = parameterFile.GetCellData(_sheetName, headers["Categories"], i);
            string dataType = parameterFile.GetCellData(_sheetName, headers["Shared Parameter Data Type"], i);
            string notes = parameterFile.GetCellData(_sheetName, headers["Notes"], i);
            string paramGroup = parameterFile.GetCellData(_sheetName, headers["Parameter Category"], i);
            string pushToPHPP = parameterFile.GetCellData(_sheetName, headers["Push to PHPP from Revit"], i);
            string pushToRevit = parameterFile.GetCellData(_sheetName, headers["Push to Revit from PHPP"], i);
            string createInRevit = parameterFile.GetCellData(_sheetName, headers["Create in Revit"], i);
            string creationOrder = parameterFile.GetCellData(_sheetName, headers["Creation Order"], i);
            string autoPopulateInRevit = parameterFile.GetCellData(_sheetName, headers["Auto Populate in Revit"], i);
            string lockedInPHPP = parameterFile.GetCellData(_sheetName, headers["Locked in PHPP"], i);
            string inputZone = parameterFile.GetCellData(_sheetName, headers["Input Zone"], i);
            
            string givenSheet = parameterFile.GetCellData(_sheetName, sheetCol, i);
            string givenCol = parameterFile.GetCellData(_sheetName, colCol, i);
            string givenRow = parameterFile.GetCellData(_sheetName, rowCol, i);
            string givenFormat = parameterFile.GetCellData(_sheetName, formatCol, i);
            
            //unpacking arguments and optional values separately and assigning their defaults
            // if no value assigned by user at parameter file
            string[] arguments = parameterFile.GetCellData(_sheetName, headers["Arguments"], i).Split(',');
            // An empty or malformed GUID leaves Guid.Empty.
            Guid.TryParse(guid, out var parameterGuid);
            
            var displayUnit = "";
            bool inUse = true;
            bool sumMultisurfaceValues = false;
            bool zeroIsEmpty = false;
            bool ignoreEmpty = false;
            bool convertToPercentage = false;
            foreach (string arg in arguments)
            {
                string[] splitArg = arg.Trim().Split('=');
                switch (splitArg[0])
                {
                    // An empty argument, as from an empty cell or a trailing comma, skips to the
                    // next argument.
                    case "": continue;
                    case "du":
                        displayUnit = splitArg[1];
                        break;
                    case "iu":
                        inUse = Hdl_Conversions.StringToBool(splitArg[1]);
                        break;
                    case "sm":
                        sumMultisurfaceValues = Hdl_Conversions.StringToBool(splitArg[1]);
                        break;
                    case "ze":
                        zeroIsEmpty = Hdl_Conversions.StringToBool(splitArg[1]);
                        break;
                    case "ie":
                        ignoreEmpty = Hdl_Conversions.StringToBool(splitArg[1]);
                        break;
                    case "cp":
                        convertToPercentage = Hdl_Conversions.StringToBool(splitArg[1]);
                        break;
                    default:
                        Log.Error("Unknown argument '{Argument}' for '{Name}'", splitArg[0], name);
                        break;
                }
            }

            //if parameter is easyPH supported only, check if PHPP version is easyPH or regular PHPP
            if (easyPH || !(inputZone == "easyPH") || dataSync.PHPPVersion.StartsWith("easyPH"))
            {
                //parameters not in use are not exported
                if (inUse)
                {
                    // int.MinValue marks "no explicit row". If it reaches _givenRow and the zone
                    // is invalid, ExcelStartRow is below 1 and IsValidInExcel returns false.
                    int explicitRow = int.MinValue;
                    if (inputZone == "Explicit Cell" && !string.IsNullOrEmpty(givenRow))
                        explicitRow = Hdl_Conversions.StringToInt(givenRow);
                    // The sheet name is translated into the PHPP language before it is stored, so
                    // ExcelWorksheet returns the translated name.
                    givenSheet = dataSync.PHPPLanguage.Translate(givenSheet, false);
                    
                    PHParameter input = new PHParameter(dataSync, categories, givenSheet, explicitRow, inputZone, givenFormat)
                    {
                        Name = name,
                        ParameterGuid = parameterGuid,
                        ValueType = dataType,
                        Notes = notes,
                        ParameterGroup = paramGroup,
                        CreationOrder = creationOrder,
                        DisplayUnit = displayUnit,
                        InUse = inUse,
                        SumMultisurfaceValues = sumMultisurfaceValues,
                        ZeroIsEmptyValue = zeroIsEmpty,
                        IgnoreEmptyValue = ignoreEmpty,
                        ConvertToPercentage = convertToPercentage,
                        ExcelColumnLetter = givenCol,
                        ExcelColumnNumber = Hdl_Conversions.LetterToColumnNumber(givenCol),
                        PushesToPHPP = Hdl_Conversions.StringToBool(pushToPHPP),
                        PushesToRevit = Hdl_Conversions.StringToBool(pushToRevit),
                        CreatedInRevit = Hdl_Conversions.StringToBool(createInRevit),
                        PopulatedInRevit = Hdl_Conversions.StringToBool(autoPopulateInRevit),
                        IsLockedInPHPP = Hdl_Conversions.StringToBool(lockedInPHPP),
                    };

                    // Rows with inUse false never get here, so every returned parameter has InUse
                    // true.
                    output.Add(input);
                }
            }
        }
        return output;
    }

    /// <summary> Adds an entry from a value stored in Revit </summary>
    public PHParameterEntry AddEntry(int value, int id, string key)
    {
        // Rejects a null key before any entry is created or added.
        if (key == null) throw new ArgumentNullException(nameof(key));
        // value is from Revit
        return AddEntry(new PHParameterEntry(this, id, key, value));
    }

    /// <summary> Adds an entry from a value stored in Revit </summary>
    public PHParameterEntry AddEntry(double value, int id, string key)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        return AddEntry(new PHParameterEntry(this, id, key, value));
    }

    /// <summary> Adds an entry from a value stored in Revit or a text value gathered from Excel </summary>
    /// <param name="value">Value of the entry</param>
    /// <param name="id">Revit Element Id or zero</param>
    /// <param name="key">Key also used for unique instance ids</param>
    /// <param name="isValueFromExcel">Revit or Excel value</param>
    public PHParameterEntry AddEntry(string value, int id, string key, bool isValueFromExcel = false)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        PHParameterEntry entry;
        // The named excelValue argument routes the text to the Excel side; otherwise the string
        // overload treats it as the Revit value.
        if (isValueFromExcel)
            entry = new PHParameterEntry(this, id, key, excelValue: value);
        else
            entry = new PHParameterEntry(this, id, key, value);
        return AddEntry(entry);
    }

    public PHParameterEntry AddEntry(PHParameterEntry entry)
    {
        Entries.Add(entry);
        return entry;
    }
    /// <summary>
    /// Requires a sheet, positive start and end rows, a positive column and at least one push
    /// direction.
    /// </summary>
    private bool isValidInExcel()
    {
        //needs a valid worksheet name
        if (string.IsNullOrEmpty(ExcelWorksheet)) return false;
        //needs valid row and column numbers
        if (ExcelStartRow < 1) return false;
        if (ExcelEndRow < 1) return false;
        if (ExcelColumnNumber < 1) return false;
        //parameter has to be pushed to or from something
        if (!PushesToPHPP && !PushesToRevit) return false;
        return true;
    }

    public List<PHParameterEntry> GetConsolidatedParameters()
    {
        var output = new List<PHParameterEntry>();
        
        // Groups entries by Revit element id, keeping each entry's row number, Excel value and
        // Revit value.
        var sameIdGroups = new Dictionary<int, List<(int, string, object)>>();
        foreach (var entry in Entries)
        {
            if (!sameIdGroups.ContainsKey(entry.RevitElementId))
                sameIdGroups.Add(entry.RevitElementId, new List<(int,string, object)>());
            sameIdGroups[entry.RevitElementId].Add((entry.RowNumber, entry.ExcelValue, entry.RevitValue));
        }
        
        foreach (var group in sameIdGroups)
        {
            var id = group.Key;
            // Takes the entry with the lowest row number; OrderBy is stable, so ties keep the
            // order in which entries were added, and a group is never empty.
            var firstEntry = group.Value.OrderBy(v => v.Item1).First();
            // For TEXT the Excel value wins when present, so "Wall A - Surface 1" becomes "Wall
            // A". YESNO and INTEGER use Convert.ToInt32, which maps null to 0 and rounds 2.5 to 2.
            // Any other type converts to double, and non-numeric text throws FormatException.
            object revitValue = ValueType switch
            {
                //thus far only text and integers are being converted properly
                "TEXT" when firstEntry.Item2 != null => firstEntry.Item2.Replace(" - Surface 1", ""),
                "TEXT" => firstEntry.Item3,
                "YESNO" => Convert.ToInt32(firstEntry.Item3),
                "INTEGER" => Convert.ToInt32(firstEntry.Item3),
                _ => Convert.ToDouble(firstEntry.Item3)
            };

            // One new entry is made per element id, so several surface rows of one element
            // collapse into a single entry.
            output.Add(new PHParameterEntry(
                this, 
                id, 
                excelValue: firstEntry.Item2,
                revitValue: revitValue
            )); 
        }
        
        return output;
    }
    public PHFormatting GetFormatting()
    {
        return GetFormatting(_formatName);
    }

    /// <summary>
    /// Tries the exact name first, then "Default"; when "Default" itself is missing it logs a
    /// warning and returns null, which also ends the recursion.
    /// </summary>
    public PHFormatting GetFormatting(string formatName)
    {
        if (_dataSync.FormatStyles.ContainsKey(formatName))
            return _dataSync.FormatStyles[formatName];
            
        else if (formatName == "Default")
        {
            Log.Warning("Could not find '{FormatName}' formatting.", "Default");
            return null;
        }
        else return GetFormatting("Default");
    }
}
