using OfficeOpenXml;
using OfficeOpenXml.Style;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ValneZa;

/// <summary> Central connection to the Excel parameter file </summary>
public class ExcelDataAccess : IDisposable
{
    private ExcelPackage Package { set; get; }
    public ExcelWorkbook Workbook { get; set; }
    private Application interop_Application { get; set; }
    private Workbook interop_Workbook { get; set; }

    public string FilePath { get; private set; }
    public bool IsReadOnly { get; private set; }

    public int MaxColumns = 16384;
    public int MaxRows = 1048576;

    public ExcelDataAccess(string excelFilePath, string password = null)
    {
        FilePath = excelFilePath;
        IsReadOnly = new FileInfo(FilePath).IsReadOnly;

        // saving the workbook if it is already open in Excel before opening it with EPPlus
        saveIfOpen();

        if (password == null)
            Package = new ExcelPackage(new FileInfo(FilePath));
        else
            Package = new ExcelPackage(new FileInfo(FilePath), password);
        Workbook = Package.Workbook;
    }
    private void saveIfOpen()
    {
        // checking if the file can be accessed
        var file = new FileInfo(FilePath);
        try
        {
            using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            stream.Close();
        }
        catch (IOException)
        {
            //the file is already open
            initializeInterop();
        }
    }

    private void initializeInterop()
    {
        interop_Application = (Application)Marshal.GetActiveObject("Excel.Application");
        if (interopCellBeingEdited(interop_Application))
            throw new ApplicationException(
                "A cell in the excel file is currently being edited. Please, first finish editing the cell, then try again.")
                { Source = "Cell in edit mode" };

        interop_Workbook =
            interop_Application.Workbooks.Open(FilePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing);
        interop_Workbook.Save();
    }

    private bool interopCellBeingEdited(Application excelApp)
    {
        if (excelApp.Interactive)
            try
            {
                excelApp.Interactive = false;
                excelApp.Interactive = true;
            }
            catch
            {
                return true;
            }

        return false;
    }

