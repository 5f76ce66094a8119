/*
 * Binds native exports for listing database tables, reading header grids and reshaping a wide
 * table into long form, with a matching free routine. Results come back as a pointer plus counts.
 */
using System;
using System.Runtime.InteropServices;

namespace gardeto.addin.Interop
{
    /// <summary>
    /// In a 64-bit process this is 24 bytes (an 8-byte name pointer, an 8-byte row count, a 4-byte
    /// column count and 4 bytes of pad), which is the stride for walking an array of them.
    /// </summary>
    internal struct TableInfoExport
    {
        public IntPtr Name;
        public long RowCount;
        public int ColCount;
        private int _pad;
    }

    public static class PipelineConfigurationsReference
    {
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int view_db_tables(string db_name, out IntPtr values, out int count);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int view_db_table_header_matrix(
            string dbRef,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] tables,
            int tableCount,
            out IntPtr outMatrix,
            out int outRows,
            out int outCols);

        /// <summary>
        /// The string arrays marshal as arrays of ANSI pointers with no length, so each count must
        /// equal the length of its array.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int transform_wide_to_long(
            string dbRef,
            string tableName,
            string[] rowNamesOriginal,
            int rowNamesOriginalCount,
            string[] rowNamesTransformed,
            int rowNamesTransformedCount,
            string[] splitKeys,
            int splitKeysCount,
            string valueColumnName,
            out IntPtr ptr,
            out int rows,
            out int cols);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_long_table_result(IntPtr values, int rows, int cols);
    }
}
