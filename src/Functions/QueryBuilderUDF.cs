/*
 * Exposes worksheet functions that forward a database reference, a table name and query arguments
 * to native query routines, then turn the returned table into a cell array. Each table function
 * follows the same sequence: normalise its arguments, call a QueryBuilderReference routine that
 * fills a value pointer, row and column counts and an error pointer, then either build an error
 * cell from a nonzero return code or hand the pointer to MarshalTableResult. MarshalTableResult
 * copies the strings and passes the buffer to free_table. The error pointer is released in a
 * finally block. CX.LOOKUP follows the same pattern for a single string instead of a grid.
 */
using System;
using ExcelDna.Integration;
using gardeto.addin.Interop;

namespace gardeto.addin.Functions
{
    /// <summary>
    /// Query builder UDFs backed by native table functions.
    /// Column name arguments accept an inline array like {"name","phone"} or a range reference.
    /// </summary>
    public static class QueryBuilderUDF
    {
        /// <summary>
        /// Turns a native row-major block of rows*cols UTF-8 string pointers into a 2D cell array.
        /// The pointers are copied into a managed array first, then each one is decoded. A null
        /// decode becomes an empty string, so no cell is left null. Callers must not use valuesPtr
        /// afterwards, because it is passed to free_table once decoding is done.
        /// </summary>
        private static object[,] MarshalTableResult(IntPtr valuesPtr, int rows, int cols)
        {
            var result = new object[rows, cols];
            int total = rows * cols;
            IntPtr[] ptrs = new IntPtr[total];
            // Copies only the pointer values, not the strings. The strings are decoded from these
            // addresses below, before free_table is called.
            System.Runtime.InteropServices.Marshal.Copy(valuesPtr, ptrs, 0, total);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = NativeString.Utf8(ptrs[r * cols + c]) ?? string.Empty;
            // Runs only after every string has been decoded into managed memory. The same row and
            // column counts are passed back along with the pointer.
            DataExecuteReference.free_table(valuesPtr, rows, cols);
            return result;
        }

