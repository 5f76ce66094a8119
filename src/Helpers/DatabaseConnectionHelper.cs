using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using gardeto.addin.Interop;

namespace gardeto.addin.Helpers
{
    /// <summary>
    /// Finds a db://name reference in the SYSTEM_CONFIGURATIONS catalog and reopens it, so refs
    /// stored in a workbook keep working after Excel restarts.
    /// </summary>
    public static class DatabaseConnectionHelper
    {
        /// <summary>
        /// False only when a catalogued database cannot be reopened; a ref the catalog does not
        /// hold is left to the native core to resolve.
        /// </summary>
        public static bool EnsureConnected(string dbRef, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(dbRef)) { error = "database reference is empty"; return false; }
            var entry = FindCatalogEntry(dbRef);
            if (entry == null) return true;

            var result = DataExecuteReference.CreateDatabaseConnectionApi(EngineOf(entry.Value.connection), entry.Value.location, 0);
            if (result.Success) return true;
            error = result.Error;
            return false;
        }

        /// <summary>The native engine type ("mysql" or "duckdb") of a catalog connection_name.</summary>
        internal static string EngineOf(string connectionName) =>
            string.Equals(connectionName, "MySQL", StringComparison.OrdinalIgnoreCase) ? "mysql" : "duckdb";

        /// <summary>The catalog row (connection_name, physical_location) of db://name, or null.</summary>
        internal static (string connection, string location)? FindCatalogEntry(string dbRef)
        {
            const string prefix = "db://";
            string name = (dbRef ?? "").Trim();
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(prefix.Length);
            // The rows are matched here rather than in SQL, so no value is spliced into the query.
            var row = CatalogRows().FirstOrDefault(r => string.Equals(r[0], name, StringComparison.Ordinal));
            return row == null ? null : (row[1], row[2]);
        }

        /// <summary>
        /// The catalog's databases as (database_name, connection_name, physical_location,
        /// created_on), by name; empty when the catalog cannot be read.
        /// </summary>
        internal static List<string[]> CatalogRows()
        {
            var result = new List<string[]>();
            var cfg = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("SYSTEM_CONFIGURATIONS"), 0);
            if (!cfg.Success) return result;
            int rc = DataExecuteReference.get_table_data_api(cfg.NativeHandle,
                "SELECT database_name, connection_name, physical_location, CAST(created_on AS VARCHAR) FROM databases ORDER BY database_name",
                out IntPtr values, out int rows, out int cols, out IntPtr err);
            if (err != IntPtr.Zero) DataExecuteReference.free_string(err);
            if (rc != 0 || values == IntPtr.Zero) return result;
            var cells = new IntPtr[rows * cols];
            Marshal.Copy(values, cells, 0, cells.Length);
            for (int r = 1; r < rows; r++)
                result.Add(Enumerable.Range(0, cols).Select(c => NativeString.Utf8(cells[r * cols + c])).ToArray());
            DataExecuteReference.free_table(values, rows, cols);
            return result;
        }
    }
}
