using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using gardeto.addin.Ribbon.FormHelpers;

namespace gardeto.addin.DBManagement
{
    /// <summary>
    /// DuckDB SQL for the typed load: the file sits as text in the stage table, the analysis counts
    /// per column what is already NA and what fails as Number, Date or Timestamp, and the typed
    /// CTAS turns failures into NA (NULL). The wizard's native calls take no parameters, so these
    /// return finished SQL: identifiers are quoted and the few literals (date formats) escaped.
    /// </summary>
    internal static class CsvTypeLoadHelper
    {
        public const string StageTable = "__cx_load_stage";

        /// <summary>The "Auto" date format: a value with a time part fails as a date.</summary>
        private const string IsoDate = "%Y-%m-%d";

        public static string Quote(string name) => "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";

        private static string Literal(string text) => "'" + (text ?? "").Replace("'", "''") + "'";

        public static string BuildDropStageSql() => BuildDropTableSql(StageTable);

        public static string BuildDropTableSql(string table) => "DROP TABLE IF EXISTS " + Quote(table);

        public static string BuildRenameStageSql(string finalTable) => $"ALTER TABLE {Quote(StageTable)} RENAME TO {Quote(finalTable)}";

        /// <summary>Blank, NULL or the text NA count as already NA.</summary>
        private static string IsNa(string col) => $"({Quote(col)} IS NULL OR TRIM({Quote(col)}) = '' OR UPPER(TRIM({Quote(col)})) = 'NA')";

        /// <summary>One row: for each column in order, ONA then the to-Number, to-Date and to-Timestamp failures.</summary>
        public static string BuildAnalysisSql(IList<string> columns)
        {
            var counts = columns.SelectMany(c => new[]
            {
                $"COUNT(*) FILTER (WHERE {IsNa(c)})",
                $"COUNT(*) FILTER (WHERE NOT {IsNa(c)} AND TRY_CAST(TRIM({Quote(c)}) AS DOUBLE) IS NULL)",
                $"COUNT(*) FILTER (WHERE NOT {IsNa(c)} AND TRY_STRPTIME(TRIM({Quote(c)}), {Literal(IsoDate)}) IS NULL)",
                $"COUNT(*) FILTER (WHERE NOT {IsNa(c)} AND TRY_CAST(TRIM({Quote(c)}) AS TIMESTAMP) IS NULL)",
            });
            return $"SELECT {string.Join(", ", counts)} FROM {Quote(StageTable)}";
        }

        /// <summary>One row: for each (column, strptime format), the values that do not parse.</summary>
        public static string BuildPerColumnDateFailureSql(IList<(string col, string fmt)> dateColumns)
        {
            var counts = dateColumns.Select(d =>
                $"COUNT(*) FILTER (WHERE NOT {IsNa(d.col)} AND TRY_STRPTIME(TRIM({Quote(d.col)}), {Literal(d.fmt)}) IS NULL)");
            return $"SELECT {string.Join(", ", counts)} FROM {Quote(StageTable)}";
        }

        /// <summary>True when a strptime format holds a time part (%H %I %M %S %T %p).</summary>
        public static bool FormatHasTime(string format) =>
            format != null && new[] { "%H", "%I", "%M", "%S", "%T", "%p" }.Any(format.Contains);

        /// <summary>The typed table from the stage: Text kept, Number as DOUBLE, Date as DATE or TIMESTAMP.</summary>
        public static string BuildCtasSql(string table, IList<(string name, CsvColumnType type, string dateFormat, bool isTimestamp)> columns)
        {
            var exprs = columns.Select(c =>
            {
                string v = $"TRIM({Quote(c.name)})";
                string target = c.isTimestamp ? "TIMESTAMP" : "DATE";
                string expr = c.type switch
                {
                    CsvColumnType.Number => $"CASE WHEN {IsNa(c.name)} THEN NULL ELSE TRY_CAST({v} AS DOUBLE) END",
                    CsvColumnType.Date when c.dateFormat != null || !c.isTimestamp =>
                        $"CASE WHEN {IsNa(c.name)} THEN NULL ELSE CAST(TRY_STRPTIME({v}, {Literal(c.dateFormat ?? IsoDate)}) AS {target}) END",
                    CsvColumnType.Date => $"CASE WHEN {IsNa(c.name)} THEN NULL ELSE TRY_CAST({v} AS TIMESTAMP) END",
                    _ => Quote(c.name),
                };
                return $"{expr} AS {Quote(c.name)}";
            });
            return $"CREATE TABLE {Quote(table)} AS SELECT {string.Join(", ", exprs)} FROM {Quote(StageTable)}";
        }
    }
}
