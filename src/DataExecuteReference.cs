/*
 * Declares the native core library's entry points and wraps the connection call into a managed
 * result. Most native calls return either a status int with out pointers or a pointer to native
 * memory. Callers in this document read the UTF-8 text first and then release the memory with the
 * matching free function: free_string, free_table or free_api_result. CreateDatabaseConnectionApi
 * reads the native result struct, converts its text fields, and frees the struct in a finally
 * block on every path after the call returns.
 */
using System;
using System.Runtime.InteropServices;
using gardeto.addin.Models;
using gardeto.addin.Interop;

namespace gardeto.addin;

public static class DataExecuteReference
{
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void free_api_result(nint result);

    /// <summary>
    /// Returns a pointer to a native result laid out as ApiResultNative.
    /// CreateDatabaseConnectionApi reads and frees it.
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint create_database_connection_api(
    string dbType,
    string dbNameWithPath, int num_threads
);

    /// <summary>
    /// Runs one statement against an open database handle, and 0 means success. Callers free any
    /// non-null error pointer with free_string, whatever the status.
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int create_table_sql_api(
        nint dbPtr,
        [MarshalAs(UnmanagedType.LPStr)] string sql,
        out nint error
    );


    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void shutdown_all_databases();

    [DllImport("gardeto.core.dll",  CallingConvention = CallingConvention.Cdecl)]
    public static extern nint run_sql_from_file_api(string dbRef, string filePath);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int create_setup_table(string tableName, string json);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void free_string(nint str);

    /// <summary>
    /// On success, values points to rows*cols pointers to UTF-8 strings in row-major order, with
    /// the header as the first row. The block is released with free_table using the same rows and
    /// cols.
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int execute_sql_query_api(
        string dbName,
        string sql,
        out nint values,
        out int rows,
        out int cols,
        string outputTableName,
        out nint out_error);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_table_data_api(
        nint db_ptr,
        string sql,
        out nint out_values,
        out int out_rows,
        out int out_cols,
        out nint out_error);

    /// <summary>
    /// Must be given the rows and cols that were reported with the table being released.
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void free_table(nint values, int rows, int cols);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_csv_data(
    string dbName,
    string tableName,
    string csvPath
);

    /// <summary>
    /// The native loader calls this with a percentage. A delegate passed to the *_with_progress
    /// calls must stay referenced from managed code while native code may still invoke it;
    /// otherwise the garbage collector can reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CsvProgressCallback(double percentage);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_csv_data_with_progress(
        string dbName,
        string tableName,
        string csvPath,
        CsvProgressCallback progressCb);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_txt_data_with_progress(
        string dbName,
        string tableName,
        string txtPath,
        CsvProgressCallback progressCb);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_txt_data(
    string dbName,
    string tableName,
    string txtPath
);

    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_xlsx_data(
        string dbName,
        string tableName,
        string xlsxPath
    );

    /// <summary>
    /// Loads data from an Excel range already read into a flat 1D array.
    /// Row-major order: data = [r0c0, r0c1, ..., r1c0, r1c1, ...]
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint load_excel_selection(
        string dbName,
        string tableName,
        [In] string[] data,
        int rows,
        int cols
    );

    /// <summary>
    /// Gets the number of rows in a table/view. Returns 0 on error or empty table.
    /// </summary>
    [DllImport("gardeto.core.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int get_number_of_rows(string dbName, string tableName);

    // Keep the local mirror struct used between C# and native for API results.
    private struct ApiResultNative
    {
        /// <summary>
        /// Field order and types must match the native struct, because PtrToStructure copies it by
        /// sequential position. Success is a C-style flag where any nonzero value means true.
        /// </summary>
        public int Code;
        public int Success;
        public nint Message;
        public nint Data;
        /// <summary>
        /// The native database handle, passed as the third argument of UdfResult.Ok.
        /// DS_CreateDatabaseConnection later uses it as the db pointer for create_table_sql_api.
        /// </summary>
        public nint HandlerPtr;
    }


    /// <summary>
    /// Calls the native create_database_connection_api and returns a mapped UdfResult&lt;string&gt;.
    /// </summary>
    public static UdfResult<string> CreateDatabaseConnectionApi(string dbType, string dbPathWithName, int numThreads = 0)
    {
        nint resPtr = IntPtr.Zero;
        try
        {
            resPtr = create_database_connection_api(dbType, dbPathWithName, numThreads);
            if (resPtr == IntPtr.Zero)
            {
                return UdfResult<string>.Fail("Native returned null ApiResult", code: -1);
            }

            // This copies only the struct. Message and Data are still native pointers, so they are
            // read here, before free_api_result runs in the finally block.
            var native = Marshal.PtrToStructure<ApiResultNative>(resPtr);

            string? message = native.Message == IntPtr.Zero ? null : NativeString.Utf8(native.Message);
            string? data = native.Data == IntPtr.Zero ? null : NativeString.Utf8(native.Data);

            if (native.Success != 0)
            {
                // Prefer the separate `data` field (handler) when present, fall back to message.
                var value = data ?? message ?? string.Empty;
                return UdfResult<string>.Ok(value!, native.Code, native.HandlerPtr);
            }

            // On failure the message is preferred over data. If both are null, the code is shown
            // instead, so code 5 gives "Native error 5".
            var err = message ?? data ?? $"Native error {native.Code}";
            return UdfResult<string>.Fail(err, native.Code);
        }
        finally
        {
            if (resPtr != IntPtr.Zero)
            {
                try { free_api_result(resPtr); } catch { /* swallow to avoid masking original failure */ }
            }
        }
    }

}
