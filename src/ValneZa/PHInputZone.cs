/*
 * Describes the regions of PHPP sheets where element data is written, read from the InputZones
 * sheet of the parameter file. GetPossibleInputZones creates the zones with a fixed start row,
 * plus two placeholder zones. SetInputRange can then move the start and end rows by searching the
 * PHPP file for translated marker words. IndexParameterEntries assigns each element, face or level
 * key a 1-based position within the zone. SortEntryOrder then reorders those positions by element
 * kind while reusing the same set of numbers. Zones named "NA", "Explicit Cell" or "U-Values" are
 * excluded by IsValid and skip sorting and range searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Serilog;

namespace ValneZa
{
    public class PHInputZone
    {
        private const string _sheetName = "InputZones";

        public string Name { get; private set; }
        public string Sheet { get; set; }
        public int RowStart { get; set; }
        public int RowEnd { get; set; }
        /// <summary>
        /// Maps an entry key to its position in the zone. When filled only by IndexParameterEntries
        /// from empty, the values run 1..N without gaps.
        /// </summary>
        public Dictionary<string, int> IndexedEntries { get; } = new Dictionary<string, int>();
        public int IdColumn { get; set; }
        /// <summary>
        /// Placeholder and special zones report false, which makes SortEntryOrder and SetInputRange
        /// return immediately.
        /// </summary>
        public bool IsValid { get => Name != "Explicit Cell" && Name != "U-Values" && Name != "NA"; }

        /// <summary>
        /// Row search expressions of the form "column|start row|search word|offset", parsed by
        /// findRowFromExpression.
        /// </summary>
        private string _startRowExpression { get; set; }
        private string _endRowExpression { get; set; }

        public PHInputZone(string name, string sheet, int row, int idCol, string rowStartExp, string rowEndExp)
        {
            Name = name;
            Sheet = sheet;
            RowStart = row;
            // The end row equals the start row until SetInputRange finds a separate end row.
            RowEnd = RowStart;
            IdColumn = idCol;
            _startRowExpression = rowStartExp;
            _endRowExpression = rowEndExp;
        }

        public static Dictionary<string, PHInputZone> GetPossibleInputZones(PHDataSync dataSync, string fileVersion, Dictionary<string, int> indexOfColumn)
        {
            ExcelDataAccess paramFile = dataSync.ParameterFile;
            // The two placeholder zones have no sheet and row -1; if the sheet also lists "NA" or
            // "Explicit Cell", Add throws ArgumentException on the duplicate name.
            Dictionary<string, PHInputZone> inputZones = new Dictionary<string, PHInputZone>() 
            { 
                {"NA", new PHInputZone("NA", null, -1, -1, null, null) },
                {"Explicit Cell", new PHInputZone("Explicit Cell", null, -1, -1, null, null) } };

            int nameCol = indexOfColumn["Name"];
            int sheetCol = indexOfColumn[fileVersion + "|Sheet"];
            int startRowCol = indexOfColumn[fileVersion + "|Start Row"];
            int idCol = indexOfColumn[fileVersion + "|Id Column"];
            int searchStartCol = indexOfColumn[fileVersion + "|Search Start"];
            int searchEndCol = indexOfColumn[fileVersion + "|Search End"];
            // Row 1 is skipped, and reading stops at the first empty Name cell or before MaxRows.
            for (int row = 2; row < paramFile.MaxRows; row++)
            {
                string zoneName = paramFile.GetCellData(_sheetName, nameCol, row);
                if (string.IsNullOrEmpty(zoneName)) break;
                string sheet = paramFile.GetCellData(_sheetName, sheetCol, row);
                sheet = dataSync.PHPPLanguage.Translate(sheet);
                int rowStart = Hdl_Conversions.StringToInt(paramFile.GetCellData(_sheetName, startRowCol, row));

                int idColumn = Hdl_Conversions.StringToInt(paramFile.GetCellData(_sheetName, idCol, row));

                string searchStart = paramFile.GetCellData(_sheetName, searchStartCol, row);
                // Search words fall back to their own text when untranslated, while the sheet name
                // above must translate or becomes null.
                searchStart = dataSync.PHPPLanguage.Translate(searchStart, false);
                string searchEnd = paramFile.GetCellData(_sheetName, searchEndCol, row);
                searchEnd = dataSync.PHPPLanguage.Translate(searchEnd, false);

                inputZones.Add(zoneName, new PHInputZone(zoneName, sheet, rowStart, idColumn, searchStart, searchEnd));
            }
            return inputZones;
        }

        public void IndexParameterEntries(List<Abs_Element> elements)
        {
            // Split the levels from the other elements.
            List<PH_Level> levels = elements.OfType<PH_Level>().ToList();
            // Except also removes duplicate elements from the remaining list, because it behaves
            // as a set difference.
            List<Abs_Element> otherElements = elements.Except(levels).ToList();

            // Sort the levels by their elevation.
            levels = levels.OrderBy(l => ((Level)l.RevitElement).Elevation).ToList();

            // Store the levels index in the dictionary.
            foreach (PH_Level level in levels)
            {
                // The candidate index is computed before the duplicate check, so a repeated key
                // adds nothing and does not use up a number.
                int index = IndexedEntries.Count + 1;
                if (!IndexedEntries.ContainsKey(level.Key)) IndexedEntries.Add(level.Key, index);
            }


            // Store the remaining elements in the dictionary.
            foreach (Abs_Element element in otherElements)
            {
                // On the Windows and Shading sheets, doors with a positive U-value are left out of
                // the index entirely.
                if(Sheet == "Windows" || Sheet == "Shading")
                {
                    if(element is PH_Door door && door.UValue > 0) continue;
                }
                // Surface elements are indexed by their faces, one entry per face key, and the
                // element's own key is not added.
                if (element is Abs_SurfaceElement surfaceElement)
                {
                    foreach (PH_Face face in surfaceElement.Faces)
                    {
                        int index = IndexedEntries.Count + 1;
                        if (!IndexedEntries.ContainsKey(face.Key)) IndexedEntries.Add(face.Key, index);
                    }
                }
                else
                {
                    int index = IndexedEntries.Count + 1;
                    if (!IndexedEntries.ContainsKey(element.Key)) IndexedEntries.Add(element.Key, index);
                }
            }
        }

        public void SortEntryOrder()
        {
            if (!IsValid) return;
            // Split the elements by type.
            List<string> units = IndexedEntries.Keys.ToList();
            // The existing index values are captured and sorted before any reassignment, so the
            // new order reuses exactly the same numbers.
            List<int> indices = IndexedEntries.Values.ToList();
            indices.Sort();
            List<string> floors = units.Where(k => k.StartsWith("Floor")).ToList();
            floors.Sort();
            List<string> walls = units.Where(k => k.StartsWith("Wall")).ToList();
            walls.Sort();
            List<string> ceilings = units.Where(k => k.StartsWith("Ceiling")).ToList();
            ceilings.Sort();
            List<string> roofs = units.Where(k => k.StartsWith("Roof")).ToList();
            roofs.Sort();
            List<string> doors = units.Where(k => k.StartsWith("Door")).ToList();
            doors.Sort();
            List<string> windows = units.Where(k => k.StartsWith("Window")).ToList();
            windows.Sort();
            List<string> skylights = units.Where(k => k.StartsWith("Skylight")).ToList();
            skylights.Sort();
            List<string> thermalBridges = units.Where(k => k.StartsWith("Thermal Bridge")).ToList();
            thermalBridges.Sort();
            List<string> rooms = units.Where(k => k.StartsWith("Room")).ToList();
            rooms.Sort();
            List<string> levels = units.Where(k => k.StartsWith("Level")).ToList();
            // Levels are not sorted alphabetically; they keep their current relative order, which
            // IndexParameterEntries set by elevation. This works because reassignment happens only
            // after all lists are built.
            levels.Sort((a, b) =>
            {
                int previousA = IndexedEntries[a];
                int previousB = IndexedEntries[b];
                return previousA.CompareTo(previousB);
            });
            List<string> spaces = units.Where(k => k.StartsWith("Space")).ToList();
            spaces.Sort();

            // Composite the list together.
            List<string> sortedUnits = new List<string>(floors);
            sortedUnits.AddRange(walls);
            sortedUnits.AddRange(ceilings);
            sortedUnits.AddRange(roofs);
            sortedUnits.AddRange(doors);
            sortedUnits.AddRange(windows);
            sortedUnits.AddRange(skylights);
            sortedUnits.AddRange(thermalBridges);
            sortedUnits.AddRange(rooms);
            sortedUnits.AddRange(levels);
            sortedUnits.AddRange(spaces);

            // Error check: if not all the elements were accounted for during sorting, use the original list.
            if (sortedUnits.Count != units.Count)
            {
                Log.Warning("Failed to sort the entries for the '{ZoneName}' PHInputZone", this.Name);
                units.Sort();
                sortedUnits = units;
            }

            // Store the sorted new indices
            for (int i = 0; i < sortedUnits.Count; i++)
            {
                // Example: Wall_B→1, Floor_A→2, Wall_A→3 gives indices [1,2,3] and order [Floor_A,
                // Wall_A, Wall_B], so Floor_A→1, Wall_A→2, Wall_B→3.
                IndexedEntries[sortedUnits[i]] = indices[i];
            }
        }

        public void SetInputRange(PHDataSync dataSync)
        {
            if (!IsValid) return;
            // Both expressions are needed; if either is empty, the rows set at construction are
            // kept.
            if (string.IsNullOrEmpty(_startRowExpression) || string.IsNullOrEmpty(_endRowExpression)) return;

            int? startRow = findRowFromExpression(_startRowExpression, dataSync);
            // Start and end are searched independently; a failed search logs an error and leaves
            // that row unchanged.
            if (startRow != null) { RowStart = startRow.Value; }
            else Log.Error("Could not determine the start row of the {ZoneName} zone from the expression '{Expression}'", 
                Name, _startRowExpression);

            int? endRow = findRowFromExpression(_endRowExpression, dataSync);
            if (endRow != null) { RowEnd = endRow.Value; }
            else Log.Error("Could not determine the end row of the {ZoneName} zone from the expression '{Expression}'", 
                Name, _endRowExpression);
        }

        private int? findRowFromExpression(string expression, PHDataSync dataSync)
        {
            try
            {
                // Example: "B|10|Total|1" scans column B from row 10 for a cell containing the
                // translated "TOTAL" in any case. A hit on row 25 returns 26.
                string[] splitExpression = expression.Split('|');
                int col = Hdl_Conversions.LetterToColumnNumber(splitExpression[0]);
                int start = Hdl_Conversions.StringToInt(splitExpression[1]);
                string searchWord = splitExpression[2];
                searchWord = dataSync.PHPPLanguage.Translate(searchWord, false);
                searchWord = searchWord.ToUpper();
                int offset = Hdl_Conversions.StringToInt(splitExpression[3]);

                // The scan is a case-insensitive substring match and gives up after row 9998,
                // returning null.
                for (int row = start; row < 9999; row++)
                {
                    if (dataSync.PHPPFile.GetCellData(Sheet, col, row,false).ToUpper().Contains(searchWord))
                        return row + offset;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
