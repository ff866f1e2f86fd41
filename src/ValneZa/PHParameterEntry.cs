using System;
using System.Globalization;
using Autodesk.Revit.DB;

namespace ValneZa;

/// <summary>
/// One value of a PHParameter: the Revit value (internal units) of an element, or of one face of it, and the text
/// written to or read from its PHPP cell (display units).
/// </summary>
public class PHParameterEntry
{
    public PHParameter Parameter { get; }
    public int RevitElementId { get; }
    public string Key { get; }
    public object RevitValue { get; set; }
    public bool IsLocked { get; set; }
    public PHFormatting Formatting { get; set; }

    private string _excelValue;

    /// <summary>The cell text: the given one, else the Revit value in the parameter's display unit.</summary>
    public string ExcelValue
    {
        // Without a stored text, this is recomputed on every read, so later changes to RevitValue
        // show up.
        get => _excelValue ?? toExcelValue(RevitValue);
        set => _excelValue = value;
    }

    /// <summary>The entry's 1-based position in its input zone.</summary>
    public int ZoneIndexNumber => Key != null && Parameter.InputZone.IndexedEntries.TryGetValue(Key, out int index) ? index : 0;

    /// <summary>The PHPP row of the entry: from its zone index, or the parameter's own row for an explicit cell.</summary>
    public int RowNumber => Parameter.InputZone.IsValid ? Parameter.ExcelStartRow + ZoneIndexNumber - 1 : Parameter.ExcelStartRow;

    public PHParameterEntry(PHParameter parameter, int revitElementId, string key = null, object revitValue = null, string excelValue = null)
    {
        Parameter = parameter;
        RevitElementId = revitElementId;
        Key = key;
        IsLocked = parameter.IsLockedInPHPP;
        Formatting = parameter.GetFormatting();
        _excelValue = excelValue;
        // When both values are given, revitValue is kept and the text is not parsed.
        RevitValue = revitValue ?? (excelValue == null ? null : toRevitValue(excelValue));
    }

    /// <summary>Takes the values of the primary entry, for the values all faces of one element must share.</summary>
    public void EnforceValueMatch(PHParameterEntry primary, string postfix = null)
    {
        if (postfix == null)
        {
            RevitValue = primary.RevitValue;
            _excelValue = primary.ExcelValue;
            return;
        }

        // "Wall 000020 - Surface 1" with the postfix " Surface 2" becomes "Wall 000020 - Surface 2"
        string value = primary.ExcelValue ?? "";
        // Only the part after " - " and the postfix's first word is replaced. If that marker is
        // absent, the postfix is appended to the whole text.
        int cut = value.LastIndexOf(" - " + postfix.Trim().Split(' ')[0] + " ", StringComparison.Ordinal);
        if (cut >= 0) value = value.Substring(0, cut);
        _excelValue = value + " -" + postfix;
        RevitValue = _excelValue;
    }

    /// <summary>
    /// Any other display unit means values pass through without conversion.
    /// </summary>
    private ForgeTypeId displayUnit()
    {
        switch (Parameter.DisplayUnit)
        {
            case "m": return UnitTypeId.Meters;
            case "mm": return UnitTypeId.Millimeters;
            case "m2": return UnitTypeId.SquareMeters;
            case "m3": return UnitTypeId.CubicMeters;
            case "deg": return UnitTypeId.Degrees;
            default: return null;
        }
    }

    private string toExcelValue(object revitValue)
    {
        double number;
        switch (revitValue)
        {
            case null:
                return "";
            case string text:
                return text;
            case int integer:
                number = integer;
                break;
            case double d when double.IsNaN(d):
                return "";
            case double d:
                var unit = displayUnit();
                number = unit == null ? d : UnitUtils.ConvertFromInternalUnits(d, unit);
                break;
            default:
                return revitValue.ToString();
        }

        // Zero is tested before the percentage scaling, so 85 becomes "0.85". Both this formatting
        // and the parsing in toRevitValue use the current culture.
        if (Parameter.ZeroIsEmptyValue && number == 0) return "";
        if (Parameter.ConvertToPercentage) number /= 100;
        return number.ToString(CultureInfo.CurrentCulture);
    }

    private object toRevitValue(string excelValue)
    {
        if (Parameter.ValueType == "TEXT") return excelValue;
        if (!double.TryParse(excelValue, NumberStyles.Float, CultureInfo.CurrentCulture, out double number)) return null;
        // Math.Round rounds halves to even, so 2.5 becomes 2. Text that does not parse yields
        // null.
        if (Parameter.ValueType == "YESNO" || Parameter.ValueType == "INTEGER") return (int)Math.Round(number);
        var unit = displayUnit();
        return unit == null ? number : UnitUtils.ConvertToInternalUnits(number, unit);
    }
}
