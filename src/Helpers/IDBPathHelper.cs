/*
 * Declares one member that maps a database name string to a path string.
 */
using ExcelDna.Integration;

namespace gardeto.addin.Helpers
{
    public interface IDBPathHelper
    {
        string GetInDiskDBPath(string dbName);
    }
}
