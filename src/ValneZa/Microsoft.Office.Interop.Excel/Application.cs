using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    // Dispatch-only: calls go through IDispatch by DispId, so no vtable gaps are needed.
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Application
    {
        /// <summary>
        /// Calls are routed by this DispId, not by the member name, so it must stay as declared.
        /// </summary>
        [DispId(572)]
        Workbooks Workbooks { [DispId(572)][MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Getter and setter share DispId 361 because they are one dispatch property.
        /// </summary>
        [DispId(361)]
        bool Interactive { [DispId(361)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(361)][MethodImpl(MethodImplOptions.InternalCall)][param: In] set; }
    }
}
