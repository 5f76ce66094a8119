/*
 * Runs a three-screen wizard that loads a CSV, TXT or Excel sheet into a staging table in DuckDB,
 * counts per column the values that are already NA or that fail to convert to Number, Date or
 * Timestamp, lets the user pick a type per column, and writes the result to the target database.
 * The intro's Next stages the file on a worker thread, then reads the column list, a sample and
 * the failure counts. Step 1's Next resolves date formats and fills the impact grid. Persist
 * either renames or CTAS-copies the stage inside DuckDB, or creates a MySQL table and
 * batch-inserts the rows read back from the stage. The per-column arrays, the type grid rows and
 * `_columns` share one index, and `_staged` and `_scratchPath` tell `CleanupStage` what to drop or
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using gardeto.addin.DBManagement;
using gardeto.addin.Interop;
using gardeto.addin.Ribbon.FormHelpers;
using gardeto.addin.Ribbon;
using ExcelDna.Integration;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// Load-with-datatypes for a .csv, .txt or .xlsx (an Excel sheet is exported to a temp CSV behind the
    /// same wizard, with an extra sheet picker):
    ///
    /// Intro: database (read-only), table name, the file (a sheet picker appears for .xlsx), then "Next".
    /// Step 1: show the first 10 rows; an editable per-column type grid - Text, Number or Date, with a
    /// date-format picker for Date columns - reset to Text each time the file is staged.
    /// Step 2: impact table - per column, Type / ONA (values already NA) / CNA (values that fail to convert
    /// to the chosen type). "Persist" writes the typed columns; "Keep all as Text & proceed" writes every
    /// column as text. Both ask before overwriting an existing table; Persist also lists the columns that
    /// would get NA values.
    ///
    /// The file is staged once in DuckDB - the target database itself, or for a MySQL target an in-memory
    /// (or scratch-file) DuckDB - and our stage objects are dropped after a successful persist or on cancel.
    /// </summary>
    public class LoadCsvTypedWizardForm : Form
    {
        // ---- context ----
        private readonly string _dbName;
        /// <summary>
        /// Selects the TXT or CSV native loader, the browse filter, the window captions and, for
        /// Xlsx only, the sheet picker row.
        /// </summary>
        private readonly LoadDataFromFileDialog.FileMode _mode;
        // Target (where the persisted table lands).
        private readonly bool _targetIsMySql;
        /// <summary>
        /// Only read by the constructor, which reuses it as the stage reference when the target is
        /// DuckDB.
        /// </summary>
        private readonly string _targetDbRef;
        /// <summary>
        /// Every table-existence check runs on this handle, and so does every MySQL DDL and insert.
        /// </summary>
        private readonly IntPtr _targetHandle;
        // Stage (CSV → __cx_load_stage) and DuckDB scratch (typed merge table __cx_typed + row reads).
        private string _stageDbRef;
        /// <summary>
        /// Stays zero for a MySQL target until `EnsureStageReady` opens a DuckDB connection. For a
        /// DuckDB target it equals `_targetHandle` from construction.
        /// </summary>
        private IntPtr _stageHandle;
        /// <summary>
        /// Non-null only while a fallback scratch file is in use. `CleanupStage` deletes the file
        /// and its .wal companion, then nulls this field.
        /// </summary>
        private string _scratchPath;
        /// <summary>
        /// Created only on the MySQL typed path, as the intermediate typed copy whose rows are then
        /// inserted into MySQL.
        /// </summary>
        private const string TypedTable = "__cx_typed";
        /// <summary>
        /// Set once the native load has been attempted, even if it failed, so `CleanupStage` still
        /// drops a partial stage table. Cleared once the stage has been consumed by a persist or
        /// dropped.
        /// </summary>
        private bool _staged;

        // Analysis results per column: ONA + per-type conversion-failure counts.
        private long[] _ona;
        /// <summary>
        /// `_ona` and the three failure arrays are reallocated by each `RunAnalysis` and indexed
        /// like `_columns`.
        /// </summary>
        private long[] _cnum;   // to-Number failures
        private long[] _cdate;  // to-Date failures
        private long[] _cts;    // to-Timestamp failures - to pick date vs timestamp
        /// <summary>
        /// Rebuilt as all Text by `PopulateTypeGrid` and updated live from the type grid's
        /// `CellValueChanged` handler, so it always mirrors column 1 of the grid.
        /// </summary>
        private CsvColumnType[] _types;

        // ---- controls ----
        private Panel _pnlIntro;
        private Panel _pnlStep1;
        private Panel _pnlStep2;
        private TextBox _txtTableName;
        private TextBox _txtFilePath;
        private ComboBox _cmbSheet;
        private DataGridView _gridSample;
        private DataGridView _gridTypes;
        private DataGridView _gridImpact;
        private Label _lblTitle;
        /// <summary>
        /// Doubles as the error line (red, through `SetError`) and as the progress text (dim grey)
        /// while loading or saving.
        /// </summary>
        private Label _lblStatus;
        private ProgressBar _progress;
        
        // Curated date-format presets for the per-column picker: the label shown in the combo and the
        // native format token it stands for. "Auto" has no token - native defaults to ISO yyyy-MM-dd.
        private static readonly (string Label, string Token)[] DateFormatPresets = new[]
        {
            ("Auto (ISO yyyy-MM-dd)", (string)null),
            ("dd/MM/yyyy",       "%d/%m/%Y"),
            ("MM/dd/yyyy",       "%m/%d/%Y"),
            ("dd-MM-yyyy",       "%d-%m-%Y"),
            ("yyyy/MM/dd",       "%Y/%m/%d"),
            ("dd-MMM-yyyy",      "%d-%b-%Y"),
            ("yyyy-MM-dd HH:mm:ss", "%Y-%m-%d %H:%M:%S"),
            ("dd/MM/yyyy HH:mm:ss", "%d/%m/%Y %H:%M:%S"),
        };

        /// <summary>
        /// These strings must match the cases in `ParseType`; any other value, including null, maps
        /// to Text.
        /// </summary>
        private static readonly string[] TypeNames = new[] { "Text", "Number", "Date" };

        /// <summary>
        /// Filled in `DESCRIBE` order. Position i here is row i of the type and impact grids and
        /// index i of every per-column array.
        /// </summary>
        private readonly List<string> _columns = new List<string>();
        private DataGridViewComboBoxColumn _dateFmtGridColumn;   // third grid column: per-date format picker
        private string[] _colDateFmt;                        // resolved per-column format, captured in Step 2
        private Button _btnBack;
        private Button _btnNext;
        private SplitContainer _step1Split;                  // Step 1: type grid (top) / sample grid (bottom)
        private Button _btnPersist;
        private Button _btnAllText;
        private Button _btnCancel;
        /// <summary>
        /// Stores the target and, for a DuckDB target, makes the stage share the target's
        /// connection, so staging, analysis and the final CTAS or rename all run in one database. A
        /// MySQL target leaves the stage unset until the first Next.
        /// </summary>
        public LoadCsvTypedWizardForm(string dbName, string targetDbRef, IntPtr targetHandle, bool targetIsMySql = false, LoadDataFromFileDialog.FileMode mode = LoadDataFromFileDialog.FileMode.Csv)
        {
            _dbName = dbName;
            _targetDbRef = targetDbRef;
            _targetHandle = targetHandle;
            _targetIsMySql = targetIsMySql;
            _mode = mode;
            // For MySQL the stage reference and handle stay empty, so `EnsureStageReady` must open
            // a separate DuckDB connection before anything is loaded.
            if (!targetIsMySql) { _stageDbRef = targetDbRef; _stageHandle = targetHandle; }
            BuildUI();
            ShowIntro();
        }

        // Prepare the DuckDB staging area lazily (on "Next"). Prefer ":memory:"; if in-memory staging is
        // unavailable, fall back to a DuckDB scratch file.
        private bool EnsureStageReady(out string error)
        {
            error = null;
            // Returns at once for a DuckDB target, and on any later Next once a stage connection
            // already exists, so at most one stage connection is opened per wizard.
            if (_stageHandle != IntPtr.Zero) return true;

            var mem = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", ":memory:", 0);
            if (mem != null && mem.Success && mem.NativeHandle != IntPtr.Zero)
            {
                // A null `_scratchPath` marks the stage as in-memory, so `CleanupStage` has no
                // file to delete.
                _stageHandle = mem.NativeHandle; _stageDbRef = mem.Result; _scratchPath = null;
                return true;
            }

            // Fallback: DuckDB scratch file.
            _scratchPath = Path.Combine(Path.GetTempPath(), $"cx_typedload_{Guid.NewGuid():N}.duckdb");
            // The GUID in the file name keeps each fallback scratch file unique, so two wizards
            // never share one.
            var conn = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", _scratchPath, 0);
            if (conn == null || !conn.Success || conn.NativeHandle == IntPtr.Zero)
            {
                error = "Could not open a DuckDB staging area: " + (conn?.Error ?? "unknown");
                // Cleared so that `CleanupStage` does not try to delete a file for a connection
                // that never opened.
                _scratchPath = null;
                return false;
            }
            _stageHandle = conn.NativeHandle; _stageDbRef = conn.Result;
            return true;
        }

        // ---------------------------------------------------------------- UI

        private string KindName { get { return _mode == LoadDataFromFileDialog.FileMode.Xlsx ? "XLSX" : (_mode == LoadDataFromFileDialog.FileMode.Txt ? "TXT" : "CSV"); } }

        /// <summary>
        /// Builds one content panel holding all three step panels, stacked and filled, with only
        /// one visible at a time through `ShowIntro`, `ShowStep1` and `ShowStep2`. The title row
        /// and the status-and-button bar are shared by every step.
        /// </summary>
        private void BuildUI()
        {
            Text = "Load " + KindName + " (Datatype)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            // Size and `MinimumSize` are both 1260×780, so a restored window cannot shrink below
            // the size the grids were laid out for.
            Size = new Size(1260, 780);
            MinimumSize = new Size(1260, 780);
            WindowState = FormWindowState.Maximized;   // open full-screen; title bar keeps minimize/restore/close
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            _lblTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 80,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                Padding = new Padding(16, 10, 0, 0),
            };

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 4) };

            _pnlIntro = new Panel { Dock = DockStyle.Fill, Visible = false, Height = 200 };
            _pnlStep1 = new Panel { Dock = DockStyle.Fill, Visible = false };
            _pnlStep2 = new Panel { Dock = DockStyle.Fill, Visible = false };

            BuildIntro(_pnlIntro);
            BuildStep1(_pnlStep1);
            BuildStep2(_pnlStep2);

            content.Controls.Add(_pnlIntro);
            content.Controls.Add(_pnlStep1);
            content.Controls.Add(_pnlStep2);

            // Row 0 is a fixed 14-pixel strip for the thin progress bar. Row 1 holds the status
            // label on the left and the buttons on the right.
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16, 8, 16, 12),
                BackColor = Color.White,
            };
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _progress = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false, Dock = DockStyle.Top, Height = 6, Margin = new Padding(0, 0, 0, 8) };
            bottom.Controls.Add(_progress, 0, 0);

            var btnRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
            };
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };
            btnRow.Controls.Add(_lblStatus, 0, 0);

            // Because the flow runs right to left, the first control added sits at the right edge:
            // Cancel is rightmost and Back is leftmost.
            var buttonsFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = Padding.Empty,
            };

            _btnCancel = MakeButton("Cancel", Color.White, Color.FromArgb(80, 80, 80));
            _btnPersist = MakeButton("Persist", Color.FromArgb(39, 174, 96), Color.White);
            _btnAllText = MakeButton("Keep all as Text & proceed", Color.White, Color.FromArgb(41, 128, 185), 220);
            _btnNext = MakeButton("Next", Color.FromArgb(41, 128, 185), Color.White);
            _btnBack = MakeButton("Back", Color.White, Color.FromArgb(80, 80, 80));

            // Drops the stage before closing. The `FormClosing` handler then calls `CleanupStage`
            // again, which does nothing because `_staged` is already false and `_scratchPath` is
            // null.
            _btnCancel.Click += (s, e) => { CleanupStage(); DialogResult = DialogResult.Cancel; Close(); };
            _btnNext.Click += BtnNext_Click;
            // Returns from Step 2 to Step 1 without restaging, so the chosen types and formats
            // stay in the type grid.
            _btnBack.Click += (s, e) => ShowStep1();
            _btnPersist.Click += (s, e) => Persist(false);
            _btnAllText.Click += (s, e) => Persist(true);

            buttonsFlow.Controls.AddRange(new Control[] { _btnCancel, _btnPersist, _btnAllText, _btnNext, _btnBack });
            btnRow.Controls.Add(buttonsFlow, 1, 0);
            bottom.Controls.Add(btnRow, 0, 1);

            // These docking values replace the earlier ones so each part fills its cell in the
            // root table built below.
            _lblTitle.Dock = DockStyle.Fill;
            content.Dock = DockStyle.Fill;
            bottom.Dock = DockStyle.Top;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.White,
            };

            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));      // title — fixed height
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // content — fills the remainder
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // bottom — status and action bar

            root.Controls.Add(_lblTitle, 0, 0);
            root.Controls.Add(content, 0, 1);
            root.Controls.Add(bottom, 0, 2);

            Controls.Add(root);

            // While a load or persist runs on the worker thread the form stays open (Cancel is
            // disabled then too), so the stage is never dropped under it.
            FormClosing += (s, e) => { if (_progress.Visible) e.Cancel = true; else CleanupStage(); };
        }

        /// <summary>
        /// Creates the shared flat, bold, 38-pixel-high button style. Width defaults to 120 pixels,
        /// and the wider buttons pass their own.
        /// </summary>
        private static Button MakeButton(string text, Color back, Color fore, int width = 120)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 38,
                Margin = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                Cursor = Cursors.Hand,
            };
        }

        /// <summary>
        /// Lays out label and field pairs in a two-column grid. The sheet row is added only in Xlsx
        /// mode, so `_cmbSheet` stays null for CSV and TXT.
        /// </summary>
        private void BuildIntro(Panel p)
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            grid.Controls.Add(Caption("Database"), 0, 0);
            var txtDb = new TextBox { Text = _dbName, Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.FromArgb(245, 246, 250), Margin = new Padding(0, 6, 0, 6) };
            grid.Controls.Add(txtDb, 1, 0);
            grid.Controls.Add(Caption("Table name"), 0, 1);
            _txtTableName = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
            grid.Controls.Add(_txtTableName, 1, 1);
            grid.Controls.Add(Caption(KindName + " file"), 0, 2);

            var fileRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Height = 40, Margin = new Padding(0, 6, 0, 6) };
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            // Read-only, so the path can only come from the Browse dialog.
            _txtFilePath = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            var btnBrowse = MakeButton("Browse…", Color.White, Color.FromArgb(41, 128, 185), 150);
            btnBrowse.Height = 35;
            btnBrowse.Margin = new Padding(8, 0, 0, 0);
            btnBrowse.Click += BtnBrowse_Click;
            fileRow.Controls.Add(_txtFilePath, 0, 0);
            fileRow.Controls.Add(btnBrowse, 1, 0);
            grid.Controls.Add(fileRow, 1, 2);

            if (_mode == LoadDataFromFileDialog.FileMode.Xlsx)
            {
                grid.Controls.Add(Caption("Sheet"), 0, 3);
                _cmbSheet = new ComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Margin = new Padding(0, 6, 0, 6),
                };
                grid.Controls.Add(_cmbSheet, 1, 3);
            }

            p.Controls.Add(grid);
        }

        /// <summary>
        /// The type grid's columns are used by index elsewhere: 0 is the name, 1 is the type and 2
        /// is the date format. Reordering them would break the event handlers and
        /// `CaptureTypesAndShowStep2`.
        /// </summary>
        private void BuildStep1(Panel p)
        {
            // Data-type editor (top) and sample grid (bottom) in a horizontal splitter.
            _gridTypes = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BackgroundColor = Color.White,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36,
            };
            _gridTypes.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _gridTypes.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 246, 250);
            _gridTypes.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 0, 0);
            var colName = new DataGridViewTextBoxColumn { HeaderText = "Column", ReadOnly = true, FillWeight = 40 };
            var colType = new DataGridViewComboBoxColumn { HeaderText = "Data Type", FillWeight = 25, FlatStyle = FlatStyle.Flat };
            colType.Items.AddRange(TypeNames);

            // Third column: per-date format picker. Enabled only for date-type columns; its editing combo is
            // switched to DropDown so the user can also type a custom format for the native parser.
            // Keeping the format separate from the type dropdown - one tidy column per concern.
            _dateFmtGridColumn = new DataGridViewComboBoxColumn { HeaderText = "Date Format (only for Date)", FillWeight = 35, FlatStyle = FlatStyle.Flat };
            _dateFmtGridColumn.Items.AddRange(DateFormatPresets.Select(d => d.Label).ToArray());

            _gridTypes.Columns.Add(colName);
            _gridTypes.Columns.Add(colType);
            _gridTypes.Columns.Add(_dateFmtGridColumn);

            // Commit combo edits immediately so CellValueChanged fires to sync the format cell's enable state.
            _gridTypes.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_gridTypes.IsCurrentCellDirty) _gridTypes.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _gridTypes.CellValueChanged += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // Only edits to the type column update `_types`. The length check ignores rows
                // that do not map to a staged column.
                if (e.ColumnIndex == 1 && _types != null && e.RowIndex < _types.Length)   // Data Type column
                {
                    _types[e.RowIndex] = ParseType(_gridTypes.Rows[e.RowIndex].Cells[1].Value as string);
                    SyncDateFormatCell(e.RowIndex);
                }
            };
            // Let the combo also accept a typed value on the (enabled) Date Format cell.
            _gridTypes.EditingControlShowing += (s, e) =>
            {
                // Only column 2's editing combo is switched to accept free text; the type column
                // stays a fixed list.
                if (_gridTypes.CurrentCell?.ColumnIndex == 2 && e.Control is ComboBox cb) cb.DropDownStyle = ComboBoxStyle.DropDown;
            };
            // Commit a typed date format to the combo's item list so the dropdown keeps showing it later
            // (comboboxes don't auto-add free text to their dropdown items).
            _gridTypes.CellValidating += (s, e) =>
            {
                // The typed text is added before validation completes, so the combo cell accepts
                // it as a valid item instead of raising a value error.
                if (e.ColumnIndex == 2)
                {
                    string typed = e.FormattedValue?.ToString();
                    if (!string.IsNullOrWhiteSpace(typed) && !_dateFmtGridColumn.Items.Contains(typed)) _dateFmtGridColumn.Items.Add(typed);
                }
            };
            // Setting `Cancel` keeps the grid from showing its default error dialog for a value
            // the combo cell cannot display.
            _gridTypes.DataError += (s, e) => { e.Cancel = true; }; // swallow combo/value errors

            // Both panes keep at least 150 pixels. `ShowStep1` relies on these minimums before it
            // moves the splitter.
            _step1Split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel1MinSize = 150, Panel2MinSize = 150 };
            _step1Split.Panel1.Controls.Add(_gridTypes);

            // Sample grid with its caption in the lower splitter panel.
            var sampleHost = new Panel { Dock = DockStyle.Fill };
            _gridSample = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            };
            var sampleLabel = new Label
            {
                Text = "Sample (first 10 rows)",
                Dock = DockStyle.Top,
                Height = 35,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            sampleHost.Controls.Add(_gridSample);
            sampleHost.Controls.Add(sampleLabel);
            _step1Split.Panel2.Controls.Add(sampleHost);

            p.Controls.Add(_step1Split);
        }

        /// <summary>
        /// Makes the format cell editable only for Date rows and greys it out otherwise. Switching
        /// a row from Date to Text clears the format, so switching back to Date restarts at "Auto"
        /// rather than at the earlier choice.
        /// </summary>
        private void SyncDateFormatCell(int row)
        {
            var cell = _gridTypes.Rows[row].Cells[2];
            bool isDate = _types != null && row < _types.Length && _types[row] == CsvColumnType.Date;
            cell.ReadOnly = !isDate;
            cell.Style.BackColor = isDate ? Color.White : Color.FromArgb(244, 245, 247);
            if (isDate && string.IsNullOrWhiteSpace(cell.Value as string)) cell.Value = DateFormatPresets[0].Label; // Auto for date columns
            else if (!isDate) cell.Value = null;                                                                   // cleared for non-date columns
        }

        /// <summary>
        /// Builds a fixed 56-pixel caption row over the impact grid. The grid's four columns are
        /// filled row by row in `CaptureTypesAndShowStep2`.
        /// </summary>
        private void BuildStep2(Panel p)
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));      // single-line caption
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // impact grid fills the rest
            var note = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(80, 80, 80),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "ONA = values already blank/NA before conversion.   CNA = values that fail to convert to the chosen type and become NA."
,
            };
            _gridImpact = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 36,
            };
            _gridImpact.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _gridImpact.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 246, 250);
            _gridImpact.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 0, 0);
            _gridImpact.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Column", FillWeight = 45 });
            _gridImpact.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", FillWeight = 25 });
            _gridImpact.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ONA", FillWeight = 15 });
            _gridImpact.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CNA", FillWeight = 15 });

            grid.Controls.Add(note, 0, 0);
            grid.Controls.Add(_gridImpact, 0, 1);
            p.Controls.Add(grid);
        }

        private static Label Caption(string t)
        {
            return new Label
            {
                Text = t,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
            };
        }

        // ---------------------------------------------------------------- step switching

        private void ShowIntro()
        {
            // The intro shows only Next. Back, Persist and "Keep all as Text" stay hidden until
            // Step 2.
            _lblTitle.Text = "Load " + KindName + " (Datatype) - choose file";
            _pnlIntro.Visible = true; _pnlStep1.Visible = false; _pnlStep2.Visible = false;
            _btnBack.Visible = false; _btnNext.Visible = true; _btnPersist.Visible = false; _btnAllText.Visible = false;
            _btnNext.Text = "Next";
        }

        private void ShowStep1()
        {
            _lblTitle.Text = "Step 1 of 2 - sample & datatypes";
            _pnlIntro.Visible = false; _pnlStep1.Visible = true; _pnlStep2.Visible = false;
            _btnBack.Visible = false; _btnNext.Visible = true; _btnNext.Text = "Next"; _btnPersist.Visible = false; _btnAllText.Visible = false;
            try
            {
                // Puts about 45% of the height in the type grid only when both 150-pixel minimums
                // and the splitter fit. For example, a height of 600 gives a splitter distance of
                // 270.
                int total = _step1Split.Height;
                if (total > _step1Split.Panel1MinSize + _step1Split.Panel2MinSize + _step1Split.SplitterWidth)
                    _step1Split.SplitterDistance = (int)(total * 0.45);
            }
            catch
            {
                // Layout not finalized yet (e.g. first paint before the form is sized) — skip the nicety.
            }
        }

        /// <summary>
        /// Step 2 hides Next, so the only ways forward are the two persist buttons, and Back
        /// returns to the type grid.
        /// </summary>
        private void ShowStep2()
        {
            _lblTitle.Text = "Step 2 of 2 - conversion impact";
            _pnlIntro.Visible = false; _pnlStep1.Visible = false; _pnlStep2.Visible = true;
            _btnBack.Visible = true; _btnNext.Visible = false; _btnPersist.Visible = true; _btnAllText.Visible = true;
        }

        // ---------------------------------------------------------------- events

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            string filter = _mode == LoadDataFromFileDialog.FileMode.Xlsx
                ? "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*"
                : (_mode == LoadDataFromFileDialog.FileMode.Txt ? "Text files (*.txt)|*.txt|All files (*.*)|*.*" : "CSV files (*.csv)|*.csv|All files (*.*)|*.*");
            using (var dlg = new OpenFileDialog { Title = "Select " + KindName + " File", Filter = filter })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtFilePath.Text = dlg.FileName;
                    if (_mode == LoadDataFromFileDialog.FileMode.Xlsx) PopulateSheets(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Reuses the workbook if Excel already has it open, matching its full path without regard
        /// to case. Otherwise it opens the workbook read-only and closes it unsaved in `finally`.
        /// Only a workbook opened here is closed and released, so a workbook the user had open
        /// stays open. On any failure the sheet list stays empty.
        /// </summary>
        private void PopulateSheets(string filePath)
        {
            _cmbSheet.Items.Clear();
            dynamic app = ExcelDnaUtil.Application;
            dynamic wb = null; bool opened = false;
            try
            {
                foreach (dynamic w in app.Workbooks)
                    if (string.Equals((string)w.FullName, filePath, StringComparison.OrdinalIgnoreCase)) { wb = w; break; }
                if (wb == null) { wb = app.Workbooks.Open(filePath, false, true); opened = true; }
                foreach (dynamic ws in wb.Worksheets) _cmbSheet.Items.Add((string)ws.Name);
                if (_cmbSheet.Items.Count > 0) _cmbSheet.SelectedIndex = 0;
            }
            catch { /* leave sheets empty */ }
            finally
            {
                if (opened && wb != null) { wb.Close(false); if (Marshal.IsComObject(wb)) Marshal.ReleaseComObject(wb); }
            }
        }

        /// <summary>
        /// The visible panel decides the action: staging from the intro, or type capture from Step
        /// 1. The method is `async void` because it is a WinForms event handler.
        /// </summary>
        private async void BtnNext_Click(object sender, EventArgs e)
        {
            if (_pnlIntro.Visible) await StageAndEnterStep1();
            else if (_pnlStep1.Visible) CaptureTypesAndShowStep2();
        }

        // Stage the file and enter Step 1. The native load runs on a worker thread and reports progress
        // into a determinate bar; the navigation buttons are disabled around it.
        private async Task StageAndEnterStep1()
        {
            SetError("");
            // Both inputs are trimmed, and each check leaves the wizard on the intro with the
            // message in the status line.
            string inputTable = _txtTableName.Text.Trim();
            string file = (_txtFilePath.Text ?? "").Trim();
            if (inputTable.Length == 0) { SetError("Table name cannot be empty."); return; }
            if (file.Length == 0 || !File.Exists(file)) { SetError("Please select a valid " + KindName + " file."); return; }

            string loadFile = file;
            string tempCsv = null;
            if (_mode == LoadDataFromFileDialog.FileMode.Xlsx)
            {
                // With no sheet selected, an empty sheet name is passed to the converter.
                try { tempCsv = LoadDataFromFileDialog.XlsxToTempCsv(file, (_cmbSheet?.SelectedItem)?.ToString() ?? ""); }
                catch (Exception ex) { SetError("Load failed: " + ex.Message); return; }
                loadFile = tempCsv;
            }

            // For Xlsx this checks the temporary CSV rather than the workbook, and that temporary
            // file is deleted on this early return.
            if (LoadDataFromFileDialog.FileHasNoDataRows(loadFile))
            {
                SetError("The " + KindName + " file has no data rows to load.");
                if (tempCsv != null) { try { File.Delete(tempCsv); } catch { } }
                return;
            }

            string stageError;
            if (!EnsureStageReady(out stageError))
            {
                SetError(stageError);
                if (tempCsv != null) { try { File.Delete(tempCsv); } catch { } }
                return;
            }
            // `SetBusy` disables every button, and `FormClosing` then refuses to close while the
            // bar is visible.
            SetBusy(true);
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Maximum = 100;
            _progress.Value = 0;
            // Progress text in dark grey; errors switch the label back to red.
            _lblStatus.ForeColor = Color.DimGray;
            _lblStatus.Text = string.Format("Loading… 0%");
            // The native loader calls this delegate. The value is clamped to the range 0 to 100
            // before the cast, so an overshoot still fills the bar exactly. `GC.KeepAlive` in
            // `finally` keeps the delegate reachable for the whole native call.
            var progressCb = new DataExecuteReference.CsvProgressCallback(pct =>
            {
                int v = (int)Math.Max(0, Math.Min(100, pct));
                // Progress arrives off the UI thread, so the update is posted with `BeginInvoke`.
                // The handle check and the empty catch keep a closing form from throwing inside
                // the callback.
                try { if (_progress.IsHandleCreated) _progress.BeginInvoke(new MethodInvoker(() => { _progress.Value = v; _lblStatus.ForeColor = Color.DimGray; _lblStatus.Text = $"Loading… {v}%"; })); } catch { }
            });
            try
            {
                // Only the native load runs on the worker thread. After the await, column
                // discovery, analysis and grid filling run back on the UI thread.
                string stageErr = await Task.Run(() => StageLoad(loadFile, progressCb));
                if (stageErr != null) { SetError("Load failed: " + stageErr); return; }
                string discoverErr, analysisErr;
                // A failure here drops the stage, so a later Next restages from scratch.
                if (!LoadColumnsAndSample(out discoverErr)) { SetError(discoverErr); CleanupStage(); return; }
                if (!RunAnalysis(out analysisErr)) { SetError(analysisErr); CleanupStage(); return; }
                // Data types reset to Text on entry to Step 1.
                PopulateTypeGrid();
                ShowStep1();
                _lblStatus.Text = string.Empty;
            }
            finally
            {
                // Runs on every outcome: re-enables the buttons, returns the bar to marquee style
                // for the next use, and removes the temporary CSV.
                GC.KeepAlive(progressCb);
                SetBusy(false);
                _progress.Value = 0;
                _progress.Style = ProgressBarStyle.Marquee;
                if (tempCsv != null) { try { File.Delete(tempCsv); } catch { } }
            }
        }

        // STAGE - runs off the UI thread. Loads the file into the single stage table (__cx_load_stage);
        // returns an error message, or null on success.
        private string StageLoad(string file, DataExecuteReference.CsvProgressCallback progressCb)
        {
            // Drops any earlier stage table first, so a repeated Next from the intro always loads
            // into an empty stage. A failed drop is only logged.
            try
            {
                string ignore;
                if (!RunDdl(CsvTypeLoadHelper.BuildDropStageSql(), out ignore) && ignore != null)
                    NativeLogger.Warn("LoadCsvTypedWizardForm: drop stage warn — " + ignore);

                IntPtr ptr = _mode == LoadDataFromFileDialog.FileMode.Txt
                    ? DataExecuteReference.load_txt_data_with_progress(_stageDbRef, CsvTypeLoadHelper.StageTable, file, progressCb)
                    : DataExecuteReference.load_csv_data_with_progress(_stageDbRef, CsvTypeLoadHelper.StageTable, file, progressCb);
                // A null return from the native call is treated as the "-1" failure code. A
                // non-null string is copied and then freed by the native side's own `free_string`.
                string result = ptr != IntPtr.Zero ? NativeString.Utf8(ptr) : "-1";
                if (ptr != IntPtr.Zero) DataExecuteReference.free_string(ptr);
                // Set before the result is checked, so that `CleanupStage` also drops whatever a
                // failed load left behind.
                _staged = true;

                // "-1" = native import failed; "Error…" = native returned an error message.
                if (result == "-1" || (result != null && result.StartsWith("Error", StringComparison.OrdinalIgnoreCase)))
                    return result;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// `DESCRIBE` returns a header row and then one row per column with the name in the first
        /// field; rows with a blank name are skipped. The sample reads at most 10 rows, plus the
        /// header, in stage order.
        /// </summary>
        private bool LoadColumnsAndSample(out string error)
        {
            error = null;
            string[][] desc;
            if (!RunQuery("DESCRIBE " + CsvTypeLoadHelper.Quote(CsvTypeLoadHelper.StageTable), out desc, out error)) return false;
            _columns.Clear();
            for (int i = 1; i < desc.Length; i++) // skip header row
            {
                if (desc[i].Length > 0 && !string.IsNullOrWhiteSpace(desc[i][0])) _columns.Add(desc[i][0]);
            }
            if (_columns.Count == 0) { error = "No columns found in the CSV."; return false; }
            string[][] rows;
            if (!RunQuery("SELECT * FROM " + CsvTypeLoadHelper.Quote(CsvTypeLoadHelper.StageTable) + " LIMIT 10", out rows, out error)) return false;
            BindGrid(_gridSample, rows);
            return true;
        }

        // The single stage analysis: four counts per column - ONA, to-Number, to-Date and to-Timestamp
        // failures.
        private bool RunAnalysis(out string error)
        {
            string[][] rows;
            if (!RunQuery(CsvTypeLoadHelper.BuildAnalysisSql(_columns), out rows, out error)) return false;
            int n = _columns.Count;
            _ona = new long[n]; _cnum = new long[n]; _cdate = new long[n]; _cts = new long[n];
            // The arrays are allocated before this check, so on a failed or empty result they are
            // left at zero.
            if (rows.Length < 2) { error = "Analysis returned no data."; return false; }
            string[] r = rows[1]; // single result row
            for (int i = 0; i < n; i++)
            {
                _ona[i] = ParseLong(r, i * 4);
                _cnum[i] = ParseLong(r, i * 4 + 1);
                _cdate[i] = ParseLong(r, i * 4 + 2);
                _cts[i]  = ParseLong(r, i * 4 + 3);
            }
            return true;
        }

        /// <summary>
        /// A missing index or a non-numeric value counts as 0, so a short analysis row shows zero
        /// failures instead of throwing.
        /// </summary>
        private static long ParseLong(string[] row, int idx)
        {
            long v;
            return (idx < row.Length && long.TryParse(row[idx], out v)) ? v : 0L;
        }

        /// <summary>
        /// Rebuilds the type grid from `_columns`, with every row reset to Text and its format cell
        /// greyed out and cleared.
        /// </summary>
        private void PopulateTypeGrid()
        {
            _types = new CsvColumnType[_columns.Count];
            _gridTypes.Rows.Clear();
            for (int i = 0; i < _columns.Count; i++)
            {
                int r = _gridTypes.Rows.Add();
                _gridTypes.Rows[r].Cells[0].Value = _columns[i];
                _gridTypes.Rows[r].Cells[1].Value = "Text"; // default
                _types[i] = CsvColumnType.Text;
                SyncDateFormatCell(r);
            }
        }

        private void CaptureTypesAndShowStep2()
        {
            // `EndEdit` commits an edit that is still open, such as a typed format, before the
            // grid's values are read.
            _gridTypes.EndEdit();
            int n = _columns.Count;
            if (_types == null || _types.Length != n) _types = new CsvColumnType[n];
            _colDateFmt = new string[n];
            // Non-date columns get null. For a Date column, "Auto" or a blank cell also gives
            // null, which selects the stage analysis counts later.
            for (int i = 0; i < n; i++) // read the per-column date format from the grid
                _colDateFmt[i] = _types[i] == CsvColumnType.Date ? ResolveColumnFormat(_gridTypes.Rows[i].Cells[2].Value as string) : null;

            // Per-column date-failure analysis: one query returns the failure count for every date column
            // with an explicit format, at that format.
            _dateFmtFail.Clear();
            // `dateIdx` maps each position in the query result back to a column index. For
            // example, Date columns at 1 and 4 give result index 0 for column 1 and index 1 for
            // column 4.
            var dateIdx = new List<int>();
            var dateCols = new List<(string col, string fmt)>();
            for (int i = 0; i < n; i++)
                if (_types[i] == CsvColumnType.Date && _colDateFmt[i] != null) { dateIdx.Add(i); dateCols.Add((_columns[i], _colDateFmt[i])); }
            // Only Date columns with an explicit format are queried again. Auto columns keep the
            // counts from `RunAnalysis`.
            if (dateCols.Count > 0)
            {
                string[][] r;
                string analysisError;
                // On failure the wizard stays on Step 1 with the error shown, and the impact grid
                // is not touched.
                if (!RunQuery(CsvTypeLoadHelper.BuildPerColumnDateFailureSql(dateCols), out r, out analysisError) || r.Length < 2)
                {
                    SetError(analysisError ?? "Could not analyse the date format(s).");
                    return;
                }
                for (int k = 0; k < dateCols.Count; k++)
                    _dateFmtFail[dateIdx[k]] = ParseLong(r[1], k);
            }

            _gridImpact.Rows.Clear();
            for (int i = 0; i < n; i++)
            {
                string typeLabel;
                long cna = CnaFor(i, out typeLabel);
                int row = _gridImpact.Rows.Add(new object[] { _columns[i], typeLabel, _ona[i].ToString(), cna.ToString() });
                // Columns that would gain NA values are shown in red in the CNA column.
                if (cna > 0) _gridImpact.Rows[row].Cells[3].Style.ForeColor = Color.FromArgb(192, 57, 43);
            }
            ShowStep2();
        }

        // Conversion-NA failure count for column i given its chosen type: TEXT → 0, NUMBER → to-Number,
        // DATE → the per-column count for an explicit format, otherwise to-Timestamp or to-Date from the
        // stage analysis.
        private readonly Dictionary<int, long> _dateFmtFail = new Dictionary<int, long>();
        /// <summary>
        /// For an Auto date, the column counts as a timestamp only when it fails less often as a
        /// timestamp than as a date. For example, to-Date 40 and to-Timestamp 5 give "Date
        /// (timestamp)" with a count of 5, while equal counts give plain "Date". An explicit format
        /// with no recorded count returns 0.
        /// </summary>
        private long CnaFor(int i, out string typeLabel)
        {
            switch (_types[i])
            {
                case CsvColumnType.Number: typeLabel = "Number"; return _cnum[i];
                case CsvColumnType.Date:
                {
                    string fmt = _colDateFmt?[i];
                    if (fmt != null) // explicit per-column format from the picker
                    {
                        typeLabel = CsvTypeLoadHelper.FormatHasTime(fmt) ? "Date (timestamp)" : "Date";
                        long f; return _dateFmtFail.TryGetValue(i, out f) ? f : 0L;
                    }
                    // Auto: native defaults to ISO yyyy-MM-dd; a column with real timestamps fails as to-Date.
                    bool withTs = _cts[i] < _cdate[i];
                    typeLabel = withTs ? "Date (timestamp)" : "Date";
                    return withTs ? _cts[i] : _cdate[i];
                }
                default: typeLabel = "Text"; return 0L;
            }
        }

        // A date column is a TIMESTAMP when its chosen format has a time component; for "Auto" when it
        // fails less often as a timestamp than as a date.
        private bool DateAsTimestamp(int i)
        {
            string fmt = _colDateFmt?[i];
            // This uses the same rule as `CnaFor`, so the type shown in Step 2 and the type
            // persisted always agree.
            if (fmt == null) return _cts[i] < _cdate[i];
            return CsvTypeLoadHelper.FormatHasTime(fmt);
        }

        // One column: the picker value → its native format token. "Auto" and blank → null (ISO default);
        // a custom value the user typed is used as is.
        private static string ResolveColumnFormat(string cellText)
        {
            string t = cellText?.Trim();
            if (string.IsNullOrEmpty(t)) return null; // blank → Auto/ISO
            // Matches preset labels exactly, case included. The Auto preset's token is null, so
            // choosing Auto also returns null.
            foreach (var d in DateFormatPresets)
                if (string.Equals(d.Label, t, StringComparison.Ordinal)) return d.Token; // preset label → token
            return t; // custom token typed by the user
        }

        private static CsvColumnType ParseType(string s)
        {
            // A null or unknown label falls back to Text, so a cell that was never set loads as
            // text.
            switch (s)
            {
                case "Number": return CsvColumnType.Number;
                case "Date":   return CsvColumnType.Date;
                default:       return CsvColumnType.Text;
            }
        }

        /// <summary>
        /// With `allText` the chosen types are ignored and every column is written as text.
        /// Otherwise the per-column types, date formats and timestamp flags are sent, after a
        /// confirmation that lists every column with conversion failures. Returning at either
        /// prompt leaves the wizard on Step 2 with the stage intact.
        /// </summary>
        private async void Persist(bool allText)
        {
            SetError("");
            string finalTable = _txtTableName.Text.Trim();
            // The check runs against the target handle. When it fails, the table is treated as
            // missing and no prompt appears.
            if (TableExists(finalTable))
            {
                var ow = MessageBox.Show("Table '" + finalTable + "' already exists. Overwrite it?", "Overwrite table",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (ow != DialogResult.Yes) return;
            }

            List<(string name, CsvColumnType type, string dateFormat, bool isTimestamp)> cols;
            if (allText)
            {
                // Each column becomes Text with no date format and no timestamp flag.
                cols = _columns.Select(c => (c, CsvColumnType.Text, (string)null, false)).ToList();
            }
            else
            {
                // Persist the typed merge. Warn (listing the columns) about any NA-bound failures.
                cols = new List<(string, CsvColumnType, string, bool)>();
                var typedNotes = new List<string>();
                for (int i = 0; i < _columns.Count; i++)
                {
                    string fmt = _types[i] == CsvColumnType.Date ? _colDateFmt?[i] : null; // per-column format
                    bool ts = _types[i] == CsvColumnType.Date && DateAsTimestamp(i);       // format has a time → TIMESTAMP
                    cols.Add((_columns[i], _types[i], fmt, ts));
                    // `CnaFor` supplies the same counts shown in the impact grid. The message
                    // names the type by its enum name, such as `Date`, rather than by the grid
                    // label.
                    long cf = CnaFor(i, out _);
                    if (cf > 0) typedNotes.Add(string.Format("  • {0} ({1}): {2} value(s)", _columns[i], _types[i], cf));
                }
                if (typedNotes.Count > 0)
                {
                    var ok = MessageBox.Show("The following values cannot be converted and will be stored as NA:\n\n" + string.Join("\n", typedNotes) + "\n\nProceed and store these as NA?",
                        "Confirm conversion impact", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (ok != DialogResult.OK) return;
                }
            }

            SetBusy(true);
            // Stays null for a DuckDB target, so the MySQL inserter has nothing to report to and
            // the bar keeps its marquee style.
            Action<int> report = null;
            if (_targetIsMySql)
            {
                // MySQL: drive a determinate progress bar + "Saving… N%" during the batched row insert.
                // The DuckDB path is one native call, so it stays indeterminate.
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Maximum = 100;
                _progress.Value = 0;
                _lblStatus.ForeColor = Color.DimGray;
                _lblStatus.Text = $"Saving… 0%";
                report = v =>
                {
                    int pct = Math.Max(0, Math.Min(100, v));
                    // Called from the worker thread; marshal the UI update with BeginInvoke.
                    try { if (_progress.IsHandleCreated) _progress.BeginInvoke(new MethodInvoker(() => { _progress.Value = pct; _lblStatus.ForeColor = Color.DimGray; _lblStatus.Text = $"Saving… {pct}%"; })); } catch { }
                };
            }
            else { _lblStatus.ForeColor = Color.DimGray; _lblStatus.Text = "Saving…"; }

            string error = null;
            // The persist runs on a worker thread and writes its message into `error` through the
            // closure. That value is read only after the await, back on the UI thread.
            bool persisted = await Task.Run(() =>
            {
                try
                {
                    if (_targetIsMySql)
                    {
                        // On failure the stage tables are left in place, and `_staged` is still
                        // true, so `CleanupStage` drops them on Cancel or on close.
                        if (!PersistToMySql(finalTable, cols, allText, report, out error)) return false;
                        string ignore;
                        RunDdl(CsvTypeLoadHelper.BuildDropStageSql(), out ignore);
                        if (!allText) RunDdl(CsvTypeLoadHelper.BuildDropTableSql(TypedTable), out ignore);
                        _staged = false;
                        return true;
                    }

                    // The overwrite was confirmed earlier, so an existing table is dropped here
                    // before the new one is created.
                    if (TableExists(finalTable) && !RunDdl(CsvTypeLoadHelper.BuildDropTableSql(finalTable), out error))
                        return false;

                    // Keep-all-as-Text renames the stage table itself into the final table, so
                    // nothing is copied and no stage remains to drop. The typed path builds a new
                    // table with CTAS and then drops the stage.
                    string sql = allText
                        ? CsvTypeLoadHelper.BuildRenameStageSql(finalTable)
                        : CsvTypeLoadHelper.BuildCtasSql(finalTable, cols);
                    if (!RunDdl(sql, out error)) return false;

                    if (!allText)
                    {
                        string ignore;
                        RunDdl(CsvTypeLoadHelper.BuildDropStageSql(), out ignore);
                    }
                    _staged = false;
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            });
            // Keeps the report delegate reachable until the worker has finished using it.
            GC.KeepAlive(report);
            SetBusy(false);
            ResetProgress();
            if (!persisted) { SetError("Persist failed: " + error); return; }

            // Closing raises `FormClosing`. Because `_staged` is now false, only a scratch file,
            // if one is in use, is deleted.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ResetProgress() { _progress.Value = 0; _progress.Style = ProgressBarStyle.Marquee; _lblStatus.Text = string.Empty; }

        // MySQL persist: CREATE the final table with real datatypes, then read the rows back from the
        // DuckDB stage and batch-INSERT them. allText=true loads the stage table (everything TEXT) as-is;
        // otherwise insert from a DuckDB CTAS merge.
        private bool PersistToMySql(string finalTable, List<(string name, CsvColumnType type, string dateFormat, bool isTimestamp)> cols, bool allText, Action<int> report, out string error)
        {
            // Builds the rows to insert in DuckDB first: the raw stage when everything is text,
            // otherwise a fresh typed CTAS copy. The MySQL table is then recreated from the column
            // specs and filled from that copy.
            error = null;
            string sourceTable;
            if (allText) sourceTable = CsvTypeLoadHelper.StageTable;
            else
            {
                string ignore;
                // Removes a typed table left by an earlier failed attempt, so the CTAS can create
                // it again.
                RunDdl(CsvTypeLoadHelper.BuildDropTableSql(TypedTable), out ignore);
                if (!RunDdl(CsvTypeLoadHelper.BuildCtasSql(TypedTable, cols), out error)) return false;
                sourceTable = TypedTable;
            }

            var colSpecs = cols.Select(c => (c.name, c.type, c.isTimestamp)).ToList();
            // The MySQL table is dropped and recreated on every persist, so the target always
            // matches the current column specs.
            if (!RunDdlOn(_targetHandle, "DROP TABLE IF EXISTS " + MySqlLoadHelper.Quote(finalTable), out error)) return false;
            if (!RunDdlOn(_targetHandle, MySqlLoadHelper.BuildCreateTableSql(finalTable, colSpecs), out error)) return false;

            string[][] dataRows;
            // Reads the whole source table into memory at once, with the header row first.
            if (!RunQuery("SELECT * FROM " + CsvTypeLoadHelper.Quote(sourceTable), out dataRows, out error)) return false;
            if (dataRows.Length <= 1) return true; // header only - empty but valid table

            var names = cols.Select(c => c.name).ToList();
            // With `allText` every value is formatted as text for the INSERT, whatever type was
            // chosen in the grid.
            var types = cols.Select(c => allText ? CsvColumnType.Text : c.type).ToList();
            int total = dataRows.Length - 1;
            var batch = new List<string[]>(500);
            int inserted = 0;
            // Sends rows in batches of 500 and reports progress after each full batch. For
            // example, 1,234 rows send 500 (40%), then 500 (81%), then the last 234, and the final
            // report is 100.
            for (int r = 1; r < dataRows.Length; r++)
            {
                batch.Add(dataRows[r]);
                if (batch.Count >= 500)
                {
                    if (!RunDdlOn(_targetHandle, MySqlLoadHelper.BuildInsertBatchSql(finalTable, names, types, batch), out error)) return false;
                    inserted += batch.Count; batch.Clear();
                    if (report != null) report((int)(100.0 * inserted / total));
                }
            }
            if (batch.Count > 0)
            {
                if (!RunDdlOn(_targetHandle, MySqlLoadHelper.BuildInsertBatchSql(finalTable, names, types, batch), out error)) return false;
                inserted += batch.Count;
            }
            if (report != null) report(100);
            return true;
        }

        // Query on the stage handle; rows[0] is the header row.
        private bool RunQuery(string sql, out string[][] rows, out string error)
        {
            return RunQueryOn(_stageHandle, sql, out rows, out error);
        }

        /// <summary>
        /// The native call returns a row-major block of `rowCount × colCount` UTF-8 string
        /// pointers, with row 0 as the header. The block and any error string are freed in
        /// `finally` on every path, and a null cell becomes an empty string.
        /// </summary>
        private bool RunQueryOn(IntPtr handle, string sql, out string[][] rows, out string error)
        {
            rows = Array.Empty<string[]>(); error = null;
            IntPtr dataPtr, errs;
            int rowCount, colCount, ret;
            ret = DataExecuteReference.get_table_data_api(handle, sql, out dataPtr, out rowCount, out colCount, out errs);
            try
            {
                if (ret != 0 || dataPtr == IntPtr.Zero)
                {
                    error = errs != IntPtr.Zero ? NativeString.Utf8(errs) : string.Format("query failed ({0})", ret);
                    return false;
                }
                // For example, 3 rows by 2 columns gives 6 pointers, and the cell at row 2, column
                // 1 is at index 2×2+1 = 5.
                int total = rowCount * colCount;
                IntPtr[] ptrs = new IntPtr[total];
                Marshal.Copy(dataPtr, ptrs, 0, total);
                rows = new string[rowCount][];
                for (int r = 0; r < rowCount; r++)
                {
                    rows[r] = new string[colCount];
                    for (int c = 0; c < colCount; c++)
                        rows[r][c] = NativeString.Utf8(ptrs[r * colCount + c]) ?? "";
                }
                return true;
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) DataExecuteReference.free_table(dataPtr, rowCount, colCount);
                if (errs != IntPtr.Zero) DataExecuteReference.free_string(errs);
            }
        }

        // DDL executed on the STAGE handle. Failures are logged and returned to the caller.
        private bool RunDdl(string sql, out string error)
        {
            return RunDdlOn(_stageHandle, sql, out error);
        }

        /// <summary>
        /// Runs one statement through the native DDL entry point. The native error string is freed
        /// on both the success and the failure path, and failures are logged together with the SQL.
        /// </summary>
        private bool RunDdlOn(IntPtr handle, string sql, out string error)
        {
            error = null;
            int ret;
            IntPtr errPtr;
            ret = DataExecuteReference.create_table_sql_api(handle, sql, out errPtr);
            if (ret != 0)
            {
                error = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) : string.Format("native returned {0}", ret);
                if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
                NativeLogger.Error("LoadCsvTypedWizardForm: DDL failed — " + error + "\nSQL: " + sql);
                return false;
            }
            if (errPtr != IntPtr.Zero) DataExecuteReference.free_string(errPtr);
            return true;
        }

        // Target-handle existence check via information_schema.
        private bool TableExists(string table)
        {
            // Doubles single quotes for the SQL string literal, so a name like a'b becomes a''b.
            string safe = (table ?? "").Replace("'", "''");
            // On MySQL information_schema spans every database on the server, so the match is
            // kept to the connected one.
            string sql = "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = '" + safe + "'"
                       + (_targetIsMySql ? " AND table_schema = DATABASE()" : "");
            string[][] rows; string error;
            // Any query failure or missing result row counts as "not found".
            if (!RunQueryOn(_targetHandle, sql, out rows, out error) || rows.Length < 2) return false;
            long cnt;
            return long.TryParse(rows[1][0], out cnt) && cnt > 0;
        }

        // Drop our stage artifacts (called on Cancel, on close and when staging analysis fails). A DuckDB
        // scratch file, if one was used, is deleted.
        private void CleanupStage()
        {
            // Drops the stage only if a load was attempted and not yet consumed. The typed table
            // exists only on the MySQL path, so it is dropped only for a MySQL target.
            if (_staged && _stageHandle != IntPtr.Zero)
            {
                string ignore;
                RunDdl(CsvTypeLoadHelper.BuildDropStageSql(), out ignore);
                if (_targetIsMySql) RunDdl(CsvTypeLoadHelper.BuildDropTableSql(TypedTable), out ignore);
                _staged = false;
            }
            if (_scratchPath != null)
            {
                try { File.Delete(_scratchPath); } catch { }
                // DuckDB can leave a .wal file next to the database file, so that file is removed
                // too. Failures to delete are ignored.
                try { File.Delete(_scratchPath + ".wal"); } catch { }
                _scratchPath = null;
            }
        }

        // ---------------------------------------------------------------- helpers

        private static void BindGrid(DataGridView grid, string[][] rows)
        {
            // Uses `rows[0]` as the column headers and every later row as data. An empty result
            // leaves the grid blank.
            grid.Columns.Clear();
            grid.Rows.Clear();
            if (rows.Length == 0) return;
            for (int c = 0; c < rows[0].Length; c++)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = rows[0][c] });
            for (int r = 1; r < rows.Length; r++)
                grid.Rows.Add(rows[r].Cast<object>().ToArray());
        }

        private void SetBusy(bool busy)
        {
            _progress.Visible = busy;
            // All five buttons are disabled together while busy, so no second load or persist can
            // start, and Cancel cannot drop the stage mid-operation.
            _btnNext.Enabled = _btnBack.Enabled = _btnPersist.Enabled = _btnAllText.Enabled = _btnCancel.Enabled = !busy;
        }

        // Surface a failure in the always-visible status label (red text) so the user sees
        // why nothing happened without opening the log.
        private void SetError(string msg)
        {
            // Always switches the label back to red, because the progress code turns it grey.
            // Passing an empty string clears the label.
            _lblStatus.ForeColor = Color.FromArgb(192, 57, 43);
            _lblStatus.Text = msg ?? "";
        }
    }
}
