using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Serilog;

namespace ValneZa;

/// <summary>
/// Joins the parameter data file (what goes where) with a PHPP workbook: its version and language, the input zones
/// and their rows, the parameters, formats and explicit overrides, and the writing of the cells.
/// </summary>
public class PHDataSync
{
    public ExcelDataAccess ParameterFile { get; }
    public ExcelDataAccess PHPPFile { get; }
    public string PHPPFileStatus { get; }
    public string PHPPVersion { get; }
    public PHTranslator PHPPLanguage { get; }
    public List<PHParameter> Parameters { get; }
    public Dictionary<string, PHInputZone> InputZones { get; }
    public Dictionary<string, PHFormatting> FormatStyles { get; }
    public List<PHExplicitOverride> ExplicitOverrides { get; }

    /// <summary>Reads the parameter file alone (no PHPP): the first version and language it maps.</summary>
    public PHDataSync(string parameterFile) : this(parameterFile, null)
    {
    }

    public PHDataSync(string parameterFile, string phppFile)
    {
        ParameterFile = new ExcelDataAccess(parameterFile);
        var languages = PHTranslator.GetTranslators(ParameterFile, ParameterFile.IndexColumnHeaders("Languages"));
        var versions = ParameterFile.IndexColumnHeaders("Parameters").Keys
            .Where(h => h.Contains("|")).Select(h => h.Split('|')[0]).Distinct().ToList();
        PHPPLanguage = languages.First();
        PHPPVersion = versions.First();

        if (phppFile != null)
        {
            try
            {
                PHPPFile = new ExcelDataAccess(phppFile);
                PHPPLanguage = languages.FirstOrDefault(l => PHPPFile.ContainsWorksheet(l.Name))
                    ?? throw new Exception("The language of the PHPP file could not be recognised.");
                PHPPVersion = findVersion(PHPPFile, PHPPLanguage.Name, versions)
                    ?? throw new Exception("The version of the PHPP file is not supported by PH Live Sync.");
                PHPPFileStatus = $"PHPP file loaded: {Path.GetFileName(phppFile)} (PHPP {PHPPVersion}, {PHPPLanguage.Symbol}).";
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not read the PHPP file {FileName}", phppFile);
                PHPPFileStatus = $"The PHPP file '{phppFile}' could not be read:\r\n{e.Message}";
                PHPPFile = null;
            }
        }

        InputZones = PHInputZone.GetPossibleInputZones(this, PHPPVersion, ParameterFile.IndexColumnHeaders("InputZones"));
        if (PHPPFile != null)
        {
            foreach (var zone in InputZones.Values) zone.SetInputRange(this);
        }
        FormatStyles = PHFormatting.GetPossibleFormats(ParameterFile);
        Parameters = PHParameter.GetParameters(this, PHPPVersion, false);
        ExplicitOverrides = PHExplicitOverride.GetExplicitOverrides(this, PHPPVersion, FormatStyles, ParameterFile.IndexColumnHeaders("ExplicitOverrides"));
    }

    /// <summary>A fresh instance for the PHPP file, or null (after saying why) when it can't be read.</summary>
    public static PHDataSync GetDataSyncInstance(string parameterFile, string phppFile)
    {
        var dataSync = new PHDataSync(parameterFile, phppFile);
        if (dataSync.PHPPFile != null) return dataSync;
        AppFunctions.Hdl_Notifications.ShowError(dataSync.PHPPFileStatus, false);
        return null;
    }

    /// <summary>The mapped version named in a "PHPP ... version" cell near the top of the language's sheet.</summary>
    private static string findVersion(ExcelDataAccess phpp, string sheet, List<string> versions)
    {
        for (int row = 1; row <= 20; row++)
        {
            for (int col = 1; col <= 10; col++)
            {
                string text = phpp.GetCellData(sheet, col, row);
                if (string.IsNullOrEmpty(text) || !text.Contains("PHPP")) continue;
                var version = versions.Where(v => text.Contains(v)).OrderByDescending(v => v.Length).FirstOrDefault();
                if (version != null) return version;
            }
        }
        return null;
    }

