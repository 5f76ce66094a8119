// Excel stand-in host: does Excel's part for the add-in and no more. It reads the .dna beside it,
// loads the add-in assembly named there, runs AutoOpen (AutoClose on exit), builds the ribbon's
// buttons and labels from the CustomUI and calls RibbonController's callbacks by name, and has a
// formula box that calls an [ExcelFunction] by its Name with literal arguments, as Excel-DNA
// passes them. Usage: ExcelHost.exe [workbook.xlsx ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;

namespace ExcelHost
{
    public class HostForm : Form, IRibbonUI
    {
        private readonly List<IExcelAddIn> _addIns = new List<IExcelAddIn>();
        private readonly Dictionary<string, MethodInfo> _functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly List<(Label label, MethodInfo getLabel, RibbonControl control)> _labels = new List<(Label, MethodInfo, RibbonControl)>();
        private object _ribbon;
        private readonly FlowLayoutPanel _ribbonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(245, 246, 250) };
        private readonly TextBox _formula = new TextBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 10F) };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, ColumnHeadersVisible = false };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 24 };

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm(args));
        }

        public HostForm(string[] args)
        {
            Text = "Excel stand-in";
            Size = new Size(1100, 700);
            var bar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 34, ColumnCount = 3 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            var enter = new Button { Text = "Enter", Dock = DockStyle.Fill };
            enter.Click += (s, e) => Evaluate();
            bar.Controls.Add(new Label { Text = "fx", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, 0, 0);
            bar.Controls.Add(_formula, 1, 0);
            bar.Controls.Add(enter, 2, 0);
            AcceptButton = enter;
            Controls.Add(_grid);
            Controls.Add(bar);
            Controls.Add(_ribbonPanel);
            Controls.Add(_status);

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string dna = Directory.GetFiles(dir, "*.dna").First();
            var app = new HostApplication();
            foreach (var book in args) app.Workbooks.Open(book);
            ExcelDnaUtil.Application = app;
            ExcelDnaUtil.XllPath = Path.ChangeExtension(dna, ".xll");
            ExcelDnaUtil.WindowHandle = Handle;
            LoadAddIn(XDocument.Load(dna));
            FormClosed += (s, e) => _addIns.ForEach(a => a.AutoClose());
            _status.Text = "Workbooks: " + string.Join(", ", app.Books.List.Select(w => w.Name));
        }

        private void LoadAddIn(XDocument dna)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var lib in dna.Root.Elements("ExternalLibrary"))
            {
                var asm = Assembly.LoadFrom(Path.Combine(dir, (string)lib.Attribute("Path")));
                foreach (var type in asm.GetExportedTypes())
                {
                    if (typeof(IExcelAddIn).IsAssignableFrom(type) && !type.IsAbstract) _addIns.Add((IExcelAddIn)Activator.CreateInstance(type));
                    if (typeof(ExcelRibbon).IsAssignableFrom(type) && !type.IsAbstract) _ribbon = Activator.CreateInstance(type);
                    // Only public static methods with ExcelFunction are registered, under the
                    // attribute's Name or else the method name. Excel-DNA also registers
                    // unattributed public static methods unless the library is marked
                    // ExplicitExports.
                    foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                        if (m.GetCustomAttribute<ExcelFunctionAttribute>() is ExcelFunctionAttribute f) _functions[f.Name ?? m.Name] = m;
                }
            }
            _addIns.ForEach(a => a.AutoOpen());

            var ui = dna.Root.Element("CustomUI")?.Elements().FirstOrDefault();
            if (ui == null || _ribbon == null) return;
            foreach (var group in ui.Descendants().Where(e => e.Name.LocalName == "group"))
            {
                var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Height = 90, WrapContents = true, BorderStyle = BorderStyle.FixedSingle };
                // Only button and labelControl children of a group are built and other controls
                // are skipped, whereas Excel shows every control of the CustomUI.
                foreach (var item in group.Elements())
                {
                    var control = new RibbonControl((string)item.Attribute("id"), (string)item.Attribute("tag"));
                    if (item.Name.LocalName == "button")
                    {
                        // A button's text is read only from its label attribute. Its getLabel,
                        // getEnabled and other get callbacks are never called here, unlike in
                        // Excel.
                        var button = new Button { Text = (string)item.Attribute("label"), AutoSize = true };
                        var action = Callback((string)item.Attribute("onAction"));
                        button.Click += (s, e) => Invoke(action, control);
                        box.Controls.Add(button);
                    }
                    else if (item.Name.LocalName == "labelControl")
                    {
                        var label = new Label { AutoSize = true, Text = (string)item.Attribute("label") ?? "" };
                        if (item.Attribute("getLabel") != null) _labels.Add((label, Callback((string)item.Attribute("getLabel")), control));
                        box.Controls.Add(label);
                    }
                }
                _ribbonPanel.Controls.Add(box);
            }
            if (ui.Attribute("onLoad") != null) Invoke(Callback((string)ui.Attribute("onLoad")), this);
            RefreshLabels(null);
        }

        private MethodInfo Callback(string name) => _ribbon.GetType().GetMethod(name) ?? throw new MissingMethodException(_ribbon.GetType().Name, name);

        private object Invoke(MethodInfo method, object arg)
        {
            try { return method.Invoke(_ribbon, new[] { arg }); }
            catch (TargetInvocationException ex) { MessageBox.Show(ex.InnerException?.Message, method.Name); return null; }
        }

        // IRibbonUI: refreshes the labels that have a getLabel callback.
        private void RefreshLabels(string controlId)
        {
            foreach (var (label, getLabel, control) in _labels)
                if (controlId == null || control.Id == controlId) label.Text = Invoke(getLabel, control) as string ?? "";
        }
        /// <summary>
        /// Re-runs only the getLabel callbacks of labelControls, whereas Excel re-queries every
        /// callback of every control.
        /// </summary>
        void IRibbonUI.Invalidate() => RefreshLabels(null);
        void IRibbonUI.InvalidateControl(string controlId) => RefreshLabels(controlId);

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }

        // ---- formula box

        private void Evaluate()
        {
            try
            {
                // Arguments must be literals, so a cell reference or nested call fails to parse
                // and shows #VALUE!. Excel would pass the referenced or computed value instead.
                var (name, args) = FormulaParser.Parse(_formula.Text);
                if (!_functions.TryGetValue(name, out var method)) { Show("#NAME?"); return; }
                var ps = method.GetParameters();
                var values = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    values[i] = Convert(i < args.Count ? args[i] : FormulaParser.Omitted, ps[i].ParameterType);
                Show(method.Invoke(null, values));
            }
            catch (FormatException) { Show(ExcelError.ExcelErrorValue); }
            catch (TargetInvocationException ex) { _status.Text = ex.InnerException?.Message; Show(ExcelError.ExcelErrorValue); }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        /// <summary>As Excel-DNA passes an argument: omitted gives "", 0 or ExcelMissing.</summary>
        private static object Convert(object arg, Type type)
        {
            bool omitted = arg == FormulaParser.Omitted;
            if (type == typeof(string)) return omitted ? "" : arg is bool b ? (b ? "TRUE" : "FALSE") : arg is double d ? d.ToString(CultureInfo.InvariantCulture) : arg as string ?? throw new FormatException();
            if (type == typeof(int) || type == typeof(double))
            {
                double v = omitted ? 0 : arg is double n ? n : arg is bool t ? (t ? 1 : 0)
                         : double.TryParse(arg as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : throw new FormatException();
                return type == typeof(int) ? (object)(int)v : v;
            }
            return omitted ? ExcelMissing.Value : arg;
        }

        private void Show(object result)
        {
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            var cells = result as object[,] ?? new object[,] { { result is ExcelError e ? ErrorText(e) : result } };
            for (int c = 0; c < cells.GetLength(1); c++) _grid.Columns.Add("c" + c, ((char)('A' + c % 26)).ToString());
            for (int r = 0; r < cells.GetLength(0); r++)
                _grid.Rows.Add(Enumerable.Range(0, cells.GetLength(1)).Select(c => cells[r, c] is ExcelError x ? ErrorText(x) : cells[r, c]).ToArray());
            _grid.AutoResizeColumns();
        }

        private static string ErrorText(ExcelError e) => e switch
        {
            ExcelError.ExcelErrorValue => "#VALUE!", ExcelError.ExcelErrorNA => "#N/A", ExcelError.ExcelErrorRef => "#REF!",
            ExcelError.ExcelErrorDiv0 => "#DIV/0!", ExcelError.ExcelErrorNum => "#NUM!", ExcelError.ExcelErrorName => "#NAME?", _ => "#NULL!"
        };
    }

    /// <summary>=NAME(arg, ...) with literal arguments: "text", numbers, TRUE/FALSE, {"a","b";"c","d"}.</summary>
    public static class FormulaParser
    {
        public static readonly object Omitted = new object();

        public static (string name, List<object> args) Parse(string formula)
        {
            string f = formula.Trim().TrimStart('=');
            int open = f.IndexOf('(');
            if (open < 0 || !f.EndsWith(")")) return (f.Trim(), new List<object>());
            int pos = open + 1;
            var args = new List<object>();
            string body = f.Substring(0, f.Length - 1);
            while (pos <= body.Length && body.Substring(open + 1).Trim().Length > 0)
            {
                args.Add(Value(body, ref pos, ",", false));
                if (pos >= body.Length) break;
                pos++;   // the comma
            }
            return (f.Substring(0, open).Trim(), args);
        }

        private static object Value(string s, ref int pos, string stops, bool inArray)
        {
            while (pos < s.Length && s[pos] == ' ') pos++;
            if (pos >= s.Length || stops.IndexOf(s[pos]) >= 0) return Omitted;
            if (s[pos] == '"')
            {
                var sb = new StringBuilder();
                for (pos++; pos < s.Length; pos++)
                {
                    if (s[pos] == '"' && pos + 1 < s.Length && s[pos + 1] == '"') { sb.Append('"'); pos++; }
                    else if (s[pos] == '"') { pos++; break; }
                    else sb.Append(s[pos]);
                }
                while (pos < s.Length && s[pos] == ' ') pos++;
                return sb.ToString();
            }
            if (s[pos] == '{' && !inArray)
            {
                var rows = new List<List<object>> { new List<object>() };
                for (pos++; pos < s.Length && s[pos] != '}'; )
                {
                    rows.Last().Add(Value(s, ref pos, ",;}", true));
                    if (pos < s.Length && s[pos] == ';') rows.Add(new List<object>());
                    if (pos < s.Length && s[pos] != '}') pos++;
                }
                pos++;
                while (pos < s.Length && s[pos] == ' ') pos++;
                var array = new object[rows.Count, rows.Max(r => r.Count)];
                for (int r = 0; r < rows.Count; r++)
                    for (int c = 0; c < rows[r].Count; c++) array[r, c] = rows[r][c] == Omitted ? ExcelEmpty.Value : rows[r][c];
                return array;
            }
            int start = pos;
            while (pos < s.Length && stops.IndexOf(s[pos]) < 0) pos++;
            string token = s.Substring(start, pos - start).Trim();
            if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw new FormatException("Only literal arguments are supported: " + token);
        }
    }
}
