/*
 * Declares a slice of Excel's COM Workbooks collection as an embedded interop type, holding only
 * Open. At run time the Guid and TypeIdentifier let the runtime treat it as Excel's own interface.
 * Calls go through the dispatch id rather than the position of the method in the interface.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// This Guid must equal the identifier of Excel's Workbooks interface, or type equivalence with
    /// the real COM object fails.
    /// </summary>
    [Guid("000208DB-0000-0000-C000-000000000046")]
    [ComImport]
    [DefaultMember("_Default")]
    [TypeIdentifier]
    public interface Workbooks : IEnumerable
    {
        /// <summary>
        /// DispId 1923 selects Open on the COM side. LCIDConversion(0xF) inserts the locale id at
        /// argument index 15, right after the 15 declared parameters. Every parameter but Filename
        /// is optional, so callers may pass only the path.
        /// </summary>
        [DispId(1923)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [LCIDConversion(0xF)]
        Workbook Open([In][MarshalAs(UnmanagedType.BStr)] string Filename, [In][MarshalAs(UnmanagedType.Struct)][Optional] object UpdateLinks, [In][MarshalAs(UnmanagedType.Struct)][Optional] object ReadOnly, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Format, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Password, [In][MarshalAs(UnmanagedType.Struct)][Optional] object WriteResPassword, [In][MarshalAs(UnmanagedType.Struct)][Optional] object IgnoreReadOnlyRecommended, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Origin, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Delimiter, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Editable, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Notify, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Converter, [In][MarshalAs(UnmanagedType.Struct)][Optional] object AddToMru, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Local, [In][MarshalAs(UnmanagedType.Struct)][Optional] object CorruptLoad);
    }
}
