using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using gardeto.addin.Ribbon.FormHelpers;

namespace gardeto.addin.DBManagement
{
    /// <summary>
    /// MySQL SQL for the typed load's target table. The wizard's native calls take no parameters,
    /// so the insert batches are finished SQL: text literals are escaped (backslash and quote),
    /// numbers written invariantly, and blank values and failed conversions stored as NULL.
    /// </summary>
    internal static class MySqlLoadHelper
    {
        public static string Quote(string name) => "`" + (name ?? "").Replace("`", "``") + "`";

        private static string SqlType(CsvColumnType type, bool isTimestamp) => type switch
        {
            CsvColumnType.Number => "DOUBLE",
            CsvColumnType.Date => isTimestamp ? "DATETIME" : "DATE",
            _ => "TEXT",
        };

        public static string BuildCreateTableSql(string table, IList<(string name, CsvColumnType type, bool isTimestamp)> columns) =>
            $"CREATE TABLE {Quote(table)} ({string.Join(", ", columns.Select(c => Quote(c.name) + " " + SqlType(c.type, c.isTimestamp)))})";

        public static string BuildInsertBatchSql(string table, IList<string> names, IList<CsvColumnType> types, IList<string[]> rows)
        {
            var values = rows.Select(row => "(" + string.Join(", ", names.Select((_, i) => Literal(i < row.Length ? row[i] : null, types[i]))) + ")");
            return $"INSERT INTO {Quote(table)} ({string.Join(", ", names.Select(Quote))}) VALUES {string.Join(", ", values)}";
        }

        private static string Literal(string value, CsvColumnType type)
        {
            if (string.IsNullOrEmpty(value)) return "NULL";
            if (type == CsvColumnType.Number)
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d.ToString("R", CultureInfo.InvariantCulture) : "NULL";
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
