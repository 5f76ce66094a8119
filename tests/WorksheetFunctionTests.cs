/*
 * Runs the worksheet functions that need no licence against DuckDB and MySQL references. It also
 * provides the connection helpers the licensed tests reuse. Each engine test seeds the same
 * four-row people table from a SQL script, then checks selection, filtering, sorting and lookup
 * results cell by cell. Row 0 of every table result is the header.
 */
using System;
using System.IO;
using ExcelDna.Integration;
using gardeto.addin.Functions;
using gardeto.addin.Helpers;
using Xunit;

namespace gardeto.addin.tests
{
    /// <summary>The worksheet functions that need no licence, on DuckDB and MySQL refs.</summary>
    [Collection("native")]
    public class WorksheetFunctionTests
    {
        public static string NewDuckDb(string name)
        {
            TestEnv.Open();
            var res = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath(name), 0);
            Assert.True(res.Success, res.Error);
            Assert.Equal("db://" + name, res.Result);
            return res.Result;
        }

        /// <summary>
        /// The database name is appended to the server credentials and address.
        /// </summary>
        public static string NewMySql(string name)
        {
            TestEnv.Open();
            var res = DataExecuteReference.CreateDatabaseConnectionApi("mysql", TestEnv.MySqlServer + "/" + name, 0);
            Assert.True(res.Success, res.Error);
            return res.Result;
        }

        /// <summary>people(name, city, age INT) with a quote in one value.</summary>
        private static string Seed(string dbRef)
        {
            // A unique file name keeps scripts from overwriting each other. DROP TABLE first lets
            // the same database be seeded again.
            var script = TestEnv.Temp(Guid.NewGuid().ToString("N") + ".sql",
                "DROP TABLE IF EXISTS people;\nCREATE TABLE people(name VARCHAR(40), city VARCHAR(40), age INT);\n" +
                "INSERT INTO people VALUES ('Ann', 'Oslo', 31), ('Bob', 'Rome', 25);\n" +
                "INSERT INTO people VALUES ('O''Neil', 'Oslo', 40), ('Cid', 'Paris', 25);");
            Assert.Equal("1", DataExecuteUDF.DS_RunSQLFromFile(dbRef, script));
            return dbRef;
        }

        /// <summary>
        /// Builds a 1-by-n array, the shape of a horizontal range passed to a function.
        /// </summary>
        private static object[,] Col(params object[] v)
        {
            var a = new object[1, v.Length];
            for (int i = 0; i < v.Length; i++) a[0, i] = v[i];
            return a;
        }

        [Fact]
        public void AutoOpen_creates_the_catalog_once()
        {
            TestEnv.Open();
            // A second AutoOpen must not add another connections row, so the count stays at 1.
            new ExcelEntry().AutoOpen();
            var meta = Interop.SystemConfigurationsReference.GetDatabaseMetadataByRef("db://SYSTEM_CONFIGURATIONS");
            Assert.Contains(meta.Tables, t => t.Name == "connections");
            Assert.Contains(meta.Tables, t => t.Name == "databases");
            Assert.Equal(1, meta.Tables.Find(t => t.Name == "connections").RowCount);
        }

        [Fact]
        public void Xllpath_and_cpu_count()
        {
            TestEnv.Open();
            Assert.EndsWith("gardeto.addin.xll", DataExecuteUDF.DS_ShowXllPath());
            Assert.Equal(Environment.ProcessorCount, SystemConfigurationsUDF.DS_GetCPUCount());
        }

        [Fact]
        public void Table_count_and_file_size()
        {
            var db = Seed(NewDuckDb("metadb"));
            Assert.Equal(1, SystemConfigurationsUDF.DS_GetDatabaseTableCount(db));
            Assert.True((long)SystemConfigurationsUDF.DS_GetDatabaseFileSize(db) > 0);
            // A blank reference and an unknown one both yield #VALUE! rather than an exception.
            Assert.Equal(ExcelError.ExcelErrorValue, SystemConfigurationsUDF.DS_GetDatabaseTableCount(" "));
            Assert.Equal(ExcelError.ExcelErrorValue, SystemConfigurationsUDF.DS_GetDatabaseFileSize("db://nosuch"));
        }

