using System;
using System.Globalization;

namespace ValneZa
{
    public static class Hdl_Conversions
    {
        /// <summary>True for "true", "yes", "y" and "1" (any case), false otherwise.</summary>
        public static bool StringToBool(string value)
        {
            switch ((value ?? "").Trim().ToUpperInvariant())
            {
                case "TRUE":
                case "YES":
                case "Y":
                case "1":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The whole number in the text (a decimal is truncated), 0 when there is none.</summary>
        public static int StringToInt(string value)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)) return result;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return (int)d;
            return 0;
        }

        /// <summary>"A" is 1, "Z" 26, "AA" 27; 0 when the text is not a column name.</summary>
        public static int LetterToColumnNumber(string letters)
        {
            if (string.IsNullOrWhiteSpace(letters)) return 0;
            int column = 0;
            foreach (char c in letters.Trim().ToUpperInvariant())
            {
                if (c < 'A' || c > 'Z') return 0;
                column = column * 26 + (c - 'A' + 1);
            }
            return column;
        }

        /// <summary>The parameter file's data type name for a Revit spec id, e.g. "autodesk.spec:spec.string-2.0.0" is "TEXT".</summary>
        public static string ParameterDataTypeFromForgeId(string typeId)
        {
            string name = typeId.Substring(typeId.IndexOf(':') + 1);
            name = name.Substring(0, name.LastIndexOf('-'));
            if (name.StartsWith("spec.")) name = name.Substring(5);
            switch (name)
            {
                case "string": return "TEXT";
                case "bool": return "YESNO";
                case "int64": return "INTEGER";
                case "double": return "NUMBER";
                default: return name.ToUpperInvariant();
            }
        }

        public static string StringToTitlecase(string value)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value);
        }
    }
}
