/*
 * Maps a database name to its DuckDB file under the user's local application data, creating the
 * databases folder first.
 */
using System;
using System.IO;

namespace gardeto.addin.Helpers
{
    /// <summary>
    /// DuckDB files live under LocalApplicationData/SOLNORIA/gardeto/databases/&lt;name&gt;.duckdb.
    /// </summary>
    public class DBPathHelper : IDBPathHelper
    {
        public string GetInDiskDBPath(string dbName)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLNORIA", "gardeto", "databases");
            Directory.CreateDirectory(dir);
            // For example, "SYSTEM_CONFIGURATIONS" becomes databases\SYSTEM_CONFIGURATIONS.duckdb;
            // the name is not checked or escaped.
            return Path.Combine(dir, dbName + ".duckdb");
        }
    }
}
