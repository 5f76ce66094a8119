/*
 * Declares Cdecl P/Invoke entry points into gardeto.core.dll for single-value table queries. Each
 * takes ANSI strings naming a database reference, a table and columns, and returns an int status
 * plus two out pointers, one for a result and one for an error. A mirrored metadata struct sits
 * alongside for reading a native export. Arguments bind by position, not by name, so their order
 * and types must match the native exports exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace gardeto.addin.Interop
{
    /// <summary>
    /// Field order and the explicit pad keep FileSizeBytes at byte offset 8 and Tables at offset 16
    /// whatever packing is applied; reordering fields shifts every offset read from native memory.
    /// </summary>
    internal struct DatabaseMetaDataExport
    {
        public int TableCount;
        private int _pad;
        public long FileSizeBytes;
        public IntPtr Tables;
    }

    /// <summary>
    /// Each out IntPtr arrives as a raw native address; turning it into text and releasing the
    /// memory behind it is left to callers.
    /// </summary>
    public static class ExcelNativeFunctionExtentionsReference
    {
        // lookup_value_in_table_api(
        //   const char* db_ref,
        //   const char* table_name,
        //   const char* lookup_value,
        //   const char* lookup_column,
        //   const char* return_column,
        //   char** out_result,
        //   char** out_error
        // );
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int lookup_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string lookupValue,
            [MarshalAs(UnmanagedType.LPStr)] string lookupColumn,
            [MarshalAs(UnmanagedType.LPStr)] string returnColumn,
            out IntPtr outResult,
            out IntPtr outError
        );

        /// <summary>
        /// Sum, average, min and max share one shape: a value column, a criteria column, the
        /// criteria, then the two out pointers.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sum_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string sumColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);

        /// <summary>
        /// Unlike its neighbours, this takes no value column, only a criteria column and criteria,
        /// so its argument list is one string shorter.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int count_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int average_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string avgColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int min_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string minColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int max_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string maxColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);

        /// <summary>
        /// The percentile travels as a double by value between the column and the criteria column;
        /// moving it would misalign every later argument on the native stack.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int percentile_value_in_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string column,
            double percentile,
            [MarshalAs(UnmanagedType.LPStr)] string criteriaColumn,
            [MarshalAs(UnmanagedType.LPStr)] string criteria,
            out IntPtr outResult,
            out IntPtr outError);
    }
}
