/*
 * Lists the databases recorded in the catalog, one grid row per catalog entry. ReloadDatabaseList
 * calls LoadItems, which opens the catalog, reads its rows, connects each database and asks the
 * native core for its table and size metadata. The resulting _items list is added to the grid in
 * the same order, so a row index picks the matching item. The buttons pass either the selected
 * item or the catalog handle from the last reload to the dialogs, and Load data refreshes the list
 * once its dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using gardeto.addin.Helpers;
using gardeto.addin.Interop;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// Admin console: the catalog's databases, Manage Connections, loading files into the selected
    /// database, and the setup table.
    /// </summary>
    public class DatabaseManagerForm : Form
    {
        private DataGridView _grid;
        private Label _lblStatus;
        /// <summary>
        /// This is the catalog connection from the most recent reload, handed to
        /// ConnectionManagerDialog. It stays zero when the catalog could not be opened.
        /// </summary>
        private IntPtr _catalogHandle;
        /// <summary>
        /// This list is kept parallel to the grid rows; Selected indexes it by row number.
        /// </summary>
        private List<DatabaseItem> _items = new List<DatabaseItem>();

        public DatabaseManagerForm()
        {
            BuildUI();
            ReloadDatabaseList();
        }

        private void BuildUI()
        {
            Text = "Admin Console";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 700);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var title = new Label
            {
                Text = "Databases",
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(44, 62, 80),
                TextAlign = ContentAlignment.MiddleLeft
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            // FillWeight sets relative widths. Tables gets the widest share because it lists every
            // table with its row count.
            foreach (var (header, weight) in new[] { ("Name", 15), ("Engine", 8), ("Tables", 32), ("Size", 8), ("Location", 25), ("Created", 12) })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight });

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(12, 8, 12, 8), FlowDirection = FlowDirection.LeftToRight };
            buttons.Controls.Add(MakeButton("Refresh", (s, e) => ReloadDatabaseList()));
            buttons.Controls.Add(MakeButton("Manage Connections", (s, e) => ManageConnections()));
            buttons.Controls.Add(MakeButton("Load data…", (s, e) => LoadData()));
            buttons.Controls.Add(MakeButton("Setup Table", (s, e) => OpenSetupTable()));

            _lblStatus = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(16, 0, 0, 0), ForeColor = Color.FromArgb(192, 57, 43) };

            // Docked controls lay out from the last added to the first. The buttons take the
            // bottom edge, the status label sits above them, the title takes the top, and the
            // grid, added first, fills what is left.
            Controls.Add(_grid);
            Controls.Add(title);
            Controls.Add(_lblStatus);
            Controls.Add(buttons);
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var b = new Button
            {
                Text = text,
                Width = 170,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(41, 128, 185),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            return b;
        }

        /// <summary>Reads the catalog again and connects each database to show its tables and size.</summary>
        public void ReloadDatabaseList()
        {
            _lblStatus.Text = string.Empty;
            // Each reload replaces _catalogHandle and _items. On a catalog error the list is
            // empty, so the grid ends up cleared.
            _items = LoadItems(out _catalogHandle, out string error);
            if (error != null) _lblStatus.Text = error;
            _grid.Rows.Clear();
            foreach (var item in _items)
                _grid.Rows.Add(item.Name, item.Engine, item.Tables, item.Size, item.Location, item.CreatedDateTime);
        }

        internal static List<DatabaseItem> LoadItems(out IntPtr catalogHandle, out string error)
        {
            var items = new List<DatabaseItem>();
            error = null;
            catalogHandle = IntPtr.Zero;
            // If the catalog database cannot be opened, an empty list is returned with the error
            // and no database is contacted.
            var cfg = DataExecuteReference.CreateDatabaseConnectionApi("duckdb", new DBPathHelper().GetInDiskDBPath("SYSTEM_CONFIGURATIONS"));
            if (!cfg.Success) { error = "Catalog unavailable: " + cfg.Error; return items; }
            catalogHandle = cfg.NativeHandle;

            // CatalogRows opens the catalog on its own and skips the header row. Each row is name,
            // engine, location, creation time.
            foreach (var row in DatabaseConnectionHelper.CatalogRows())
            {
                var item = new DatabaseItem { Name = row[0], Engine = row[1], Location = row[2], CreatedDateTime = row[3] };
                // EngineOf maps "MySQL" to mysql and every other engine name to duckdb.
                var conn = DataExecuteReference.CreateDatabaseConnectionApi(DatabaseConnectionHelper.EngineOf(item.Engine), item.Location);
                // Metadata is requested only after a successful connect, using the ref string the
                // native core returned.
                var meta = conn.Success ? SystemConfigurationsReference.GetDatabaseMetadataByRef(conn.Result) : null;
                if (conn.Success) { item.DbRef = conn.Result; item.NativeHandle = conn.NativeHandle; }
                // This gives, for example, "sales (120 rows), stock (8 rows)". A failed connect
                // shows "(unavailable: <error>)". A connect that worked but returned no metadata
                // shows "(unavailable: no metadata)", because a successful result carries no
                // Error.
                item.Tables = meta == null ? "(unavailable: " + (conn.Error ?? "no metadata") + ")"
                    : string.Join(", ", meta.Tables.Select(t => $"{t.Name} ({t.RowCount} rows)"));
                item.Size = meta == null ? "" : FormatSize(meta.FileSizeBytes);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// For example, 1,536 bytes gives "1.5 KB" and 3,145,728 bytes gives "3.0 MB". The MB
        /// threshold is 1 &lt;&lt; 20, which is 1,048,576 bytes.
        /// </summary>
        private static string FormatSize(long bytes) =>
            bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):0.0} MB" : bytes >= 1 << 10 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes} B";

        private DatabaseItem Selected()
        {
            // With no current row the index is -1, which falls outside the range check and yields
            // null.
            int row = _grid.CurrentRow?.Index ?? -1;
            return row >= 0 && row < _items.Count ? _items[row] : null;
        }

        private void ManageConnections()
        {
            using (var dlg = new ConnectionManagerDialog(_catalogHandle))
                dlg.ShowDialog(this);
        }

        private void LoadData()
        {
            var item = Selected();
            // A zero handle means the database failed to connect at the last reload.
            if (item == null || item.NativeHandle == IntPtr.Zero) { _lblStatus.Text = "Select a connected database first."; return; }
            using (var dlg = new LoadDataFromFileDialog(item))
                dlg.ShowDialog(this);
            // The list is reloaded so that newly loaded tables, row counts and sizes appear.
            ReloadDatabaseList();
        }

        private void OpenSetupTable()
        {
            using (var setup = new SetupTable())
            {
                // This opens the catalog's load_setup table for editing.
                setup.LoadExistingTable("db://SYSTEM_CONFIGURATIONS", "load_setup");
                setup.ShowDialog(this);
            }
        }
    }
}
