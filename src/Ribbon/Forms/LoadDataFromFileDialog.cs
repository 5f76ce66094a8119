/*
 * Loads a chosen file into a table of the database item handed to the constructor. The user picks
 * a file type, browses to a file, picks a sheet for .xlsx and names the table. Load then passes
 * the item's DbRef to the native load_txt_data or load_csv_data and shows the message it returns,
 * while the datatypes button hands the same item and mode to LoadCsvTypedWizardForm. For .xlsx,
 * XlsxToTempCsv first turns the chosen sheet into a temporary UTF-8 CSV through the Excel
 * application object, and Load deletes that file when it is done.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using gardeto.addin.Helpers;
using gardeto.addin.Interop;
using Excel = Microsoft.Office.Interop.Excel;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// Loads a CSV, TXT or XLSX file into a table of the selected database. An .xlsx sheet is read
    /// through Excel and written to a temporary CSV first.
    /// </summary>
    public class LoadDataFromFileDialog : Form
    {
        /// <summary>
        /// The order must match the combo items CSV, TXT, XLSX, because Mode casts SelectedIndex
        /// straight to this enum; a new item needs a new member in the same position.
        /// </summary>
        public enum FileMode { Csv, Txt, Xlsx }

        /// <summary>
        /// Supplies the caption, engine, DbRef and NativeHandle; it is read but never replaced.
        /// </summary>
        private readonly DatabaseItem _target;
        private ComboBox _cmbKind, _cmbSheet;
        private TextBox _txtFile, _txtTable;
        private Label _lblStatus;

        internal LoadDataFromFileDialog(DatabaseItem target)
        {
            _target = target;
            BuildUI();
        }

        /// <summary>
        /// SelectedIndex is -1 while nothing is selected, and Math.Max turns that into 0, so Mode
        /// falls back to Csv.
        /// </summary>
        private FileMode Mode => (FileMode)Math.Max(0, _cmbKind.SelectedIndex);
        /// <summary>
        /// The engine text is normalized by EngineOf before the comparison; the result only goes to
        /// the typed wizard.
        /// </summary>
        private bool TargetIsMySql => DatabaseConnectionHelper.EngineOf(_target.Engine) == "mysql";

        private void BuildUI()
        {
            Text = "Load data into " + _target.Name;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            Size = new Size(860, 380);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 7, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            // There are six fixed 42-pixel rows for the database, type, file, sheet, table and
            // buttons, and the seventh row (status) takes the rest of the height.
            for (int i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(Caption("Database"), 0, 0);
            layout.Controls.Add(new TextBox { Text = $"{_target.Name} ({_target.Engine})", ReadOnly = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 4, 6) }, 1, 0);
            layout.Controls.Add(Caption("File type"), 0, 1);
            _cmbKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 4, 6) };
            _cmbKind.Items.AddRange(new object[] { "CSV", "TXT", "XLSX" });
            _cmbKind.SelectedIndex = 0;
            // A path picked under one type would otherwise be sent to the loader of another, so a
            // type change clears the file and the sheet list; the sheet box is enabled only for
            // XLSX.
            _cmbKind.SelectedIndexChanged += (s, e) => { _txtFile.Text = ""; _cmbSheet.Items.Clear(); _cmbSheet.Enabled = Mode == FileMode.Xlsx; };
            layout.Controls.Add(_cmbKind, 1, 1);
            layout.Controls.Add(Caption("File"), 0, 2);
            _txtFile = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Margin = new Padding(0, 8, 4, 6) };
            layout.Controls.Add(_txtFile, 1, 2);
            layout.Controls.Add(MakeButton("Browse…", BtnBrowse_Click), 2, 2);
            layout.Controls.Add(Caption("Sheet"), 0, 3);
            _cmbSheet = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Enabled = false, Margin = new Padding(0, 8, 4, 6) };
            layout.Controls.Add(_cmbSheet, 1, 3);
            layout.Controls.Add(Caption("Table name"), 0, 4);
            _txtTable = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 4, 6) };
            layout.Controls.Add(_txtTable, 1, 4);

            // RightToLeft puts the first control added at the right edge, so from left to right
            // the buttons read Load, Load with datatypes…, Close.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = MakeButton("Close", (s, e) => Close());
            buttons.Controls.Add(close);
            buttons.Controls.Add(MakeButton("Load with datatypes…", BtnTyped_Click, 190));
            buttons.Controls.Add(MakeButton("Load", BtnLoad_Click));
            layout.Controls.Add(buttons, 0, 5);
            layout.SetColumnSpan(buttons, 3);

            _lblStatus = new Label { Dock = DockStyle.Fill };
            layout.Controls.Add(_lblStatus, 0, 6);
            layout.SetColumnSpan(_lblStatus, 3);
            Controls.Add(layout);
            // Esc presses Close.
            CancelButton = close;
        }

        private static Label Caption(string text) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(44, 62, 80)
        };

        private static Button MakeButton(string text, EventHandler click, int width = 120)
        {
            var b = new Button { Text = text, Width = width, Height = 32, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(41, 128, 185), Margin = new Padding(6, 4, 0, 0) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            return b;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            // The filter follows the current Mode, and each choice also offers All files.
            string filter = Mode == FileMode.Xlsx ? "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*"
                : Mode == FileMode.Txt ? "Text files (*.txt)|*.txt|All files (*.*)|*.*" : "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            using (var dlg = new OpenFileDialog { Filter = filter })
            {
                // A cancelled dialog leaves the file, table name and sheets as they were.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _txtFile.Text = dlg.FileName;
                // The table name is filled only while blank, so a typed name survives another
                // browse; C:\data\sales.csv gives "sales".
                if (_txtTable.Text.Trim().Length == 0) _txtTable.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
                if (Mode == FileMode.Xlsx) ShowSheets(dlg.FileName);
            }
        }

        private void ShowSheets(string path)
        {
            // Cleared first, so a workbook that cannot be read leaves an empty sheet list.
            _cmbSheet.Items.Clear();
            try
            {
                // The positional arguments are UpdateLinks false and ReadOnly true.
                var wb = ((Excel.Application)ExcelDnaUtil.Application).Workbooks.Open(path, false, true);
                foreach (Excel.Worksheet ws in wb.Worksheets) _cmbSheet.Items.Add(ws.Name);
                // Closed without saving; only the sheet names are kept.
                wb.Close(false);
                if (_cmbSheet.Items.Count > 0) _cmbSheet.SelectedIndex = 0;
            }
            catch (Exception ex) { SetStatus("Cannot read the workbook: " + ex.Message, true); }
        }

        /// <summary>Loads the file as it is (every column text) into the table.</summary>
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            string table = _txtTable.Text.Trim(), file = _txtFile.Text;
            // The file must still exist on disk at load time, not only have been chosen.
            if (table.Length == 0 || !File.Exists(file)) { SetStatus("Choose a file and a table name.", true); return; }
            string tempCsv = null;
            UseWaitCursor = true;
            try
            {
                // With no sheet selected, the empty name makes XlsxToTempCsv take the first sheet.
                if (Mode == FileMode.Xlsx) tempCsv = XlsxToTempCsv(file, _cmbSheet.SelectedItem as string ?? "");
                // TXT goes to load_txt_data with the original file; CSV and XLSX both go to
                // load_csv_data, XLSX with the temporary CSV instead of the workbook.
                IntPtr res = Mode == FileMode.Txt
                    ? DataExecuteReference.load_txt_data(_target.DbRef, table, file)
                    : DataExecuteReference.load_csv_data(_target.DbRef, table, tempCsv ?? file);
                // The native reply is decoded before it is freed; a null pointer or undecodable
                // text becomes "-1", which, like any reply starting with "Error" in any case, is
                // shown as an error.
                string message = NativeString.Utf8(res) ?? "-1";
                if (res != IntPtr.Zero) DataExecuteReference.free_string(res);
                SetStatus(message, message == "-1" || message.StartsWith("Error", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { SetStatus("Load failed: " + ex.Message, true); }
            finally
            {
                UseWaitCursor = false;
                // Runs on success and on failure; a failed delete is ignored and the file stays in
                // the temp folder.
                if (tempCsv != null) { try { File.Delete(tempCsv); } catch { } }
            }
        }

        private void BtnTyped_Click(object sender, EventArgs e)
        {
            // The status changes only when the wizard closes with OK.
            using (var wizard = new LoadCsvTypedWizardForm(_target.Name, _target.DbRef, _target.NativeHandle, TargetIsMySql, Mode))
                if (wizard.ShowDialog(this) == DialogResult.OK) SetStatus("Table saved.", false);
        }

        private void SetStatus(string text, bool error)
        {
            _lblStatus.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.FromArgb(39, 174, 96);
            _lblStatus.Text = text;
        }

        /// <summary>
        /// Opens the workbook read-only through Excel, writes the used range of the named sheet (the
        /// first one when blank) to a temporary CSV and closes the workbook. The caller deletes the file.
        /// </summary>
        public static string XlsxToTempCsv(string path, string sheetName)
        {
            // A null application object raises InvalidOperationException before any workbook is
            // opened.
            var app = (Excel.Application)ExcelDnaUtil.Application
                      ?? throw new InvalidOperationException("Excel is not available.");
            // Opened read-only without updating links, outside the try, so a failed Open leaves
            // nothing to close.
            Excel.Workbook wb = app.Workbooks.Open(path, false, true);
            try
            {
                // Worksheets is 1-based, so index 1 is the first sheet; a lookup that yields null
                // or a sheet that is not a Worksheet raises ArgumentException naming the sheet and
                // workbook.
                var ws = (string.IsNullOrWhiteSpace(sheetName) ? wb.Worksheets[1] : wb.Worksheets[sheetName]) as Excel.Worksheet
                         ?? throw new ArgumentException($"Sheet \"{sheetName}\" not found in workbook \"{wb.Name}\".");
                object value = ws.UsedRange.Value2;
                // Value2 is a 1-based object[,] for several cells but a bare value for one cell;
                // wrapping the bare value as a 1×1 array lets one loop serve both, and an empty
                // sheet (null) writes a single empty line.
                var cells = value as object[,] ?? new object[,] { { value } };
                var csv = new StringBuilder();
                // Bounds come from the array, so the same loop walks the 1-based Excel array and
                // the 0-based wrapper.
                for (int r = cells.GetLowerBound(0); r <= cells.GetUpperBound(0); r++)
                {
                    var row = Enumerable.Range(cells.GetLowerBound(1), cells.GetLength(1)).Select(c => CsvField(cells[r, c]));
                    // Every row, the last included, ends with CRLF.
                    csv.Append(string.Join(",", row)).Append("\r\n");
                }
                // The GUID "N" format (32 hex digits, no hyphens) keeps concurrent exports from
                // sharing a file.
                string tempCsv = Path.Combine(Path.GetTempPath(), $"cx_xlsx_{Guid.NewGuid():N}.csv");
                // UTF8Encoding(false) writes no byte-order mark, so the first header name starts
                // with its own text.
                File.WriteAllText(tempCsv, csv.ToString(), new UTF8Encoding(false));
                return tempCsv;
            }
            finally
            {
                wb.Close(false);
            }
        }

        /// <summary>A field is quoted when it holds a comma, quote or line break; quotes are doubled.</summary>
        private static string CsvField(object value)
        {
            // Numbers and other IFormattable values use the invariant culture, so 1234.5 is
            // written as 1234.5 and not 1234,5, which would split into two fields; null gives an
            // empty field.
            string s = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
            // For example He said "hi", ok becomes "He said ""hi"", ok" with the outer quotes
            // added.
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>True when the file holds no line after its header row.</summary>
        public static bool FileHasNoDataRows(string path)
            => File.ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).Take(2).Count() < 2;
    }
}
