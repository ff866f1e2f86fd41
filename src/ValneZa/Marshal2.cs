using System.Runtime.InteropServices;

namespace ValneZa.DataSync
{
    public static class Marshal2
    {
        // The running COM object registered under progId (e.g. "Excel.Application").
        public static object GetActiveObject(string progId)
        {
            return Marshal.GetActiveObject(progId);
        }
    }
}
