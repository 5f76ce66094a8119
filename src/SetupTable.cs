/*
 * Shows a setup table in an editable grid and writes it back through native calls.
 * LoadExistingTable reads every row of load_setup through execute_sql_query_api and takes the
 * first returned row as the column names. It falls back to an empty four-column table when the
 * query fails or returns no data rows. The grid is bound to the shared table field, so user edits
 * land in it directly. Saving serializes that field to JSON and passes it to create_setup_table,
 * so LoadExistingTable must run before Save is clicked.
 */
using ExcelDna.Integration;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using gardeto.addin.Interop;

namespace gardeto.addin
{
    public class SetupTable : Form
    {
        /// <summary>
        /// Null until LoadExistingTable runs; both loader paths replace it and rebind the grid, and
        /// save_Click serializes whatever it holds.
        /// </summary>
        private DataTable table;


        #region init grid

        /// <summary>
        /// Only builds the controls; the grid has no data source until LoadExistingTable is called.
        /// </summary>
        public SetupTable()
        {
            InitializeComponent();
        }

        private void InitializeEmptyTable()
        {
            // These column names become the JSON keys that save_Click writes, so they set the
            // shape of a saved empty table.
            table = new DataTable("EditableTable");
            table.Columns.Add("File Name", typeof(string));
            table.Columns.Add("File Type", typeof(string));
            table.Columns.Add("Run", typeof(bool));
            table.Columns.Add("Sheet", typeof(string));
            BindTableToGrid();
        }

        private void BindTableToGrid()
        {
            dataGridView1.DataSource = table;
            // Lets the user append rows through the grid's blank last line.
            dataGridView1.AllowUserToAddRows = true;
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        #endregion

        #region events

        private void save_Click(object sender, EventArgs e)
        {
            try
            {
                // Each row becomes a dictionary keyed by column name; an empty cell becomes JSON
                // null. Loaded tables type every column as string, while the empty table types Run
                // as bool, so the JSON kind of Run depends on which path built the table.
                var rows = table.Rows.Cast<DataRow>()
                             .Select(row => table.Columns.Cast<DataColumn>()
                                 .ToDictionary(col => col.ColumnName, col => row[col] is DBNull ? null : row[col]))
                             .ToList();

                var json = JsonSerializer.Serialize(rows);

                // Closes only if create_setup_table saved the rows; otherwise the form stays open
                // with the edits and says why.
                if (DataExecuteReference.create_setup_table("load_setup", json) != 0)
                    throw new InvalidOperationException("the setup table could not be written.");
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed: " + ex.Message, "Setup Table", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region loader
        public void LoadExistingTable(string decoratedDbName, string tableName)
        {
            IntPtr errorMsgPtr;
            string sql = "SELECT * FROM load_setup";

            int result = DataExecuteReference.execute_sql_query_api(
            decoratedDbName,
            sql,
            out IntPtr returnedDataPtr,
            out int rowCount,
            out int colCount,
            null,
            out errorMsgPtr);

            // rowCount includes the header row, so a value of 1 means headers only; a failed query
            // and a header-only result both start an empty table.
            if (result != 0 || rowCount <= 1)
            {
                InitializeEmptyTable();
                return;
            }

            // Cells arrive row-major, one string pointer each: with rowCount 3 and colCount 4
            // there are 12 pointers, flat[0..3] hold the headers and data row 2 reads flat[8..11].
            int flatCount = rowCount * colCount;
            IntPtr[] ptrs = new IntPtr[flatCount];
            Marshal.Copy(returnedDataPtr, ptrs, 0, ptrs.Length); // fill ptrs array

            string[] flat = new string[flatCount];

            for (int i = 0; i < ptrs.Length; i++)
            {
                flat[i] = ptrs[i].Utf8();
            }

            var dt = new DataTable(tableName);
            for (int c = 0; c < colCount; c++)
            {
                // Every loaded column is string-typed, whatever type the source column held.
                dt.Columns.Add(flat[c], typeof(string));
            }

            // Starts at 1 to skip the header row, which was already used for the column names.
            for (int r = 1; r < rowCount; r++)
            {
                var row = dt.NewRow();
                for (int c = 0; c < colCount; c++)
                {
                    row[c] = flat[r * colCount + c];
                }
                dt.Rows.Add(row);
            }

            // Swaps in the new table only after it is fully built, so an exception above leaves
            // the previous table and binding in place.
            table = dt;
            BindTableToGrid();

        }

        #endregion

        #region grid build

        private IContainer components;
        private DataGridView dataGridView1;
        private Button save;
        private Label label1;
        private Label setupTableTitle;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            save = new Button();
            label1 = new Label();
            setupTableTitle = new Label();
            ((ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.AccessibleName = "SetupTable";
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Location = new System.Drawing.Point(41, 150);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersWidth = 82;
            dataGridView1.RowTemplate.Height = 33;
            dataGridView1.Size = new System.Drawing.Size(1461, 609);
            dataGridView1.TabIndex = 0;
            // 
            // save
            // 
            save.AccessibleName = "UpdateSetupTable";
            save.Location = new System.Drawing.Point(1363, 42);
            save.Name = "save";
            save.Size = new System.Drawing.Size(139, 45);
            save.TabIndex = 1;
            save.Text = "Save";
            save.UseVisualStyleBackColor = true;
            save.Click += save_Click;
            // 
            // label1
            // 
            label1.Location = new System.Drawing.Point(0, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(100, 23);
            label1.TabIndex = 0;
            // 
            // setupTableTitle
            // 
            setupTableTitle.AutoSize = true;
            setupTableTitle.Font = new Font("Microsoft Sans Serif", 16.125F, FontStyle.Bold, GraphicsUnit.Point, 0);
            setupTableTitle.ForeColor = SystemColors.Highlight;
            setupTableTitle.Location = new System.Drawing.Point(658, 42);
            setupTableTitle.Name = "setupTableTitle";
            setupTableTitle.Size = new System.Drawing.Size(265, 51);
            setupTableTitle.TabIndex = 2;
            setupTableTitle.Text = "Setup Table";
            // 
            // SetupTable
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1545, 795);
            Controls.Add(setupTableTitle);
            Controls.Add(label1);
            Controls.Add(save);
            Controls.Add(dataGridView1);
            Name = "SetupTable";
            Text = "SetupTable";
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

    }
}
