/*
 * Exposes Excel worksheet functions that open databases, run SQL, and load files or worksheet
 * ranges into tables through the native core library. Most entry points check the licence first,
 * then call a native function and turn its UTF-8 reply into a cell value, freeing each native
 * string or table with the matching call. Every function catches its own exceptions and returns
 * text, so each failure reaches the cell as a message. A successful connection is also recorded in
 * a catalog held in the SYSTEM_CONFIGURATIONS DuckDB database, which LookupMySqlConnectionString
 * also queries for saved MySQL connection strings.
 */
using ExcelDna.Integration;
using gardeto.addin.Services;
using gardeto.addin.Helpers;
using gardeto.addin.Interop;
using Excel = Microsoft.Office.Interop.Excel;
using System;

namespace gardeto.addin
{
    public static class DataExecuteUDF
    {
        // --- TEST: show the loaded XLL path (tiny) ---
        [ExcelFunction(
           Name = "CX.SHOW.XLLPATH",
           Description = "Show loaded XLL path")]
        public static string DS_ShowXllPath() => ExcelDnaUtil.XllPath;

        /// <summary>
        /// Checks the licence and arguments, opens or creates the database through the native call,
        /// then records it in the catalog. The returned string is the native result text or an
        /// error message.
        /// </summary>
        [ExcelFunction(
            Name = "CX.CREATE.DATABASE.CONNECTION",
            Description = "Connects to an existing database by name, or creates a new one if no match is found",
            Category = "DataExecuter")]
        public static string DS_CreateDatabaseConnection(
            [ExcelArgument(Name = "db_type", Description = "Database type: 'duckdb' or 'mysql'")] string dbType,
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "num_threads", Description = "Optional: Number of threads to use; default uses all threads")] int num_threads = 0,
            [ExcelArgument(Name = "connection_name", Description = "Name of the saved connection from Manage Connections (required when db_type is not duckdb)")] string connection_name = "")
        {
            try
            {
                // License check
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                // The device id is passed to LicenseHelper. Only the boolean is used; the licence
                // details and message are ignored, here and in the other functions that repeat
                // this check.
                bool isValidLicense = LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage);
                if (!isValidLicense)
                {
                    return "Please check the license";
                }

                // Validation comes after the licence check, so an unlicensed call gets the licence
                // message even when its arguments are empty.
                if (string.IsNullOrWhiteSpace(dbName))
                    return "ERROR: Database name cannot be empty";

                if (string.IsNullOrWhiteSpace(dbType))
                    return "ERROR: Database type cannot be empty";

                // Each supported branch below sets all three values, and an unsupported type
                // returns before they are read.
                string dbPathOrConnStr;
                string physicalLocationForCatalog;
                string connectionNameForCatalog;

                // The comparison is ordinal and case-sensitive, so "DuckDB" falls through to the
                // unsupported-type error.
                if (dbType == "duckdb")
                {
                    var dbPathHelper = new DBPathHelper();
                    // For DuckDB, the database is a file whose path DBPathHelper derives from
                    // dbName, and that same path is recorded in the catalog.
                    dbPathOrConnStr = dbPathHelper.GetInDiskDBPath(dbName);
                    physicalLocationForCatalog = dbPathOrConnStr;
                    connectionNameForCatalog = "DuckDB";
                }
                else if (dbType == "mysql")
                {
                    if (string.IsNullOrWhiteSpace(connection_name))
                        return "ERROR: connection_name is required for MySQL — specify a saved connection from Manage Connections";
                    // The lookup returns null for a missing entry, a blank stored string or any
                    // read failure, so all three produce the message below.
                    var storedConnStr = LookupMySqlConnectionString(connection_name);
                    if (storedConnStr == null)
                        return $"ERROR: No saved MySQL connection named '{connection_name}'. Add it via Manage Connections.";
                    // The database name is appended after a slash, so a stored string S and dbName
                    // "sales" give "S/sales". The native call and the catalog both receive this
                    // combined value, not dbName.
                    dbPathOrConnStr = $"{storedConnStr}/{dbName}";
                    physicalLocationForCatalog = dbPathOrConnStr;
                    connectionNameForCatalog = "MySQL";
                }
                else
                {
                    return $"ERROR: Unsupported database type: {dbType}";
                }

                var result = DataExecuteReference.CreateDatabaseConnectionApi(dbType, dbPathOrConnStr, num_threads);

                if (result == null)
                {
                    NativeLogger.Error($"DataExecuteUDF: CreateDatabaseConnectionApi returned null", null);
                    return "ERROR: Native failure";
                }

                if (result.Success)
                {
                    // Register the connection in the catalog
                    var cfgPathHelper = new DBPathHelper();
                    // The catalog is itself a DuckDB file opened through the same native call, so
                    // registration is attempted after every successful connect.
                    string cfgPath = cfgPathHelper.GetInDiskDBPath("SYSTEM_CONFIGURATIONS");
                    var cfgResult = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", cfgPath, 0);

                    // A missing catalog does not fail the call. The requested connection already
                    // succeeded, so its result is returned without registration.
                    if (cfgResult == null || !cfgResult.Success || cfgResult.NativeHandle == IntPtr.Zero)
                    {
                        NativeLogger.Error($"Catalog unavailable (SYSTEM_CONFIGURATIONS could not be opened); skipped registering '{dbName}'.", null);
                        return result.Result ?? string.Empty;
                    }

                    // Single quotes are doubled because the values go inside SQL string literals;
                    // a'b becomes a''b.
                    string escapedPhysicalLocation = physicalLocationForCatalog.Replace("'", "''");
                    string escapedName = dbName.Replace("'", "''");
                    string escapedConnection = connectionNameForCatalog.Replace("'", "''");
                    IntPtr cfgDbPtr = cfgResult.NativeHandle;

                    // Deleting any earlier row for this name before inserting keeps one catalog
                    // row per database_name. Reconnecting therefore replaces the stored location
                    // instead of adding a duplicate.
                    string deleteSql = $"DELETE FROM databases WHERE database_name = '{escapedName}';";
                    int delRes = DataExecuteReference.create_table_sql_api(cfgDbPtr, deleteSql, out IntPtr errDel);
                    if (delRes != 0)
                    {
                        // A failed delete is only logged, and the insert below is still attempted.
                        string delErr = errDel != IntPtr.Zero ? NativeString.Utf8(errDel) : $"native returned {delRes}";
                        NativeLogger.Error($"Catalog delete failed: {delErr}", null);
                    }
                    // The error string is freed whether or not the status reported failure.
                    if (errDel != IntPtr.Zero)
                        DataExecuteReference.free_string(errDel);

                    string sql = $@"INSERT INTO databases (database_name, connection_name, physical_location) VALUES ('{escapedName}', '{escapedConnection}', '{escapedPhysicalLocation}');";
                    int catRes = DataExecuteReference.create_table_sql_api(cfgDbPtr, sql, out IntPtr errPtr);
                    if (catRes != 0)
                    {
                        string catErr = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) : $"native returned {catRes} (null db_ptr or silent failure)";
                        NativeLogger.Error($"Catalog SQL execution failed: {catErr}", null);
                    }
                    if (errPtr != IntPtr.Zero)
                        DataExecuteReference.free_string(errPtr);

                    // Catalog errors are logged but never change the value returned to the cell,
                    // which is the native result text.
                    return result.Result ?? string.Empty;
                }
                else
                {
                    // result.Error carries the text chosen in CreateDatabaseConnectionApi: the
                    // message, then data, then the native code.
                    NativeLogger.Error($"DataExecuteUDF: CreateDatabaseApi failed: {result.Error}", null);
                    return $"ERROR: {result.Error}";
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                // Any exception, including one thrown during catalog registration, is reported as
                // a generic failure naming dbName. The details go only to the log.
                return $"Failed to Create Database - {dbName}";
            }
        }

        /// <summary>
        /// Looks up a saved connection string from the SYSTEM_CONFIGURATIONS catalog.
        /// </summary>
        private static string LookupMySqlConnectionString(string connectionName)
        {
            try
            {
                var cfgPathHelper = new DBPathHelper();
                var cfgPath = cfgPathHelper.GetInDiskDBPath("SYSTEM_CONFIGURATIONS");
                // Opens the catalog the same way DS_CreateDatabaseConnection does, to obtain a
                // native handle for get_table_data_api.
                var cfgResult = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", cfgPath, 0);
                if (cfgResult == null || !cfgResult.Success) return null;

                var escaped = connectionName.Replace("'", "''");
                // engine_type is fixed to 'mysql', so a saved connection with the same name but
                // another engine is not matched. LIMIT 1 keeps a single row if names repeat.
                var sql = $"SELECT connection_string FROM connections WHERE engine_type = 'mysql' AND connection_name = '{escaped}' LIMIT 1";
                int tblStatus = DataExecuteReference.get_table_data_api(cfgResult.NativeHandle, sql, out IntPtr tblValues, out int tblRows, out int tblCols, out IntPtr tblError);
                // The returned table includes a header row, so fewer than 2 rows means no match.
                // Anything that was allocated is still freed before returning null.
                if (tblStatus != 0 || tblValues == IntPtr.Zero || tblRows < 2)
                {
                    if (tblError != IntPtr.Zero) DataExecuteReference.free_string(tblError);
                    if (tblValues != IntPtr.Zero) DataExecuteReference.free_table(tblValues, tblRows, tblCols);
                    return null;
                }

                // The table is a row-major block of rows*cols string pointers, copied out in a
                // single call.
                var cellPtrs = new System.IntPtr[tblRows * tblCols];
                System.Runtime.InteropServices.Marshal.Copy(tblValues, cellPtrs, 0, cellPtrs.Length);
                // Index tblCols is the first cell of the first data row under the header. With one
                // column and two rows the pointers are [header, value], and index 1 is the value.
                var connStr = NativeString.Utf8(cellPtrs[tblCols]) ?? "";
                DataExecuteReference.free_table(tblValues, tblRows, tblCols);
                // A blank stored string is treated as not found, which the caller reports as a
                // missing saved connection.
                return string.IsNullOrWhiteSpace(connStr) ? null : connStr;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}.{nameof(LookupMySqlConnectionString)}: {ex}", null);
                // Any exception, including one from marshalling, yields null, and the caller then
                // shows the not-found message.
                return null;
            }
        }

        /// <summary>
        /// Returns "1", the native error text, or "0", so the cell tells apart success, a native
        /// failure and a managed exception.
        /// </summary>
        [ExcelFunction(
            Name = "CX.RUNSQL.FROM.FILE",
            Description = "Run SQL script from a file against the given database",
            Category = "DataExecuter",
        IsThreadSafe = false)]
        public static string DS_RunSQLFromFile(
            [ExcelArgument(Name = "db_ref", Description = "Database reference or path")] string dbName,
            [ExcelArgument(Name = "file_location", Description = "Full path to the .sql file to execute")] string fileLocation)
        {
            try
            {
                // The native side answers "Error..." when the file cannot be read or its SQL fails;
                // that text is shown instead of "1".
                IntPtr resPtr = DataExecuteReference.run_sql_from_file_api(dbName, fileLocation);
                string resStr = NativeString.Utf8(resPtr);
                DataExecuteReference.free_string(resPtr);
                // The prefix match is case-sensitive, so a reply that is null or begins with
                // "ERROR" in capitals is shown as "1".
                return resStr != null && resStr.StartsWith("Error") ? resStr : "1";
            }
            catch (Exception)
            {
                return "0";
            }
        }

        [ExcelFunction(
            Name = "CX.DELETE.TABLE",
            Description = "Delete a table from the given database",
            Category = "DataExecuter",
            IsThreadSafe = false)]
        public static string DS_DeleteTable(
            [ExcelArgument(Name = "db_ref", Description = "Database reference or path (e.g. db://mydb)")] string dbRef,
            [ExcelArgument(Name = "table_name", Description = "Table name to delete (identifier only)")] string tableName)
        {
            try
            {
                // Build SQL safely by quoting the identifier (dialect-aware)
                var quoted = SqlDialect.QuoteIdent(dbRef, tableName);
                // The statement does not begin with SELECT, so DS_ExecuteSQLQuery runs it as
                // given, without the row-cap wrapper.
                var sql = $"DROP TABLE {quoted}";

                // Execute the delete using the existing dialect-aware execute method; its licence
                // text and errors come back as a 1x1 array, not an exception.
                var answer = DS_ExecuteSQLQuery(dbRef, sql, "");
                if (answer.Length == 1 && answer[0, 0] is string text
                    && (text == "PLEASE CHECK THE LICENSE" || text.StartsWith("DB ERROR: ") || text.StartsWith("ERROR: ")))
                    return text;

                // Only the three texts checked above count as failure. Any other reply, including
                // "NO DATA RETURNED", is reported as a successful delete.
                return "Table Successfully Deleted";
            }
            catch (Exception ex)
            {
                // Exceptions from quoting the identifier surface as their message text, because
                // the query call catches its own.
                return ex.Message;
            }
        }

        [ExcelFunction(Name ="CX.EXECUTE.SQL.QUERY", Category ="DataExecuter", Description ="Run a SQL query on a chosen database and return table results. Optional to save the results as a Table in the database instead of outputting the results.", IsThreadSafe = false)]
        public static object[,] DS_ExecuteSQLQuery(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "sql", Description = "SQL query to execute")] string sql,
            [ExcelArgument(Name = "output_table_name", Description = "Table name for storing data instead of returning (Optional).")] string outputTableName = "")
        {
            try
            {
                // License check
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                bool isValidLicense = LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage);
                if (!isValidLicense)
                {
                    // The licence text comes back as a 1x1 array because this function returns an
                    // array. DS_DeleteTable matches on this exact string.
                    return new object[,] { { "PLEASE CHECK THE LICENSE" } };
                }

                // Ensure the database is connected
                if (!DatabaseConnectionHelper.EnsureConnected(dbName, out string connectError))
                {
                    // connectError may be null, so fallback text is used.
                    return new object[,] { { "DB ERROR: " + (connectError ?? "database not connected") } };
                }

                // For direct (non-output_table) SELECT queries, cap the result at 1,000,000 rows so
                // Excel never receives an unbounded dataset. If the query already has a LIMIT this
                // wrapper is harmless; callers that need more rows should use output_table_name.
                const int MaxOutputRows = 1_000_000;
                // Only statements that begin with SELECT after leading whitespace are wrapped. A
                // query that starts with WITH or with a comment is sent without the cap.
                bool isSelectQuery = sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
                bool isDirectOutput = string.IsNullOrWhiteSpace(outputTableName);
                // The limit of MaxOutputRows + 2 leaves room for one extra row, so more than
                // 1,000,000 rows can be detected below. Trailing semicolons are dropped, since
                // they would not parse inside the parentheses.
                string effectiveSql = (isSelectQuery && isDirectOutput)
                    ? $"SELECT * FROM ({sql.TrimEnd(';', ' ', '\t', '\r', '\n')}) AS _t LIMIT {MaxOutputRows + 2}"
                    : sql;

                // For example, "SELECT a FROM t;" with no output table is sent as "SELECT * FROM
                // (SELECT a FROM t) AS _t LIMIT 1000002". outputTableName is passed through
                // unchanged.
                int status = DataExecuteReference.execute_sql_query_api(dbName, effectiveSql, out IntPtr values, out int rows, out int cols, outputTableName, out IntPtr errPtr);

                // On failure only the error string is freed, and values is not read.
                if (status != 0)
                {
                    string err = "UNKNOWN ERROR";
                    if (errPtr != IntPtr.Zero)
                    {
                        err = NativeString.Utf8(errPtr) ?? "UNKNOWN ERROR";
                        DataExecuteReference.free_string(errPtr);
                    }
                    return new object[,] { { "DB ERROR: " + err } };
                }

                // A null table with a success status means the results went to outputTableName, or
                // the query produced nothing to return.
                if (values == IntPtr.Zero)
                {
                    if (!string.IsNullOrWhiteSpace(outputTableName))
                    {
                        return new object[,] { { $"Query executed. Results stored in table: {dbName} : {outputTableName}" } };
                    }
                    return new object[,] { { "NO DATA RETURNED" } };
                }

                // rows includes the header, so up to MaxOutputRows + 3 rows can arrive from the
                // capped query; above MaxOutputRows data rows the table is freed and an error returned.
                if (rows - 1 > MaxOutputRows)
                {
                    // For example, 1,000,002 rows including the header are 1,000,001 data rows,
                    // one more than the cap. The table is therefore freed before the message is
                    // returned.
                    DataExecuteReference.free_table(values, rows, cols);
                    return new object[,] { { "ERROR: Query returns more than 1,000,000 rows. Use the outputTableName parameter to store results in a table instead." } };
                }

                // The header becomes the first row of the returned array, sized by the rows and
                // cols the native call reported.
                object[,] result = new object[rows, cols];
                // Marshal native strings into Excel
                int total = rows * cols;
                var dataPtrs = new nint[total];
                // The cell for row i and column j is at i*cols + j, so row 2, column 1 of a
                // 3-column table is at index 7.
                System.Runtime.InteropServices.Marshal.Copy(values, dataPtrs, 0, dataPtrs.Length);
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        // A null result from NativeString.Utf8 is shown as an empty string.
                        result[i, j] = NativeString.Utf8(dataPtrs[i * cols + j]) ?? "";
                    }
                }

                // Freed only after every cell has been converted, because the conversions read
                // from the native block.
                DataExecuteReference.free_table(values, rows, cols);

                return result;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return new object[,] { { "ERROR: " + ex.Message } };
            }
        }

        /// <summary>
        /// Loads the CSV through the native loader while the Excel main window handle is assigned
        /// to a NativeWindow. The native reply text is returned as the cell value.
        /// </summary>
        [ExcelFunction(
            Name = "CX.LOAD.CSV",
            Description = "Load .csv file to the given database and allocate it a table name.",
            Category = "DataExecuter",
            IsThreadSafe = false)]
        public static string DS_LoadCSV(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")] string tableName,
            [ExcelArgument(Name = "path", Description = "Full path to the CSV file")] string path)
        {
            try
            {
                // License check
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                bool isValidLicense = LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage);
                if (!isValidLicense)
                {
                    return "Please check the license";
                }

                // The window handle is cast through int, which truncates on 64-bit Excel. The
                // NativeWindow wrapper is released once the load returns.
                var hwnd = new System.IntPtr((int)ExcelDnaUtil.WindowHandle);
                var nativeWindow = new System.Windows.Forms.NativeWindow();
                nativeWindow.AssignHandle(hwnd);

                IntPtr resPtr;
                try { resPtr = DataExecuteReference.load_csv_data(dbName, tableName, path); }
                finally { nativeWindow.ReleaseHandle(); }

                // A null reply gives "#ERROR". Otherwise the native text, success or error, is
                // returned to the cell unchanged.
                if (resPtr == IntPtr.Zero)
                    return "#ERROR";

                string resStr = NativeString.Utf8(resPtr);
                DataExecuteReference.free_string(resPtr);
                return resStr;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "Failed to load CSV into a table";
            }
        }

        /// <summary>
        /// Same flow as DS_LoadCSV, but calling load_txt_data.
        /// </summary>
        [ExcelFunction(
            Name = "CX.LOAD.TXT",
            Description = "Load .txt file to the given database and allocate it a table name.",
            Category = "DataExecuter",
            IsThreadSafe = false)]
        public static string DS_LoadTXT(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")] string tableName,
            [ExcelArgument(Name = "path", Description = "Full path to the TXT file")] string path)
        {
            try
            {
                // License check
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                bool isValidLicense = LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage);
                if (!isValidLicense)
                {
                    return "Please check the license";
                }

                var hwnd = new System.IntPtr((int)ExcelDnaUtil.WindowHandle);
                var nativeWindow = new System.Windows.Forms.NativeWindow();
                nativeWindow.AssignHandle(hwnd);

                IntPtr resPtr;
                try { resPtr = DataExecuteReference.load_txt_data(dbName, tableName, path); }
                finally { nativeWindow.ReleaseHandle(); }

                if (resPtr == IntPtr.Zero)
                    return "#ERROR";

                string resStr = NativeString.Utf8(resPtr);
                DataExecuteReference.free_string(resPtr);
                return resStr;
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "Failed to load TXT into a table";
            }
        }

        [ExcelFunction(
            Name = "CX.LOAD.XLSX",
            Description = "Load a sheet from an XLSX file into a database table using Excel interop. No DuckDB extensions required — Excel reads the file directly.",
            Category = "DataExecuter",
            IsThreadSafe = false)]
        public static string DS_LoadXLSX(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")] string tableName,
            [ExcelArgument(Name = "file_path", Description = "Full path to the XLSX file")] string filePath,
            [ExcelArgument(Name = "sheet_name", Description = "Sheet to load (optional — defaults to the first sheet)")] string sheetName = "")
        {
            try
            {
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage))
                    return "Please check the license";

                // The file check runs before Excel opens anything, so a wrong path returns at once
                // with the path in the message.
                if (!System.IO.File.Exists(filePath))
                    return "ERROR: File not found — " + filePath;

                // Declared outside the inner try so the finally block can delete the temporary CSV
                // even when the conversion or the load throws.
                string tempCsv = null;
                try
                {
                    // Open with Excel (installed on user machine), read the sheet, write CSV, import via DuckDB
                    tempCsv = gardeto.addin.Ribbon.Forms.LoadDataFromFileDialog.XlsxToTempCsv(filePath, sheetName);

                    // The sheet, once converted to CSV, goes through the same native loader as
                    // CX.LOAD.CSV. An empty sheetName is passed to XlsxToTempCsv unchanged.
                    IntPtr resPtr = DataExecuteReference.load_csv_data(dbName, tableName, tempCsv);
                    if (resPtr == IntPtr.Zero) return "#ERROR";
                    string resStr = NativeString.Utf8(resPtr);
                    DataExecuteReference.free_string(resPtr);
                    return resStr;
                }
                finally
                {
                    // Deleting the temporary file is best effort, and a failure here does not
                    // replace the load result.
                    try { if (tempCsv != null) System.IO.File.Delete(tempCsv); } catch { }
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads data from an Excel worksheet range into a DuckDB table.
        /// Supports: "A1:C10", "Sheet2!A1:C10", "[Book1.xlsx]Sheet2!A1:C10"
        /// </summary>
        [ExcelFunction(
            Name = "CX.LOAD.XLSX.RANGE",
            Description = "Load data from an Excel range into a database table. Range formats: \"A1:C10\" (active sheet), \"Sheet2!A1:C10\" (named sheet), \"[Book1.xlsx]Sheet2!A1:C10\" (open workbook)",
            Category = "DataExecuter",
            IsThreadSafe = false)]
        public static string DS_LoadXLSXRange(
            [ExcelArgument(Name = "db_ref", Description = "Database reference")] string dbName,
            [ExcelArgument(Name = "table_name", Description = "Target table name to create or replace")] string tableName,
            [ExcelArgument(Name = "range_address", Description = "Range: \"A1:C10\", \"Sheet2!A1:C10\", or \"[Book1.xlsx]Sheet2!A1:C10\"")] string rangeAddress)
        {
            try
            {
                // License check
                gardeto.addin.Models.LicenseInfo licenseInfo;
                string licenseMessage;
                bool isValidLicense = LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out licenseInfo, out licenseMessage);
                if (!isValidLicense)
                {
                    return "Please check the license";
                }

                // Get Excel application
                var excelApp = (Excel.Application)ExcelDnaUtil.Application;

                // Parse and resolve the range
                Excel.Range targetRange = ResolveRange(excelApp, rangeAddress);
                // Parse and lookup failures in ResolveRange are thrown rather than returned. They
                // reach the outer catch and appear as "ERROR: " plus the message.
                if (targetRange == null)
                    return "INVALID_RANGE";

                try
                {
                    // Read the range data into a 2D array
                    object[,] cellValues = targetRange.Value2 as object[,];
                    // Value2 of a single-cell range is a scalar rather than an object[,], so the
                    // cast yields null and a one-cell range such as A1 returns EMPTY_RANGE.
                    if (cellValues == null)
                        return "EMPTY_RANGE";

                    // Excel's array is 1-based in both dimensions, which is why the loops below
                    // run from 1 to the length.
                    int numRows = cellValues.GetLength(0);
                    int numCols = cellValues.GetLength(1);

                    // Flatten into a 1D array: row-major, row by row (1-indexed in VBA → 0-indexed in flat)
                    string[] flatData = new string[numRows * numCols];
                    int idx = 0;
                    for (int r = 1; r <= numRows; r++)
                    {
                        for (int c = 1; c <= numCols; c++)
                        {
                            // In a 2x3 range, cell (2,1) lands at flat index 3, matching the
                            // row-major order load_excel_selection expects. Empty cells become
                            // empty strings.
                            flatData[idx++] = cellValues[r, c]?.ToString() ?? "";
                        }
                    }

                    IntPtr resPtr = DataExecuteReference.load_excel_selection(
                        dbName, tableName, flatData, numRows, numCols);

                    string resStr = NativeString.Utf8(resPtr);
                    // The reply is freed only when the native call returned a pointer.
                    if (resPtr != IntPtr.Zero)
                        DataExecuteReference.free_string(resPtr);

                    return resStr;
                }
                finally
                {
                    // The range COM object is released whether reading succeeds or not.
                    // ResolveRange has already released the workbook and sheet objects it used.
                    ReleaseCom(targetRange);
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(DataExecuteUDF)}: {ex}", null);
                return "ERROR: " + ex.Message;
            }
        }

        #region Excel Interop helpers

        /// <summary>
        /// Decrements the runtime-callable wrapper count of a COM object so the add-in does not
        /// keep Excel objects alive. Null and non-COM values are ignored, and release errors are
        /// swallowed.
        /// </summary>
        private static void ReleaseCom(object comObject)
        {
            try
            {
                if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
            catch { }
        }

        /// <summary>
        /// Resolves an Excel range from a string like "A1:C10", "Sheet2!A1:C10",
        /// or "[Book1.xlsx]Sheet2!A1:C10".
        /// </summary>
        private static Excel.Range ResolveRange(Excel.Application app, string rangeAddress)
        {
            string workbookName = null;
            string sheetName = null;
            // For example, "[Book1.xlsx]'My Sheet'!A1:C10" yields workbook Book1.xlsx, sheet My
            // Sheet and cell reference A1:C10. A plain "A1:C10" leaves both names null.
            string cellRef = rangeAddress.Trim();

            // Parse [WorkbookName]SheetName!A1:B2
            if (cellRef.StartsWith("["))
            {
                int closeBracket = cellRef.IndexOf(']');
                if (closeBracket < 0)
                    throw new ArgumentException("Range address missing closing ']'.");
                // The text between the brackets may be a workbook name or a full path, and both
                // forms are matched below.
                workbookName = cellRef.Substring(1, closeBracket - 1).Trim();
                cellRef = cellRef.Substring(closeBracket + 1);
            }

            // Parse Sheet name
            int bangIdx = cellRef.IndexOf('!');
            if (bangIdx >= 0)
            {
                // Surrounding quotes and spaces are trimmed, so 'Sheet 2' and Sheet 2 resolve to
                // the same sheet.
                sheetName = cellRef.Substring(0, bangIdx).Trim('\'', ' ');
                cellRef = cellRef.Substring(bangIdx + 1);
            }

            // Resolve workbook
            Excel.Workbooks workbooks = null;
            Excel.Workbook wb = null;
            Excel.Sheets sheets = null;
            Excel.Worksheet ws = null;

            try
            {
                if (workbookName != null)
                {
                    // Named workbook: try to find it open, or open from path
                    workbooks = app.Workbooks;
                    // Excel collections are 1-based, so the indices run from 1 to Count.
                    int wbCount = workbooks.Count;
                    for (int i = 1; i <= wbCount; i++)
                    {
                        Excel.Workbook candidate = workbooks[i];
                        if (candidate.Name.Equals(workbookName, StringComparison.OrdinalIgnoreCase) ||
                            candidate.FullName.Equals(workbookName, StringComparison.OrdinalIgnoreCase))
                        {
                            wb = candidate;
                            break;
                        }
                        // Each candidate that does not match is released before the next one is
                        // fetched. The match is kept and released in the finally block.
                        ReleaseCom(candidate);
                    }

                    // Not found open — try to open it
                    if (wb == null)
                    {
                        // A bracketed value that is not an open workbook is opened from disk only
                        // if it is an existing file path. The third Open argument opens it
                        // read-only.
                        if (System.IO.File.Exists(workbookName))
                            wb = workbooks.Open(workbookName, Type.Missing, true);
                        else
                            throw new ArgumentException($"Workbook not found and not a valid path: {workbookName}");
                    }
                }
                else
                {
                    // Active workbook
                    wb = app.ActiveWorkbook;
                    if (wb == null)
                        throw new InvalidOperationException("No active workbook.");
                }

                // Resolve sheet
                if (sheetName != null)
                {
                    sheets = wb.Sheets;
                    object sheetObj = null;
                    // The Sheets indexer throws for an unknown name. The exception is caught so
                    // that the not-found message below is thrown instead. A chart sheet with that
                    // name also fails the Worksheet cast.
                    try { sheetObj = sheets[sheetName]; }
                    catch { }
                    ws = sheetObj as Excel.Worksheet;
                    if (ws == null)
                        throw new ArgumentException($"Sheet \"{sheetName}\" not found in workbook \"{wb.Name}\".");
                }
                else
                {
                    ws = wb.ActiveSheet as Excel.Worksheet;
                    if (ws == null)
                        throw new InvalidOperationException($"No active sheet in workbook \"{wb.Name}\".");
                }

                // Get the range
                return ws.Range[cellRef];
            }
            finally
            {
                // The range itself goes back to the caller, which releases it. The sheet, sheets
                // collection, workbook and workbooks wrappers are released here on every path.
                ReleaseCom(ws);
                ReleaseCom(sheets);
                ReleaseCom(wb);
                ReleaseCom(workbooks);
            }
        }

        #endregion
    }
}
