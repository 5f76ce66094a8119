/*
 * Shows a modal editor for saved MySQL connections that are stored as rows in a connections table
 * behind a native handle. LoadConnections reads every row whose engine_type is 'mysql', and fills
 * both the list box and a name-to-string map. Selecting a name splits its stored
 * "user:password@host:port" string into the input fields. Save and Delete build SQL text, run it
 * through the same handle, and then reload the list, so the map and the list always mirror the
 * last successful read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using gardeto.addin.Interop;

namespace gardeto.addin.Ribbon.Forms
{
  public class ConnectionManagerDialog : Form
  {
    /// <summary>
    /// Handle passed to every native call, for both the read and the write statements; it is never
    /// replaced after construction.
    /// </summary>
    private readonly IntPtr _sysConfigHandle;
    private ListBox _listConnections;
    private TextBox _txtName;
    private TextBox _txtHost;
    private TextBox _txtPort;
    private TextBox _txtUser;
    private TextBox _txtPassword;
    private Button _btnSave;
    private Button _btnDelete;
    private Button _btnNew;
    private Button _btnClose;
    private Label _lblStatus;

    /// <summary>
    /// Maps each listed name to its stored connection string; it is filled only by LoadConnections
    /// and read by the selection handler. With duplicate names, the later row wins here, while the
    /// list shows both.
    /// </summary>
    private readonly Dictionary<string, string> _connectionMap = new Dictionary<string, string>();

    public ConnectionManagerDialog(IntPtr sysConfigHandle)
    {
      _sysConfigHandle = sysConfigHandle;
      BuildUI();
      // BuildUI must run first, because LoadConnections writes into the list box it creates.
      LoadConnections();
    }

    private void BuildUI()
    {
      Text = "Manage Connections";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      Size = new Size(1200, 840);
      Font = new Font("Segoe UI", 9F);
      BackColor = Color.White;

      var split = new SplitContainer
      {
        Dock = DockStyle.Fill,
        IsSplitterFixed = true,
        BorderStyle = BorderStyle.None,
      };
      // The minimum sizes and splitter distance are applied on Load, after the split container is
      // docked into the 1200-pixel-wide form; 300 + 380 fits within that width.
      Load += (s, e) =>
      {
        split.Panel1MinSize = 300;
        split.Panel2MinSize = 380;
        split.SplitterDistance = 300;
      };

      var leftPanel = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        RowCount = 3,
        ColumnCount = 1,
        Padding = new Padding(16, 16, 8, 16),
        BackColor = Color.FromArgb(245, 247, 250)
      };
      leftPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
      leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

      leftPanel.Controls.Add(new Label
      {
        Text = "SAVED CONNECTIONS",
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 8F, FontStyle.Bold),
        ForeColor = Color.FromArgb(127, 140, 141),
        TextAlign = ContentAlignment.BottomLeft
      }, 0, 0);

      _listConnections = new ListBox
      {
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 10F),
        BorderStyle = BorderStyle.None,
        BackColor = Color.FromArgb(245, 247, 250),
        SelectionMode = SelectionMode.One
      };
      _listConnections.SelectedIndexChanged += ListConnections_SelectedIndexChanged;
      leftPanel.Controls.Add(_listConnections, 0, 1);

      _btnNew = new Button
      {
        Text = "+ New Connection",
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        ForeColor = Color.White,
        BackColor = Color.FromArgb(52, 152, 219),
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 4, 0, 0)
      };
      _btnNew.FlatAppearance.BorderSize = 0;
      _btnNew.Click += BtnNew_Click;
      leftPanel.Controls.Add(_btnNew, 0, 2);

      split.Panel1.Controls.Add(leftPanel);

      // There are 13 rows: title (44), spacer (12), ten 40-pixel rows holding five label/input
      // pairs in rows 2–11, and a percent row (12) that takes the remaining height for status and
      // buttons.
      var rightPanel = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        RowCount = 13,
        ColumnCount = 1,
        Padding = new Padding(28, 16, 28, 16),
        BackColor = Color.White
      };
      rightPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

      int titleRowHeight = 44, fieldRowHeight = 40;
      rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, titleRowHeight));
      rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
      for (int i = 0; i < 10; i++)
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, fieldRowHeight));

      rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

      rightPanel.Controls.Add(new Label
      {
        Text = "Connection Details",
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 12F, FontStyle.Bold),
        ForeColor = Color.FromArgb(44, 62, 80),
        TextAlign = ContentAlignment.MiddleLeft
      }, 0, 0);

      rightPanel.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 1);

      rightPanel.Controls.Add(MakeFieldLabel("Connection Name"), 0, 2);
      _txtName = MakeInput("");
      rightPanel.Controls.Add(_txtName, 0, 3);
      rightPanel.Controls.Add(MakeFieldLabel("Host"), 0, 4);
      _txtHost = MakeInput("localhost");
      rightPanel.Controls.Add(_txtHost, 0, 5);
      rightPanel.Controls.Add(MakeFieldLabel("Port"), 0, 6);
      _txtPort = MakeInput("3306");
      rightPanel.Controls.Add(_txtPort, 0, 7);
      rightPanel.Controls.Add(MakeFieldLabel("Username"), 0, 8);
      _txtUser = MakeInput("");
      rightPanel.Controls.Add(_txtUser, 0, 9);
      rightPanel.Controls.Add(MakeFieldLabel("Password"), 0, 10);
      _txtPassword = MakeInput("");
      _txtPassword.PasswordChar = '●';
      rightPanel.Controls.Add(_txtPassword, 0, 11);

      var bottomPanel = new TableLayoutPanel
      {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 2,
        Padding = new Padding(0, 10, 0, 0)
      };
      bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      bottomPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
      bottomPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

      _lblStatus = new Label
      {
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 8.5F),
        ForeColor = Color.FromArgb(192, 57, 43),
        TextAlign = ContentAlignment.MiddleLeft
      };
      bottomPanel.Controls.Add(_lblStatus, 0, 0);

      // RightToLeft places the first control added on the right, so on screen the buttons read
      // Save, Delete, Close from left to right.
      var btnFlow = new FlowLayoutPanel
      {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.RightToLeft,
        WrapContents = false
      };

      _btnClose = new Button
      {
        Text = "Close",
        Width = 110,
        Height = 38,
        Font = new Font("Segoe UI", 9F),
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        DialogResult = DialogResult.OK
      };
      _btnClose.FlatAppearance.BorderColor = Color.Gainsboro;

      _btnDelete = new Button
      {
        Text = "Delete",
        Width = 110,
        Height = 38,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        ForeColor = Color.White,
        BackColor = Color.FromArgb(192, 57, 43),
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 8, 0)
      };
      _btnDelete.FlatAppearance.BorderSize = 0;
      _btnDelete.Click += BtnDelete_Click;

      _btnSave = new Button
      {
        Text = "Save",
        Width = 110,
        Height = 38,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        ForeColor = Color.White,
        BackColor = Color.FromArgb(39, 174, 96),
        FlatStyle = FlatStyle.Flat,
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 8, 0)
      };
      _btnSave.FlatAppearance.BorderSize = 0;
      _btnSave.Click += BtnSave_Click;

      btnFlow.Controls.Add(_btnClose);
      btnFlow.Controls.Add(_btnDelete);
      btnFlow.Controls.Add(_btnSave);
      bottomPanel.Controls.Add(btnFlow, 0, 1);

      rightPanel.Controls.Add(bottomPanel, 0, 12);

      split.Panel2.Controls.Add(rightPanel);
      Controls.Add(split);
    }

    private static Label MakeFieldLabel(string text) => new Label
    {
      Text = text,
      Dock = DockStyle.Fill,
      Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
      ForeColor = Color.FromArgb(44, 62, 80),
      TextAlign = ContentAlignment.BottomLeft
    };

    private static TextBox MakeInput(string defaultText = "") => new TextBox
    {
      Dock = DockStyle.Fill,
      Font = new Font("Segoe UI", 10F),
      BorderStyle = BorderStyle.FixedSingle,
      Text = defaultText
    };


    private void LoadConnections()
    {
      // Both the map and the list are cleared before the handle check, so a zero handle leaves an
      // empty list rather than stale entries.
      _connectionMap.Clear();
      _listConnections.Items.Clear();

      if (_sysConfigHandle == IntPtr.Zero)
        return;

      const string sql =
        "SELECT connection_name, connection_string FROM connections WHERE engine_type = 'mysql' ORDER BY connection_name";

      // Returns a pointer to a flat table of UTF-8 string pointers, with its row and column
      // counts.
      int rc = DataExecuteReference.get_table_data_api(
        _sysConfigHandle, sql,
        out IntPtr ptr, out int rows, out int cols, out IntPtr errUtf8);

      // Row 0 is never read as an entry, so fewer than two rows means there is nothing to show.
      if (rc != 0 || ptr == IntPtr.Zero || rows <= 1) return;

      // Cells are laid out row-major: cell (r, c) is at r * cols + c. For example, with cols = 2,
      // row 3's name is at index 6 and its string at index 7.
      var arr = new IntPtr[rows * cols];
      System.Runtime.InteropServices.Marshal.Copy(ptr, arr, 0, arr.Length);

      for (int r = 1; r < rows; r++)
      {
        var name = NativeString.Utf8(arr[r * cols + 0]) ?? "";
        var cs = NativeString.Utf8(arr[r * cols + 1]) ?? "";
        // Rows with a blank name are skipped, so the map and the list always hold the same set of
        // names.
        if (string.IsNullOrWhiteSpace(name)) continue;
        _connectionMap[name] = cs;
        _listConnections.Items.Add(name);
      }
    }

    /// <summary>Parses "user:password@host:port" into separate fields.</summary>
    private bool TryParseConnectionString(
      string cs,
      out string user, out string password,
      out string host, out string port)
    {
      // All outputs start empty, so a failed parse returns empty strings rather than partial
      // values.
      user = password = host = port = "";

      var atIdx = cs.LastIndexOf('@');
      var colonIdx = cs.IndexOf(':');
      // The first ':' must come before the last '@'. For example, "bob:pa@ss@db:3307" gives user
      // "bob", password "pa@ss" and host/port "db:3307", while "bob@db:1" is rejected because its
      // only colon follows the '@'.
      if (atIdx < 0 || colonIdx < 0 || colonIdx >= atIdx) return false;

      user = cs.Substring(0, colonIdx);
      password = cs.Substring(colonIdx + 1, atIdx - colonIdx - 1);

      var hostPort = cs.Substring(atIdx + 1);
      var hpColon = hostPort.IndexOf(':');
      // When there is no port after the host, "3306" is filled in, which matches the default in
      // the Port box.
      if (hpColon < 0)
      {
        host = hostPort;
        port = "3306";
      }
      else
      {
        host = hostPort.Substring(0, hpColon);
        port = hostPort.Substring(hpColon + 1);
      }

      return true;
    }

    /// <summary>
    /// Produces the form that TryParseConnectionString reads. The user, host and port are trimmed,
    /// but the password is kept as typed, so spaces at its edges survive the round trip.
    /// </summary>
    private string BuildConnectionString()
      => $"{_txtUser.Text.Trim()}:{_txtPassword.Text}@{_txtHost.Text.Trim()}:{_txtPort.Text.Trim()}";

    // ── events 

    private void ListConnections_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (!(_listConnections.SelectedItem is string selected)) return;
      // Both checks return early, before the name field is touched. This covers a cleared
      // selection, such as after ClearSelected, and a name missing from the map.
      if (!_connectionMap.TryGetValue(selected, out var cs)) return;

      _txtName.Text = selected;

      // When parsing fails, only the name changes, and the other fields keep whatever they held
      // before.
      if (TryParseConnectionString(cs, out var user, out var password, out var host, out var port))
      {
        _txtHost.Text = host;
        _txtPort.Text = port;
        _txtUser.Text = user;
        _txtPassword.Text = password;
      }
      _lblStatus.Text = string.Empty;
    }

    private void BtnNew_Click(object sender, EventArgs e)
    {
      // The selection is cleared first; its change handler then finds no selected item and
      // returns, so it does not overwrite the defaults set below.
      _listConnections.ClearSelected();
      _txtName.Text = "";
      _txtHost.Text = "localhost";
      _txtPort.Text = "3306";
      _txtUser.Text = "";
      _txtPassword.Text = "";
      _lblStatus.Text = string.Empty;
      _txtName.Focus();
    }

    private void BtnSave_Click(object sender, EventArgs e)
    {
      // The status colour is reset to the error red on every attempt, because a previous success
      // left it green.
      _lblStatus.ForeColor = Color.FromArgb(192, 57, 43);
      _lblStatus.Text = string.Empty;

      var name = _txtName.Text.Trim();
      var host = _txtHost.Text.Trim();
      var port = _txtPort.Text.Trim();
      var user = _txtUser.Text.Trim();

      if (string.IsNullOrWhiteSpace(name)) { _lblStatus.Text = "Connection name is required."; return; }
      if (string.IsNullOrWhiteSpace(host)) { _lblStatus.Text = "Host is required."; return; }
      if (string.IsNullOrWhiteSpace(user)) { _lblStatus.Text = "Username is required."; return; }
      // The port must parse as an integer greater than zero. For example, "0", "-5" and "abc" are
      // all rejected.
      if (!int.TryParse(port, out int portNum) || portNum <= 0) { _lblStatus.Text = "Port must be a valid number."; return; }

      var cs = BuildConnectionString();

      // Single quotes are doubled, so each value is written inside one SQL string literal.
      var safeName = name.Replace("'", "''");
      var safeCs = cs.Replace("'", "''");
      // ON CONFLICT on connection_name turns saving an existing name into an update of its
      // engine_type and string rather than a second row.
      var sql = $@"
                INSERT INTO connections (connection_name, engine_type, connection_string)
                VALUES ('{safeName}', 'mysql', '{safeCs}')
                ON CONFLICT(connection_name) DO UPDATE SET
                    engine_type       = excluded.engine_type,
                    connection_string = excluded.connection_string;";

      int rc = DataExecuteReference.create_table_sql_api(_sysConfigHandle, sql, out IntPtr errPtr);
      if (rc != 0)
      {
        // When the native call supplies no error text, the numeric return code is shown instead.
        var err = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) : $"native returned {rc}";
        _lblStatus.Text = $"Save failed: {err}";
        return;
      }

      LoadConnections();

      // After the reload, the saved entry is reselected by name. This refills the fields from the
      // stored string through the selection handler, which clears the status, so the success
      // message is set after it.
      int idx = _listConnections.Items.IndexOf(name);
      if (idx >= 0) _listConnections.SelectedIndex = idx;
      _lblStatus.ForeColor = Color.FromArgb(39, 174, 96);
      _lblStatus.Text = "Saved successfully.";
    }

    private void BtnDelete_Click(object sender, EventArgs e)
    {
      _lblStatus.ForeColor = Color.FromArgb(192, 57, 43);

      // The name comes from the text box, not from the list selection, so a typed name is deleted
      // even when nothing is selected.
      var name = _txtName.Text.Trim();
      if (string.IsNullOrWhiteSpace(name))
      {
        _lblStatus.Text = "Select a connection to delete.";
        return;
      }

      var safeName = name.Replace("'", "''");
      // The engine_type filter limits the delete to 'mysql' rows, the same ones LoadConnections
      // lists.
      var sql = $"DELETE FROM connections WHERE connection_name = '{safeName}' AND engine_type = 'mysql';";

      int rc = DataExecuteReference.create_table_sql_api(_sysConfigHandle, sql, out IntPtr errPtr);
      if (rc != 0)
      {
        var err = errPtr != IntPtr.Zero ? NativeString.Utf8(errPtr) : $"native returned {rc}";
        _lblStatus.Text = $"Delete failed: {err}";
        return;
      }

      // The form is reset to blank defaults before the list is reloaded, so the deleted entry's
      // fields do not stay on screen. The reset clears the status, so it is set afterwards.
      BtnNew_Click(null, EventArgs.Empty);
      LoadConnections();
      _lblStatus.Text = "Deleted.";
    }
  }
}
