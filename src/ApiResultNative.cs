/*
 * Defines sequential-layout structs whose field order mirrors native memory, so native results can
 * be read field by field: a row-and-column grid with a data pointer, and a coded response carrying
 * three pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace gardeto.addin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CsvResult { public int rows; public int cols; public IntPtr data; }

    /// <summary>
    /// Native interop struct for cross-language response.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ApiResultNative
    {
        public int Code;
        public int Success;
        public IntPtr Message;
        public IntPtr Data;
        public IntPtr HandlerPtr;
    }

}
