/*
 * Binds native table queries (search, filter, distinct, select, top n and sort). Each returns a
 * two-dimensional result as a values pointer with row and column counts, plus an error pointer.
 * Inputs are ANSI strings and an int bound; reading and releasing the returned memory is left to
 * callers.
 */
using System;
using System.Runtime.InteropServices;

namespace gardeto.addin.Interop
{
    internal static class QueryBuilderReference
    {
        /// <summary>
        /// searchColumns is a single string, not an array, so several columns have to be packed
        /// into that one string.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int search_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string searchValue,
            [MarshalAs(UnmanagedType.LPStr)] string searchColumns,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// filterSpec and sortSpec are free-form strings passed through unchanged; the managed side
        /// does no checking before the call.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int filter_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string filterSpec,
            [MarshalAs(UnmanagedType.LPStr)] string sortSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// Shares the exact signature of select_columns_api, so swapping the two calls still
        /// compiles; only the entry point name tells them apart.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int distinct_columns_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string columnsSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int select_columns_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string columnsSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// The only query here without a spec string; n takes the place of limit.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int top_n_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            int n,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);

        /// <summary>
        /// outRows and outCols give the grid shape needed to walk outValues; the pointer alone
        /// carries no dimensions.
        /// </summary>
        [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sort_table_api(
            [MarshalAs(UnmanagedType.LPStr)] string dbRef,
            [MarshalAs(UnmanagedType.LPStr)] string tableName,
            [MarshalAs(UnmanagedType.LPStr)] string sortSpec,
            int limit,
            out IntPtr outValues,
            out int outRows,
            out int outCols,
            out IntPtr outError);
    }
}
