using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Declares no members, so it serves only as a COM type reference.
    /// </summary>
    [Guid("00020846-0000-0000-C000-000000000046")]
    [ComImport]
    [TypeIdentifier]
    public interface Range
    {
    }
}
