using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Adds no members. Everything is inherited from _Workbook, and the Guid identifies the type.
    /// </summary>
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [ComImport]
    [TypeIdentifier]
    public interface Workbook : _Workbook
    {
    }
}
