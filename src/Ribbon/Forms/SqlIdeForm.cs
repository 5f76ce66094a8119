/*
 * Lets the user pick a catalogued database, edit SQL with live highlighting, run it and page
 * through the result, or ask an AI provider to write the SQL. Choosing a database opens a native
 * connection whose reference, _dbRef, every later Execute uses. RunScript runs everything before
 * the last statement as one batch. A last statement that starts with SELECT or WITH is then paged
 * through PageSql, with a count query giving the total, and any other statement runs once.
 * _pagedSql, _total and _page hold the paging state that the Previous and Next buttons reuse.
 * Execute copies the native result table into string rows whose first row is the header, and Bind
 * puts them in the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using cakecodex.ai.Models;
using cakecodex.ai.Providers;
using cakecodex.ai.Services;
using gardeto.addin.Helpers;
using gardeto.addin.Interop;
using gardeto.addin.Ribbon.FormHelpers;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// SQL editor over a catalogued database: runs a script and pages through the last statement's
    /// rows; an AI box turns a question into SQL with the database's schema as context.
    /// </summary>
    public class SqlIdeForm : Form
    {
        /// <summary>
        /// Used both for LIMIT/OFFSET in PageSql and for the page count in ShowPage.
        /// </summary>
        private const int PageSize = 200;

        /// <summary>
        /// Replaced whole on each reload; its keys fill the database combo.
        /// </summary>
        private Dictionary<string, (string type, string path)> _dbInfo = new Dictionary<string, (string type, string path)>();
        /// <summary>
        /// Null until a connection succeeds, and cleared again before each new attempt.
        /// </summary>
        private string _dbRef;
        /// <summary>
        /// The query being paged, or null after a non-query run, which makes ShowPage do nothing.
        /// </summary>
        private string _pagedSql;
        /// <summary>
        /// The row count of _pagedSql, taken once per run and reused on every page.
        /// </summary>
        private long _total;
        private int _page;
        private bool _highlighting;

        private ComboBox _cmbDatabase;
        private RichTextBox _editor;
        private DataGridView _grid;
        private TextBox _txtQuestion;
        private Button _btnRun, _btnAsk, _btnPrev, _btnNext;
        private Label _lblPage, _lblStatus;

        public SqlIdeForm()
        {
            BuildUI();
            // Runs after BuildUI because it fills the combo; selecting the first entry fires
            // SelectedIndexChanged, so opening the form connects to the first catalogued database.
            ReloadDatabases();
        }

        private void BuildUI()
        {
            Text = "SQL IDE";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 820);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 48, ColumnCount = 5, Padding = new Padding(12, 8, 12, 4) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            top.Controls.Add(new Label { Text = "Database:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, 0, 0);
            _cmbDatabase = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbDatabase.SelectedIndexChanged += (s, e) => ConnectSelected();
            top.Controls.Add(_cmbDatabase, 1, 0);
            _btnRun = MakeButton("▶ Run", Color.FromArgb(39, 174, 96));
            _btnRun.Click += (s, e) => RunScript();
            top.Controls.Add(_btnRun, 2, 0);
            _txtQuestion = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(16, 4, 4, 4) };
            top.Controls.Add(_txtQuestion, 3, 0);
            _btnAsk = MakeButton("Ask AI", Color.FromArgb(41, 128, 185));
            _btnAsk.Click += async (s, e) => await AskAiAsync();
            top.Controls.Add(_btnAsk, 4, 0);

            _editor = new RichTextBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 11F), AcceptsTab = true, BorderStyle = BorderStyle.None };
            _editor.TextChanged += (s, e) =>
            {
                // Applying colours changes the selection, not the text, but guard against re-entry.
                if (_highlighting) return;
                _highlighting = true;
                // The finally clears the flag even when Apply throws, so highlighting is not left
                // switched off.
                try { SqlSyntaxHighlighter.Apply(_editor); } finally { _highlighting = false; }
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            };

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(_editor);
            split.Panel2.Controls.Add(_grid);
            // Set at Load, once the client size is final: a 780-pixel client height gives the
            // editor 260 pixels.
            Load += (s, e) => split.SplitterDistance = ClientSize.Height / 3;

            var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 4, Padding = new Padding(12, 4, 12, 4) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            _lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            bottom.Controls.Add(_lblStatus, 0, 0);
            _btnPrev = MakeButton("◀ Previous", Color.FromArgb(127, 140, 141));
            _btnPrev.Click += (s, e) => ShowPage(_page - 1);
            bottom.Controls.Add(_btnPrev, 1, 0);
            _lblPage = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            bottom.Controls.Add(_lblPage, 2, 0);
            _btnNext = MakeButton("Next ▶", Color.FromArgb(127, 140, 141));
            _btnNext.Click += (s, e) => ShowPage(_page + 1);
            bottom.Controls.Add(_btnNext, 3, 0);
            // Stay disabled until a query is paged.
            _btnPrev.Enabled = _btnNext.Enabled = false;

            // The fill control is added first so that the top and bottom bars, added after it,
            // take their edges before it fills the rest.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(top);
        }

        private static Button MakeButton(string text, Color back)
        {
            var b = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = back, Cursor = Cursors.Hand, Margin = new Padding(4, 2, 4, 2) };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>Catalogued databases: name to (engine, location) as GetSchemaContext takes them.</summary>
        internal static Dictionary<string, (string type, string path)> LoadCatalog()
        {
            var info = new Dictionary<string, (string type, string path)>();
            foreach (var row in DatabaseConnectionHelper.CatalogRows())
            {
                // Blank names are skipped and a repeated name keeps its last row; the engine is
                // normalized by EngineOf and a null location becomes "".
                if (!string.IsNullOrWhiteSpace(row[0])) info[row[0]] = (DatabaseConnectionHelper.EngineOf(row[1]), row[2] ?? "");
            }
            return info;
        }

        private void ReloadDatabases()
        {
            _dbInfo = LoadCatalog();
            _cmbDatabase.Items.Clear();
            foreach (var name in _dbInfo.Keys) _cmbDatabase.Items.Add(name);
            // Selecting index 0 fires the connection; an empty catalog leaves _dbRef null.
            if (_cmbDatabase.Items.Count > 0) _cmbDatabase.SelectedIndex = 0;
            else ShowStatus("No databases in the catalog yet: create one with CX.CREATE.DATABASE.CONNECTION.", true);
        }

        private void ConnectSelected()
        {
            // Cleared first, so a failed connect cannot leave the previous database in use; Run
            // then reports "Choose a database first."
            _dbRef = null;
            if (!(_cmbDatabase.SelectedItem is string name) || !_dbInfo.TryGetValue(name, out var info)) return;
            var res = DataExecuteReference.CreateDatabaseConnectionApi(info.type, info.path);
            if (res.Success) { _dbRef = res.Result; ShowStatus($"Connected to {name} ({info.type}).", false); }
            else ShowStatus("Cannot connect: " + res.Error, true);
        }

        // ── Run ──────────────────────────────────────────────────
        private void RunScript()
        {
            string script = _editor.Text;
            if (_dbRef == null) { ShowStatus("Choose a database first.", true); return; }
            string last = SqlEditorHelper.ExtractLastStatement(script);
            if (string.IsNullOrWhiteSpace(last)) { ShowStatus("Nothing to run.", true); return; }

            // The statements before the last one run first, as one batch.
            int at = script.LastIndexOf(last, StringComparison.Ordinal);
            // at is 0 when the script holds only the last statement, leaving nothing before it;
            // otherwise the preceding text loses its whitespace and trailing semicolons.
            string before = at > 0 ? script.Substring(0, at).Trim().TrimEnd(';') : "";
            // If the batch fails, the last statement is not run.
            if (before.Trim().Length > 0 && !Execute(before, out _, out string error)) { ShowStatus(error, true); return; }

            // A query is paged; any other statement runs once and shows what it returns.
            bool pageable = Regex.IsMatch(last, @"^\s*((--[^\n]*\n|/\*.*?\*/)\s*)*(SELECT|WITH)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (pageable)
            {
                _pagedSql = last;
                // The line break ends a trailing line comment before the count's closing parenthesis.
                _total = SqlEditorHelper.RunCountQuery(_dbRef, last + "\n");
                // The total is set before the first page because the page label, Next button and
                // status all read it.
                ShowPage(0);
                return;
            }
            // Clears the paging state so the buttons and ShowPage do nothing for a non-query.
            _pagedSql = null;
            _btnPrev.Enabled = _btnNext.Enabled = false;
            _lblPage.Text = "";
            if (!Execute(last, out var rows, out string err)) { ShowStatus(err, true); return; }
            Bind(rows);
            // rows includes the header, so three rows report "2 row(s)."; a header alone or
            // nothing reports "Statement executed."
            ShowStatus(rows.Length > 1 ? $"{rows.Length - 1} row(s)." : "Statement executed.", false);
        }

        private void ShowPage(int page)
        {
            // Negative pages are ignored; pages past the end are prevented only by the disabled
            // Next button.
            if (_pagedSql == null || page < 0) return;
            if (!Execute(PageSql(_pagedSql, page), out var rows, out string error)) { ShowStatus(error, true); return; }
            // _page changes only after a successful fetch, so a failed page keeps the current one.
            _page = page;
            Bind(rows);
            // For page 2 with 200 data rows, first = 401 and last = 401 + 200 − 1 = 600.
            long first = (long)page * PageSize + 1, last = first + Math.Max(0, rows.Length - 1) - 1;
            // Rounds up to at least one page: a total of 450 gives (450 + 199) / 200 = 3, and 0
            // gives 1.
            long pages = Math.Max(1, (_total + PageSize - 1) / PageSize);
            _lblPage.Text = $"Page {page + 1} of {pages}";
            _btnPrev.Enabled = page > 0;
            // With a total of 450, page 1 gives 400 < 450 and Next stays on; page 2 gives 600,
            // which turns it off.
            _btnNext.Enabled = (page + 1) * (long)PageSize < _total;
            ShowStatus(rows.Length > 1 ? $"Rows {first}–{last} of {_total}." : "No rows.", false);
        }

        /// <summary>One page of a query's rows.</summary>
        internal static string PageSql(string query, int page) =>
            $"SELECT * FROM ({query.Trim().TrimEnd(';')}\n) AS __page LIMIT {PageSize} OFFSET {(long)page * PageSize}";

        private bool Execute(string sql, out string[][] rows, out string error)
        {
            rows = Array.Empty<string[]>();
            error = null;
            // Returns a flat table of n × cols string pointers plus an error string; rc 0 means
            // success.
            int rc = DataExecuteReference.execute_sql_query_api(_dbRef, sql, out IntPtr values, out int n, out int cols, "", out IntPtr err);
            if (rc != 0)
            {
                // Uses the native message when there is one, else the return code, and frees the
                // message after decoding.
                error = (err != IntPtr.Zero ? NativeString.Utf8(err) : null) ?? $"native returned {rc}";
                if (err != IntPtr.Zero) DataExecuteReference.free_string(err);
                return false;
            }
            // A success with no table gives an empty row array, which Bind shows as a blank grid.
            if (values == IntPtr.Zero) return true;
            var cells = new IntPtr[n * cols];
            Marshal.Copy(values, cells, 0, cells.Length);
            rows = new string[n][];
            for (int r = 0; r < n; r++)
            {
                rows[r] = new string[cols];
                // Cells are laid out row by row, so cell (r, c) is at r × cols + c; a cell that
                // decodes to null shows as "NULL".
                for (int c = 0; c < cols; c++) rows[r][c] = NativeString.Utf8(cells[r * cols + c]) ?? "NULL";
            }
            // Freed only after every cell is decoded into managed strings.
            DataExecuteReference.free_table(values, n, cols);
            return true;
        }

        private void Bind(string[][] rows)
        {
            // Clearing the columns also drops the old rows; the first row of the result becomes
            // the column headers.
            _grid.Columns.Clear();
            if (rows.Length == 0) return;
            foreach (var header in rows[0]) _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
            for (int r = 1; r < rows.Length; r++) _grid.Rows.Add(rows[r]);
        }

        // ── AI ───────────────────────────────────────────────────
        private async System.Threading.Tasks.Task AskAiAsync()
        {
            string question = _txtQuestion.Text.Trim();
            if (question.Length == 0) { ShowStatus("Type a question for the AI first.", true); return; }
            // Read on every request, so changed settings apply without reopening the form; both
            // the active key and the model are required.
            var cfg = AIConfigService.Load();
            if (string.IsNullOrWhiteSpace(cfg.ActiveApiKey()) || string.IsNullOrWhiteSpace(cfg.Model))
            {
                ShowStatus("AI is not set up: add a key and model in AI Settings.", true);
                return;
            }

            string name = _cmbDatabase.SelectedItem as string;
            // Without a selected database the engine defaults to duckdb; the prompt names MySQL
            // only for "mysql" and DuckDB otherwise.
            string engine = name != null && _dbInfo.TryGetValue(name, out var info) ? info.type : "duckdb";
            string schema = SqlEditorHelper.GetSchemaContext(name, _dbInfo);
            // Disabled during the request and re-enabled in finally, so two questions cannot
            // overlap.
            _btnAsk.Enabled = false;
            ShowStatus("Asking the AI…", false);
            try
            {
                var provider = CompletionProviderFactory.Create(cfg);
                // The request cannot be cancelled from the form; after the await the code
                // continues on the UI thread and updates controls directly.
                string answer = await provider.CompleteAsync(new CompletionRequest
                {
                    SystemPrompt = $"You write {(engine == "mysql" ? "MySQL" : "DuckDB")} SQL. Reply with SQL only.\n" +
                                   (schema.Length > 0 ? "The database has these tables:\n" + schema : ""),
                    UserPrompt = question
                }, CancellationToken.None);
                // Replaces the whole editor text, and the TextChanged handler highlights it.
                _editor.Text = SqlEditorHelper.StripCodeFences(answer) ?? "";
                ShowStatus("AI answer placed in the editor.", false);
            }
            catch (Exception ex)
            {
                ShowStatus("AI request failed: " + ex.Message, true);
            }
            finally
            {
                _btnAsk.Enabled = true;
            }
        }

        private void ShowStatus(string text, bool error)
        {
            _lblStatus.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.FromArgb(39, 174, 96);
            _lblStatus.Text = text;
        }
    }
}