        [Theory]
        [InlineData("duckdb")]
        [InlineData("mysql")]
        public void Query_builder_functions(string engine)
        {
            var db = Seed(engine == "mysql" ? NewMySql("gardeto_qb") : NewDuckDb("qbdb"));

            var distinct = QueryBuilderUDF.CX_Distinct(db, "people", Col("city"), 0);
            // There are three distinct cities (Oslo, Rome, Paris), plus the header, giving 4 rows.
            Assert.Equal(4, distinct.GetLength(0));

            // Column names are separated by a pipe. The limit 2 keeps Ann and Bob.
            var select = QueryBuilderUDF.CX_Select(db, "people", "name|age", 2);
            Assert.Equal(new object[,] { { "name", "age" }, { "Ann", "31" }, { "Bob", "25" } }, select);

            Assert.Equal(3, QueryBuilderUDF.CX_TopN(db, "people", 2).GetLength(0));
            Assert.Equal("ERROR: N must be greater than 0", QueryBuilderUDF.CX_TopN(db, "people", 0)[0, 0]);

            // OSL matches both Oslo rows, so matching ignores case: 2 rows plus the header.
            var search = QueryBuilderUDF.CX_SearchTable(db, "people", "OSL", "*", 0);
            Assert.Equal(3, search.GetLength(0));
            // The search text contains a quote and still finds O'Neil.
            Assert.Equal("O'Neil", QueryBuilderUDF.CX_SearchTable(db, "people", "'ne", "name", 0)[1, 0]);

            // Conditions separated by a pipe must all hold. Oslo and age >= 35 leaves only O'Neil
            // (40).
            var filter = QueryBuilderUDF.CX_FilterTable(db, "people", "city=Oslo|age >= 35", "", 0);
            Assert.Equal(2, filter.GetLength(0));
            Assert.Equal("O'Neil", filter[1, 0]);
            // %n% removes Ann, and age<40 removes O'Neil. Bob and Cid remain, and name DESC puts
            // Cid first.
            var like = QueryBuilderUDF.CX_FilterTable(db, "people", "name NOT LIKE %n%|age<40", "name DESC", 0);
            Assert.Equal(new object[] { "Cid", "Bob" }, new[] { like[1, 0], like[2, 0] });
            // age != 25 keeps Ann and O'Neil, plus the header: 3 rows. A null order is accepted.
            Assert.Equal(3, QueryBuilderUDF.CX_FilterTable(db, "people", "age != 25", null, 0).GetLength(0) + 0);
            Assert.StartsWith("ERROR: Invalid filter condition", (string)QueryBuilderUDF.CX_FilterTable(db, "people", "age", "", 0)[0, 0]);

            // Ages sort 40, 31, 25, 25. The tie at 25 is broken by name: Bob, then Cid.
            var sorted = QueryBuilderUDF.CX_SortTable(db, "people", "age DESC|name ASC", 0);
            Assert.Equal(new object[] { "O'Neil", "Ann", "Bob", "Cid" }, new[] { sorted[1, 0], sorted[2, 0], sorted[3, 0], sorted[4, 0] });

            Assert.Equal("Rome", QueryBuilderUDF.CX_LOOKUP(db, "people", "Bob", "name", "city"));
            // Looked-up values come back as text, so age 40 is "40".
            Assert.Equal("40", QueryBuilderUDF.CX_LOOKUP(db, "people", "O'Neil", "name", "age"));
            Assert.StartsWith("ERROR: No match", (string)QueryBuilderUDF.CX_LOOKUP(db, "people", "Zed", "name", "city"));
            Assert.StartsWith("ERROR: ", (string)QueryBuilderUDF.CX_LOOKUP(db, "people", "Bob", "nosuch", "city"));
        }

        [Fact]
        public void Query_builder_errors()
        {
            var db = NewDuckDb("qberr");
            // Empty and missing cells are not counted as column names.
            Assert.Equal("ERROR: No column names provided", QueryBuilderUDF.CX_Select(db, "people", Col(ExcelEmpty.Value, ExcelMissing.Value), 0)[0, 0]);
            Assert.StartsWith("ERROR: unknown database reference", (string)QueryBuilderUDF.CX_TopN("db://nosuch", "t", 1)[0, 0]);
            Assert.StartsWith("ERROR: ", (string)QueryBuilderUDF.CX_SortTable(db, "nosuch", "a", 0)[0, 0]);
            // The script's second statement fails, so the call returns an Error message.
            Assert.StartsWith("Error", DataExecuteUDF.DS_RunSQLFromFile(db, TestEnv.Temp("bad.sql", "CREATE TABLE ok(a INT);\nINSERT INTO nosuch VALUES (1);")));
        }
    }
}
