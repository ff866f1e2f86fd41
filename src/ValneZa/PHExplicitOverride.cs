/*
 * Reads the ExplicitOverrides sheet of the parameter file into a list of single-cell overrides.
 * Each override names a target sheet, column, row and value, plus an optional style and lock and
 * formula flags. GetExplicitOverrides walks the rows and translates the sheet name and value
 * through the data sync's language. It picks the style from the formats built by PHFormatting and
 * passes the raw cell text to the constructor, which converts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ValneZa;
using Serilog;

namespace ValneZa
{
    public class PHExplicitOverride
    {
        private const string _sheetName = "ExplicitOverrides";

        public string Content { get; private set; }
        public string Sheet { get; private set; }
        public int Column { get; private set; }
        public int Row { get; private set; }
        public PHFormatting Formatting { get; private set; }
        public bool IsLocked { get; private set; }
        public bool IsFormula { get; private set; }

        /// <summary>
        /// The column arrives as a letter, and the row, lock and formula flags arrive as cell text;
        /// all are converted here, so readers of the properties get numbers and booleans.
        /// </summary>
        public PHExplicitOverride(string content, PHFormatting format, string sheet, string col, string row, string isLocked, string isFormula)
        {
            Content = content;
            Sheet = sheet;
            Column = Hdl_Conversions.LetterToColumnNumber(col);
            Row = Hdl_Conversions.StringToInt(row);
            Formatting = format;
            IsLocked = Hdl_Conversions.StringToBool(isLocked);
            IsFormula = Hdl_Conversions.StringToBool(isFormula);
        }

        public static List<PHExplicitOverride> GetExplicitOverrides(PHDataSync dataSync, string fileVersion, Dictionary<string, PHFormatting> possibleFormats, Dictionary<string, int> indexOfColumn)
        {
            List<PHExplicitOverride> explicitOverrides = new List<PHExplicitOverride>();
            ExcelDataAccess paramFile = dataSync.ParameterFile;
            // Row 1 is skipped, and reading stops at the first row whose Sheet cell is empty, or
            // before MaxRows.
            for (int row = 2; row < paramFile.MaxRows; row++)
            {
                // Sheet, Column and Row are looked up under keys prefixed with the file version,
                // such as "<version>|Sheet", while the other columns are shared by all versions; a
                // missing key makes the dictionary throw KeyNotFoundException.
                string sheetName = paramFile.GetCellData(_sheetName, indexOfColumn[fileVersion + "|Sheet"], row);
                if (string.IsNullOrEmpty(sheetName)) break;
                string overrideValue = paramFile.GetCellData(_sheetName, indexOfColumn["Override Value"], row);
                string col = paramFile.GetCellData(_sheetName, indexOfColumn[fileVersion + "|Column"], row);
                string r = paramFile.GetCellData(_sheetName, indexOfColumn[fileVersion + "|Row"], row);
                string formatName = paramFile.GetCellData(_sheetName, indexOfColumn["Formatting"], row);
                string lockCell = paramFile.GetCellData(_sheetName, indexOfColumn["Lock Cell"], row);
                string isFormula = paramFile.GetCellData(_sheetName, indexOfColumn["Is Formula"], row);

                // The sheet name must have a translation, otherwise Translate logs an error and
                // returns null; the override value falls back to its own text.
                sheetName = dataSync.PHPPLanguage.Translate(sheetName);
                overrideValue = dataSync.PHPPLanguage.Translate(overrideValue, false);

                // Find the format from the format name in the PHPP parameter file.
                PHFormatting format;
                // An empty style name leaves the override unformatted (null). An unknown name
                // falls back to 'Default', and if that is also missing, the whole read aborts with
                // an exception.
                if (string.IsNullOrEmpty(formatName)) format = null;
                else if (!possibleFormats.TryGetValue(formatName, out format))
                {
                    Log.Warning("A format named '{FormatName}' could not be found for the explicit override '{OverrideValue}'. Reverting to 'Default'.",
                            formatName, overrideValue);
                    if (!possibleFormats.TryGetValue("Default", out format))
                    {
                        Log.Error("A 'Default' format could not be found for '{OverrideValue}'.", overrideValue);
                        throw new Exception("A 'Default' format could not be found.'" + overrideValue + "'.");
                    }
                }

                explicitOverrides.Add(new PHExplicitOverride(overrideValue, format, sheetName, col, r, lockCell, isFormula));

            }
            return explicitOverrides;
        }
   }
}
