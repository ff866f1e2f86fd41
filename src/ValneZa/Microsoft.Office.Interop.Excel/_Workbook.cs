/*
 * Declares the Close and Save members of Excel's _Workbook COM interface as an embedded interop
 * type keyed by its Guid.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [TypeIdentifier]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [ComImport]
    public interface _Workbook
    {
        /// <summary>
        /// LCIDConversion(0x3) places the locale id after the three optional arguments.
        /// </summary>
        [DispId(277)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [LCIDConversion(0x3)]
        void Close([MarshalAs(UnmanagedType.Struct)][In][Optional] object SaveChanges, [MarshalAs(UnmanagedType.Struct)][In][Optional] object Filename, [MarshalAs(UnmanagedType.Struct)][In][Optional] object RouteWorkbook);

        /// <summary>
        /// LCIDConversion(0) makes the locale id the first and only argument Save sends.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [LCIDConversion(0)]
        [DispId(283)]
        void Save();
    }
}
