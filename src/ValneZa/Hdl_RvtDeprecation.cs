using System.Reflection;
using Autodesk.Revit.DB;

namespace ValneZa
{
    /// <summary>Keeps the calls that changed between Revit versions in one place (Revit 2024: 64-bit ids, ForgeTypeId groups).</summary>
    public static class Hdl_RvtDeprecation
    {
        /// <summary>
        /// Narrows the 64-bit ElementId value to the int that callers use.
        /// </summary>
        public static int IntFromElementId(ElementId id)
        {
            return (int)id.Value;
        }

        public static ElementId GetNewElementId(int id)
        {
            // Widens to long, the type the ElementId constructor takes.
            return new ElementId((long)id);
        }

        /// <summary>The parameter group named in the parameter file ("Energy Analysis"), "Other" when there is none of that name.</summary>
        public static object GetBuiltInParameterGroupFromString(string groupName)
        {
            // Spaces are removed so that "Energy Analysis" matches the GroupTypeId property
            // EnergyAnalysis. A null name is treated as empty.
            var property = typeof(GroupTypeId).GetProperty((groupName ?? "").Replace(" ", ""), BindingFlags.Public | BindingFlags.Static);
            // Any name with no matching property gives an empty ForgeTypeId.
            return property?.GetValue(null) ?? new ForgeTypeId(string.Empty);
        }

        public static ForgeTypeId GetParameterGroup(object paramGroup)
        {
            // Null, or anything that isn't a ForgeTypeId, becomes an empty ForgeTypeId.
            return paramGroup as ForgeTypeId ?? new ForgeTypeId(string.Empty);
        }
    }
}