    /// <summary>Empties the zone cells that the push writes.</summary>
    public void ClearPHPPExcelData()
    {
        foreach (var p in Parameters.Where(p => p.PushesToPHPP && p.IsValidInExcel && p.InputZone.IsValid))
        {
            for (int row = p.ExcelStartRow; row <= p.ExcelEndRow; row++)
            {
                PHPPFile.ClearCellData(p.ExcelWorksheet, p.ExcelColumnNumber, row, p.GetFormatting("Default"));
            }
        }
    }

    public HashSet<string> GetAllPossibleCategories()
    {
        return new HashSet<string>(Parameters.SelectMany(p => p.Categories).Where(c => c != ""));
    }

    /// <summary>For each worksheet, how many more rows its zones need than the PHPP has.</summary>
    public Dictionary<string, int> CreateRequiredAdditionalRows()
    {
        var required = new Dictionary<string, int>();
        foreach (var zone in InputZones.Values.Where(z => z.IsValid))
        {
            int missing = Math.Max(0, zone.IndexedEntries.Count - (zone.RowEnd - zone.RowStart + 1));
            required[zone.Sheet] = Math.Max(missing, required.TryGetValue(zone.Sheet, out int other) ? other : 0);
        }
        return required;
    }

    public void WriteColumnData(List<PHParameterEntry> entries)
    {
        foreach (var entry in entries)
        {
            var p = entry.Parameter;
            string value = entry.ExcelValue;
            if (p.IgnoreEmptyValue && string.IsNullOrEmpty(value)) continue;
            if (p.InputZone.IsValid && (entry.ZoneIndexNumber < 1 || entry.RowNumber > p.ExcelEndRow)) continue;
            // a formula goes to the cell without its "=" (EPPlus 4 keeps it as part of the formula otherwise)
            bool isFormula = value.StartsWith("=");
            PHPPFile.WriteCellData(p.ExcelWorksheet, p.ExcelColumnNumber, entry.RowNumber, isFormula ? value.Substring(1) : value,
                entry.Formatting, entry.IsLocked, isFormula);
        }
    }

    public void WriteExplicitOverrides()
    {
        foreach (var o in ExplicitOverrides)
        {
            PHPPFile.WriteCellData(o.Sheet, o.Column, o.Row, o.Content, o.Formatting, o.IsLocked, o.IsFormula);
        }
    }

    private IEnumerable<IGrouping<string, PHParameter>> createdInRevit()
    {
        return Parameters.Where(p => p.CreatedInRevit && p.ParameterGuid != Guid.Empty).GroupBy(p => p.Name);
    }

    /// <summary>The parameters to create in Revit, as Revit's shared parameter file text.</summary>
    public string GetSharedParameterFileContent()
    {
        var text = new StringBuilder();
        text.AppendLine("# This is a Revit shared parameter file.");
        text.AppendLine("# Do not edit manually.");
        text.AppendLine("*META\tVERSION\tMINVERSION");
        text.AppendLine("META\t2\t1");
        text.AppendLine("*GROUP\tID\tNAME");
        text.AppendLine("GROUP\t1\tPH Live Sync");
        text.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        foreach (var p in createdInRevit().Select(g => g.First()))
        {
            text.AppendLine($"PARAM\t{p.ParameterGuid}\t{p.Name}\t{p.ValueType}\t\t1\t1\t{p.Notes}\t1\t0");
        }
        return text.ToString();
    }

    /// <summary>Each parameter to create in Revit with the categories of all its rows.</summary>
    public Dictionary<string, HashSet<string>> GetSharedParametersCategories()
    {
        return createdInRevit().ToDictionary(g => g.Key, g => new HashSet<string>(g.SelectMany(p => p.Categories).Where(c => c != "")));
    }

    /// <summary>The parameters to create in Revit, one per name, with the Definition and group the shared file gave them.</summary>
    public List<PHParameter> GetParameterDefinitions()
    {
        return createdInRevit().Select(g => g.First()).ToList();
    }
}
