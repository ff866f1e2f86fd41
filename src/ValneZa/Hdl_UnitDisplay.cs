using Autodesk.Revit.DB;

namespace ValneZa
{
    public static class Hdl_UnitDisplay
    {
        /// <summary>
        /// Angle unit, read from UnitTypeId on every access.
        /// </summary>
        public static ForgeTypeId Degree => UnitTypeId.Degrees;
    }
}
