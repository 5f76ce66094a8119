using gardeto.addin.DBManagement;

namespace gardeto.addin.Helpers
{
    /// <summary>Identifier quoting by the engine the catalog records for a database ref.</summary>
    public static class SqlDialect
    {
        /// <summary>`name` for MySQL refs, "name" otherwise; the quote character is doubled inside.</summary>
        public static string QuoteIdent(string dbRef, string name)
        {
            var entry = DatabaseConnectionHelper.FindCatalogEntry(dbRef);
            bool mySql = entry != null && DatabaseConnectionHelper.EngineOf(entry.Value.connection) == "mysql";
            return mySql ? MySqlLoadHelper.Quote(name) : CsvTypeLoadHelper.Quote(name);
        }
    }
}