        /// <summary>
        /// Normalises the columns argument into one pipe-separated string for the native call. A
        /// plain string is only trimmed, so a caller may already pass "name|phone". An inline array
        /// or range such as {"name","phone"} becomes "name|phone", and any other value is converted
        /// with ToString. Callers treat an empty result as no columns given.
        /// </summary>
        private static string ParseColumnsArg(object columns)
        {
            if (columns is string s)
                return s.Trim();
            if (columns is object[,] arr2d)
            {
                var parts = new System.Collections.Generic.List<string>();
                // Walks rows, then columns, so a 2x2 range holding A,B / C,D yields "A|B|C|D".
                for (int r = 0; r < arr2d.GetLength(0); r++)
                    for (int c = 0; c < arr2d.GetLength(1); c++)
                    {
                        var v = arr2d[r, c];
                        // Blank and omitted cells are skipped, and so are values that trim to
                        // nothing. This means a range with gaps never produces entries like
                        // "name||phone".
                        if (v != null && !(v is ExcelDna.Integration.ExcelEmpty) && !(v is ExcelDna.Integration.ExcelMissing))
                        {
                            var str = v.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(str))
                                parts.Add(str);
                        }
                    }
                return string.Join("|", parts);
            }
            // Fallback for other values, such as a number, which becomes its ToString text. A null
            // argument yields an empty string.
            return (columns?.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Wraps the message in a 1x1 array, so the array-returning functions show one readable
        /// text cell instead of an Excel error value.
        /// </summary>
        private static object[,] ErrorResult(string message) => new object[,] { { "ERROR: " + message } };

        // --- CX.DISTINCT ---------------------------------------------------------

        [ExcelFunction(
            Name = "CX.DISTINCT",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Returns distinct combinations of the specified columns. " +
                          "Pass column names as an inline array {\"col1\",\"col2\"} or a range reference.")]
        public static object[,] CX_Distinct(
            [ExcelArgument(Name = "db_ref",     Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref",    Description = "Table name")] string tableName,
            [ExcelArgument(Name = "columns",    Description = "Column names — inline array {\"col1\",\"col2\"} or range reference")] object columns,
            [ExcelArgument(Name = "limit",      Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // A zero or negative limit falls back to 10000 rather than being rejected.
            if (limit <= 0) limit = 10000;
            string columnsStr = ParseColumnsArg(columns);
            // Stops before the native call when the columns argument held no usable name, for
            // example an all-blank range.
            if (string.IsNullOrEmpty(columnsStr))
                return ErrorResult("No column names provided");

            // Both pointers start at zero, so the finally block can tell whether the native call
            // set an error string.
            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // A return code of 0 means success. In that case valuesPtr holds rows*cols string
                // pointers, which MarshalTableResult consumes.
                int result = QueryBuilderReference.distinct_columns_api(
                    dbRef, tableName, columnsStr, limit,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    // Prefers the native message. When no error string came back, it falls back to
                    // the numeric code, so code 3 gives "Native error code 3".
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                // Exceptions from the native call or from marshalling become an error cell instead
                // of propagating to Excel.
                return ErrorResult(e.Message);
            }
            finally
            {
                // Runs on the success, error and exception paths alike, so a returned error string
                // is released whichever way the method exits.
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.SELECT -----------------------------------------------------------

        [ExcelFunction(
            Name = "CX.SELECT",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Returns only the specified columns from a table. " +
                          "Pass column names as an inline array {\"col1\",\"col2\"} or a range reference.")]
        public static object[,] CX_Select(
            [ExcelArgument(Name = "db_ref",  Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "columns", Description = "Column names — inline array {\"col1\",\"col2\"} or range reference")] object columns,
            [ExcelArgument(Name = "limit",   Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // Same default as CX.DISTINCT. The two functions differ only in the native routine
            // they call.
            if (limit <= 0) limit = 10000;
            string columnsStr = ParseColumnsArg(columns);
            if (string.IsNullOrEmpty(columnsStr))
                return ErrorResult("No column names provided");

            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // Receives the same inputs as distinct_columns_api: the pipe-separated column
                // list, the limit, and out parameters for the table pointer, its dimensions and an
                // error string.
                int result = QueryBuilderReference.select_columns_api(
                    dbRef, tableName, columnsStr, limit,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                return ErrorResult(e.Message);
            }
            finally
            {
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.TOPN -------------------------------------------------------------

        [ExcelFunction(
            Name = "CX.TOPN",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Returns the first N rows of a table with a header row.")]
        public static object[,] CX_TopN(
            [ExcelArgument(Name = "db_ref",  Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "tbl_ref", Description = "Table name")] string tableName,
            [ExcelArgument(Name = "N",       Description = "Number of rows to return")] int n)
        {
            // Unlike the limit arguments in the other functions, a non-positive N is an error
            // rather than a default, and the native routine is never reached.
            if (n <= 0) return ErrorResult("N must be greater than 0");

            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // N is passed straight through as the row count, and no column list is sent.
                int result = QueryBuilderReference.top_n_table_api(
                    dbRef, tableName, n,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                return ErrorResult(e.Message);
            }
            finally
            {
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.SEARCH.TABLE -----------------------------------------------------

        [ExcelFunction(
            Name = "CX.SEARCH.TABLE",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Search for a value across one or more columns. Returns matching rows with a header.")]
        public static object[,] CX_SearchTable(
            [ExcelArgument(Name = "db_ref",       Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name",   Description = "Table to search")] string tableName,
            [ExcelArgument(Name = "search_value", Description = "Text to find (case-insensitive, partial match)")] string searchValue,
            [ExcelArgument(Name = "search_columns", Description = "Pipe-separated column names to search in, or * for all text columns")] string searchColumns,
            [ExcelArgument(Name = "limit",        Description = "Maximum rows to return (default 10000)")] int limit)
        {
            // A zero or negative limit becomes 10000, as in the other table functions.
            if (limit <= 0) limit = 10000;

            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // An empty or null searchColumns is sent as "*", the all-columns form named in the
                // argument description. searchValue is passed unchanged.
                int result = QueryBuilderReference.search_table_api(
                    dbRef, tableName, searchValue,
                    string.IsNullOrEmpty(searchColumns) ? "*" : searchColumns,
                    limit,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                return ErrorResult(e.Message);
            }
            finally
            {
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.FILTER.TABLE -----------------------------------------------------

        [ExcelFunction(
            Name = "CX.FILTER.TABLE",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Filter a table using column conditions and optional sort. " +
                          "Returns matching rows with a header.")]
        public static object[,] CX_FilterTable(
            [ExcelArgument(Name = "db_ref",      Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name",  Description = "Table to filter")] string tableName,
            [ExcelArgument(Name = "filter_spec", Description = "Pipe-separated conditions: col=val|col2>val2|col3 LIKE %abc%. Operators: = != < > <= >= LIKE NOT LIKE")] string filterSpec,
            [ExcelArgument(Name = "sort_spec",   Description = "Optional pipe-separated sort: col1 ASC|col2 DESC")] string sortSpec,
            [ExcelArgument(Name = "limit",       Description = "Maximum rows to return (default 10000)")] int limit)
        {
            if (limit <= 0) limit = 10000;

            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // A null sortSpec is sent as an empty string, while filterSpec is passed through
                // unchanged, for example "region=West|amount>100".
                int result = QueryBuilderReference.filter_table_api(
                    dbRef, tableName, filterSpec, sortSpec ?? string.Empty, limit,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                return ErrorResult(e.Message);
            }
            finally
            {
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.SORT.TABLE -------------------------------------------------------

        [ExcelFunction(
            Name = "CX.SORT.TABLE",
            Category = "DataExecuter",
            IsThreadSafe = false,
            Description = "Sort a table by one or more columns. Returns all rows with a header.")]
        public static object[,] CX_SortTable(
            [ExcelArgument(Name = "db_ref",     Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table to sort")] string tableName,
            [ExcelArgument(Name = "sort_spec",  Description = "Pipe-separated sort: col1 ASC|col2 DESC")] string sortSpec,
            [ExcelArgument(Name = "limit",      Description = "Maximum rows to return (default 10000)")] int limit)
        {
            if (limit <= 0) limit = 10000;

            IntPtr valuesPtr = IntPtr.Zero;
            IntPtr errPtr    = IntPtr.Zero;
            int rows, cols;
            try
            {
                // A null sortSpec becomes an empty string. Nothing here rejects an empty sort, so
                // the native routine decides how it is handled.
                int result = QueryBuilderReference.sort_table_api(
                    dbRef, tableName, sortSpec ?? string.Empty, limit,
                    out valuesPtr, out rows, out cols, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    return ErrorResult(msg);
                }
                return MarshalTableResult(valuesPtr, rows, cols);
            }
            catch (Exception e)
            {
                return ErrorResult(e.Message);
            }
            finally
            {
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }

        // --- CX.LOOKUP -----------------------------------------------------------

        [ExcelFunction(
            Name = "CX.LOOKUP",
            Category = "ExcelNativeExtenetion",
            Description = "Lookup a value in a table")]
        public static object CX_LOOKUP(
            [ExcelArgument(Name = "db_ref",        Description = "Database reference (from CX.CREATE.DATABASE)")] string dbRef,
            [ExcelArgument(Name = "table",         Description = "Table name")] string tableName,
            [ExcelArgument(Name = "lookup_value",  Description = "Value to find")] string lookupValue,
            [ExcelArgument(Name = "lookup_column", Description = "Column name to search in")] string lookupColumn,
            [ExcelArgument(Name = "return_column", Description = "Column name to return value from")] string returnColumn)
        {
            // Unlike the table functions, this one returns a single value. Both the result and the
            // error come back as native strings, and both are released in finally.
            IntPtr valuePtr = IntPtr.Zero;
            IntPtr errPtr   = IntPtr.Zero;
            try
            {
                int result = ExcelNativeFunctionExtentionsReference.lookup_value_in_table_api(
                    dbRef, tableName, lookupValue, lookupColumn, returnColumn,
                    out valuePtr, out errPtr);

                if (result != 0)
                {
                    string msg = errPtr != IntPtr.Zero
                        ? (NativeString.Utf8(errPtr) ?? "Unknown error")
                        : $"Native error code {result}";
                    // Errors come back as a plain "ERROR: ..." string in the cell, not as an
                    // array.
                    return "ERROR: " + msg;
                }
                // A success code with a zero value pointer yields empty text rather than an error.
                return valuePtr != IntPtr.Zero
                    ? (NativeString.Utf8(valuePtr) ?? string.Empty)
                    : string.Empty;
            }
            catch (Exception e)
            {
                return "ERROR: " + e.Message;
            }
            finally
            {
                // Released only after decoding, because the returned managed string is produced
                // before this block runs.
                if (valuePtr != IntPtr.Zero) DataExecuteReference.free_string(valuePtr);
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            }
        }
    }
}
