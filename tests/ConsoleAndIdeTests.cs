/*
 * Runs the SQL IDE, the admin console, the setup table, the connection manager and the typed CSV
 * and MySQL loaders against real DuckDB and MySQL databases, reaching private fields and click
 * handlers by reflection. Catalogued creates a DuckDB database and registers it in the
 * SYSTEM_CONFIGURATIONS catalog. Query runs SQL through the native API and copies the result into
 * a string grid whose row 0 the tests treat as the header row. The tests share on-disk databases
 * and that catalog, and the "native" xUnit collection keeps any two tests of that collection from
 * running at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using gardeto.addin.DBManagement;
using gardeto.addin.Helpers;
using gardeto.addin.Ribbon.FormHelpers;
using gardeto.addin.Ribbon.Forms;
using Xunit;

namespace gardeto.addin.tests
{
    /// <summary>The SQL IDE's and the admin console's rules, through the forms' own paths.</summary>
    [Collection("native")]
    public class ConsoleAndIdeTests
    {
        /// <summary>
        /// Makes the database with NewDuckDb, then stores it as a DuckDB entry with its on-disk
        /// path. The DELETE before the INSERT keeps one catalog row per name across reruns, which
        /// the Single in the console test relies on.
        /// </summary>
        private static string Catalogued(string name)
        {
            var db = WorksheetFunctionTests.NewDuckDb(name);
            var cfg = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("SYSTEM_CONFIGURATIONS"));
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(cfg.NativeHandle,
                $"DELETE FROM databases WHERE database_name = '{name}'; INSERT INTO databases (database_name, connection_name, physical_location) VALUES ('{name}', 'DuckDB', '{new DBPathHelper().GetInDiskDBPath(name)}')", out _));
            return db;
        }

        private static string[][] Query(string dbRef, string sql)
        {
            // A nonzero status fails the test at once. values points to rows * cols native string
            // pointers stored row by row, so with 2 columns cell (1, 0) is pointer 2.
            Assert.Equal(0, DataExecuteReference.execute_sql_query_api(dbRef, sql, out var values, out int rows, out int cols, "", out var err));
            var cells = new IntPtr[rows * cols];
            System.Runtime.InteropServices.Marshal.Copy(values, cells, 0, cells.Length);
            var result = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => Interop.NativeString.Utf8(cells[r * cols + c])).ToArray()).ToArray();
            // Freed only after every cell has been read into a managed string, since Utf8 reads
            // through the pointers held in cells.
            DataExecuteReference.free_table(values, rows, cols);
            return result;
        }

        [Fact]
        public void Sql_ide_catalog_schema_context_count_and_pages()
        {
            var db = Catalogued("idedb");
            Query(db, "CREATE OR REPLACE TABLE nums AS SELECT range AS n, 'x' || range AS label FROM range(450)");
            var info = SqlIdeForm.LoadCatalog();
            Assert.Equal(("duckdb", new DBPathHelper().GetInDiskDBPath("idedb")), info["idedb"]);
            // range yields BIGINT and the string concatenation yields VARCHAR, and those are the
            // type names the schema context shows.
            Assert.Contains("Table: nums (n BIGINT, label VARCHAR)", SqlEditorHelper.GetSchemaContext("idedb", info));
            // range(450) gives n = 0 to 449, and n > 0 drops only n = 0, leaving 449.
            Assert.Equal(449, SqlEditorHelper.RunCountQuery(db, "SELECT * FROM nums WHERE n > 0"));
            // A query on a missing table gives 0 instead of throwing.
            Assert.Equal(0, SqlEditorHelper.RunCountQuery(db, "SELECT * FROM nosuch"));
            var page = Query(db, SqlIdeForm.PageSql("SELECT n FROM nums ORDER BY n;", 2));
            // Page 2 of the 450 ordered rows must start at n = 400 and end at 449, with the page's
            // row 0 as header. The input's trailing semicolon must not break the paged query.
            Assert.Equal(new[] { "400", "449" }, new[] { page[1][0], page[page.Length - 1][0] });
        }

        [Fact]
        public void Admin_console_lists_catalogued_databases_with_tables()
        {
            var db = Catalogued("consoledb");
            Query(db, "CREATE OR REPLACE TABLE t AS SELECT 1 AS a UNION ALL SELECT 2");
            // LoadItems also returns the catalog handle and an error text through out parameters.
            // Single fails if consoledb is listed zero or several times.
            var item = DatabaseManagerForm.LoadItems(out var catalog, out var error).Single(i => i.Name == "consoledb");
            Assert.Null(error);
            Assert.NotEqual(IntPtr.Zero, catalog);
            // Engine is the connection_name 'DuckDB' that Catalogued stored, and the table summary
            // counts the two UNION ALL rows.
            Assert.Equal(("DuckDB", "db://consoledb", "t (2 rows)"), (item.Engine, item.DbRef, item.Tables));
        }

        [Fact]
        public void Setup_table_saves_and_shows_again()
        {
            TestEnv.Open();
            new ExcelEntry().AutoOpen();
            var table = typeof(SetupTable).GetField("table", BindingFlags.NonPublic | BindingFlags.Instance);
            using (var setup = new SetupTable())
            {
                // Loading from a database that does not exist leaves the table empty. The two rows
                // added next are then the only ones saved, as rows[0] and rows[1] of the reload
                // show.
                setup.LoadExistingTable("db://nosuch", "load_setup");
                var rows = (System.Data.DataTable)table.GetValue(setup);
                rows.Rows.Add("sales \"q\".csv", "CSV", true, DBNull.Value);
                rows.Rows.Add("b.xlsx", "XLSX", false, "Sheet 1");
                typeof(SetupTable).GetMethod("save_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(setup, new object[] { null, EventArgs.Empty });
            }
            using (var again = new SetupTable())
            {
                again.LoadExistingTable("db://SYSTEM_CONFIGURATIONS", "load_setup");
                var rows = ((System.Data.DataTable)table.GetValue(again)).Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray).ToList();
                // After the round trip the bool column comes back as the strings "true" and
                // "false", the embedded double quotes survive, and DBNull stays DBNull.
                Assert.Equal(new object[] { "sales \"q\".csv", "CSV", "true", DBNull.Value }, rows[0]);
                Assert.Equal(new object[] { "b.xlsx", "XLSX", "false", "Sheet 1" }, rows[1]);
            }
        }

        [Fact]
        public void Connection_manager_saves_refuses_and_deletes()
        {
            TestEnv.Open();
            var catalog = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("SYSTEM_CONFIGURATIONS")).NativeHandle;
            using var dlg = new ConnectionManagerDialog(catalog);
            // Both helpers reach private members by name, so renaming a field or handler in
            // ConnectionManagerDialog breaks this test at run time, not at compile time.
            T Field<T>(string name) => (T)typeof(ConnectionManagerDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
            void Click(string handler) => typeof(ConnectionManagerDialog).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, new object[] { null, EventArgs.Empty });

            Field<TextBox>("_txtName").Text = "";
            Click("BtnSave_Click");
            Assert.Equal("Connection name is required.", Field<Label>("_lblStatus").Text);
            Field<TextBox>("_txtName").Text = "it's local";
            Field<TextBox>("_txtUser").Text = "gardeto";
            Field<TextBox>("_txtPassword").Text = "p@ss";
            Field<TextBox>("_txtPort").Text = "0";
            Click("BtnSave_Click");
            // Port 0 is refused too, not only text that fails to parse.
            Assert.Equal("Port must be a valid number.", Field<Label>("_lblStatus").Text);
            Field<TextBox>("_txtPort").Text = "3307";
            Click("BtnSave_Click");
            Assert.Contains("it's local", Field<ListBox>("_listConnections").Items.Cast<string>());
            // The map keeps user:password@host:port, here with localhost because the test sets no
            // host. The apostrophe in the name and the @ in the password are stored as typed.
            Assert.Equal("gardeto:p@ss@localhost:3307", Field<Dictionary<string, string>>("_connectionMap")["it's local"]);
            Assert.Equal("Saved successfully.", Field<Label>("_lblStatus").Text);

            Click("BtnDelete_Click");
            Assert.DoesNotContain("it's local", Field<ListBox>("_listConnections").Items.Cast<string>());
            Assert.Equal("Deleted.", Field<Label>("_lblStatus").Text);
        }

        [Fact]
        public void Typed_load_analysis_and_ctas_on_real_data()
        {
            var db = WorksheetFunctionTests.NewDuckDb("typeddb");
            var handle = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("typeddb")).NativeHandle;
            // Row 2 holds a non-number, an impossible date (February 30) and a valid day-first
            // date. Row 3 holds NA, empty values and a month of 13.
            var csv = TestEnv.Temp("typed.csv", "amount,iso,uk,at\n1.5,2024-01-31,31/01/2024,2024-01-31 10:00:00\nabc,2024-02-30,01/02/2024,2024-02-01 11:30:00\nNA,,15/13/2024,\n");
            Assert.StartsWith("Loaded 3", Interop.NativeString.Utf8(DataExecuteReference.load_csv_data(db, CsvTypeLoadHelper.StageTable, csv)));
            var cols = new List<string> { "amount", "iso", "uk", "at" };

            var counts = Query(db, CsvTypeLoadHelper.BuildAnalysisSql(cols))[1];
            // per column: already NA, fails as Number, as Date, as Timestamp
            Assert.Equal(new[] { "1", "1", "2", "2",  "1", "2", "1", "1",  "0", "3", "3", "3",  "1", "2", "2", "0" }, counts);
            // With the day-first format, only 15/13/2024 fails for uk.
            Assert.Equal(new[] { "1" }, Query(db, CsvTypeLoadHelper.BuildPerColumnDateFailureSql(new List<(string, string)> { ("uk", "%d/%m/%Y") }))[1]);
            Assert.True(CsvTypeLoadHelper.FormatHasTime("%Y-%m-%d %H:%M:%S"));
            Assert.False(CsvTypeLoadHelper.FormatHasTime("%d/%m/%Y"));

            // The drop and the CTAS run as one batch. The true flag on at makes that column a
            // TIMESTAMP, as DESCRIBE shows, while uk is parsed with its given format.
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(handle, CsvTypeLoadHelper.BuildDropTableSql("typed") + ";" + CsvTypeLoadHelper.BuildCtasSql("typed", new List<(string, CsvColumnType, string, bool)>
            {
                ("amount", CsvColumnType.Number, null, false), ("iso", CsvColumnType.Date, null, false),
                ("uk", CsvColumnType.Date, "%d/%m/%Y", false), ("at", CsvColumnType.Date, null, true),
            }), out _));
            var rows = Query(db, "SELECT * FROM typed ORDER BY iso NULLS LAST");
            Assert.Equal(new[] { "1.5", "2024-01-31", "2024-01-31", "2024-01-31 10:00:00" }, rows[1]);
            // Values that fail conversion become NULL here: abc in amount and 2024-02-30 in iso.
            Assert.Equal(new string[] { null, null, "2024-02-01", "2024-02-01 11:30:00" }, rows[2]);
            Assert.Equal(new[] { "DOUBLE", "DATE", "DATE", "TIMESTAMP" }, Query(db, "DESCRIBE typed").Skip(1).Select(r => r[1]));
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(handle, CsvTypeLoadHelper.BuildDropStageSql(), out _));
        }

        [Fact]
        public void MySql_typed_table_and_insert_batches()
        {
            var my = WorksheetFunctionTests.NewMySql("gardeto_typed");
            var handle = DataExecuteReference.CreateDatabaseConnectionApi("mysql", TestEnv.MySqlServer + "/gardeto_typed").NativeHandle;
            var types = new List<CsvColumnType> { CsvColumnType.Text, CsvColumnType.Number, CsvColumnType.Date };
            // The backtick in t`x tests quoting: Quote has to double it, as the `t``x` in the
            // SELECT shows.
            var sql = "DROP TABLE IF EXISTS " + MySqlLoadHelper.Quote("t`x") + ";" +
                      MySqlLoadHelper.BuildCreateTableSql("t`x", new List<(string, CsvColumnType, bool)> { ("name", types[0], false), ("n", types[1], false), ("d", types[2], false) }) + ";" +
                      MySqlLoadHelper.BuildInsertBatchSql("t`x", new[] { "name", "n", "d" }, types, new[] { new[] { "O'Neil \\ co", "2.5", "2024-01-31" }, new[] { "", "oops", "" } });
            Assert.Equal(0, DataExecuteReference.create_table_sql_api(handle, sql, out _));
            var rows = Query(my, "SELECT name, n, d FROM `t``x` ORDER BY n DESC");
            // The apostrophe and the backslash come back unchanged, so the insert batch escapes
            // both.
            Assert.Equal(new[] { "O'Neil \\ co", "2.5", "2024-01-31" }, rows[1]);
            // Empty text, the non-number oops and an empty date all load as NULL. ORDER BY n DESC
            // puts that row last because MySQL sorts NULL lowest.
            Assert.Equal(new string[] { null, null, null }, rows[2]);

            // The wizard's overwrite check sees only the target database, not the whole server.
            var other = WorksheetFunctionTests.NewMySql("gardeto_other");
            var otherHandle = DataExecuteReference.CreateDatabaseConnectionApi("mysql", TestEnv.MySqlServer + "/gardeto_other").NativeHandle;
            // Builds the wizard for one target database and calls its private TableExists. Only
            // gardeto_typed holds t`x.
            bool Exists(string dbRef, IntPtr target) { using var wizard = new LoadCsvTypedWizardForm("x", dbRef, target, true); return (bool)typeof(LoadCsvTypedWizardForm).GetMethod("TableExists", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, new object[] { "t`x" }); }
            Assert.True(Exists(my, handle));
            Assert.False(Exists(other, otherHandle));
        }
    }
}
