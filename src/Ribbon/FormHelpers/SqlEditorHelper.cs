/*
 * Helpers for a SQL editor that strip Markdown code fences from text, pick the last statement out
 * of a script, count the rows a query returns and build a plain-text schema summary. Statement
 * picking relies on a single-pass scanner that splits on semicolons found outside quoted strings
 * and comments. The count and schema routines call native functions through DataExecuteReference,
 * copy the returned row-major table of string pointers into managed memory, read data from row 1
 * onward with row 0 treated as the header, and free the native table afterwards. Failures are
 * logged or swallowed, and the caller gets 0 or an empty string.
 */
using gardeto.addin.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace gardeto.addin.Ribbon.FormHelpers
{
    internal static class SqlEditorHelper
    {
        public static string StripCodeFences(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            // Removes a leading fence, tagged sql in any case or untagged, along with the
            // whitespace after it; e.g. "```sql\nSELECT 1\n```" becomes "SELECT 1" after both
            // replacements.
            text = Regex.Replace(text, @"^```(?:sql)?\s*\n?", string.Empty, RegexOptions.IgnoreCase);
            // Only a fence at the very end is removed; fences in the middle of the text are kept.
            text = Regex.Replace(text, @"\n?```\s*$", string.Empty);
            return text.Trim();
        }

        public static string ExtractLastStatement(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return sql;

            // Split on semicolons, ignoring ones inside string literals or comments.
            var statements = SplitStatements(sql);

            // Return the last non-empty statement
            for (int i = statements.Count - 1; i >= 0; i--)
            {
                string s = statements[i].Trim();
                if (!string.IsNullOrEmpty(s))
                    return s;
            }

            // Reached when every piece is blank, e.g. ";;", so the trimmed input itself (here
            // ";;") is returned.
            return sql.Trim();
        }

        private static List<string> SplitStatements(string sql)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            int n = sql.Length;
            for (int i = 0; i < n; i++)
            {
                char c = sql[i];

                // String literal — copy until closing quote (handles '' escape)
                if (c == '\'')
                {
                    current.Append(c);
                    i++;
                    while (i < n)
                    {
                        current.Append(sql[i]);
                        if (sql[i] == '\'')
                        {
                            // Two quotes in a row are an escaped quote: both are copied and
                            // scanning stays inside the literal.
                            if (i + 1 < n && sql[i + 1] == '\'')
                                current.Append(sql[++i]); // escaped quote
                            else
                                break;
                        }
                        // An unterminated literal runs to the end of the text and absorbs any
                        // later semicolons.
                        i++;
                    }
                }
                // Line comment
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n')
                        current.Append(sql[i++]);
                    // The inner loop stops on the newline; it is appended here and the outer i++
                    // moves past it.
                    if (i < n) current.Append(sql[i]); // the newline
                }
                // Block comment
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    current.Append(sql[i]);
                    current.Append(sql[++i]); // *
                    i++;
                    while (i < n && !(sql[i] == '*' && i + 1 < n && sql[i + 1] == '/'))
                        current.Append(sql[i++]);
                    if (i + 1 < n) { current.Append(sql[i]); current.Append(sql[i + 1]); i++; }
                }
                // Statement terminator
                else if (c == ';')
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // Text after the last semicolon becomes the final statement; a script ending in ';'
            // adds nothing more.
            if (current.Length > 0)
                result.Add(current.ToString());

            return result;
        }

        public static long RunCountQuery(string dbRef, string sql)
        {
            try
            {
                // Wraps the query as a derived table so the native call returns one row holding
                // its row count.
                string countSql = $"SELECT COUNT(*) FROM ({sql}) AS __paging_count";

                int rc = DataExecuteReference.execute_sql_query_api(
                    dbRef, countSql,
                    out IntPtr arrayPtr, out int rows, out int cols, "", out IntPtr errPtr);
                // Fewer than two rows means only a header came back, with no value to read.
                if (rc != 0 || arrayPtr == IntPtr.Zero || rows < 2)
                {
                    string err = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) : "no result";
                    if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
                    NativeLogger.Error("SqlEditorHelper: COUNT query failed — " + err);
                    return 0;
                }

                var cells = new IntPtr[rows * cols];
                System.Runtime.InteropServices.Marshal.Copy(arrayPtr, cells, 0, cells.Length);
                // Cells are row-major, so row 1, column 0 sits at index cols; e.g. rows=2, cols=1
                // reads cells[1].
                string val = NativeString.Utf8(cells[1 * cols]);
                if (val == null) val = "0";
                DataExecuteReference.free_table(arrayPtr, rows, cols);
                // Non-numeric text yields 0, the same value as a failure.
                return long.TryParse(val, out long n) ? n : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns one line per table in the form "Table: name (col type, ...)". MySQL entries use
        /// their stored path, while other types get a path from DBPathHelper; a connection is
        /// opened, tables are listed with SHOW TABLES and each one is then run through DESCRIBE.
        /// </summary>
        public static string GetSchemaContext(string selectedName, Dictionary<string, (string type, string path)> dbInfo)
        {
            if (string.IsNullOrWhiteSpace(selectedName) || !dbInfo.TryGetValue(selectedName, out var info))
                return string.Empty;
            try
            {
                string dbPath = info.type == "mysql" ? info.path
                              : new Helpers.DBPathHelper().GetInDiskDBPath(selectedName);

                var createRes = DataExecuteReference.CreateDatabaseConnectionApi(info.type, dbPath, 0);
                if (!createRes.Success || createRes.NativeHandle == IntPtr.Zero) return string.Empty;

                int rc = DataExecuteReference.get_table_data_api(
                    createRes.NativeHandle, "SHOW TABLES",
                    out IntPtr arrPtr, out int rows, out int cols, out IntPtr errPtr);
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
                if (rc != 0 || arrPtr == IntPtr.Zero || rows < 2)
                {
                    if (arrPtr != IntPtr.Zero) DataExecuteReference.free_table(arrPtr, rows, cols);
                    return string.Empty;
                }

                var cells = new IntPtr[rows * cols];
                System.Runtime.InteropServices.Marshal.Copy(arrPtr, cells, 0, cells.Length);
                var tableNames = new List<string>();
                for (int i = 1; i < rows; i++)
                {
                    // The first column of each data row holds the table name.
                    string t = NativeString.Utf8(cells[i * cols]) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(t)) tableNames.Add(t);
                }
                DataExecuteReference.free_table(arrPtr, rows, cols);

                if (tableNames.Count == 0) return string.Empty;

                var sb = new StringBuilder();
                foreach (var tableName in tableNames)
                {
                    // Doubling quotes escapes them inside the double-quoted identifier, so a"b is
                    // sent as "a""b".
                    string quotedName = tableName.Replace("\"", "\"\"");
                    int describeRc = DataExecuteReference.get_table_data_api(
                        createRes.NativeHandle, $"DESCRIBE \"{quotedName}\"",
                        out IntPtr cArr, out int cRows, out int cCols, out IntPtr cErr);
                    if (cErr != IntPtr.Zero) DataExecuteReference.free_string(cErr);
                    // A table that can't be described is still listed, without columns.
                    if (describeRc != 0 || cArr == IntPtr.Zero) { sb.AppendLine("Table: " + tableName); continue; }

                    var cCells = new IntPtr[cRows * cCols];
                    System.Runtime.InteropServices.Marshal.Copy(cArr, cCells, 0, cCells.Length);
                    var columnDefs = new List<string>();
                    for (int i = 1; i < cRows; i++)
                    {
                        string col = NativeString.Utf8(cCells[i * cCols]) ?? string.Empty;
                        // DESCRIBE rows are read with the column name at index 0 and its type at
                        // index 1.
                        string typ = NativeString.Utf8(cCells[i * cCols + 1]) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(col)) columnDefs.Add($"{col} {typ}");
                    }
                    DataExecuteReference.free_table(cArr, cRows, cCols);
                    sb.AppendLine($"Table: {tableName} ({string.Join(", ", columnDefs)})");
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }
    }
}
