/*
 * Checks that each licence-gated worksheet function refuses on a device with no licence. It then
 * tests what those functions run after the check by calling the native layer, the reconnect helper
 * and a private range resolver directly. DuckDB and MySQL references come from
 * WorksheetFunctionTests. Catalog entries are written straight into the SYSTEM_CONFIGURATIONS
 * database so that EnsureConnected can reopen them after every reference has been shut down.
 */
using System;
using System.IO;
using System.Reflection;
using ExcelDna.Integration;
using ExcelHost;
using gardeto.addin.Functions;
using gardeto.addin.Helpers;
using gardeto.addin.Ribbon.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace gardeto.addin.tests
{
    /// <summary>
    /// The licensed functions refuse without a licence; what each runs after the check is tried
    /// directly.
    /// </summary>
    [Collection("native")]
    public class LicensedFunctionTests
    {
        [Fact]
        public void Without_a_licence_every_licensed_function_refuses()
        {
            var db = WorksheetFunctionTests.NewDuckDb("unlicensed");
            // The table is created through the native API, which has no licence check. An empty
            // keep table can then show that DS_DeleteTable refused rather than dropped it.
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(
                DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("unlicensed")).NativeHandle,
                "CREATE OR REPLACE TABLE keep(a INT)", out _));
            // Precondition for the rest of the test: no licence file is valid for this device.
            Assert.False(LicenseHelper.IsLicenseValid(Services.LicenseService.GetDeviceId(), out _, out _));

            Assert.Equal("Please check the license", DataExecuteUDF.DS_CreateDatabaseConnection("duckdb", "x"));
            // Functions that return an array put the refusal in cell [0,0], upper-cased. The
            // scalar ones return the mixed-case text.
            Assert.Equal("PLEASE CHECK THE LICENSE", DataExecuteUDF.DS_ExecuteSQLQuery(db, "SELECT 1")[0, 0]);
            Assert.Equal("Please check the license", DataExecuteUDF.DS_LoadCSV(db, "t", "a.csv"));
            Assert.Equal("Please check the license", DataExecuteUDF.DS_LoadTXT(db, "t", "a.txt"));
            Assert.Equal("Please check the license", DataExecuteUDF.DS_LoadXLSX(db, "t", "a.xlsx"));
            Assert.Equal("Please check the license", DataExecuteUDF.DS_LoadXLSXRange(db, "t", "A1:B2"));
            Assert.Equal("PLEASE CHECK THE LICENSE", DataExecuteUDF.DS_DeleteTable(db, "keep"));
            // CX_TopN has no licence check. It still returns keep, and keep holds no rows, so the
            // result is just the header row: 1 row. That also confirms the earlier DS_DeleteTable
            // left the table in place.
            Assert.Equal(1, QueryBuilderUDF.CX_TopN(db, "keep", 1).GetLength(0));
        }

        /// <summary>Registers a database in the catalog as CX.CREATE.DATABASE.CONNECTION does.</summary>
        private static void Catalog(string name, string connection, string location)
        {
            // Each call opens the catalog database by its on-disk path. The DELETE before the
            // INSERT keeps one row per database name, so reruns against the same catalog do not
            // add duplicates.
            var cfg = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("SYSTEM_CONFIGURATIONS"));
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(cfg.NativeHandle,
                $"DELETE FROM databases WHERE database_name = '{name}'; INSERT INTO databases (database_name, connection_name, physical_location) VALUES ('{name}', '{connection}', '{location}')", out _));
        }

        [Fact]
        public void EnsureConnected_reopens_catalogued_databases_and_QuoteIdent_follows_the_engine()
        {
            // Two live references are needed: EnsureConnected must reopen one DuckDB file and one
            // MySQL database, each from its catalog row.
            var duck = WorksheetFunctionTests.NewDuckDb("reconnect");
            var my = WorksheetFunctionTests.NewMySql("gardeto_reconnect");
            Catalog("reconnect", "DuckDB", new DBPathHelper().GetInDiskDBPath("reconnect"));
            Catalog("gardeto_reconnect", "MySQL", TestEnv.MySqlServer + "/gardeto_reconnect");
            // QuoteIdent wraps the name in the engine's own quote character and doubles that
            // character inside it. DuckDB turns a"b into "a""b"; MySQL turns a`b into `a``b`.
            Assert.Equal("\"a\"\"b\"", SqlDialect.QuoteIdent(duck, "a\"b"));
            Assert.Equal("`a``b`", SqlDialect.QuoteIdent(my, "a`b"));

            // The result of SELECT 7 is stored as table kept. After reconnecting, reading kept and
            // getting 7 shows that the same file was reopened.
            Assert.Equal(0, DataExecuteReference.execute_sql_query_api(duck, "SELECT 7 AS a", out _, out _, out _, "kept", out _));

            // After shutdown no reference is open, so the next call reports an unknown reference
            // until EnsureConnected reopens it from the catalog.
            DataExecuteReference.shutdown_all_databases();
            Assert.StartsWith("ERROR: unknown database reference", (string)QueryBuilderUDF.CX_TopN(duck, "t", 1)[0, 0]);
            Assert.True(DatabaseConnectionHelper.EnsureConnected(duck, out var error), error);
            Assert.True(DatabaseConnectionHelper.EnsureConnected(my, out error), error);
            // Row 0 is the header, so the value 7 is in [1,0].
            Assert.Equal("7", QueryBuilderUDF.CX_TopN(duck, "kept", 1)[1, 0]);
            Assert.Equal(0, DataExecuteReference.execute_sql_query_api(my, "SELECT 1", out var values, out int rows, out int cols, "", out _));
            // The native result table must be handed back with the same row and column counts it
            // was returned with.
            DataExecuteReference.free_table(values, rows, cols);

            // Nothing listens on port 1, so reopening this entry fails. The error is expected to
            // contain "Cannot connect".
            Catalog("gone", "MySQL", "nobody:x@127.0.0.1:1/gone");
            Assert.False(DatabaseConnectionHelper.EnsureConnected("db://gone", out error));
            Assert.Contains("Cannot connect", error);
        }

        [Theory]
        [InlineData("duckdb")]
        [InlineData("mysql")]
        public void Csv_and_txt_files_load_into_a_table(string engine)
        {
            // The same CSV and TXT files are loaded into both engines, so the parsing rules cannot
            // depend on the engine.
            var db = engine == "mysql" ? WorksheetFunctionTests.NewMySql("gardeto_load") : WorksheetFunctionTests.NewDuckDb("loaddb");
            // The first data row has a comma inside quotes and doubled quotes. It must load as the
            // two values Smith, Ann and say "hi".
            var csv = TestEnv.Temp("people.csv", "name,note\n\"Smith, Ann\",\"say \"\"hi\"\"\"\nBob,x\n");
            var txt = TestEnv.Temp("people.txt", "name\tnote\nAnn\tfirst\n");
            // The count covers data rows only: 3 lines minus the header gives 2.
            Assert.Equal("Loaded 2 rows into csvload", Utf8(DataExecuteReference.load_csv_data(db, "csvload", csv)));
            Assert.Equal("Loaded 1 rows into txtload", Utf8(DataExecuteReference.load_txt_data(db, "txtload", txt)));
            var rows = QueryBuilderUDF.CX_SortTable(db, "csvload", "name", 0);
            // Sorting on name puts Bob before Smith, Ann, which makes the expected order fixed.
            Assert.Equal(new object[,] { { "name", "note" }, { "Bob", "x" }, { "Smith, Ann", "say \"hi\"" } }, rows);
            Assert.Equal("first", QueryBuilderUDF.CX_LOOKUP(db, "txtload", "Ann", "name", "note"));
            // A missing file comes back as an Error message rather than an exception.
            Assert.StartsWith("Error", Utf8(DataExecuteReference.load_csv_data(db, "t", Path.Combine(TestEnv.Home, "none.csv"))));
        }

        /// <summary>
        /// Copies the native UTF-8 text into a managed string first, and only then releases the
        /// native buffer. Reversing the two steps would read memory that has already been freed.
        /// </summary>
        private static string Utf8(IntPtr p)
        {
            var s = Interop.NativeString.Utf8(p);
            DataExecuteReference.free_string(p);
            return s;
        }

        [Fact]
        public void Xlsx_sheets_and_ranges_load_through_the_Excel_application()
        {
            var db = WorksheetFunctionTests.NewDuckDb("xlsxdb");
            // The a,b label checks comma quoting in the CSV output. Sheet Second gives the range
            // test a 3-by-3 block.
            var book = XlsxFile.Write(Path.Combine(TestEnv.Home, "Book1.xlsx"),
                ("First", new[] { new object[] { "id", "label" }, new object[] { 1, "a,b" } }),
                ("Second", new[] { new object[] { "k", "v", "w" }, new object[] { "x", 2, 3 }, new object[] { "y", 4, 5 } }));
            var app = new HostApplication();
            // The code under test asks Excel-DNA for the application, so that call must return
            // this host.
            ExcelDnaUtil.Application = app;

            // An empty sheet name converts the first sheet. Rows end in CRLF and the comma value
            // is quoted.
            var first = LoadDataFromFileDialog.XlsxToTempCsv(book, "");
            Assert.Equal("id,label\r\n1,\"a,b\"\r\n", File.ReadAllText(first));
            var second = LoadDataFromFileDialog.XlsxToTempCsv(book, "Second");
            Assert.False(LoadDataFromFileDialog.FileHasNoDataRows(second));
            // A header followed only by a blank line counts as having no data rows.
            Assert.True(LoadDataFromFileDialog.FileHasNoDataRows(TestEnv.Temp("header.csv", "a,b\n\n")));
            // Zero open workbooks shows that each conversion closes the workbook it opened.
            Assert.Equal(0, app.Workbooks.Count);
            Assert.Throws<ArgumentException>(() => LoadDataFromFileDialog.XlsxToTempCsv(book, "Nope"));

            // CX.LOAD.XLSX.RANGE after its licence check: resolve the range, load its values.
            var resolve = typeof(DataExecuteUDF).GetMethod("ResolveRange", BindingFlags.NonPublic | BindingFlags.Static);
            // The reference carries the workbook path in brackets plus a quoted sheet name. B1:C3
            // covers the v and w columns and their header.
            var range = (Excel.Range)resolve.Invoke(null, new object[] { app, "[" + book + "]'Second'!B1:C3" });
            var cells = (object[,])range.Value2;
            var flat = new string[6];
            // Value2 is 1-based, and the loop flattens it row by row: index = (r-1)*2 + c-1. For
            // example, r=2, c=1 gives index 2, which holds 2. Empty cells become "".
            for (int r = 1; r <= 3; r++) for (int c = 1; c <= 2; c++) flat[(r - 1) * 2 + c - 1] = cells[r, c]?.ToString() ?? "";
            // The first of the 3 rows is the header, leaving 2 loaded rows.
            Assert.Equal("Loaded 2 rows into ranged", Utf8(DataExecuteReference.load_excel_selection(db, "ranged", flat, 3, 2)));
            Assert.Equal(new object[,] { { "v", "w" }, { "2", "3" }, { "4", "5" } }, QueryBuilderUDF.CX_TopN(db, "ranged", 5));
            // A sheet-qualified address without a bracketed book also resolves. B3 holds 4, and
            // Value2 gives it as a double.
            Assert.Equal(4.0, ((Excel.Range)resolve.Invoke(null, new object[] { app, "Second!B3" })).Value2);
        }
    }
}