    /// <summary> Gets the requested cell from the set worksheet </summary>
    /// <param name="wsName">Worksheet name</param>
    /// <param name="colNum">Indexed from 1</param>
    /// <param name="rowNum">Indexed from 1</param>
    /// <returns>ExcelRange of the cell</returns>
    private ExcelRange getCellRange(string wsName, int colNum, int rowNum)
    {
        if (string.IsNullOrEmpty(wsName)) return null;
        if (!ContainsWorksheet(wsName))
        {
            return null;
        }

        try
        {
            return Workbook.Worksheets[wsName].Cells[rowNum, colNum];
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not get a cell range for Sheet{SheetName} Column{ColNum} Row{RowNum}", wsName, colNum,
                rowNum);
            return null;
        }
    }

    /// <summary> Checks if the selected worksheet exists </summary>
    public bool ContainsWorksheet(string sheetName)
    {
        return Workbook.Worksheets.Where(ws => ws.Name == sheetName).Count() > 0;
    }

    /// <summary> Fetches the value of the requested cell </summary>
    /// <param name="wsName">Worksheet name</param>
    /// <param name="colLetter">'A' or 'B' or 'C', etc., not case sensitive</param>
    /// <param name="rowNum">Indexed from 1</param>
    /// <param name="getAsFormula">Returns the cell formula prefixed with '=' if there is one</param>
    /// <param name="getAsPercentage">Returns the numeric value multiplied by 100</param>
    /// <returns>The value in the cell</returns>
    public string GetCellData(string wsName, string colLetter, int rowNum, bool getAsFormula = false,
        bool getAsPercentage = false)
    {
        var colNum = Hdl_Conversions.LetterToColumnNumber(colLetter);
        return GetCellData(getCellRange(wsName, colNum, rowNum), getAsFormula, getAsPercentage);
    }
    
    public string GetCellData(string wsName, int colNum, int rowNum, bool getAsFormula = false, bool getAsPercentage = false)
    { 
        if (string.IsNullOrEmpty(wsName) || colNum < 1 || rowNum < 1) return null;
        return GetCellData(getCellRange(wsName, colNum, rowNum), getAsFormula, getAsPercentage);
    }

    public string GetCellData(ExcelRange curCell, bool getAsFormula, bool getAsPercentage)
    {
        if (curCell == null) return null;
        if (getAsFormula)
        {
            var contents = curCell.Formula;
            if (contents != null && contents.Length > 0)
                return "=" + curCell.Formula;
        }

        if (getAsPercentage && double.TryParse(curCell.Value?.ToString(), out double number))
            return (number * 100).ToString();
        return (curCell.Value ?? "").ToString();
    }

    /// <summary> Writes the value in the requested cell and sets its format </summary>
    /// <param name="wsName">Worksheet name</param>
    /// <param name="colNum">Indexed from 1</param>
    /// <param name="rowNum">Indexed from 1</param>
    /// <param name="value">Value to write</param>
    /// <param name="format">Formatting to apply to the cell</param>
    /// <param name="lockCell">Lock the cell for editing</param>
    /// <param name="writeAsFormula">If the value is a cell formula</param>
    /// <returns>The cell that was written to</returns>
    public ExcelRange WriteCellData(string wsName, int colNum, int rowNum, string value, PHFormatting format, 
        bool lockCell, bool writeAsFormula = false)
    {
        return WriteCellData(getCellRange(wsName, colNum, rowNum), value, writeAsFormula, format, lockCell);
    }

    /// <summary> Writes the value in the requested cell and sets its format </summary>
    /// <param name="cell">The cell to write to</param>
    /// <param name="value">Value to write</param>
    /// <param name="format">Formatting to apply to the cell</param>
    /// <param name="lockCell">Lock the cell for editing</param>
    /// <param name="writeAsFormula">If the value is a cell formula</param>
    /// <returns>null if the task failed and did not write to the cell</returns>
    public ExcelRange WriteCellData(ExcelRange cell, string value, bool writeAsFormula, 
        PHFormatting format, bool lockCell)
    {
        if (cell == null) return null;
        
        try
        {
            bool isValueNumeric = double.TryParse(value, out double valueNumeric);
            if (writeAsFormula)
            {
                cell.Formula = value;
                cell.Calculate();
            }
            else if (isValueNumeric)
                cell.Value = valueNumeric;
            else if (value == "")
                cell.Value = null;
            else
                cell.Value = value;
            
            WriteCellFormat(cell, format, lockCell);
            cell.Worksheet.Protection.IsProtected = true; //always lock every sheet
            return cell;
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not write to cell {SheetName}-{CellAddress} in the file {FilePath}.", 
                cell.Worksheet.Name, cell.Address, FilePath);
            return null;
        }
    }

    /// <summary> Fetches the requested cell from Excel's existing workbook to extract its formatting </summary>
    /// <param name="wsName">Worksheet name</param>
    /// <param name="column">Indexed from 1</param>
    /// <param name="row">Indexed from 1</param>
    /// <returns>The cell's format</returns>
    public ExcelStyle GetCellFormat(string wsName, int column, int row)
    {
        var cell = getCellRange(wsName, column, row);
        return cell.Style;
    }
    public void WriteCellFormat(string wsName, int colNum, int rowNum, PHFormatting format, bool lockCell)
    {
        var cell = getCellRange(wsName, colNum, rowNum);
        WriteCellFormat(cell, format, lockCell);
    }
    public void WriteCellFormat(ExcelRange cell, PHFormatting format, bool lockCell)
    {
        cell.Style.Locked = lockCell;

        if (format == null)
            return;
        if (!string.IsNullOrEmpty(format.FontName))
            cell.Style.Font.Name = format.FontName;
        if (format.FontSize is >= 1 and <= 409)
            cell.Style.Font.Size = (float)format.FontSize;

        if (format.VerAlign != null)
            cell.Style.VerticalAlignment = (ExcelVerticalAlignment)format.VerAlign;
        if (format.HorAlign != null)
            cell.Style.HorizontalAlignment = (ExcelHorizontalAlignment)format.HorAlign;

        if (format.IsBold != null)
            cell.Style.Font.Bold = (bool)format.IsBold;
        if (format.IsItalic != null)
            cell.Style.Font.Italic = (bool)format.IsItalic;
        if (format.IsUnderline != null)
            cell.Style.Font.UnderLine = (bool)format.IsUnderline;

        if (format.FontColor != null)
            cell.Style.Font.Color.SetColor((Color)format.FontColor);
        if (format.FillColor != null)
        {
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor((Color)format.FillColor);
        }

        if (format.BorderTop != null)
        {
            cell.Style.Border.Top.Style = (ExcelBorderStyle)format.BorderTop;
            if (format.BorderTop != ExcelBorderStyle.None && format.BorderColor != null)
                cell.Style.Border.Top.Color.SetColor((Color)format.BorderColor);
        }

        if (format.BorderBottom != null)
        {
            cell.Style.Border.Bottom.Style = (ExcelBorderStyle)format.BorderBottom;
            if (format.BorderBottom != ExcelBorderStyle.None && format.BorderColor != null)
                cell.Style.Border.Bottom.Color.SetColor((Color)format.BorderColor);
        }

        if (format.BorderLeft != null)
        {
            cell.Style.Border.Left.Style = (ExcelBorderStyle)format.BorderLeft;
            if (format.BorderLeft != ExcelBorderStyle.None && format.BorderColor != null)
                cell.Style.Border.Left.Color.SetColor((Color)format.BorderColor);
        }

        if (format.BorderRight != null)
        {
            cell.Style.Border.Right.Style = (ExcelBorderStyle)format.BorderRight;
            if (format.BorderRight != ExcelBorderStyle.None && format.BorderColor != null)
                cell.Style.Border.Right.Color.SetColor((Color)format.BorderColor);
        }
    }

    /// <summary> Clears the requested cell to default format and clears its values and formulas </summary>
    /// <param name="wsName">Worksheet name</param>
    /// <param name="colNum">Indexed from 1</param>
    /// <param name="rowNum">Indexed from 1</param>
    /// <param name="defaultFormat">Formatting to apply after the values have been cleared</param>
    /// <returns>false if the task failed and did not write to the cell</returns>
    public bool ClearCellData(string wsName, int colNum, int rowNum, PHFormatting defaultFormat)
    {
        return ClearCellData(getCellRange(wsName, colNum, rowNum), defaultFormat);
    }

    /// <summary> Clears the requested cell to default format and clears its values and formulas </summary>
    /// <param name="curCell">The cell to clear</param>
    /// <param name="defaultFormat">Formatting to apply after the values have been cleared</param>
    /// <returns>false if the task failed and did not write to the cell</returns>
    public bool ClearCellData(ExcelRange curCell, PHFormatting defaultFormat)
    {
        if (curCell == null) return false;
        try
        {
            curCell.Value = null;
            WriteCellFormat(curCell, defaultFormat, false);
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not clear cell {SheetName}-{CellAddress} in the file {FilePath}.", 
                curCell.Worksheet.Name, curCell.Address, FilePath);
            return false;
        }
    }

    /// <summary> Saves the excel file </summary>
    public void SaveFile(out bool IsOpen, bool disposeAfter = false)
    {
        IsOpen = false;
        try
        {
            if (FilePath == Hdl_FilesIO.ParameterDataFile)
                throw new Exception("Cannot overwrite the default Parameters file. (" + FilePath + ")");
            
            IsOpen = CloseIfOpen();
            Package.Save();
            if (IsOpen)
                OpenWithInterop();
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not save excel file {FilePath}.", FilePath);
            if (IsOpen) OpenWithInterop();
            throw;
        }
        finally
        {
            if (disposeAfter) Dispose();
        }
    }

    public void OpenWithInterop()
    {
        interop_Workbook =
            interop_Application.Workbooks.Open(FilePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing);
    }

    public bool CloseIfOpen()
    {
        if (interop_Application == null) return false;
        interop_Workbook.Close(false);
        return true;
    }

    /// <summary> Indexes the first empty cell in the column, starting from the selected row </summary>
    /// <param name="wsName">Name of the worksheet</param>
    /// <param name="colNum">Indexed from 1</param>
    /// <param name="startRow">Indexed from 1</param>
    /// <returns>The row of the first empty cell, 0 if none was found, -1 if no worksheet name was given</returns>
    public int FindEmptyCellInColumn(string wsName, int colNum, int startRow)
    {
        if (string.IsNullOrEmpty(wsName)) return -1;
        int row = 0;
        ExcelWorksheet worksheet = Workbook.Worksheets[wsName];
        for (int i = startRow; i < MaxRows; i++)
        {
            ExcelRange curCell = worksheet.Cells[i, colNum];
            if (curCell == null || curCell.Value == null || string.IsNullOrEmpty(curCell.Value.ToString()))
            {
                row = i;
                break;
            }
        }

        return row;
    }

    /// <summary> Reads the header row of the sheet </summary>
    /// <param name="sheet">Name of the worksheet</param>
    /// <returns>A dictionary with each column header string with its 1-indexed column number</returns>
    /// <exception cref="Exception">Thrown when the sheet has duplicate column headers</exception>
    public Dictionary<string, int> IndexColumnHeaders(string sheet)
    {
        var output = new Dictionary<string, int>();
        for (int j = 1; j < MaxColumns; j++)
        {
            string cellVal = GetCellData(sheet, j, 1);
            if (string.IsNullOrEmpty(cellVal))
                break;

            if (output.ContainsKey(cellVal))
                throw new Exception("Duplicate column headers found in sheet " + sheet);
            else output.Add(cellVal, j);
        }

        return output;
    }

    public void Dispose()
    {
        Package.Dispose();
    }
}
