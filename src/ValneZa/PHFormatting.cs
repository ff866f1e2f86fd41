/*
 * Builds the named cell styles listed on the Formatting sheet of the parameter file, keyed by
 * style name. Each row's raw text goes to the constructor. The constructor turns colour
 * components, alignment words and border words into nullable EPPlus style values through private
 * helpers. Empty or unrecognised input leaves the matching property null, and the helpers log a
 * warning when the text was not empty and could not be used. PHExplicitOverride later looks styles
 * up in the resulting dictionary by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using OfficeOpenXml.Style;
using Autodesk.Revit.UI;
using Serilog;
using Style = OfficeOpenXml.Style;

namespace ValneZa
{
    public class PHFormatting
    {
        private const string _sheetName = "Formatting";

        public string Name { get; private set; }
        public string FontName { get; set; }
        public int FontSize { get; set; }

        /// <summary>
        /// Alignment, border and font-flag properties are nullable, so a style can leave an
        /// attribute unset instead of forcing a value.
        /// </summary>
        public Style.ExcelHorizontalAlignment? HorAlign { get; set; }
        public Style.ExcelVerticalAlignment? VerAlign { get; set; }

        public Style.ExcelBorderStyle? BorderTop { get; set; }
        public Style.ExcelBorderStyle? BorderBottom { get; set; }
        public Style.ExcelBorderStyle? BorderLeft { get; set; }
        public Style.ExcelBorderStyle? BorderRight { get; set; }
        public bool? IsBold { get; set; }
        public bool? IsItalic { get; set; }
        public bool? IsUnderline { get; set; }

        /// <summary>
        /// Each colour stays null unless all three of its components were given and each lies in
        /// 0–255.
        /// </summary>
        public Color? FontColor { get; private set; }
        public Color? FillColor { get; private set; }
        public Color? BorderColor { get; private set; }

        /// <summary>
        /// Name is assigned first because getColor and the alignment and border helpers include it
        /// in their warnings.
        /// </summary>
        public PHFormatting(string name, string font, string size, string hAlign, string vAlign,
            string fontRed, string fontGreen, string fontBlue, 
            string fillRed, string fillGreen, string fillBlue,
            string borderTop, string borderBottom, string borderLeft, string borderRight,
            string borderRed, string borderGreen, string borderBlue, 
            string isBold, string isItalic, string isUnderline)
        {
            Name = name;
            FontName = font;
            // FontSize is not nullable, so it is converted even when the cell is empty.
            FontSize = Hdl_Conversions.StringToInt(size);
            // Bold, italic and underline are set only when their cell has text; an empty cell
            // keeps them null rather than false.
            if (!string.IsNullOrEmpty(isBold)) 
                IsBold = Hdl_Conversions.StringToBool(isBold);
            if (!string.IsNullOrEmpty(isItalic)) 
                IsItalic = Hdl_Conversions.StringToBool(isItalic);
            if (!string.IsNullOrEmpty(isUnderline)) 
                IsUnderline = Hdl_Conversions.StringToBool(isUnderline);
            FontColor = getColor(fontRed, fontGreen, fontBlue);
            FillColor = getColor(fillRed, fillGreen, fillBlue);
            BorderColor = getColor(borderRed, borderGreen, borderBlue);
            HorAlign = getHorizontalAlignment(hAlign);
            VerAlign = getVerticalAlignment(vAlign);
            setBorderStyle(borderTop, borderBottom, borderLeft, borderRight);
        }

        public static Dictionary<string, PHFormatting> GetPossibleFormats(ExcelDataAccess paramFile)
        {
            Dictionary<string, PHFormatting> formats = new Dictionary<string, PHFormatting>();
            // Columns are found by header text, so every header named below must exist on the
            // sheet or the lookup throws KeyNotFoundException.
            Dictionary<string, int> formatColHeaders = paramFile.IndexColumnHeaders(_sheetName);
            int stylenameCol = formatColHeaders["Style Name"];

            // Row 1 is skipped, and reading stops at the first row with an empty Style Name or
            // before MaxRows.
            for (int row = 2; row < paramFile.MaxRows; row++)
            {
                string styleName = paramFile.GetCellData(_sheetName, stylenameCol, row);
                if (string.IsNullOrEmpty(styleName)) break;
                PHFormatting format = new PHFormatting(
                    styleName,
                    paramFile.GetCellData(_sheetName, formatColHeaders["Font Name"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Font Size"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Horizontal Alignment"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Vertical Alignment"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Font Red"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Font Green"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Font Blue"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Fill Red"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Fill Green"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Fill Blue"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Top"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Bottom"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Left"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Right"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Red"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Green"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Border Blue"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Bold"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Italic"], row),
                    paramFile.GetCellData(_sheetName, formatColHeaders["Underline"], row)
                    );
                // Dictionary.Add throws ArgumentException if two rows share a style name, which
                // stops the whole read.
                formats.Add(format.Name, format);
            }
            return formats;
        }

        /// <summary>
        /// Returns null when any component is empty. For example, "0", "128", "255" gives a colour,
        /// but "0", "128", "" gives null without a warning.
        /// </summary>
        private Color? getColor(string red, string green, string blue)
        {
            if (string.IsNullOrEmpty(red) || string.IsNullOrEmpty(green) || string.IsNullOrEmpty(blue)) return null;
            int r = Hdl_Conversions.StringToInt(red);
            int g = Hdl_Conversions.StringToInt(green);
            int b = Hdl_Conversions.StringToInt(blue);

            // Each component is range-checked after conversion. For example, "300", "0", "0" logs
            // a warning and yields null rather than letting Color.FromArgb throw.
            if (r < 0 || g < 0 || b < 0 || r > 255 || g > 255 || b > 255)
            {
                Log.Warning("Cannot generate color from the values {Red}, {Green}, {Blue} in the formatting '{FormatName}'", 
                    red, green, blue, Name);
                return null;
            }

            // The three-argument Color.FromArgb sets alpha to 255, so the colour is always fully
            // opaque.
            return Color.FromArgb(r, g, b);
        }

        private Style.ExcelVerticalAlignment? getVerticalAlignment(string verAlign)
        {
            // Matching is exact and case-sensitive. Empty or null text also reaches the default
            // branch, so a blank alignment cell logs a warning, unlike a blank border cell.
            switch (verAlign)
            {
                case "Bottom": return Style.ExcelVerticalAlignment.Bottom;
                case "Center": return Style.ExcelVerticalAlignment.Center;
                case "Top": return Style.ExcelVerticalAlignment.Top;
                case "Distributed": return Style.ExcelVerticalAlignment.Distributed;
                case "Justify": return Style.ExcelVerticalAlignment.Justify;
                default:
                    Log.Warning("Vertical alignment '{VerticalAlign}' in the formatting '{FormatName}' does not exist.", 
                        verAlign, Name);
                    return null;
            }
        }

        private Style.ExcelHorizontalAlignment? getHorizontalAlignment(string horAlign)
        {
            switch (horAlign)
            {
                case "Left": return Style.ExcelHorizontalAlignment.Left;
                case "Center": return Style.ExcelHorizontalAlignment.Center;
                // The sheet's wording "Center Across" corresponds to EPPlus's CenterContinuous;
                // all other words match the enum names.
                case "Center Across": return Style.ExcelHorizontalAlignment.CenterContinuous;
                case "Right": return Style.ExcelHorizontalAlignment.Right;
                case "Fill": return Style.ExcelHorizontalAlignment.Fill;
                case "Distributed": return Style.ExcelHorizontalAlignment.Distributed;
                case "General": return Style.ExcelHorizontalAlignment.General;
                case "Justify": return Style.ExcelHorizontalAlignment.Justify;
                default:
                    Log.Warning("Horizontal alignment '{HorizontalAlign}' in the formatting '{FormatName}' does not exist.", 
                        horAlign, Name);
                    return null;
            }
        }

        /// <summary>
        /// Each side is parsed on its own, so a bad word on one side nulls only that side.
        /// </summary>
        private void setBorderStyle(string top, string bottom, string left, string right)
        {
            BorderTop = getBorderStyleFromString(top);
            BorderBottom = getBorderStyleFromString(bottom);
            BorderLeft = getBorderStyleFromString(left);
            BorderRight = getBorderStyleFromString(right);
        }

        private Style.ExcelBorderStyle? getBorderStyleFromString(string styleName)
        {
            // A blank border cell returns null silently; only non-empty unknown words are logged.
            if (string.IsNullOrEmpty(styleName)) return null;
            switch (styleName)
            {
                case "DashDot": return Style.ExcelBorderStyle.DashDot;
                case "DashDotDot": return Style.ExcelBorderStyle.DashDotDot;
                case "Dashed": return Style.ExcelBorderStyle.Dashed;
                case "Dotted": return Style.ExcelBorderStyle.Dotted;
                case "Double": return Style.ExcelBorderStyle.Double;
                case "Hair": return Style.ExcelBorderStyle.Hair;
                case "Medium": return Style.ExcelBorderStyle.Medium;
                case "MediumDashDot": return Style.ExcelBorderStyle.MediumDashDot;
                case "MediumDashDotDot": return Style.ExcelBorderStyle.MediumDashDotDot;
                case "MediumDashed": return Style.ExcelBorderStyle.MediumDashed;
                case "None": return Style.ExcelBorderStyle.None;
                case "Thick": return Style.ExcelBorderStyle.Thick;
                case "Thin": return Style.ExcelBorderStyle.Thin;
                default:
                    Log.Warning("Border Style '{StyleName}' in the formatting '{FormatName}' does not exist.", 
                        styleName, Name);
                    return null;
            }
        }
    }
}
